// 代替 Microsoft.Web.WebView2 包（非 Windows 构建用）：WinForms 里的 WebView2 控件。
// 页面在无头 chromium 里跑；控件画页面最新的截图，把鼠标点击、滚轮和输入的文字转给页面。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Image shot;
        bool busy;
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 700 };

        /// <summary>EnsureCoreWebView2Async 完成前为 null。</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            // 可见时定时刷新截图（页面自己会变：脚本、动画、异步加载）
            tick.Tick += delegate { if (Visible) Snap(); };
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            CoreWebView2 = await CoreWebView2.Create(environment, controllerOptions, SynchronizationContext.Current);
            Fit();
            CoreWebView2.NavigationCompleted += delegate { if (Visible) Snap(); };
            tick.Start();
        }

        /// <summary>页面视口跟控件一样大，截图 1:1 画上去，鼠标坐标也就不用换算。</summary>
        void Fit()
        {
            if (CoreWebView2 == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            CoreWebView2.Cdp.Call("Emulation.setDeviceMetricsOverride", new { width = ClientSize.Width, height = ClientSize.Height, deviceScaleFactor = 1, mobile = false });
        }

        async void Snap()
        {
            if (busy || CoreWebView2 == null) return;
            busy = true;
            try
            {
                var ms = new MemoryStream();
                // 截图回包可能一直不来（页面正在跳转时）：最多等 3 秒，下一次再截
                var cap = CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                if (await Task.WhenAny(cap, Task.Delay(3000)) == cap && ms.Length > 0 && !IsDisposed)
                {
                    Image old = shot;
                    ms.Position = 0;
                    // 复制一份再画：Mono 下直接画 FromStream 的 PNG 是一片白
                    using (Image png = Image.FromStream(ms)) shot = new Bitmap(png);
                    Invalidate();
                    if (old != null) old.Dispose();
                }
            }
            catch { }
            busy = false;
        }

        /// <summary>转发输入，稍后刷新一次截图让人看到结果。</summary>
        async void Send(string method, object prms)
        {
            if (CoreWebView2 == null) return;
            await CoreWebView2.Cdp.Call(method, prms);
            await Task.Delay(150);
            if (Visible) Snap();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (shot != null) e.Graphics.DrawImage(shot, 0, 0, shot.Width, shot.Height);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }

        void Mouse(string type, MouseEventArgs e)
        {
            Send("Input.dispatchMouseEvent", new { type = type, x = e.X, y = e.Y, button = e.Button == MouseButtons.Right ? "right" : "left", clickCount = 1 });
        }

        protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("mousePressed", e); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e); base.OnMouseUp(e); }
        protected override void OnMouseWheel(MouseEventArgs e) { Send("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta }); }

        protected override bool IsInputKey(Keys k) { return k == Keys.Enter || k == Keys.Back || base.IsInputKey(k); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Back) return;
            string key = e.KeyCode == Keys.Enter ? "Enter" : "Backspace";
            var d = new Dictionary<string, object> { { "type", "rawKeyDown" }, { "key", key }, { "code", key }, { "windowsVirtualKeyCode", (int)e.KeyCode } };
            // 回车带上 "\r" 才会提交表单 / 换行
            if (e.KeyCode == Keys.Enter) { d["type"] = "keyDown"; d["text"] = "\r"; }
            Send("Input.dispatchKeyEvent", d);
            Send("Input.dispatchKeyEvent", new Dictionary<string, object> { { "type", "keyUp" }, { "key", key }, { "code", key }, { "windowsVirtualKeyCode", (int)e.KeyCode } });
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.KeyChar >= ' ') Send("Input.insertText", new { text = e.KeyChar.ToString() });
        }

        /// <summary>关掉它的页面（chromium 本身留到程序退出）。</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tick.Dispose();
                if (CoreWebView2 != null) { try { CoreWebView2.Close(); } catch { } }
                if (shot != null) shot.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
