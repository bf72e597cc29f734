/*
 * Wraps every call the client makes to its JSON web service behind static methods that share one
 * HttpClient, one base address and the process-wide User, Token and Version fields. Most endpoint
 * methods build a small dictionary and hand it to PostJson. PostJson adds Token when the payload
 * has none, posts synchronously by blocking on .Result, and returns a dictionary that has "ok" and
 * "error" keys whenever JSON parsing succeeds or an exception is caught. LoginV2 fills Token and
 * User and writes auth.txt through SaveAuth, which LoadAuth reads back, so Token must be set
 * before calling endpoints that need it. PullState and PushState exchange the shared state, using
 * Version as the base version.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarviVo
{
    /// <summary>
    /// v3.0.14 客户端 API 层。
    /// 服务器默认指向内置的线上地址。
    /// 想切到本地调试：在笙林.exe 所在目录落一个 slapi.txt，写：http://127.0.0.1:18793
    /// </summary>
    public static class SlApi
    {
        /// <summary>优先级：slapi.txt > 内置默认（线上域名）</summary>
        public static string Base
        {
            get
            {
                try
                {
                    var p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "slapi.txt");
                    if (System.IO.File.Exists(p))
                    {
                        var t = System.IO.File.ReadAllText(p, Encoding.UTF8).Trim();
                        if (t.Length > 6) return t.TrimEnd('/');
                    }
                }
                catch { }
                // Reached when the file is missing, unreadable, or too short.
                return "https://workbench.example/sl-api";
            }
        }
        /// <summary>
        /// Rebuilt from the program directory on each access; SaveAuth, LoadAuth and ClearAuth all
        /// go through it, so they always touch the same file.
        /// </summary>
        private static string AuthFile
        {
            get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth.txt"); }  // Token 等鉴权状态落在程序目录
        }

        /// <summary>
        /// Created once when the class is first used and reused by every request, so the handler
        /// and timeout settings below apply to all endpoints.
        /// </summary>
        private static readonly HttpClient http = CreateHttp();
        private static HttpClient CreateHttp()
        {
            // 不读系统/IE 代理：.NET 4.x 默认读 IE 代理（HKCU），
            // 有残留代理配置时登录/同步会静默失败，直连即可。
            var h = new HttpClientHandler();
            // If the setter throws, the handler keeps its default proxy behaviour and client
            // creation still goes on.
            try { h.UseProxy = false; } catch { }
            var c = new HttpClient(h);
            // A request running past 20 seconds ends in an exception. Every caller catches it:
            // PostJson, Login and Check turn it into a Friendly message, PullState and PushState
            // log it, and GetVersion returns -1.
            c.Timeout = TimeSpan.FromSeconds(20);
            c.DefaultRequestHeaders.Add("User-Agent", "TalbevelWorkbench/1.0");
            return c;
        }
        /// <summary>
        /// Shared mutable state. LoginV2 sets User and Token, ClearAuth empties them, and PostJson,
        /// PullState and GetVersion read Token. Version is sent as baseVersion by PushState and
        /// replaced with the server's answer there.
        /// </summary>
        public static string User = "";
        public static string Token = "";
        public static long Version = 0L;

        // ========== 登录 / 鉴权 ==========
        public class Result
        {
            /// <summary>
            /// ok stays false unless the server replies with a true "ok". raw is set before
            /// parsing, so it keeps the response text even when parsing then fails.
            /// </summary>
            public bool ok;
            public string error = "";
            public string token = "";
            public string user = "";
            public long version = 0L;
            public string raw = "";
        }

        /// <summary>登录：返回 Result。失败 error=原因。</summary>
        public static Result Login(string user, string pass)
        {
            // Unlike LoginV2, this does not touch the shared Token or User; the caller must copy
            // r.token itself. A non-JSON reply makes Deserialize throw, and the catch puts a
            // Friendly text in error.
            var r = new Result();
            try
            {
                var body = new Dictionary<string, object> { { "user", user }, { "pass", pass } };
                var json = new JavaScriptSerializer().Serialize(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = http.PostAsync(Base + "/login", content).Result;
                var text = resp.Content.ReadAsStringAsync().Result;
                r.raw = text;
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (dict.ContainsKey("ok") && Convert.ToBoolean(dict["ok"]))
                {
                    r.ok = true;
                    r.token = dict.ContainsKey("token") ? Convert.ToString(dict["token"]) : "";
                    // Falls back to the name that was typed when the reply has no "user".
                    r.user = dict.ContainsKey("user") ? Convert.ToString(dict["user"]) : user;
                    r.version = dict.ContainsKey("version") ? Convert.ToInt64(dict["version"]) : 0L;
                }
                else r.error = dict.ContainsKey("error") ? Convert.ToString(dict["error"]) : "登录失败";
            }
            catch (Exception ex) { r.error = Friendly(ex); }
            return r;
        }

        /// <summary>把底层异常翻译成店员听得懂的中文一句话。</summary>
        public static string Friendly(Exception ex)
        {
            try
            {
                // The search runs on ToString() rather than only on Message, so the text of inner
                // exceptions, such as those wrapped when blocking on .Result, is searched too.
                // Checks run in order and the first hit wins: a text holding both "503" and "timed
                // out" yields the maintenance message.
                var msg = ex == null ? "" : ex.Message;
                var all = ex == null ? "" : ex.ToString();
                if (all.IndexOf("502") >= 0 || all.IndexOf("503") >= 0 || all.IndexOf("504") >= 0)
                    return "服务器正在维护，请过几分钟再试";
                if (all.IndexOf("timed out") >= 0 || all.IndexOf("超时") >= 0)
                    return "连接超时：网络不稳定，或服务器繁忙";
                if (all.IndexOf("No such host") >= 0 || all.IndexOf("无法解析") >= 0)
                    return "域名解析失败：检查网络或 DNS";
                if (all.IndexOf("refused") >= 0 || all.IndexOf("拒绝") >= 0)
                    return "服务器拒绝连接：服务可能没启动";
                if (all.IndexOf("SSL") >= 0 || all.IndexOf("TLS") >= 0)
                    return "加密连接失败：检查系统时间或网络代理";
                // The fallback shows only the outer exception's Message.
                return "网络异常：" + msg;
            }
            catch { return "网络异常"; }
        }

        /// <summary>校验之前保存的 token 是否还有效（启动时调用）。</summary>
        public static Result Check(string token)
        {
            // Same flow as Login but sends only the token. user defaults to "" rather than to any
            // passed name, and the shared Token is left as it is.
            var r = new Result();
            try
            {
                var body = new Dictionary<string, object> { { "token", token } };
                var json = new JavaScriptSerializer().Serialize(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = http.PostAsync(Base + "/check", content).Result;
                var text = resp.Content.ReadAsStringAsync().Result;
                r.raw = text;
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (dict.ContainsKey("ok") && Convert.ToBoolean(dict["ok"]))
                {
                    r.ok = true;
                    r.user = dict.ContainsKey("user") ? Convert.ToString(dict["user"]) : "";
                    r.version = dict.ContainsKey("version") ? Convert.ToInt64(dict["version"]) : 0L;
                }
                else r.error = dict.ContainsKey("error") ? Convert.ToString(dict["error"]) : "token 无效";
            }
            catch (Exception ex) { r.error = Friendly(ex); }
            return r;
        }

        // ========== 本地保存 token（auth.txt）==========
        /// <summary>保存 token + 用户名到 auth.txt（DPAPI 加密存，失败则明文）。</summary>
        public static void SaveAuth(string user, string token)
        {
            try
            {
                // The layout is user, token and the current ticks, separated by CRLF. LoadAuth
                // reads only the first two lines, so the timestamp does not affect loading.
                var plain = user + "\r\n" + token + "\r\n" + DateTime.Now.Ticks;
                var bytes = Encoding.UTF8.GetBytes(plain);
                // 用 Windows 个人 DPAPI 加密存；失败则明文
                byte[] enc = null;
                // CurrentUser scope means only the same Windows user account can decrypt the file.
                // An exception here leaves enc null and leads to the plain-text branch.
                try { enc = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser); } catch { }
                // The "ENC:" prefix is what LoadAuth checks to choose between Base64 decryption
                // and plain text. Any write failure is swallowed, so callers cannot tell whether
                // the save happened.
                if (enc != null && enc.Length > 0)
                    System.IO.File.WriteAllText(AuthFile, "ENC:" + Convert.ToBase64String(enc), Encoding.UTF8);
                else
                    System.IO.File.WriteAllText(AuthFile, plain, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>读取本地保存的账号 token。</summary>
        public static void LoadAuth(out string user, out string token, out bool has)
        {
            // The outputs are reset first, so every early return and every caught exception leaves
            // has=false with empty user and token.
            user = ""; token = ""; has = false;
            try
            {
                if (!System.IO.File.Exists(AuthFile)) return;
                var raw = System.IO.File.ReadAllText(AuthFile, Encoding.UTF8).Trim();
                string plain = raw;
                // Substring(4) skips the "ENC:" prefix. If Base64 decoding or Unprotect fails, for
                // example when a different Windows user runs the program, the catch leaves
                // has=false.
                if (raw.StartsWith("ENC:"))
                {
                    var enc = Convert.FromBase64String(raw.Substring(4));
                    var bytes = System.Security.Cryptography.ProtectedData.Unprotect(enc, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    plain = Encoding.UTF8.GetString(bytes);
                }
                // CRLF is normalised to LF so the encrypted and plain forms split the same way.
                // Example: "u1\r\nabc123\r\n638..." gives user "u1", token "abc123" and has=true.
                // A file with a blank first or second line counts as no saved login.
                var lines = plain.Replace("\r\n", "\n").Split('\n');
                if (lines.Length >= 2 && lines[0].Trim().Length > 0 && lines[1].Trim().Length > 0)
                {
                    user = lines[0].Trim(); token = lines[1].Trim(); has = true;
                }
            }
            catch { }
        }

        /// <summary>退出登录：清之前的 auth.txt。</summary>
        public static void ClearAuth()
        {
            // Only auth.txt is removed, so the remembered name in auth-user.txt survives logout.
            // Version is not reset.
            try { if (System.IO.File.Exists(AuthFile)) System.IO.File.Delete(AuthFile); } catch { }
            User = ""; Token = "";
        }

        /// <summary>文件路径：记账号名（明文，登录框预填账号框用）。</summary>
        private static string PrefFile
        {
            // Kept apart from auth.txt so the login form can prefill the name without reading the
            // token file.
            get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth-user.txt"); }
        }

        public static void SaveLastUser(string user)
        {
            // A null name is saved as an empty file.
            try { System.IO.File.WriteAllText(PrefFile, user ?? "", Encoding.UTF8); } catch { }
        }

        /// <summary>
        /// Returns the trimmed name, or "" when the file is missing or cannot be read.
        /// </summary>
        public static string LoadLastUser()
        {
            try
            {
                if (System.IO.File.Exists(PrefFile))
                    return System.IO.File.ReadAllText(PrefFile, Encoding.UTF8).Trim();
            }
            catch { }
            return "";
        }

        // ========== 共享数据 / 同步 ==========
        /// <summary>拉服务器状态，返回 JSON 字符串。失败返回空。</summary>
        public static string PullState(out long version)
        {
            // The version out parameter is set only when the reply has "version", and the shared
            // Version field is not updated here; the caller must do that. The "state" value is
            // re-serialized back to a JSON string. If the reply has "version" but no "state",
            // version is set and "" is returned.
            version = 0L;
            try
            {
                var qs = "?token=" + Uri.EscapeDataString(Token);
                // The HTTP status is not checked. An error body is parsed like a normal one and
                // simply lacks the expected keys.
                var resp = http.GetAsync(Base + "/state" + qs).Result;
                var text = resp.Content.ReadAsStringAsync().Result;
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (dict.ContainsKey("version")) version = Convert.ToInt64(dict["version"]);
                if (dict.ContainsKey("state"))
                    return new JavaScriptSerializer().Serialize(dict["state"]);
            }
            catch (Exception ex)
            {
                Program.Log("同步拉取失败: " + ex.Message);
            }
            return "";
        }

        /// <summary>上传 patch 合到服务器状态，返回新的版本号（失败 -1）。</summary>
        public static long PushState(string patchJson)
        {
            // baseVersion comes from the shared Version, so the server receives the version this
            // client last knew. The shared Version changes only when the reply has "version". On
            // failure -1 is returned and Version keeps its old value.
            try
            {
                // The patch is parsed into objects first so that it goes out as nested JSON rather
                // than as an escaped string.
                var body = new Dictionary<string, object>
                {
                    { "token", Token },
                    { "baseVersion", Version },
                    { "patch", new JavaScriptSerializer().Deserialize<object>(patchJson) }  // 任意 JSON 都收
                };
                var json = new JavaScriptSerializer().Serialize(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = http.PostAsync(Base + "/state", content).Result;
                var text = resp.Content.ReadAsStringAsync().Result;
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (dict.ContainsKey("version"))
                {
                    Version = Convert.ToInt64(dict["version"]);
                    return Version;
                }
            }
            catch (Exception ex)
            {
                Program.Log("同步上传失败: " + ex.Message);
            }
            return -1;
        }

        /// <summary>拉服务器版本号（失败 -1）</summary>
        public static long GetVersion()
        {
            // Errors are swallowed without logging, unlike PullState and PushState. The shared
            // Version is not changed; the caller compares or stores the result itself.
            try
            {
                var qs = "?token=" + Uri.EscapeDataString(Token);
                var resp = http.GetAsync(Base + "/version" + qs).Result;
                var text = resp.Content.ReadAsStringAsync().Result;
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (dict.ContainsKey("version")) return Convert.ToInt64(dict["version"]);
            }
            catch { }
            return -1L;
        }

        /// <summary>通用 POST JSON，返回 Dictionary（失败也返回含 ok=false 的字典）。
        /// 所有 v3.0.14 客户端 API 都走这里，共享 Token 自动附加。</summary>
        public static Dictionary<string, object> PostJson(string path, Dictionary<string, object> payload)
        {
            try
            {
                // The caller's own dictionary receives the "token" key. A token the caller already
                // put in wins, and none is added while Token is empty.
                if (payload == null) payload = new Dictionary<string, object>();
                if (!payload.ContainsKey("token") && Token.Length > 0) payload["token"] = Token;
                var json = new JavaScriptSerializer().Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = http.PostAsync(Base + path, content).Result;
                var text = resp.Content.ReadAsStringAsync().Result;
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                // Deserialize returns null for a "null" body, so an empty dictionary is used
                // instead, and then ok and error are filled in.
                if (dict == null) dict = new Dictionary<string, object>();
                if (!dict.ContainsKey("ok")) dict["ok"] = false;
                // Example: a 500 reply whose JSON has neither key gives ok=false and
                // error="http_500". A 200 reply without "error" gives error="". A non-JSON body
                // throws and goes to the catch below.
                if (!dict.ContainsKey("error")) dict["error"] = resp.IsSuccessStatusCode ? "" : ("http_" + (int)resp.StatusCode);
                return dict;
            }
            catch (Exception ex)
            {
                // Exceptions are turned into the same ok/error shape, so callers can read both
                // keys without checking for null.
                var d = new Dictionary<string, object>();
                d["ok"] = false; d["error"] = Friendly(ex);
                return d;
            }
        }

        /// <summary>机器指纹：CPU 标识 + 系统盘 + 机器名，SHA1 截 20 hex。
        /// 服务端拿这个去顶掉之前登录的设备。</summary>
        public static string MachineId()
        {
            try
            {
                // The inputs are the CPU identifier environment variable, the root of the system
                // directory and the machine name. The same machine gives the same id each run;
                // renaming the machine changes it. If the root lookup throws, disk stays "" and
                // only the CPU text plus "|" is hashed.
                var cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
                var disk = "";
                try
                {
                    var root = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                    disk = root + "|" + Environment.MachineName;
                }
                catch { }
                var raw = cpu + "|" + disk;
                using (var sha = System.Security.Cryptography.SHA1.Create())
                {
                    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    var sb = new StringBuilder();
                    // The first 10 of SHA-1's 20 bytes, each written as two lowercase hex digits,
                    // give a 20-character id.
                    for (var i = 0; i < 10; i++) sb.Append(bytes[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "unknown"; }
        }

        // ========== 自助注册 ==========
        public static Dictionary<string, object> Signup2(string name, string pass, string email)
        {
            // This overload sends name, pass and email with no "user". The four-argument overload
            // further down adds "user", and Signup sends user, pass and name without email; all
            // three post to /signup.
            return PostJson("/signup", new Dictionary<string, object>
            {
                { "name", name }, { "pass", pass }, { "email", email }
            });
        }

        // ========== 团队店铺 / 账号（任何成员的改动全员立刻可见）==========
        public static Dictionary<string, object> TeamStoresSave(List<Dictionary<string, object>> stores, List<Dictionary<string, object>> accounts)
        {
            // Both lists go out together in one payload and are serialized as JSON arrays of
            // objects.
            return PostJson("/team/stores/save", new Dictionary<string, object> { { "stores", stores }, { "accounts", accounts } });
        }
        public static Dictionary<string, object> TeamStoresGet()
        {
            return PostJson("/team/stores/get", new Dictionary<string, object>());
        }

        // ========== 远程诊断：后台把一句诊断信息连同版本号、机器指纹上报服务端 ==========
        public static void Diag(string msg)
        {
            try
            {
                // Runs on the thread pool, so Diag returns before the post is sent, and any
                // failure is dropped. The message is captured by the lambda.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { PostJson("/diag", new Dictionary<string, object> { { "msg", msg }, { "ver", Program.AppVersion }, { "device", MachineId() } }); }
                    catch { }
                });
            }
            catch { }
        }

        // ========== 待办 ==========
        public static Dictionary<string, object> TodoGet()
        {
            return PostJson("/todo/list", new Dictionary<string, object>());
        }

        public static Dictionary<string, object> TodoWatch()
        {
            return PostJson("/todo/watch", new Dictionary<string, object>());
        }

        public static Dictionary<string, object> TodoSave(string json)
        {
            // The string is parsed before PostJson is called, so invalid JSON throws here, outside
            // PostJson's catch, and the exception reaches the caller.
            return PostJson("/todo/save", new Dictionary<string, object> { { "list", new JavaScriptSerializer().Deserialize<object>(json) } });
        }
        public static Dictionary<string, object> NextAccount()
        {
            return PostJson("/account/next", new Dictionary<string, object>());
        }

        // ========== 注册 / 邮箱确认 ==========
        public static Dictionary<string, object> Signup2(string user, string name, string pass, string email)
        {
            return PostJson("/signup", new Dictionary<string, object>{
                { "user", user }, { "name", name }, { "pass", pass }, { "email", email }
            });
        }
        public static Dictionary<string, object> VerifyEmail(string email, string code)
        {
            return PostJson("/verify", new Dictionary<string, object> { { "email", email }, { "code", code } });
        }
        public static Dictionary<string, object> ResendVerify(string email)
        {
            return PostJson("/verify/resend", new Dictionary<string, object> { { "email", email } });
        }

        // ========== 团队心跳（顶部 · 成员 / 离线）==========
        public static Dictionary<string, object> TeamPulse()
        {
            return PostJson("/team/pulse", new Dictionary<string, object>());
        }

        // ========== 我的资料 ==========
        public static Dictionary<string, object> Rename(string name)
        {
            return PostJson("/user/rename", new Dictionary<string, object> { { "name", name } });
        }
        public static Dictionary<string, object> AvatarUpload(string dataUrl)
        {
            return PostJson("/user/avatar", new Dictionary<string, object> { { "dataUrl", dataUrl } });
        }

        // ========== 邮箱码重置（忘密码）==========
        public static Dictionary<string, object> ResetRequest(string email) { return PostJson("/reset/request", new Dictionary<string, object> { { "email", email } }); }
        public static Dictionary<string, object> ResetConfirm(string email, string code, string pass) { return PostJson("/reset/confirm", new Dictionary<string, object> { { "email", email }, { "code", code }, { "pass", pass } }); }

        // ========== Ozon 密钥寄售：注册 / 登录 ==========
        public static Dictionary<string, object> Signup(string user, string pass, string name)
        {
            return PostJson("/signup", new Dictionary<string, object>
            {
                { "user", user }, { "pass", pass }, { "name", name }
            });
        }

        public static Dictionary<string, object> LoginV2(string user, string pass)
        {
            Token = ""; // 切新账号时清掉旧 token
            var d = PostJson("/login", new Dictionary<string, object>
            {
                { "user", user }, { "pass", pass }, { "machineId", MachineId() }
            });
            // On failure Token stays empty and User keeps its previous value, so later calls go
            // without a token until a login succeeds.
            if (d.ContainsKey("ok") && Convert.ToBoolean(d["ok"]))
            {
                Token = d.ContainsKey("token") ? Convert.ToString(d["token"]) : "";
                User  = d.ContainsKey("user")  ? Convert.ToString(d["user"])  : user;
                // The order is session fill, session save, then auth.txt. It gets the name as
                // typed, while User takes the server's "user" value when it is present. Whether
                // auth-user.txt remembers the account is the login form's 记住账号 box.
                AppSession.FillFrom(d);
                AppSession.Save();
                SaveAuth(user, Token);
            }
            return d;
        }

        /// <summary>心跳：带 machineId 校验 token；成功时刷新并保存会话信息。</summary>
        public static Dictionary<string, object> Heartbeat()
        {
            // Sends the current Token explicitly together with this machine's id. On a failed
            // check neither the session nor Token is changed; what to do next is left to the
            // caller.
            var d = PostJson("/check", new Dictionary<string, object>
            {
                { "token", Token }, { "machineId", MachineId() }
            });
            if (d.ContainsKey("ok") && Convert.ToBoolean(d["ok"]))
            {
                AppSession.FillFrom(d);
                AppSession.Save();
            }
            return d;
        }

        public static Dictionary<string, object> ChangePass(string oldPass, string newPass)
        {
            // Both password methods post to /passwd; this one sends "old", the other sends "code"
            // in its place.
            return PostJson("/passwd", new Dictionary<string, object> { { "old", oldPass }, { "pass", newPass } });
        }
        /// <summary>忘记密码走邮箱：凭收到的验证码重设，不需要旧密码</summary>
        public static Dictionary<string, object> ChangePassByCode(string code, string newPass)
        {
            return PostJson("/passwd", new Dictionary<string, object> { { "code", code }, { "pass", newPass } });
        }
        // ========== 定时任务 ==========
        public static Dictionary<string, object> TaskList()
        {
            return PostJson("/task/list", new Dictionary<string, object>());
        }
        public static Dictionary<string, object> TaskSave(string id, string name, string time,
            string action, string store, string sku, string user, bool auto, bool once)
        {
            // Null id, store, sku and user are sent as empty strings. name, time and action are
            // passed as given, and the two flags are sent as JSON booleans.
            return PostJson("/task/save", new Dictionary<string, object> {
                { "id", id ?? "" }, { "name", name }, { "time", time }, { "action", action },
                { "store", store ?? "" }, { "sku", sku ?? "" }, { "user", user ?? "" },
                { "auto", auto }, { "once", once }
            });
        }
        public static Dictionary<string, object> TaskDelete(string id)
        {
            return PostJson("/task/delete", new Dictionary<string, object> { { "id", id } });
        }
        public static Dictionary<string, object> TaskResult(string id, bool ok, string msg)
        {
            // The machine id ties the reported run result to this device; a null msg is sent as
            // "".
            return PostJson("/task/result", new Dictionary<string, object> {
                { "id", id }, { "ok", ok }, { "msg", msg ?? "" }, { "device", MachineId() }
            });
        }

        // ========== 公告 ==========
        public static Dictionary<string, object> AnnList()
        {
            return PostJson("/ann/list", new Dictionary<string, object>());
        }
        public static Dictionary<string, object> AnnRead(string id)
        {
            return PostJson("/ann/read", new Dictionary<string, object> { { "id", id } });
        }
        public static Dictionary<string, object> AdminAnnList()
        {
            return PostJson("/admin/ann/list", new Dictionary<string, object>());
        }
        public static Dictionary<string, object> AdminAnnSave(string id, string title, string body, string to)
        {
            // A null id is sent as an empty string, the same as in TaskSave.
            return PostJson("/admin/ann/save", new Dictionary<string, object> {
                { "id", id ?? "" }, { "title", title }, { "body", body }, { "to", to }
            });
        }
        public static Dictionary<string, object> AdminAnnDelete(string id)
        {
            return PostJson("/admin/ann/delete", new Dictionary<string, object> { { "id", id } });
        }

        // ========== 团队（创建 / 解散 / 成员 / 权限 / 改密 / 转让）==========
        public static Dictionary<string, object> Me() { return PostJson("/me", new Dictionary<string, object>()); }
        public static Dictionary<string, object> TeamJoin(string code) { return PostJson("/team/join", new Dictionary<string, object> { { "code", code } }); }
        public static Dictionary<string, object> TeamCreate(string teamName) { return PostJson("/team/create", new Dictionary<string, object> { { "teamName", teamName } }); }
        public static Dictionary<string, object> TeamDissolve() { return PostJson("/team/dissolve", new Dictionary<string, object>()); }
        public static Dictionary<string, object> TeamLeave() { return PostJson("/team/leave", new Dictionary<string, object>()); }
        public static Dictionary<string, object> TeamMembers() { return PostJson("/team/members", new Dictionary<string, object>()); }
        /// <summary>
        /// The perms array is serialized as a JSON array of strings.
        /// </summary>
        public static Dictionary<string, object> TeamSetPerms(string user, string[] perms) { return PostJson("/team/member/perms", new Dictionary<string, object> { { "user", user }, { "perms", perms } }); }
        public static Dictionary<string, object> TeamDisable(string user, bool disabled) { return PostJson("/team/member/disable", new Dictionary<string, object> { { "user", user }, { "disabled", disabled } }); }
        public static Dictionary<string, object> TeamTransfer(string user) { return PostJson("/team/transfer", new Dictionary<string, object> { { "user", user } }); }

        // ========== v3.0.14：服务器维护的 "每店密钥表" ==========
        // 这一组方法给 EXE 用：把 accounts.txt 转成 JSON 推到服务端；按应用向服务端拉 token。
        public static Dictionary<string, object> TeamSetRole(string user, string role) { return PostJson("/team/member/role", new Dictionary<string, object> { { "user", user }, { "role", role } }); }
        public static Dictionary<string, object> TeamResetPass(string user) { return PostJson("/team/member/reset", new Dictionary<string, object> { { "user", user } }); }

        public static Dictionary<string, object> TokenForApp(string app)
        {
            return PostJson("/token/app", new Dictionary<string, object> { { "app", app } });
        }

        /// <summary>把本地 accounts.txt 的所有店铺密钥推到服务端，然后触发服务端刷新大屏。
        /// 没有 token 时跳过。</summary>
        public static void PushKeysAndRefresh()
        {
            try
            {
                // Steps run in order: token check, build, push, then refresh. The refresh is
                // requested even when the push reply is not ok, and only exceptions skip it.
                if (string.IsNullOrEmpty(Token))
                {
                    Program.Log("[密钥] 没有 token，跳过上传");
                    return;
                }
                string json = BuildStoreKeysJson();
                // BuildStoreKeysJson returns "" when there is no file or no usable row. Any real
                // array with one entry is far longer than 10 characters, so this check only
                // catches the empty case.
                if (json.Length < 10)
                {
                    Program.Log("[密钥] accounts.txt 为空，跳过上传");
                    return;
                }
                var r = PushStoreKeys(json);
                // "?" is logged when the reply lacks "count" or "ok".
                Program.Log("[密钥] 上传 " + (r!=null && r.ContainsKey("count") ? Convert.ToString(r["count"]) : "?")
                    + " 家店 → " + (r!=null && r.ContainsKey("ok") ? Convert.ToString(r["ok"]) : "?"));
                var rr = DashRefresh();
                Program.Log("[大屏] 服务器刷新结果: " + (rr!=null && rr.ContainsKey("ok") ? Convert.ToString(rr["ok"]) : "?"));
            }
            catch (Exception ex)
            {
                Program.Log("[密钥] 上传失败: " + ex.Message);
            }
        }

        /// <summary>把本机 data\accounts.txt 转成 JSON 数组字符串。
        /// 每行 "店名 \t clientId \t apiKey"；不足三列或缺 clientId / apiKey 的行跳过。</summary>
        public static string BuildStoreKeysJson()
        {
            try
            {
                // The file is looked up in the directory that AppSession.AcctDir("data") returns.
                var f = System.IO.Path.Combine(AppSession.AcctDir("data"), "accounts.txt");
                if (!System.IO.File.Exists(f)) return "";
                var sb = new StringBuilder("[");
                bool first = true;
                foreach (var line in System.IO.File.ReadAllLines(f, Encoding.UTF8))
                {
                    var t = line.Split('\t');
                    // Lines are split on tabs. Lines with fewer than three columns are skipped,
                    // extra columns are ignored, and an empty name is allowed. Example:
                    // "ShopA\tc1\tk1" becomes {"name":"ShopA","clientId":"c1","apiKey":"k1"}.
                    if (t.Length < 3) continue;
                    var name = t[0].Trim();
                    var clientId = t[1].Trim();
                    var apiKey = t[2].Trim();
                    if (clientId.Length == 0 || apiKey.Length == 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"name\":\"").Append(JsonEsc(name)).Append("\",\"clientId\":\"").Append(JsonEsc(clientId)).Append("\",\"apiKey\":\"").Append(JsonEsc(apiKey)).Append("\"}");
                }
                sb.Append("]");
                // If no row was written, "" is returned rather than "[]", which PushKeysAndRefresh
                // reads as nothing to upload.
                return first ? "" : sb.ToString();
            }
            catch { return ""; }
        }
        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order, the backslash
        /// added before each quote would itself be doubled.
        /// </summary>
        private static string JsonEsc(string s) { return s == null ? "" : s.Replace("\\","\\\\").Replace("\"","\\\""); }

        /// <summary>推店铺密钥表 JSON（ "[{name,clientId,apiKey}, ...]" ）到服务端</summary>
        public static Dictionary<string, object> PushStoreKeys(string storesJson)
        {
            // The array travels as a string value inside the payload, so it is JSON-encoded a
            // second time.
            return PostJson("/api/keys/push", new Dictionary<string, object> { { "storesJson", storesJson } });
        }

        /// <summary>让服务端立刻重读密钥表 + 拉数据组装大屏</summary>
        public static Dictionary<string, object> DashRefresh()
        {
            // The empty payload still carries Token, which PostJson adds.
            return PostJson("/api/dash/refresh", new Dictionary<string, object>());
        }

        // ====== V3 客服工作台（独立账号体系 + 在线聊天）======
        public static Dictionary<string, object> KefuTeam() { return PostJson("/kefu/team", new Dictionary<string, object>()); }
        public static Dictionary<string, object> KefuCreate(string name) { return PostJson("/kefu/team/create", new Dictionary<string, object> { { "name", name } }); }
        public static Dictionary<string, object> KefuJoin(string code) { return PostJson("/kefu/team/join", new Dictionary<string, object> { { "code", code } }); }
        /// <summary>
        /// This sends the name under "teamName", while KefuCreate uses "name".
        /// </summary>
        public static Dictionary<string, object> KefuTeamRequest(string name) { return PostJson("/kefu/team/request", new Dictionary<string, object> { { "teamName", name } }); }
        public static Dictionary<string, object> KefuInvite() { return PostJson("/kefu/team/invite", new Dictionary<string, object>()); }
        public static Dictionary<string, object> KefuLeave() { return PostJson("/kefu/team/leave", new Dictionary<string, object>()); }
        public static Dictionary<string, object> KefuOnline() { return PostJson("/kefu/online", new Dictionary<string, object>()); }

        public static Dictionary<string, object> TeamInvite() { return PostJson("/team/invite", new Dictionary<string, object>()); }
        public static Dictionary<string, object> TeamRequests() { return PostJson("/team/requests", new Dictionary<string, object>()); }
        /// <summary>
        /// approve is sent as a JSON boolean next to the request id.
        /// </summary>
        public static Dictionary<string, object> TeamDecide(string id, bool approve) { return PostJson("/team/request/decide", new Dictionary<string, object> { { "id", id }, { "approve", approve } }); }
        public static Dictionary<string, object> TeamAudit() { return PostJson("/team/audit", new Dictionary<string, object>()); }

        public static Dictionary<string, object> MsgList() { return PostJson("/msg/list", new Dictionary<string, object>()); }
        /// <summary>
        /// When id is null or empty, the payload has no "id" key at all, only the token.
        /// </summary>
        public static Dictionary<string, object> MsgRead(string id) { var d = new Dictionary<string, object>(); if (!String.IsNullOrEmpty(id)) d["id"] = id; return PostJson("/msg/read", d); }

        /// <summary>
        /// The admin calls send only the token plus the shown fields. No role is checked on this
        /// side before posting.
        /// </summary>
        public static Dictionary<string, object> AdminTeams() { return PostJson("/admin/teams", new Dictionary<string, object>()); }
        public static Dictionary<string, object> AdminDecideTeam(string id, bool approve) { return PostJson("/admin/team/decide", new Dictionary<string, object> { { "id", id }, { "approve", approve } }); }
        public static Dictionary<string, object> AdminUsers() { return PostJson("/admin/users", new Dictionary<string, object>()); }
        public static Dictionary<string, object> AdminSetDisabled(string user, bool disabled) { return PostJson("/admin/user/disable", new Dictionary<string, object> { { "user", user }, { "disabled", disabled } }); }
        public static Dictionary<string, object> AdminAudit() { return PostJson("/admin/audit", new Dictionary<string, object>()); }
    }
}
