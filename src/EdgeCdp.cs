/*
 * Drives a local Edge through the Chrome DevTools Protocol. Launch starts msedge.exe with the
 * usual per-user data folder and debugging port 9222. FindTarget asks that port's HTTP /json/list
 * for a page's WebSocket address, and then either the static Eval or a CdpSession talks to that
 * address. The static Eval opens a socket for one Runtime.evaluate and closes it again. CdpSession
 * keeps one socket open for several commands, numbering each request and skipping other messages
 * until the matching reply arrives. Failures come back as an empty string, a message string or
 * false, not as exceptions, so callers must check the returned value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GarviVo
{
    /// <summary>
    /// 启动一个带“远程调试”的 Edge（使用本机 Edge 的默认用户资料），
    /// 并用程序自带的 ClientWebSocket 直连 Edge 的 DevTools。
    /// </summary>
    public static class EdgeCdp
    {
        /// <summary>
        /// The debugging port passed to Edge and used in every local URL built below; Launch and
        /// FindTarget both depend on it.
        /// </summary>
        private const int PORT = 9222;

        /// <summary>启动带调试端口的 Edge 并打开指定网址。</summary>
        public static string Launch(string url)
        {
            try
            {
                // The 32-bit Program Files location is tried first, then the 64-bit one; if
                // neither exists, the method returns before starting anything.
                string edge = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
                if (!File.Exists(edge)) edge = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
                if (!File.Exists(edge)) return "找不到 Edge";
                // Points Edge at its usual per-user data folder with the Default profile, so the
                // launched browser uses the existing profile rather than a fresh one.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "Microsoft", "Edge", "User Data");
                string args = "--remote-debugging-port=" + PORT
                            + " --user-data-dir=\"" + profile + "\" --profile-directory=Default"
                            + " --no-first-run --no-default-browser-check \"" + url + "\"";
                Process.Start(edge, args);
                // Polls /json/version up to 40 times. Each try waits at most 1.5 s for a reply and
                // sleeps 0.5 s after a failure, so the loop gives up after about 40 × 2 s = 80 s
                // at most. Any successful response means the debugging endpoint is listening.
                for (int i = 0; i < 40; i++)
                {
                    try
                    {
                        var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + PORT + "/json/version");
                        r.Timeout = 1500;
                        using (var resp = (HttpWebResponse)r.GetResponse()) { return "ok"; }
                    }
                    catch { Thread.Sleep(500); }
                }
                // Reached only when all 40 polls failed.
                return "Edge 调试端口没起来（可能 Edge 已在运行，请先完全关闭 Edge 再试）";
            }
            catch (Exception ex) { return "启动失败: " + ex.Message; }
        }

        /// <summary>找出 DevTools 里 type=page 且 URL 包含某关键字 的页面的 WebSocket 调试地址。</summary>
        public static string FindTarget(string mustContain)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + PORT + "/json/list");
                req.Timeout = 3000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    var js = new JavaScriptSerializer();
                    // The endpoint answers with a JSON array of targets, and each becomes a
                    // dictionary; keys that are missing are read as empty strings below.
                    var list = js.Deserialize<List<Dictionary<string, object>>>(body);
                    string fallback = "";
                    foreach (var it in list)
                    {
                        string type = it.ContainsKey("type") ? Convert.ToString(it["type"]) : "";
                        string url = it.ContainsKey("url") ? Convert.ToString(it["url"]) : "";
                        string ws = it.ContainsKey("webSocketDebuggerUrl") ? Convert.ToString(it["webSocketDebuggerUrl"]) : "";
                        // Only page targets that carry a debugger address are considered; other
                        // target types are skipped.
                        if (type != "page" || ws.Length == 0) continue;
                        // Remembers the first qualifying page so there is a result even when no
                        // URL matches. Example: with pages A (no keyword) and B (keyword), B is
                        // returned; with only A, A's address is returned.
                        if (fallback.Length == 0) fallback = ws;
                        // An empty mustContain matches the first page, because IndexOf of an empty
                        // string returns 0; a null one throws and ends in the catch, giving "".
                        if (url.IndexOf(mustContain, StringComparison.OrdinalIgnoreCase) >= 0) return ws; // 优先返回包含关键字的
                    }
                    return fallback; // 否则返回第一个 page
                }
            }
            catch { return ""; }
        }

        /// <summary>Runtime.evaluate 单表达式求值，返回结果值的字符串形式。</summary>
        public static string Eval(string wsUrl, string expression, int timeoutSec)
        {
            try
            {
                using (var ws = new System.Net.WebSockets.ClientWebSocket())
                {
                    // The overall cancellation is the evaluation timeout plus 10 s, e.g.
                    // timeoutSec 5 gives 15 s, so the browser-side timeout can fire first.
                    var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec + 10));
                    // Wait(8000) returns after 8 s even if the handshake is still pending; the
                    // state check below turns that case into an empty result.
                    ws.ConnectAsync(new Uri(wsUrl), cts.Token).Wait(8000);
                    if (ws.State != System.Net.WebSockets.WebSocketState.Open) return "";
                    // A fixed id of 1 is used because this socket carries just this one request.
                    // awaitPromise waits for a returned promise, returnByValue asks for the value
                    // itself instead of an object handle, and timeout is in milliseconds (5 s →
                    // 5000).
                    string msg = "{\"id\":1,\"method\":\"Runtime.evaluate\",\"params\":{\"expression\":" + Json(expression) + ",\"awaitPromise\":true,\"returnByValue\":true,\"timeout\":" + (timeoutSec * 1000) + "}}";
                    byte[] data = Encoding.UTF8.GetBytes(msg);
                    ws.SendAsync(new ArraySegment<byte>(data), System.Net.WebSockets.WebSocketMessageType.Text, true, cts.Token).Wait(5000);
                    // Frames are accumulated until EndOfMessage. Past 1 MiB the loop stops, and
                    // the truncated JSON fails to parse, which yields "". The bytes are decoded
                    // once at the end, so a character split between frames stays whole.
                    var buf = new byte[1 << 20];
                    var ms = new MemoryStream();
                    while (true)
                    {
                        // Only the first complete message is read and treated as the reply; its id
                        // is not compared with 1.
                        var res = ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token).Result;
                        ms.Write(buf, 0, res.Count);
                        if (res.EndOfMessage) break;
                        if (ms.Length > (1 << 20)) break;
                    }
                    ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None).Wait(2000);
                    string raw = Encoding.UTF8.GetString(ms.ToArray());
                    var js = new JavaScriptSerializer();
                    var d = js.Deserialize<Dictionary<string, object>>(raw);
                    // A successful reply has the shape {"id":1,"result":{"result":{"value":…}}};
                    // any other shape yields an empty string.
                    if (d.ContainsKey("result"))
                    {
                        var outer = d["result"] as Dictionary<string, object>;
                        if (outer != null && outer.ContainsKey("result"))
                        {
                            var inner = outer["result"] as Dictionary<string, object>;
                            // Convert.ToString renders the deserialized value as .NET text, e.g.
                            // true becomes "True", and a JSON null becomes an empty string.
                            if (inner != null && inner.ContainsKey("value")) return Convert.ToString(inner["value"]);
                        }
                    }
                    return "";
                }
            }
            catch (Exception ex) { Program.Log("[CDP] Eval 失败: " + ex.Message); return ""; }
        }

        /// <summary>
        /// Turns any text into a quoted JSON string literal with quotes, backslashes and control
        /// characters escaped, so an arbitrary expression can be placed inside the request.
        /// </summary>
        private static string Json(string s)
        {
            var js = new JavaScriptSerializer();
            return js.Serialize(s);
        }
    }

    /// <summary>
    /// 复用同一条 Edge DevTools 连接，依次执行 Page.navigate + Runtime.evaluate。
    /// </summary>
    public class CdpSession : IDisposable
    {
        /// <summary>
        /// Created by Open. Calling Send before Open makes the null socket throw inside Send's
        /// catch, so the call returns "".
        /// </summary>
        private System.Net.WebSockets.ClientWebSocket ws;
        /// <summary>
        /// Request ids start at 1 and grow by one per Send, so each reply can be matched to its
        /// request.
        /// </summary>
        private int nextId = 1;
        /// <summary>
        /// One token for the whole session. Send cancels it when a reply takes longer than its
        /// wait; that aborts the socket, so every later call on this session returns "".
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Connects the session's socket, waiting up to 8 s, and returns true only when the
        /// handshake has finished; an exception is logged and gives false.
        /// </summary>
        public bool Open(string wsUrl)
        {
            try
            {
                ws = new System.Net.WebSockets.ClientWebSocket();
                ws.ConnectAsync(new Uri(wsUrl), cts.Token).Wait(8000);
                return ws.State == System.Net.WebSockets.WebSocketState.Open;
            }
            catch (Exception ex) { Program.Log("[CDP] 连接失败: " + ex.Message); return false; }
        }

        /// <summary>
        /// Sends one command and returns its reply reduced to {"error":…} or {"result":…}, or "" on
        /// failure. The method name and paramsJson are inserted verbatim, so paramsJson must
        /// already be a JSON object; null sends no params.
        /// </summary>
        public string Send(string method, string paramsJson, int waitMs = 30000)
        {
            try
            {
                // Arms the shared token for this call; it is disarmed again once a matching reply
                // has been found.
                cts.CancelAfter(waitMs);
                int id = nextId++;
                string msg = "{\"id\":" + id + ",\"method\":\"" + method + "\""
                           + (paramsJson == null ? "" : ",\"params\":" + paramsJson) + "}";
                byte[] data = Encoding.UTF8.GetBytes(msg);
                ws.SendAsync(new ArraySegment<byte>(data), System.Net.WebSockets.WebSocketMessageType.Text, true, cts.Token).Wait(8000);
                // 等到对应 id 的响应（期间会收到事件，比如 Page.loadEventFired，丢弃即可）
                var js = new JavaScriptSerializer();
                string resp = "";
                // Reads at most 50 messages, skipping events, replies with other ids and messages
                // that are not JSON objects. If none of the 50 matches, resp stays empty and the
                // method ends with "".
                for (int k = 0; k < 50; k++)
                {
                    // The whole message is read, however large (a screenshot can pass 1 MiB),
                    // and decoded once, so a character split between frames stays whole.
                    var buf = new byte[1 << 20];
                    var ms = new MemoryStream();
                    while (true)
                    {
                        var res = ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token).Result;
                        ms.Write(buf, 0, res.Count);
                        if (res.EndOfMessage) break;
                    }
                    string line = Encoding.UTF8.GetString(ms.ToArray());
                    try
                    {
                        var d = js.Deserialize<Dictionary<string, object>>(line);
                        // Convert.ToInt32 accepts the id whichever numeric type the serializer
                        // produced for it.
                        if (d != null && d.ContainsKey("id") && Convert.ToInt32(d["id"]) == id)
                        {
                            resp = line;
                            break;
                        }
                    }
                    catch { }
                }
                cts.CancelAfter(Timeout.Infinite);
                var ser = new JavaScriptSerializer();
                var r = ser.Deserialize<Dictionary<string, object>>(resp);
                // Only the error or result member is kept and serialized again; e.g.
                // {"id":3,"result":{"data":"…"}} becomes {"result":{"data":"…"}}, which Eval and
                // Screenshot then parse.
                if (r.ContainsKey("error")) return "{\"error\":" + ser.Serialize(r["error"]) + "}";
                if (r.ContainsKey("result")) return "{\"result\":" + ser.Serialize(r["result"]) + "}";
                // A matched message with neither member is returned unchanged.
                return resp;
            }
            catch (Exception ex) { Program.Log("[CDP] " + method + " 失败: " + ex.Message); return ""; }
        }

        /// <summary>
        /// Works like the static Eval but on the shared session, with timeoutMs in milliseconds; it
        /// returns "" when the reply lacks result.result.value.
        /// </summary>
        public string Eval(string expression, int timeoutMs)
        {
            var js = new JavaScriptSerializer();
            string p = "{\"expression\":" + js.Serialize(expression) + ",\"awaitPromise\":true,\"returnByValue\":true,\"timeout\":" + timeoutMs + "}";
            // A promise that never settles gets no reply: the wait ends 10 s after timeoutMs.
            string raw = Send("Runtime.evaluate", p, timeoutMs + 10000);
            try
            {
                var d = js.Deserialize<Dictionary<string, object>>(raw);
                if (d == null || !d.ContainsKey("result")) return "";
                var outer = d["result"] as Dictionary<string, object>;
                if (outer == null || !outer.ContainsKey("result")) return "";
                var inner = outer["result"] as Dictionary<string, object>;
                if (inner == null || !inner.ContainsKey("value")) return "";
                return Convert.ToString(inner["value"]);
            }
            catch { return ""; }
        }

        /// <summary>用 Page.captureScreenshot 在不切换前台的情况下把指定视口矩形截图，返回 PNG 的 base64。</summary>
        public string Screenshot(int x, int y, int w, int h)
        {
            // The clip rectangle is taken at scale 1, and captureBeyondViewport lets it reach
            // content outside the visible viewport.
            string p = "{\"format\":\"png\",\"clip\":{\"x\":" + x + ",\"y\":" + y + ",\"width\":" + w + ",\"height\":" + h + ",\"scale\":1},\"captureBeyondViewport\":true}";
            // Uses Send's default 30 s wait.
            string resp = Send("Page.captureScreenshot", p);
            // resp 例: {"result":{"data":"<base64>"}}
            try
            {
                var js = new JavaScriptSerializer();
                var d = js.Deserialize<Dictionary<string, object>>(resp);
                if (d == null || !d.ContainsKey("result")) return "";
                var r = d["result"] as Dictionary<string, object>;
                if (r == null || !r.ContainsKey("data")) return "";
                return Convert.ToString(r["data"]);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Closes the socket only while it is still open, waiting up to 1.5 s, then disposes the
        /// socket and the token; each step catches its own exception, so a failed close still
        /// reaches the disposals.
        /// </summary>
        public void Dispose()
        {
            try { if (ws != null && ws.State == System.Net.WebSockets.WebSocketState.Open) ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(1500); } catch { }
            try { ws.Dispose(); } catch { }
            try { cts.Dispose(); } catch { }
        }
    }
}
