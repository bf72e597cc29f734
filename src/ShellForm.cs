using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GarviVo
{
    // 工作台：顶部条（团队心跳） + 每店一个标签页（各用自己的浏览器画像）
    public partial class ShellForm : Form
    {
        Task<CoreWebView2Environment> envTask;
        readonly List<Tab> tabs = new List<Tab>();   // 标签条上的（隐藏的后台页不在这里）
        Tab cur;
        Panel strip, body;
        Label lblPulse;
        Timer beat;
        bool jsLeft = Program.runJs.Length > 0 && Program.cdpStore.Length == 0;   // --js 只在第一页跑一次

        public ShellForm()
        {
            Text = "笙林Ozon工作台 v1.0";
            try { Icon = Icons.App(); } catch { }
            Size = new Size(1280, 820);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);

            body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Controls.Add(body);
            // 标签条：一店一个
            strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, BackColor = Color.White, Padding = new Padding(8, 4, 0, 0), WrapContents = false };
            Controls.Add(strip);
            // 顶部条：深绿底，左标志，中间团队成员在线，右边实拍图
            Panel top = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Ui.Deep };
            Label mark = new Label { Text = "笙", ForeColor = Ui.Deep, BackColor = Ui.Cream, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Size = new Size(30, 30), Location = new Point(14, 9) };
            Label brand = new Label { Text = "renletor Ozon 工作台", ForeColor = Color.White, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), AutoSize = true, Location = new Point(52, 13) };
            Label who = new Label { Text = (AppSession.Name.Length > 0 ? AppSession.Name : AppSession.User) + (AppSession.TeamName.Length > 0 ? " · " + AppSession.TeamName : ""), ForeColor = Ui.Cream, AutoSize = true, Location = new Point(230, 16) };
            lblPulse = new Label { Text = "", ForeColor = Color.FromArgb(190, 210, 198), AutoSize = true, Location = new Point(420, 16) };
            top.Controls.AddRange(new Control[] { mark, brand, who, lblPulse });
            Controls.Add(top);
            Button bShots = Ui.Btn("实拍图", top.Width - 100, 9, 88, 30);
            bShots.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bShots.Click += delegate { OpenShots(); };
            top.Controls.Add(bShots);
            Panel line = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(228, 233, 229) };
            Controls.Add(line); line.BringToFront(); body.BringToFront();

            Load += async (s, e) =>
            {
                try
                {
                    var stores = Stores();
                    if (stores.Count == 0) await AddTab("", Program.OzBase, true);
                    foreach (var st in stores) await AddTab(st, Program.OzBase, true);
                    if (Program.openTable) { Program.openTable = false; new ProfitForm(await GetEnv()).Show(); }
                }
                catch (Exception ex) { Program.Log("[工作台] 打开标签失败: " + ex.Message); }
                if (Program.cdpStore.Length > 0) Task.Factory.StartNew(delegate { CdpTest(Program.cdpStore); });
                PromoStartIfAsked();
                beat = new Timer { Interval = 30000 };
                beat.Tick += delegate { Task.Factory.StartNew(Beat); };
                beat.Start();
                Task.Factory.StartNew(Beat);
            };
            FormClosed += delegate { try { beat.Stop(); } catch { } };
        }

        /// <summary>账号的浏览器环境：只建一次，所有标签页共用（画像按店分）。</summary>
        public Task<CoreWebView2Environment> GetEnv()
        {
            if (envTask == null)
                envTask = CoreWebView2Environment.CreateAsync(null, BuyEnv.UserDataFolder(), new CoreWebView2EnvironmentOptions(Extensions.BuildArgs()));
            return envTask;
        }

        /// <summary>开一个用该店画像的页面；show=false 时后台隐藏，不上标签条。</summary>
        public async Task<Tab> AddTab(string store, string url, bool show)
        {
            var env = await GetEnv();
            Tab t = new Tab { Store = store, PendingUrl = url };
            t.View = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            body.Controls.Add(t.View);
            var opts = env.CreateCoreWebView2ControllerOptions();
            opts.ProfileName = BuyEnv.ProfileOf(store);
            opts.IsInPrivateModeEnabled = false;
            await t.View.EnsureCoreWebView2Async(env, opts);
            var web = t.View.CoreWebView2;
            web.Settings.IsStatusBarEnabled = false;
            web.NavigationCompleted += async (s, e) =>
            {
                t.Title = web.DocumentTitle; t.Url = web.Source; t.PendingUrl = "";
                if (show) Strip();
                if (!jsLeft || tabs.Count == 0 || tabs[0] != t) return;
                jsLeft = false;
                try { Program.Log("[js] " + store + " → " + await web.ExecuteScriptAsync(Program.runJs)); }
                catch (Exception ex) { Program.Log("[js] 执行失败: " + ex.Message); }
            };
            if (show) { tabs.Add(t); if (cur == null) Select(t); else Strip(); }
            web.Navigate(url);
            return t;
        }

        /// <summary>标签条上该店的页面，没有返回 null。</summary>
        public Tab FindTab(string store)
        {
            foreach (var t in tabs) if (t.Store == store) return t;
            return null;
        }

        void Select(Tab t)
        {
            cur = t;
            foreach (var x in tabs) x.View.Visible = x == t;
            Strip();
        }

        // 重画标签条：当前页白底深绿字
        void Strip()
        {
            strip.SuspendLayout();
            strip.Controls.Clear();
            foreach (var t in tabs)
            {
                Tab tt = t;
                Button b = new Button { Text = t.Store.Length > 0 ? t.Store : (t.Title.Length > 0 ? t.Title : "Ozon 卖家后台"), AutoSize = true, Height = 28, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 0, 4, 0), Cursor = Cursors.Hand };
                b.FlatAppearance.BorderColor = Color.FromArgb(228, 233, 229);
                b.BackColor = t == cur ? Ui.Deep : Ui.Bg;
                b.ForeColor = t == cur ? Ui.Cream : Color.FromArgb(27, 43, 34);
                b.Click += delegate { Select(tt); };
                strip.Controls.Add(b);
            }
            strip.ResumeLayout();
        }

        // 账号数据目录里的 accounts.txt：一行一个店（店名\tclientId\tapiKey）
        static List<string> Stores()
        {
            var o = new List<string>();
            try
            {
                var f = Path.Combine(AppSession.AcctDir("data"), "accounts.txt");
                if (!File.Exists(f)) return o;
                foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
                {
                    string n = line.Split('\t')[0].Trim();
                    if (n.Length > 0 && !o.Contains(n)) o.Add(n);
                }
            }
            catch { }
            return o;
        }

        // 心跳 + 团队在线；被挤下线就关工作台、账号窗口显示横幅
        internal void Beat()
        {
            try
            {
                var hb = SlApi.Heartbeat();
                bool kicked = hb.ContainsKey("error") && Convert.ToString(hb["error"]) == "kicked";
                var p = kicked ? null : SlApi.TeamPulse();
                BeginInvoke((Action)delegate
                {
                    if (kicked)
                    {
                        Program.Log("[心跳] 账号在别处登录，已被挤下线");
                        Close();
                        if (Program.accountForm != null) Program.accountForm.ShowKicked();
                        return;
                    }
                    if (p.ContainsKey("ok") && Convert.ToBoolean(p["ok"])) lblPulse.Text = PulseText(p);
                });
            }
            catch (Exception ex) { Program.Log("[心跳] 失败: " + ex.Message); }
        }

        // 「成员 3 · 在线 2   ● 张三  ○ 李四 …」
        static string PulseText(Dictionary<string, object> p)
        {
            int n = 0, on = 0;
            var sb = new StringBuilder();
            object mv;
            if (p.TryGetValue("members", out mv) && mv is System.Collections.IEnumerable)
                foreach (object o in (System.Collections.IEnumerable)mv)
                {
                    var m = o as Dictionary<string, object>;
                    if (m == null) continue;
                    bool online = m.ContainsKey("online") && Convert.ToString(m["online"]) == "online";
                    string nm = m.ContainsKey("name") ? Convert.ToString(m["name"]) : "";
                    if (nm.Length == 0 && m.ContainsKey("user")) nm = Convert.ToString(m["user"]);
                    n++; if (online) on++;
                    sb.Append(online ? "  ● " : "  ○ ").Append(nm);
                }
            return "成员 " + n + " · 在线 " + on + "  " + sb;
        }

        // --cdptest：本机 Edge 带调试端口打开 postings 页，读一次页面并截图
        void CdpTest(string store)
        {
            string url = BuyEnv.POSTINGS_URL;
            string r = EdgeCdp.Launch(url);
            Program.Log("[CDP] 启动 Edge → " + r);
            if (r != "ok") return;
            string ws = EdgeCdp.FindTarget(Program.OzonHost);
            Program.Log("[CDP] 页面 → " + (ws.Length > 0 ? ws : "没找到"));
            if (ws.Length == 0) return;
            using (var c = new CdpSession())
            {
                if (!c.Open(ws)) return;
                Program.Log("[CDP] Page.navigate → " + c.Send("Page.navigate", "{\"url\":" + new JavaScriptSerializer().Serialize(url) + "}"));
                System.Threading.Thread.Sleep(3000);   // 等页面加载完
                Program.Log("[CDP] Eval → " + c.Eval(Program.runJs.Length > 0 ? Program.runJs : "document.title", 30000));
                string png = c.Screenshot(0, 0, 1280, 800);
                if (png.Length == 0) { Program.Log("[CDP] 截图失败"); return; }
                string f = Path.Combine(AppSession.DataDir(), "_cdp_" + store + ".png");
                File.WriteAllBytes(f, Convert.FromBase64String(png));
                Program.Log("[CDP] 截图已存 " + f);
            }
        }

        // 当前店的实拍图：一店一个清单文件（数据目录下 shots_店名.txt，一行一张）
        internal string ShotsFile() { return Path.Combine(AppSession.DataDir(), "shots_" + (cur != null ? cur.Store : "") + ".txt"); }

        internal ImageWall OpenShots()
        {
            string f = ShotsFile();
            string[] files = new string[0];
            try { if (File.Exists(f)) files = File.ReadAllLines(f, Encoding.UTF8); } catch { }
            var w = new ImageWall(AppSession.DataDir(), files);
            w.OnChanged += delegate
            {
                try { File.WriteAllLines(f, w.Files, new UTF8Encoding(false)); } catch (Exception ex) { Program.Log("[实拍图] 保存失败: " + ex.Message); }
            };
            w.Show(this);
            return w;
        }
    }
}
