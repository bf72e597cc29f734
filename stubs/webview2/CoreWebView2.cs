// 代替 Microsoft.Web.WebView2 包（非 Windows 构建用）：Core 命名空间里项目用到的成员。
// 一个 CoreWebView2 = 无头 chromium 里的一个页面（target），经 DevTools 导航、执行脚本、截图、伺服虚拟主机。
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow = 1 }
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions() { }
        public string ProfileName { get; set; }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder, Args;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment
            {
                UserDataFolder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2"),
                Args = options == null ? "" : options.AdditionalBrowserArguments
            });
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2
    {
        internal Cdp Cdp;
        Chromium browser;
        string target;
        SynchronizationContext ui;
        bool loadedOk = true;
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>在该画像的 chromium 里开一个新页面并连上它。ui 为创建控件的 UI 线程，事件都发到那里。</summary>
        internal static async Task<CoreWebView2> Create(CoreWebView2Environment env, CoreWebView2ControllerOptions o, SynchronizationContext ui)
        {
            string profile = o == null || string.IsNullOrEmpty(o.ProfileName) ? "Default" : o.ProfileName;
            Chromium b = await Task.Run(() => Chromium.Get(Path.Combine(env.UserDataFolder, profile), env.Args));
            var p = new Dictionary<string, object> { { "url", "about:blank" }, { "newWindow", true } };
            // 无痕：放进一个新的浏览器上下文，不读写画像里的 cookie/存储
            if (o != null && o.IsInPrivateModeEnabled) p["browserContextId"] = Cdp.Str(await b.Root.Call("Target.createBrowserContext"), "result", "browserContextId");
            string id = Cdp.Str(await b.Root.Call("Target.createTarget", p), "result", "targetId");
            if (id.Length == 0) throw new Exception("chromium 开页面失败");
            var w = new CoreWebView2 { browser = b, target = id, ui = ui };
            w.Cdp = await Cdp.Open("ws://127.0.0.1:" + b.Port + "/devtools/page/" + id);
            w.Cdp.OnEvent = w.OnEvent;
            await w.Cdp.Call("Page.enable");   // 先等它生效：否则新页面换进程时可能漏掉第一次 frameNavigated
            w.EnableFetch();
            return w;
        }

        void Post(Action a) { if (ui != null) ui.Post(delegate { a(); }, null); else a(); }

        void OnEvent(string m, Dictionary<string, object> p)
        {
            if (m == "Fetch.requestPaused") Paused(p);
            else if (m == "Page.frameNavigated" && Cdp.Get(p, "frame", "parentId") == null)
            {
                // 打不开的地址：chromium 换成错误页，Source 仍记原地址
                string bad = Cdp.Str(p, "frame", "unreachableUrl");
                loadedOk = bad.Length == 0;
                Source = loadedOk ? Cdp.Str(p, "frame", "url") : bad;
            }
            else if (m == "Page.navigatedWithinDocument" && Cdp.Str(p, "frameId") == target) Source = Cdp.Str(p, "url");
            else if (m == "Page.loadEventFired") Loaded();
        }

        async void Loaded()
        {
            DocumentTitle = Cdp.Str(await Cdp.Call("Runtime.evaluate", new { expression = "document.title", returnByValue = true }), "result", "result", "value");
            bool ok = loadedOk;
            Post(() => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok }); });
        }

        /// <summary>Fetch 拦到请求：主框架的文档先问 NavigationStarting（可取消），其余直接放行或由映射目录应答。</summary>
        void Paused(Dictionary<string, object> p)
        {
            string id = Cdp.Str(p, "requestId"), url = Cdp.Str(p, "request", "url");
            if (Cdp.Str(p, "resourceType") != "Document" || Cdp.Str(p, "frameId") != target) { Serve(id, url); return; }
            Post(() =>
            {
                var a = new CoreWebView2NavigationStartingEventArgs { Uri = url };
                if (NavigationStarting != null) NavigationStarting(this, a);
                if (!a.Cancel) { Serve(id, url); return; }
                Cdp.Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
                if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false });
            });
        }

        void Serve(string id, string url)
        {
            string dir;
            Uri u = new Uri(url);
            if (!hosts.TryGetValue(u.Host, out dir)) { Cdp.Call("Fetch.continueRequest", new { requestId = id }); return; }
            string f = Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
            bool has = File.Exists(f);
            string ext = Path.GetExtension(f).ToLowerInvariant();
            string type = ext == ".html" || ext == ".htm" ? "text/html; charset=utf-8" : ext == ".js" ? "text/javascript; charset=utf-8"
                : ext == ".css" ? "text/css; charset=utf-8" : ext == ".json" ? "application/json" : ext == ".svg" ? "image/svg+xml"
                : ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".ico" ? "image/x-icon" : "application/octet-stream";
            Cdp.Call("Fetch.fulfillRequest", new
            {
                requestId = id,
                responseCode = has ? 200 : 404,
                responseHeaders = new[] { new { name = "Content-Type", value = type } },
                body = Convert.ToBase64String(has ? File.ReadAllBytes(f) : new byte[0])
            });
        }

        /// <summary>拦截：所有文档请求（给 NavigationStarting）+ 映射主机下的一切请求。</summary>
        void EnableFetch()
        {
            var pats = new List<object> { new { urlPattern = "*", resourceType = "Document" } };
            foreach (string h in hosts.Keys) pats.Add(new { urlPattern = "*://" + h + "/*" });
            Cdp.Call("Fetch.enable", new { patterns = pats });
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
            EnableFetch();
        }

        public void Navigate(string uri) { Cdp.Call("Page.navigate", new { url = uri }); }

        /// <summary>返回值按 WebView2 的样子 JSON 编码：字符串带引号，undefined/异常为 "null"。</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Cdp.Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            var v = Cdp.Get(r, "result", "result") as Dictionary<string, object>;
            if (v == null || Cdp.Get(r, "result", "exceptionDetails") != null || !v.ContainsKey("value")) return "null";
            // JavaScriptSerializer 把 < > & ' 写成 \u003c 等，改回 JSON.stringify 的写法
            return Regex.Replace(Cdp.Js().Serialize(v["value"]), @"(?<=(^|[^\\])(\\\\)*)\\u00(3c|3e|26|27)", m => ((char)Convert.ToInt32(m.Groups[3].Value, 16)).ToString());
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            byte[] b = Convert.FromBase64String(Cdp.Str(await Cdp.Call("Page.captureScreenshot", new { format = "png" }), "result", "data"));
            imageStream.Write(b, 0, b.Length);
        }

        internal void Close()
        {
            browser.Root.Call("Target.closeTarget", new { targetId = target });
            Cdp.Close();
        }
    }
}
