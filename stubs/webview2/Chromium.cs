// 代替 Microsoft.Web.WebView2 包（非 Windows 构建用）：本机 chromium 进程与 DevTools 连接。
// 每个“用户数据目录/画像”一个无头 chromium，程序退出时一并结束。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>一个无头 chromium：端口 + 浏览器级 DevTools 连接。</summary>
    internal class Chromium
    {
        static readonly Dictionary<string, Chromium> all = new Dictionary<string, Chromium>();
        Process proc;
        public int Port;
        public Cdp Root;

        static Chromium()
        {
            AppDomain.CurrentDomain.ProcessExit += delegate { KillAll(); };
            Application.ApplicationExit += delegate { KillAll(); };
        }

        static void KillAll()
        {
            lock (all)
            {
                // 先请它正常关（cookie 等才会写回画像），等不到就杀掉
                foreach (var c in all.Values) { try { c.Root.Call("Browser.close"); } catch { } }
                foreach (var c in all.Values) { try { if (!c.proc.WaitForExit(3000)) c.proc.Kill(); } catch { } }
                all.Clear();
            }
        }

        /// <summary>取（没有就启动）该目录的 chromium。会阻塞到调试端口就绪。</summary>
        public static Chromium Get(string dir, string extraArgs)
        {
            dir = Path.GetFullPath(dir);
            lock (all)
            {
                Chromium c;
                if (all.TryGetValue(dir, out c) && !c.proc.HasExited) return c;
                Directory.CreateDirectory(dir);
                string portFile = Path.Combine(dir, "DevToolsActivePort");
                try { File.Delete(portFile); } catch { }
                var psi = new ProcessStartInfo("/usr/bin/chromium",
                    "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking"
                    + " --disable-component-update --disable-sync --remote-debugging-port=0 --ignore-certificate-errors"
                    + " --user-data-dir=\"" + dir + "\" " + (extraArgs ?? ""));
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                c = new Chromium { proc = Process.Start(psi) };
                // 输出丢掉即可，但要读走，否则管道满了 chromium 会卡住
                c.proc.OutputDataReceived += delegate { };
                c.proc.ErrorDataReceived += delegate { };
                c.proc.BeginOutputReadLine();
                c.proc.BeginErrorReadLine();
                // 本程序被强行结束（收不到退出事件，如测试宿主被杀）时也带走 chromium：一个小 sh 盯着两边，程序没了就 TERM 它
                Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec </dev/null >/dev/null 2>&1; while kill -0 " + Process.GetCurrentProcess().Id
                    + " && kill -0 " + c.proc.Id + "; do sleep 1; done; kill " + c.proc.Id + "\"") { UseShellExecute = false });
                all[dir] = c;
                for (int i = 0; i < 150 && !c.proc.HasExited; i++)
                {
                    try
                    {
                        string[] l = File.ReadAllLines(portFile);
                        if (l.Length >= 2)
                        {
                            c.Port = int.Parse(l[0]);
                            c.Root = Cdp.Open("ws://127.0.0.1:" + c.Port + l[1]).Result;
                            return c;
                        }
                    }
                    catch { }
                    Thread.Sleep(200);
                }
                try { c.proc.Kill(); } catch { }
                all.Remove(dir);
                throw new Exception("chromium 没起来: " + dir);
            }
        }
    }

    /// <summary>一条 DevTools WebSocket 连接：Call 发命令等回包，OnEvent 收事件（在收包线程上按顺序调用）。</summary>
    internal class Cdp
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> wait = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        int nextId;
        public Action<string, Dictionary<string, object>> OnEvent = delegate { };

        public static JavaScriptSerializer Js() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        public static async Task<Cdp> Open(string url)
        {
            var c = new Cdp();
            await c.ws.ConnectAsync(new Uri(url), CancellationToken.None);
            new Thread(c.Loop) { IsBackground = true }.Start();
            return c;
        }

        void Loop()
        {
            var buf = new byte[1 << 16];
            var ms = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var d = Js().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ms.ToArray()));
                    ms.SetLength(0);
                    if (d.ContainsKey("id"))
                    {
                        TaskCompletionSource<Dictionary<string, object>> t;
                        lock (wait) { wait.TryGetValue(Convert.ToInt32(d["id"]), out t); wait.Remove(Convert.ToInt32(d["id"])); }
                        if (t != null) t.TrySetResult(d);
                    }
                    else
                    {
                        try { OnEvent(Str(d, "method"), d.ContainsKey("params") ? d["params"] as Dictionary<string, object> : null); }
                        catch (Exception ex) { GarviVo.Program.Log("[WebView2] " + ex.Message); }
                    }
                }
            }
            catch { }
            // 连接断了：还在等的命令都给空回包
            lock (wait) { foreach (var t in wait.Values) t.TrySetResult(new Dictionary<string, object>()); wait.Clear(); }
        }

        /// <summary>发一条命令（发送是同步的，所以先发的先到）；回包在 Task 里。</summary>
        public Task<Dictionary<string, object>> Call(string method, object prms = null)
        {
            var t = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (wait) { id = ++nextId; wait[id] = t; }
            byte[] b = Encoding.UTF8.GetBytes(Js().Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", prms ?? new Dictionary<string, object>() } }));
            bool sent = false;
            try { lock (ws) sent = ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000); }
            catch { }
            if (!sent) { lock (wait) wait.Remove(id); t.TrySetResult(new Dictionary<string, object>()); }
            return t.Task;
        }

        public void Close() { try { ws.Abort(); ws.Dispose(); } catch { } }

        /// <summary>沿着键一路取下去，取不到得 null。</summary>
        public static object Get(object d, params string[] keys)
        {
            foreach (string k in keys)
            {
                var m = d as Dictionary<string, object>;
                if (m == null || !m.TryGetValue(k, out d)) return null;
            }
            return d;
        }

        public static string Str(object d, params string[] keys) { return Convert.ToString(Get(d, keys) ?? ""); }
    }
}
