using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GarviVo
{
    // 工作台：顶部条（团队心跳） + 每店一个标签页（各用自己的浏览器画像）
    public class ShellForm : Form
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
                if (IsDisposed) return;   // 标签还没开完窗口就关了：心跳等都不再起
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

        // 重画标签条：当前页深绿底米色字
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

        // 采买同步（--buysync）与报活动（--promotest / --promorun）：都在店自己的画像里开卖家后台
        /// <summary>BuySyncStart 起到最后一家店同步完为 true；--buysync 等它变 false 再退出。</summary>
        public bool buyRunning;

        /// <summary>读当前表格的每一行：货件号、商品、数量、图片、发运截止。返回 JSON 数组串。</summary>
        const string ROWS_JS = @"
(function(){
  function tx(e){return e?((e.innerText||e.textContent||'')+'').replace(/\s+/g,' ').trim():'';}
  return JSON.stringify([].map.call(document.querySelectorAll('table tbody tr'),function(r){
    var d=r.querySelector('[data-widget*=""orderDetails""]')||r, im=d.querySelector('img'), sp=d.querySelector('span'), m=/^(\d+)\s*(件|шт)/.exec(tx(sp&&sp.nextElementSibling));
    return {posting:tx(d.querySelector('a')),product:tx(sp),qty:m?+m[1]:1,
      image:im?(im.getAttribute('src')||''):'',deadline:tx(r.querySelector('[data-widget*=""shipmentDateLogistic""]'))};
  }).filter(function(o){return o.posting;}));
})()";

        /// <summary>
        /// 活动页：还没进活动（没勾）的行，活动价改成该行允许的最高价再勾选；读不到最高价的算失败。
        /// 已勾的行跳过，所以重跑一遍就是只重试失败行。
        /// </summary>
        const string PROMO_JS = @"
(function(){
  var o={chk:0,price:0,fail:0,bad:[]};
  [].forEach.call(document.querySelectorAll('table tbody tr'),function(r){
    var cb=r.querySelector('input[type=checkbox]'), pp=r.querySelector('input.pp'), mx=r.querySelector('.max');
    if(!cb||cb.checked) return;
    var v=parseFloat(((mx&&mx.innerText)||'').replace(/[^\d.]/g,''));
    if(!pp||!(v>0)){ o.fail++; o.bad.push(((r.children[1]||r).innerText||'').trim()); return; }
    if(parseFloat(pp.value)!==v){ pp.value=String(v); pp.dispatchEvent(new Event('input',{bubbles:true})); o.price++; }
    cb.click(); if(cb.checked) o.chk++;
  });
  o.bad=o.bad.join('、');
  return JSON.stringify(o);
})()";

        // 等页面出来：sel 命中返回 ok，出现密码框（登录页）返回 signin，30 秒没等到返回空
        static async Task<string> Wait(CoreWebView2 web, string sel)
        {
            for (int i = 0; i < 60; i++)
            {
                await Task.Delay(500);
                string r = "";
                try { r = await web.ExecuteScriptAsync("window.__old||document.readyState!='complete'?'':document.querySelector('input[type=password]')?'signin':document.querySelector('" + sel + "')?'ok':''"); } catch { }
                if (r == "\"ok\"" || r == "\"signin\"") return r.Trim('"');
            }
            return "";
        }

        // 旧页先打记号再跳，免得把还没换掉的旧页当成新页
        static async Task<string> Go(CoreWebView2 web, string url, string sel)
        {
            try { await web.ExecuteScriptAsync("window.__old=1"); } catch { }
            web.Navigate(url);
            return await Wait(web, sel);
        }

        // ---------------- 采买同步 ----------------
        public void BuySyncStart(string storesCsv)
        {
            buyRunning = true;
            BuySync(storesCsv);
        }

        async void BuySync(string storesCsv)
        {
            try
            {
                // 命令行直接跑时还没登录：用本地保存的 token
                if (SlApi.Token.Length == 0) { string u, tk; bool ok; SlApi.LoadAuth(out u, out tk, out ok); if (ok) { SlApi.Token = tk; SlApi.User = u; } }
                foreach (string s in storesCsv.Split(','))
                {
                    string store = s.Trim();
                    if (store.Length == 0) continue;
                    Tab t = null;
                    try
                    {
                        t = await AddTab(store, BuyEnv.POSTINGS_URL, false);
                        var web = t.View.CoreWebView2;
                        string st = await Wait(web, "button[data-postings-onboarding-id]");
                        if (st != "ok") { Program.Log("[采买同步] " + store + (st == "signin" ? " 未登录卖家后台，跳过" : " 货件页没打开，跳过")); continue; }
                        string c = await web.ExecuteScriptAsync(BuyProbe.CLICK_WAITING_JS);
                        if (c.IndexOf("clicked") < 0) { Program.Log("[采买同步] " + store + " 没找到「等待备货」，跳过"); continue; }
                        await Task.Delay(1500);
                        var js = new JavaScriptSerializer();
                        var rows = js.Deserialize<List<Dictionary<string, object>>>(js.Deserialize<string>(await web.ExecuteScriptAsync(ROWS_JS)));
                        foreach (var r in rows) Program.DeadlineByPosting[Convert.ToString(r["posting"])] = Convert.ToString(r["deadline"]);
                        int added = await Task.Factory.StartNew(() => TodoAdd(store, rows));
                        Program.Log("[采买同步] " + store + " 等待备货 " + rows.Count + " 单，待办新加 " + added + " 条");
                    }
                    catch (Exception ex) { Program.Log("[采买同步] " + store + " 失败: " + ex.Message); }
                    finally { try { if (t != null) { body.Controls.Remove(t.View); t.View.Dispose(); } } catch { } }
                }
            }
            finally { buyRunning = false; }
        }

        // 团队待办里还没有的货件各加一条（store/posting/product/qty/image/deadline/done），返回新加条数
        static int TodoAdd(string store, List<Dictionary<string, object>> rows)
        {
            var r = SlApi.TodoGet();
            if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) throw new Exception("读待办失败 " + (r.ContainsKey("error") ? r["error"] : ""));
            var list = new List<object>();
            var have = new HashSet<string>();
            object lv;
            if (r.TryGetValue("list", out lv) && lv is System.Collections.IEnumerable)
                foreach (object o in (System.Collections.IEnumerable)lv)
                {
                    list.Add(o);
                    var d = o as Dictionary<string, object>;
                    if (d != null && d.ContainsKey("posting")) have.Add(Convert.ToString(d["posting"]));
                }
            int n = 0;
            foreach (var x in rows)
            {
                if (!have.Add(Convert.ToString(x["posting"]))) continue;
                list.Add(new Dictionary<string, object> { { "store", store }, { "posting", x["posting"] }, { "product", x["product"] },
                    { "qty", x["qty"] }, { "image", x["image"] }, { "deadline", x["deadline"] }, { "done", false } });
                n++;
            }
            if (n == 0) return 0;
            var sv = SlApi.TodoSave(new JavaScriptSerializer().Serialize(list));
            if (!sv.ContainsKey("ok") || !Convert.ToBoolean(sv["ok"])) throw new Exception("存待办失败 " + (sv.ContainsKey("error") ? sv["error"] : ""));
            return n;
        }

        // ---------------- 报活动 ----------------
        void PromoStartIfAsked()
        {
            string csv = Program.promoRunStore.Length > 0 ? Program.promoRunStore : Program.promoTestStore;
            if (csv.Length > 0) PromoRun(csv, Program.promoRunStore.Length > 0);
        }

        async void PromoRun(string csv, bool submit)
        {
            var term = new PromoTerminal();
            PromoPanel p = term.Promo;
            var hud = new PromoHud(submit ? "报活动" : "报活动 · 试跑（不提交）");
            term.FormClosed += delegate { try { hud.Close(); } catch { } };
            term.Show(this);
            hud.ShowTop(this);
            // 小窗的停止/暂停与面板按钮走同一套状态：小窗点停止/暂停 = 点面板的同一个按钮（按钮文字、面板日志跟着变），停止那一行小窗自己记
            bool hudStop = false;
            hud.OnStop += delegate { if (p.StopRequested) return; hudStop = true; p.Controls.OfType<Button>().First(b => b.Text == "停止").PerformClick(); hudStop = false; };
            // 暂停键排在停止键前面：停止中两个都写「继续」时先找到的是暂停键
            hud.OnPauseToggle += delegate { if (p.Paused != hud.Paused) p.Controls.OfType<Button>().First(b => b.Text == (hud.Paused ? "暂停" : "继续")).PerformClick(); };
            p.OnStop += delegate { if (!hudStop) hud.Append("已请求停止…", 1); };
            p.OnResume += delegate { hud.Append("已恢复继续", 1); };
            p.ResetRun();

            var stores = new List<string>();
            foreach (string s in csv.Split(',')) if (s.Trim().Length > 0) stores.Add(s.Trim());
            int chk = 0, price = 0, fail = 0, retry = 0, done = 0, skip = 0;
            Action<string, int> say = (m, c) => { p.Append(m, c); hud.Append(m, c); };
            Action<string> stat = now => { p.Hint(""); p.Stat(chk, price, fail, retry, now); hud.Stat(chk, price, fail, retry, now); };
            // 暂停或停止时原地等：继续 / OnResume 后接着跑
            Func<Task> gate = async () =>
            {
                while (p.Paused || p.StopRequested)
                {
                    if (hud.Paused != p.Paused) hud.SetPaused(p.Paused);
                    await Task.Delay(300);
                }
                if (hud.Paused) hud.SetPaused(false);
            };
            var js = new JavaScriptSerializer();
            try
            {
                for (int k = 0; k < stores.Count; k++)
                {
                    string store = stores[k];
                    p.SetTitle("报活动·第 " + (k + 1) + " / " + stores.Count + " 家·" + store);
                    await gate();
                    stat("打开 " + store + " 活动页");
                    string url = Program.Oz("/app/highlights"), st;
                    Tab t = FindTab(store);
                    if (t == null) { t = await AddTab(store, url, true); st = await Wait(t.View.CoreWebView2, "#promo"); }
                    else st = await Go(t.View.CoreWebView2, url, "#promo");
                    Select(t);
                    var web = t.View.CoreWebView2;
                    if (st == "signin")
                    {
                        // 没登录：截图给人看，等人工登录后点「重来」，或点「跳过」
                        string f = Path.Combine(Path.GetTempPath(), "promo_" + BuyEnv.ProfileOf(store) + ".png");
                        try { using (var fs = File.Create(f)) await web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs); } catch { }
                        p.ShowShot(f, store + " 未登录卖家后台");
                        p.EnterRetry(store, k == stores.Count - 1);
                        hud.Append(store + " 未登录，等人工处理", 2);
                        stat("等人工：" + store);
                        while (!p.RetryRequested && !p.SkipRequested) await Task.Delay(300);
                        bool again = p.RetryRequested;
                        p.ExitRetry();
                        if (again) k--; else { skip++; hud.Append("跳过 " + store, 1); }
                        continue;
                    }
                    if (st != "ok") { say(store + " 活动页没打开，跳过", 2); skip++; continue; }
                    int bad = 0, f0 = fail;
                    for (int round = 0; round < 3; round++)
                    {
                        await gate();
                        if (round > 0) { retry++; await Task.Delay(1000); say("重试失败行（第 " + round + " 次）", 1); }
                        var o = js.Deserialize<Dictionary<string, object>>(js.Deserialize<string>(await web.ExecuteScriptAsync(PROMO_JS)));
                        chk += (int)o["chk"]; price += (int)o["price"]; bad = (int)o["fail"];
                        fail = f0 + bad;
                        say(store + "：勾选 " + o["chk"] + "，改价 " + o["price"] + (bad > 0 ? "，失败 " + bad + "（" + o["bad"] + "）" : ""), bad > 0 ? 2 : 3);
                        stat(store + " 勾选改价");
                        if (bad == 0) break;
                    }
                    await gate();
                    if (submit)
                    {
                        await web.ExecuteScriptAsync("window.__old=1;document.querySelector('#submit').click()");
                        st = await Wait(web, "#promo");
                        string msg = st == "ok" ? js.Deserialize<string>(await web.ExecuteScriptAsync("((document.querySelector('.msg')||{}).innerText||'')")) : "";
                        say(store + (msg.Length > 0 ? "：" + msg : " 提交后没看到结果"), msg.Length > 0 ? 3 : 2);
                    }
                    else say(store + " 试跑，不提交", 1);
                    done++;
                    stat(store + " 完成");
                }
            }
            catch (Exception ex) { say("报活动出错: " + ex.Message, 2); Program.Log("[报活动] 出错: " + ex.Message); }
            string sum = "共 " + stores.Count + " 家：报完 " + done + "，跳过 " + skip + "；勾选 " + chk + "，改价 " + price + "，失败 " + fail + "，重试 " + retry + (submit ? "" : "（试跑，未提交）");
            p.Finish(sum);
            hud.Append(sum, 3);
            stat("已结束");
            Program.Log("[报活动] " + sum);
        }
    }
}
