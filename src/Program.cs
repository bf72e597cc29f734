using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace GarviVo
{
    static class Program
    {
        public static string runJs = "";   // --js / --jsfile 指定的脚本
        public static string promoTestStore = "";  // --promotest <店名>
        public static string cdpStore = "";        // --cdptest <店名>
        public static string promoRunStore = "";   // --promorun <店名>
        public static string buyProbe = "";           // --buyprobe <店名>
        public static string buySyncStores = "";      // --buysync "店A,店B"
        public static System.Threading.Mutex instanceMutex = null;
        public static string AppVersion = "1.0.0";
        public static string OzonHost = "seller.mirror.example";

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr FindWindow(string cls, string title);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int cmd);

        // 读 version.txt
        public static string LoadVersion()
        {
            try {
                var p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                if (System.IO.File.Exists(p)) {
                    string v = System.IO.File.ReadAllText(p, System.Text.Encoding.UTF8).Trim();
                    if (System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d+\.\d+\.\d+$")) return v;
                }
            } catch {}
            return "1.0.0";
        }

        public static string OzBase { get { return "https://" + OzonHost; } }

        /// <summary>Ozon 卖家站拼接（带域名）。</summary>
        public static string Oz(string path)
        {
            if (string.IsNullOrEmpty(path)) return OzBase;
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return path;
            if (!path.StartsWith("/")) path = "/" + path;
            return OzBase + path;
        }

        /// <summary>URL 是否属于当前绑定的 Ozon 卖家站</summary>
        public static bool IsSellerUrl(string u)
        {
            if (string.IsNullOrEmpty(u)) return false;
            return u.IndexOf(OzonHost, StringComparison.OrdinalIgnoreCase) >= 0
                || u.IndexOf("seller.ozon.ru", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void LoadOzonHost()
        {
            try {
                var p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ozon-host.txt");
                if (System.IO.File.Exists(p)) {
                    string h = System.IO.File.ReadAllText(p, System.Text.Encoding.UTF8).Trim();
                    h = h.Replace("https://", "").Replace("http://", "").TrimEnd('/');
                    if (h.Length > 3 && h.IndexOf('.') > 0) OzonHost = h;
                }
            } catch {}
            try { Log("[站点] Ozon 域名 = " + OzonHost); } catch {}
        }

        [STAThread]
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Log("UNHANDLED: " + e.ExceptionObject);
            Application.ThreadException += (s, e) =>
                Log("UI: " + e.Exception);

            try {
                try {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    System.Net.ServicePointManager.SecurityProtocol |= (System.Net.SecurityProtocolType)12288; // TLS 1.3
                } catch {}

                // 单实例：已开则拉到前台并退出
                try {
                    bool created;
                    var mutex = new System.Threading.Mutex(true, "SL_SINGLE_INSTANCE", out created);
                    if (!created) {
                        try {
                            string[] titles = { "renletor Ozon 工作台 · 账号中心", "笙林工作台 · 登录", "笙林工作台 · 注册",
                                "笙林Ozon工作台 v1.0" };
                            foreach (var t in titles) {
                                IntPtr w = FindWindow(null, t);
                                if (w != IntPtr.Zero) { ShowWindow(w, 9); SetForegroundWindow(w); break; }
                            }
                        } catch {}
                        return;
                    }
                    instanceMutex = mutex;
                } catch {}

                try { EnsureDesktopShortcut(); } catch {}
                try { AppVersion = LoadVersion(); } catch {}
                try { LoadOzonHost(); } catch {}
                Log("[启动] 版本 v" + AppVersion + "  服务器 " + SlApi.Base + "  目录 " + AppDomain.CurrentDomain.BaseDirectory);
                Application.Idle += (s0, e0) => { try { AutoFitAllForms(); } catch {} };
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                bool extMode = false;
                bool skipLogin = false;
                bool apiTest = false;
                bool sessionMode = false;
                bool regMode = false;
                string[] args = Environment.GetCommandLineArgs();
                for (int iarg = 0; iarg < args.Length; iarg++) {
                    string a0 = args[iarg].Trim().ToLower();
                    if (a0 == "--extensions") extMode = true;
                    if (a0 == "--nologin") skipLogin = true;
                    if (a0 == "--apitest") apiTest = true;
                    if (a0 == "--session") sessionMode = true;
                    if (a0 == "--acctpage") testAcctPage = true;
                    if (a0 == "--table") openTable = true;
                    if (a0 == "--showacct") showAcctHome = true;
                    if (a0 == "--register") { regMode = true; skipLogin = true; }
                    if (a0 == "--js" && iarg + 1 < args.Length) runJs = args[iarg + 1];
                    if (a0 == "--promotest" && iarg + 1 < args.Length) promoTestStore = args[iarg + 1];
                    if (a0 == "--cdptest" && iarg + 1 < args.Length) cdpStore = args[iarg + 1];
                    if (a0 == "--promorun" && iarg + 1 < args.Length) promoRunStore = args[iarg + 1];
                    if (a0 == "--buyprobe" && iarg + 1 < args.Length) buyProbe = args[iarg + 1];
                    if (a0 == "--buysync" && iarg + 1 < args.Length) buySyncStores = args[iarg + 1];
                    if (a0 == "--jsfile" && iarg + 1 < args.Length) {
                        try { runJs = System.IO.File.ReadAllText(args[iarg + 1], System.Text.Encoding.UTF8); }
                        catch (Exception ex) { Log("读 js 失败: " + ex.Message); }
                    }
                }
                if (extMode) {
                    using (var ef = new ExtensionsForm()) Application.Run(ef);
                    return;
                }
                if (buyProbe.Length > 0 || buySyncStores.Length > 0) AppSession.Load();   // 探测 / 同步直接跑：用上次登录那个账号的目录和店铺画像
                if (!string.IsNullOrEmpty(buyProbe)) {
                    BuyProbe.Run(buyProbe);
                    return;
                }
                if (!string.IsNullOrEmpty(buySyncStores)) {
                    var bs = new ShellForm();
                    bs.Opacity = 0;
                    bs.ShowInTaskbar = false;
                    bs.Load += async (s0, e0) => {
                        await System.Threading.Tasks.Task.Delay(1500);
                        bs.BuySyncStart(buySyncStores);
                        for (int i = 0; i < 600 && bs.buyRunning; i++)
                            await System.Threading.Tasks.Task.Delay(1000);
                        Application.Exit();
                    };
                    Application.Run(bs);
                    return;
                }
                if (sessionMode) {
                    AppSession.Load();
                    string _tk, _un;
                    bool _ok;
                    SlApi.LoadAuth(out _un, out _tk, out _ok);
                    if (_ok) { SlApi.Token = _tk; SlApi.User = _un; }
                    try { if (_ok) System.Threading.Tasks.Task.Factory.StartNew(delegate { SlApi.PushKeysAndRefresh(); }); } catch { }
                    try { AppSession.MigrateAcctDirs(); AppSession.MarkBoot(); } catch { }
                    Log("[会话] 已加载 session.json → " + AppSession.User + " / " + AppSession.Role + " / token=" + (_ok ? "有" : "无"));
                }
                if (apiTest) {
                    try {
                        Log("[自检] Base=" + SlApi.Base);
                        var r0 = SlApi.LoginV2("demo_user", "<PASSWORD>");
                        Log("[自检] 登录 demo_user → " + (r0.ContainsKey("ok") && Convert.ToBoolean(r0["ok"]) ? "成功" : "失败 " + (r0.ContainsKey("error") ? Convert.ToString(r0["error"]) : "")));
                        Log("[自检] 会话: user=" + AppSession.User + " name=" + AppSession.Name + " role=" + AppSession.Role
                            + " team=" + AppSession.TeamName + " perms=" + string.Join(",", AppSession.Perms()));
                        Log("[自检] 数据目录: " + AppSession.DataDir());
                        var me = SlApi.Me();
                        Log("[自检] /me → " + (me.ContainsKey("ok") && Convert.ToBoolean(me["ok"]) ? "成功" : "失败"));
                        var hb = SlApi.Heartbeat();
                        Log("[自检] 心跳 → " + (hb.ContainsKey("ok") && Convert.ToBoolean(hb["ok"]) ? "成功 perms=" + string.Join(",", AppSession.Perms()) : "失败"));
                        Log("[自检] 完成");
                    } catch (Exception ex) { Log("[自检] 异常: " + ex.Message); }
                    Application.Exit();
                    return;
                }
                if (regMode) {
                    DialogResult rr = DialogResult.Cancel;
                    using (var reg = new RegisterForm()) rr = reg.ShowDialog();
                    if (rr == DialogResult.Retry) {
                        using (var lf = new LoginForm()) {
                            if (lf.ShowDialog() != DialogResult.OK) { Log("用户取消登录，退出"); return; }
                            Log("已登录账号：" + lf.LoggedUser);
                        }
                    } else if (rr != DialogResult.OK) { Log("用户取消注册，退出"); return; }
                    else Log("注册成功：" + AppSession.User + " / " + AppSession.Name);
                    if (AppSession.ServerV2 && AppSession.Team.Length == 0) {
                        using (var af = new AccountCenterForm()) {
                            if (af.ShowDialog() != DialogResult.OK) { Log("未加入团队，退出"); return; }
                        }
                    }
                } else {
                    if (!skipLogin) {
                        using (LoginForm lg = new LoginForm()) {
                            if (lg.ShowDialog() != DialogResult.OK) { Log("用户取消登录，退出"); return; }
                            Log("已登录账号：" + lg.LoggedUser);
                        }
                    }
                }
                try { AppSession.MigrateAcctDirs(); AppSession.MarkBoot(); } catch {}
                try {
                    string acctBootTag = AppSession.bootTag;
                    if (acctBootTag.Length > 0 && acctBootTag != AppSession.AcctTag()) {
                        Log("[隔离] 账号切换 " + acctBootTag + " → " + AppSession.AcctTag() + "，重启客户端");
                        try { System.Diagnostics.Process.Start(Application.ExecutablePath, "--session"); } catch {}
                        Application.Exit();
                        return;
                    }
                } catch {}
                try { AppSession.LoadPrefs(); } catch {}
                if (AppSession.ServerV2 && AppSession.LoggedIn && AppSession.Team.Length > 0) {
                    var shell = new ShellForm();
                    shellForm = shell;
                    var acctForm = new AccountCenterForm();
                    accountForm = acctForm;
                    acctForm.ShowInTaskbar = true;
                    acctForm.Show();
                    acctForm.WindowState = AppSession.OzonAuto ? FormWindowState.Minimized : FormWindowState.Normal;
                    shell.FormClosed += (s2, e2) => {
                        shellForm = null;
                        if (exiting) return;
                        try {
                            acctForm.Show();
                            acctForm.WindowState = FormWindowState.Normal;
                            acctForm.ShowInTaskbar = true;
                            acctForm.BringToFront();
                            acctForm.Activate();
                        } catch {}
                    };
                    if (AppSession.OzonAuto) { shell.Show(); shell.WindowState = FormWindowState.Maximized; }
                    if (testAcctPage || showAcctHome) { try { acctForm.WindowState = FormWindowState.Normal; acctForm.ShowInTaskbar = true; acctForm.Activate(); } catch { } }
                    Application.Run(acctForm);
                } else if (AppSession.ServerV2 && AppSession.LoggedIn) {
                    var acctForm = new AccountCenterForm();
                    accountForm = acctForm;
                    Application.Run(acctForm);
                } else {
                    Application.Run(new ShellForm());
                }
            } catch (Exception ex) {
                Log("MAIN: " + ex);
                MessageBox.Show(ex.Message, "启动失败");
            }
        }
        public static bool exiting = false;
        public static bool testAcctPage = false;
        public static bool showAcctHome = false;
        public static bool openTable = false;
        public static readonly System.Collections.Generic.Dictionary<string, string> DeadlineByPosting = new System.Collections.Generic.Dictionary<string, string>();
        public static ShellForm shellForm = null;
        public static AccountCenterForm accountForm = null;

        static readonly System.Collections.Generic.List<int> fittedHandles = new System.Collections.Generic.List<int>();
        static void AutoFitAllForms()
        {
            try {
                foreach (Form f in Application.OpenForms) {
                    if (f == null || f.IsDisposed || !f.Visible) continue;
                    int h = 0;
                    try { h = f.Handle.ToInt32(); } catch { continue; }
                    if (fittedHandles.Contains(h)) continue;
                    fittedHandles.Add(h);
                    Ui.Fit(f);
                }
            } catch {}
        }

        static void EnsureDesktopShortcut()
        {
            try {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                string exe = System.IO.Path.Combine(dir, "renletor.exe");
                if (!System.IO.File.Exists(exe)) return;
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (desk.Length == 0) return;
                string lnk = System.IO.Path.Combine(desk, "renletor.lnk");
                string stamp = System.IO.Path.Combine(dir, ".shortcut_done");
                if (System.IO.File.Exists(lnk) || System.IO.File.Exists(stamp)) return;
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                object shell = Activator.CreateInstance(shellType);
                object sc = shellType.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type t = sc.GetType();
                t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
                t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { dir });
                string ico = System.IO.Path.Combine(dir, "app.ico");
                if (System.IO.File.Exists(ico))
                    t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { ico });
                t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "renletor · 账号与工作台" });
                t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
                try { System.IO.File.WriteAllText(stamp, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch {}
                Log("[快捷方式] 已在桌面创建：renletor.lnk");
            } catch (Exception e) { Log("[快捷方式] 创建失败: " + e.Message); }
        }

        public static void Log(string msg)
        {
            try {
                string p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
                System.IO.File.AppendAllText(p, DateTime.Now.ToString("MM-dd HH:mm:ss") + " " + msg + "\r\n");
            } catch {}
        }
    }
}
