/*
 * Shows the profit page of the local ui folder in a resizable window filled by a WebView2 control.
 * The form starts fully transparent. On Load it initialises WebView2 with the passed environment,
 * maps a virtual HTTPS host onto the ui folder beside the executable, limits navigation to that
 * page, and fades the window in 260 ms after navigation completes. Startup failures are logged and
 * the window is shown anyway.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
// 「表格」原生主窗口 —— 利润，WebView2 同源渲染
namespace GarviVo
{
    public class ProfitForm : Form
    {
        WebView2 wv;
        CoreWebView2Environment env;
        public ProfitForm(CoreWebView2Environment e)
        {
            env = e;
            Text = "renletor · 表格";
            try { Icon = Icons.App(); } catch {}
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true;   // 可拉伸
            // 开张以 1680×960（比一侧 Excel 略小、屏内可完整显示）完整呈现
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Fits the window inside the primary screen's working area with a 40 px margin, e.g. a
            // 1366×728 area gives 1326×688; below 900×520 MinimumSize still wins.
            Width  = Math.Min(1680, wa.Width - 40);
            Height = Math.Min(960,  wa.Height - 40);
            MinimumSize = new Size(900, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(245,240,228);
            Font = new Font("Microsoft YaHei", 9f);
            wv = new WebView2 { Dock = DockStyle.Fill, BackColor = Color.White };
            Controls.Add(wv);
            Load += async (s,e2) => {
                try {
                    await wv.EnsureCoreWebView2Async(env);
                    wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    wv.CoreWebView2.SetVirtualHostNameToFolderMapping("talbevel.local", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui"), CoreWebView2HostResourceAccessKind.Allow);
                    // Cancels every navigation whose URI lacks the index page path, so links
                    // inside the page cannot leave it.
                    wv.CoreWebView2.NavigationStarting += (ss,ee)=>{ if(ee.Uri.IndexOf("talbevel.local/index.html")<0) ee.Cancel=true; };
                    // 导航暂时留白，加载完再淡入，弱化切换闪烁
                    wv.CoreWebView2.Navigate("https://talbevel.local/index.html?p=profit&compact=1&v=" + DateTime.Now.Ticks);
                    wv.CoreWebView2.NavigationCompleted += (ss, cc) => { var t=new Timer(); t.Interval=260; t.Tick+=(s2,ee2)=>{ t.Stop(); t.Dispose(); try{Opacity=1;}catch{} }; t.Start(); };
                } catch(Exception ex) { Program.Log("[利润窗口] 打开失败: "+ex.Message); try{Opacity=1;}catch{} }
            };
            Opacity = 0;   // 先留白，待内容加载完再淡入
        }
    }
}
