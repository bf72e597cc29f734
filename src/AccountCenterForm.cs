/*
 * Builds the signed-in account window: a fixed-size form with a navigation column on the left and
 * a body whose pages are all built up front and switched by ShowPage through their visibility.
 * Server work follows one pattern: a SlApi call runs on a Task.Factory worker, then BeginInvoke
 * returns to the UI thread, which reads the reply's "ok" and "error" keys. FillLocal paints
 * AppSession from local data, and RefreshMe refills it from the Me reply, saves it and repaints
 * the labels, the team page and the owner entry. Logout, closing, being kicked and a password
 * change each set Program.exiting and clear AppSession and SlApi auth.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarviVo
{
    /// <summary>
    /// Most page controls are kept in fields so that later replies can rewrite them. The home
    /// card's btnLeave and btnDissolve, the settings btnAvatar and the nav lblVer are not fields.
    /// They are found again by their Name, through Controls.Find or a loop over nav.Controls.
    /// </summary>
    public class AccountCenterForm : Form
    {
        /// <summary>
        /// Holds the page key last passed to ShowPage: "home", "team", "kefu", "acct", "join" or
        /// "create".
        /// </summary>
        string active = "home";
        /// <summary>
        /// Indexes the array with DayOfWeek, whose Sunday value is 0, so the array starts with
        /// Sunday. A Wednesday gives index 3, the fourth entry.
        /// </summary>
        static string WeekCn(DateTime d)
        {
            string[] w = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            return w[(int)d.DayOfWeek];
        }
        public bool EnterWorkbench = false;

        // 笙林后台入口（只有创始人看得见）
        Button btnOwnerPanel = null;
        // 团队页
        Label lblTName, lblTClock, lblTTip, lblTDate, lblTCount;
        Button btnTEnter, btnTAction, btnTJoin;
        Panel teamCard, tmList;

        Panel nav, body;
        Button bHome, bJoin, bCreate, bAcct, bTeam;
        /// <summary>
        /// pillY is the animated top of the nav highlight, and pillTarget is the top it slides
        /// toward. Both start at 90, the top of bHome, so the pill first sits under the home
        /// button. pillTimer is created on the first MovePill call and reused after that.
        /// </summary>
        float pillY = 90;
        int pillTarget = 90;
        System.Windows.Forms.Timer pillTimer = null;
        Panel pHome, pJoin, pCreate, pAcct, pTeam;
        Label lblAccount, lblName, lblRole, lblTeam, lblStatus;
        Label lblPerms, lblMsg;
        Label lblJoinStat, lblCreateStat;
        Label lblEmail, lblMsgCard;
        Label lblTeamRole;
        Label lblRoleBadge; // “平台管理员”金色标签
        PictureBox btnMail;   // 信封按钮
        Label lblHello, lblDate, lblUnread;
        Button btnTInvite, btnTReq;
        // 快手团队页（和 Ozon 团队独立）
        Panel pKefu; Button bKefuNav; Label lblKInfo; Label lblKMsg;
        /// <summary>
        /// Ticks every 3 seconds on the UI thread and calls RefreshKefuState. BuildKefuPage creates
        /// it, and it is stopped and disposed when the form is disposed.
        /// </summary>
        System.Windows.Forms.Timer kefuTimer;
        Button btnKEnter, btnKCreate, btnKJoin, btnKInvite, btnKLeave;
        Button btnOzonAuto, btnKefuAuto;
        /// <summary>
        /// These three fields are static, so they last for the whole process rather than for one
        /// window. A second AccountCenterForm opened after a logout does not auto-launch again or
        /// upload the store keys again, and it still sees a process id stored by an earlier window.
        /// </summary>
        static bool autoLaunchTried = false;
        static bool keysPushed = false;
        /// <summary>
        /// 0 means no known process. KefuAlive resets it to 0 when GetProcessById fails.
        /// RefreshKefuState fills it from the first process found by name while it is 0.
        /// </summary>
        static int launchedKefuPid = 0; // 笙林自己拉起的快手 pid，关窗口时确保一起退
        Label lblKick;
        /// <summary>
        /// This form's own workbench window. OpenWorkbench also stores it in Program.shellForm, and
        /// the FormClosed handler set in OpenWorkbench sets this field back to null.
        /// </summary>
        ShellForm shell = null;

        /// <summary>
        /// LoadMsgs rebuilds msgDetail as plain text of every announcement and notice. ShowMsgList
        /// shows it only when the popup form fails to open.
        /// </summary>
        string msgSummary = "", msgDetail = ""; // 消息区内容
        /// <summary>
        /// The three preview rows on the home message card. LoadMsgs fills them in order, and any
        /// row it does not reach stays hidden.
        /// </summary>
        MsgRow[] msgRows;
        TextBox tCode, tTeamName, tNewPass, tNewPass2, tOldPass, tMailCode, tMailAddr;
        Panel pOld, pMail;
        RadioButton rOld, rMail;
        Label lblMailTip;
        Button btnSendCode;
        PictureBox picAli, picWx;
        Button btnJoin, btnCreate, btnEnter, btnSavePass;

        /// <summary>
        /// Sets a fixed client size, builds the nav column and the body, then builds every page. It
        /// fills the pages from the local session and shows the home page. The calls that wait on
        /// replies run later, from the Shown event.
        /// </summary>
        public AccountCenterForm()
        {
            Text = "renletor  v" + Program.AppVersion; try { Icon = Icons.App(); } catch { }
            Size = new Size(980, 660);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9.0f);
            // The client height is 520 + 113 = 633. The nav, its separator and the body all take
            // this height when they are sized below, and their anchors keep them matched to the
            // form.
            ClientSize = new Size(600, 520+ 113);
            this.MinimumSize = new Size(612, 672); // 鼠标拖不动，靠边框控最小
            this.MaximumSize = new Size(612, 672);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            this.DoubleBuffered = true;
            MaximizeBox = false;

            // 左侧导航
            nav = new BufPanel();
            nav.Location = new Point(0, 0);
            nav.Size = new Size(150, ClientSize.Height);
            nav.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            nav.BackColor = Color.White;
            // NavPadPaint draws the sliding highlight on this panel at pillY. MovePill invalidates
            // the strip of the panel that the pill crosses.
            nav.Paint += NavPadPaint;
            // A 1 px divider at x = 149, the last column of the 150-wide nav. It is anchored top
            // and bottom so it stretches with the nav.
            Panel sep = new Panel(); sep.BackColor = Color.FromArgb(228, 233, 229); sep.Location = new Point(149, 0); sep.Size = new Size(1, ClientSize.Height); sep.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left; nav.Controls.Add(sep);
            Controls.Add(nav);

            // renletor logo（30px）
            PictureBox nlogoImg = new PictureBox();
            nlogoImg.SizeMode = PictureBoxSizeMode.Zoom;
            nlogoImg.Size = new Size(30, 30);
            nlogoImg.Location = new Point(18, 18);
            nlogoImg.BackColor = Color.White;
            // Paints a rounded square by joining four quarter arcs of diameter 16 (radius q = 8),
            // one at each corner, and fills it. It then centres one character inside. The box is
            // 30 x 30, so x2 and y2 are both 29.
            nlogoImg.Paint += delegate(object s3, PaintEventArgs e3)
            { Graphics g = e3.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
             using (var gp = new GraphicsPath()) { int q = 8, x2 = nlogoImg.Width - 1, y2 = nlogoImg.Height - 1; gp.AddArc(0, 0, q * 2, q * 2, 180, 90); gp.AddArc(x2 - q * 2, 0, q * 2, q * 2, 270, 90); gp.AddArc(x2 - q * 2, y2 - q * 2, q * 2, q * 2, 0, 90); gp.AddArc(0, y2 - q * 2, q * 2, q * 2, 90, 90); gp.CloseFigure(); using (var br = new SolidBrush(Ui.Deep)) g.FillPath(br, gp); }
             using (var lf = new Font("Microsoft YaHei", 11, FontStyle.Bold)) TextRenderer.DrawText(g, "笙", lf, nlogoImg.ClientRectangle, Ui.Cream, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); };
            nav.Controls.Add(nlogoImg);
            // glogo has the same position and size as the painted box but is hidden a few lines
            // down, so only the painted version shows.
            Label glogo = new Label();
            glogo.Text = "笙"; glogo.ForeColor = Ui.Cream;
            glogo.BackColor = Ui.Deep;
            glogo.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
            glogo.TextAlign = ContentAlignment.MiddleCenter;
            glogo.Size = new Size(30, 30);
            glogo.Location = new Point(18, 18);
            nav.Controls.Add(glogo); glogo.Visible = false;
            Label brand = new Label();
            brand.Text = "renletor Ozon";
            brand.ForeColor = Color.FromArgb(27, 43, 34);
            brand.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
            brand.AutoSize = true;
            brand.Location = new Point(56, 17);
            brand.BackColor = Color.White;
            nav.Controls.Add(brand);
            Label brand2 = new Label();
            brand2.Text = "账号与团队";
            brand2.ForeColor = Ui.Gray;
            brand2.Font = new Font("Microsoft YaHei", 8.5f);
            brand2.AutoSize = true;
            brand2.Location = new Point(58, 40);
            brand2.BackColor = Color.White;
            nav.Controls.Add(brand2);

            Label sec = new Label();
            sec.Text = "导航";
            sec.ForeColor = Ui.Gray;
            sec.Font = new Font("Microsoft YaHei", 8.0f);
            sec.AutoSize = true;
            sec.Location = new Point(20, 66);
            sec.BackColor = Color.White;
            nav.Controls.Add(sec);

            // Nav entries are 44 px tall and spaced 44 px apart, at tops 90, 134, 178, 222 and
            // 266. bHome's top of 90 is where the pill starts.
            bHome = NavBtn("我的主页", 90); ((NavButton)bHome).DotStyle = true;
            bHome.Click += delegate { ShowPage("home"); };
            nav.Controls.Add(bHome);

            // Ozon团队（第二个）
            bTeam = NavBtn("Ozon团队", 134); ((NavButton)bTeam).DotStyle = true;
            // bTeam is created here but added to nav after the kefu and table buttons. Its top of
            // 134 places it second in the column whatever the add order.
            bTeam.Click += delegate { ShowPage("team"); };
            // 表格入口（隐藏）；快手团队占第三个位置
            Button bTableNav = NavBtn("表格", 178); ((NavButton)bTableNav).DotStyle = true; bKefuNav = NavBtn("快手团队", 178); ((NavButton)bKefuNav).DotStyle = true; bKefuNav.Click += delegate { ShowPage("kefu"); }; nav.Controls.Add(bKefuNav); bTableNav.Visible = false;
            bTableNav.Click += delegate { Program.openTable = true; OpenWorkbench(); };
            nav.Controls.Add(bTableNav);

            nav.Controls.Add(bTeam);
            // bJoin and bCreate are hidden and sit on the same spots as bTeam and bKefuNav.
            // bJoin's click leaves the current team when AppSession.Team is set and otherwise
            // opens the join page. FillLocal and RefreshMe switch its caption to match.
            bJoin = NavBtn("加入团队", 134); ((NavButton)bJoin).DotStyle = true; bJoin.Visible = false;
            bJoin.Click += delegate { if (AppSession.Team.Length > 0) DoLeaveTeam(); else ShowPage("join"); };
            nav.Controls.Add(bJoin);
            bCreate = NavBtn("创建团队", 178); ((NavButton)bCreate).DotStyle = true; bCreate.Visible = false;
            bCreate.Click += delegate { ShowPage("create"); };
            nav.Controls.Add(bCreate);
            bAcct = NavBtn("设置", 222); ((NavButton)bAcct).DotStyle = true;
            bAcct.Click += delegate { ShowPage("acct"); };
            nav.Controls.Add(bAcct);
            Button bLogout = NavBtn("退出登录", 266); ((NavButton)bLogout).DotStyle = true;
            // Logout clears the session and auth and closes with DialogResult.Cancel. exiting is
            // set first for the same reason as in OnFormClosing, and it tells OnFormClosing the
            // user has already confirmed.
            bLogout.Click += delegate
            {
                if (!ConfirmDialog.Ask(this, "退出登录", "确定退出登录？退出后需要重新输入密码。", true)) return;
                Program.exiting = true;
                AppSession.Clear();
                SlApi.ClearAuth();
                DialogResult = DialogResult.Cancel; Close();
            };
            nav.Controls.Add(bLogout);

            body = new Panel();
            body.Location = new Point(150, 0);
            body.Size = new Size(ClientSize.Width - 150, ClientSize.Height);
            body.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            body.BackColor = Ui.Bg;
            Controls.Add(body);

            // All pages are built into body before FillLocal and ShowPage, because those write to
            // the pages' labels and toggle their visibility. BuildKefuPage also starts the 3 s
            // process poll. The preferences load first: BuildAcct draws the auto-launch toggles
            // from them, and TryAutoLaunchOnce reads them after Shown.
            try { AppSession.LoadPrefs(); } catch { }
            BuildHome();
            BuildJoin();
            BuildCreate();
            BuildAcct();
            BuildTeamPage();
            BuildKefuPage();
            // This call only starts a background upload. The static keysPushed flag limits the
            // upload to the first window of the process.
            try { PushStoreKeysOnce(); } catch { }
            // Fills the pages from the session already held locally, so they show real values
            // before any reply arrives. RefreshMe overwrites them later.
            FillLocal();
            ShowPage("home");
            Shown += delegate
            {
                // These calls wait for Shown because each refresh ends in BeginInvoke, which needs
                // a window handle. The handle exists once the form is shown. ShowPage("home") runs
                // again here because the nav buttons report Visible as false until the form is
                // shown, so the constructor's call could not move the pill.
                ShowPage("home"); BuildOwnerEntry(); RefreshMe(); CheckVersion(); LoadMsgs();
                // BeginInvoke queues TryAutoLaunchOnce behind the Shown handler, so the account
                // window finishes appearing before an auto-opened workbench minimizes it.
                try { this.BeginInvoke((Action)TryAutoLaunchOnce); } catch { }
                // When Program.testAcctPage is set, the settings page replaces the home page right
                // after start-up.
                try { if (Program.testAcctPage) ShowPage("acct"); } catch { }
                try { LoadMyAvatar(); } catch { }
            };
        }

        /// <summary>
        /// Adds the admin-panel button at the foot of the nav, only for role "owner" and only once.
        /// The null check turns the repeat call from every successful RefreshMe into a no-op. The
        /// button is nav.Width - 30 wide, 38 tall and placed 74 px above the nav bottom. Its
        /// bottom-left anchor keeps that gap, which puts it just above the version label.
        /// </summary>
        void BuildOwnerEntry()
        {
            if (AppSession.Role != "owner") return;       // 只有总管理员看得见
            if (btnOwnerPanel != null) return;            // 已经建过
            btnOwnerPanel = Ui.Btn("笙林后台", 0, 0, nav.Width - 30, 38, false);
            btnOwnerPanel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | AnchorStyles.Left;
            btnOwnerPanel.Location = new System.Drawing.Point(20, nav.Height - 74);
            btnOwnerPanel.Click += delegate
            {
                try
                {
                    // The panel opens modally and is disposed when it returns. Any exception from
                    // creating or showing it becomes a message showing the exception text.
                    using (var p = new OwnerPanelForm()) p.ShowDialog(this);
                }
                catch (Exception ex)
                { MessageBox.Show("打开失败：" + ex.Message, "renletor"); }
            };
            nav.Controls.Add(btnOwnerPanel);
            btnOwnerPanel.BringToFront();
        }

        /// <summary>
        /// Builds one NavButton in light and pill mode at x = 0 and the given top. Callers set
        /// DotStyle, wire Click and add the button to nav.
        /// </summary>
        Button NavBtn(string text, int y)
        {
            NavButton b = new NavButton(); b.LightMode = true; b.PillMode = true; b.Text = text; b.Location = new Point(0, y); b.Size = new Size(210, 44); // 圆角胶囊效果
            return b;
        }
        /// <summary>
        /// Returns a white RoundPanel with the given bounds. Callers add it to a parent and may
        /// change its anchors or width.
        /// </summary>
        RoundPanel Card(int x, int y, int w, int h)
        {
            return new RoundPanel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Color.White };
        }

        /// <summary>
        /// Builds the home page: a top bar with the mail button, a greeting with an avatar, a live
        /// clock, the account card, and a hidden team card that still owns buttons looked up by
        /// name. It also builds the message card with three preview rows and the version label,
        /// which goes into nav.
        /// </summary>
        void BuildHome()
        {
            pHome = new Panel();
            pHome.Dock = DockStyle.Fill;
            pHome.BackColor = Ui.Bg;
            body.Controls.Add(pHome);

            // W is the layout width for the cards and never drops below 620. With a body 450 wide,
            // W = 402 and is raised to 620. Then half = (620 - 16) / 2 = 302, and the team card
            // gets 620 - 302 - 16 = 302.
            int W = body.ClientSize.Width - 48;      // 可用总宽度
            if (W < 620) W = 620;

            // 顶部栏
            Panel top = new Panel { Location = new Point(0, 0), Size = new Size(body.ClientSize.Width, 52), BackColor = Color.White, Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right) };
            // Draws a 1 px divider along the top bar's bottom edge on every paint.
            top.Paint += delegate(object s2, PaintEventArgs e2) { using (Pen lp = new Pen(Color.FromArgb(228, 233, 229))) e2.Graphics.DrawLine(lp, 0, top.Height - 1, top.Width, top.Height - 1); };
            pHome.Controls.Add(top);
            Label tt = new Label(); tt.Text = "我的主页"; tt.Font = new Font("Microsoft YaHei", 11.5f, FontStyle.Bold); tt.ForeColor = Color.FromArgb(27, 43, 34); tt.AutoSize = true; tt.Location = new Point(22, 16); tt.BackColor = Color.White; top.Controls.Add(tt);
            Label td = new Label(); td.Text = "账号 · 团队 · 消息"; td.Font = new Font("Microsoft YaHei", 8.5f); td.ForeColor = Ui.Gray; td.AutoSize = true; td.Location = new Point(96, 19); td.BackColor = Color.White; top.Controls.Add(td);
            // 右上：头像按钮（隐藏）+ 信箱
            RoundAvatar hAv = new RoundAvatar();
            hAv.Initial = AppSession.Name.Length > 0 ? AppSession.Name.Substring(0, 1) : "笙";
            hAv.Size = new Size(40, 40);
            // The header avatar is hidden, but SetAllAvatars still reaches it, because it walks
            // every RoundAvatar under the form.
            hAv.Anchor = AnchorStyles.Top | AnchorStyles.Right; hAv.Location = new Point(body.ClientSize.Width - 58, 10); hAv.Visible = false; top.Controls.Add(hAv);

            // The 48 x 36 rounded box and the envelope inside it both open ShowMsgList, so a click
            // on the border or on the icon does the same thing.
            RoundPanel mailBox = new RoundPanel(); mailBox.Name = "mailBox"; mailBox.Fill = Color.White; mailBox.Line = Color.FromArgb(219, 226, 221); mailBox.Radius = 9; mailBox.Size = new Size(48, 36); mailBox.Anchor = AnchorStyles.Top | AnchorStyles.Right; mailBox.Location = new Point(body.ClientSize.Width - 66, 10); mailBox.Cursor = Cursors.Hand; mailBox.Click += delegate { ShowMsgList(); }; top.Controls.Add(mailBox);
            btnMail = new PictureBox(); btnMail.Size = new Size(28, 24); btnMail.BackColor = Color.White; btnMail.Cursor = Cursors.Hand;
            // Draws an envelope on the 28 x 24 box: a 15 x 9 rectangle inset 6 px from the left
            // and 7 px from the top, and two strokes from its top corners to its centre for the
            // flap.
            btnMail.Paint += delegate(object s2, PaintEventArgs e2)
            { Graphics g = e2.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; using (Pen bp = new Pen(Ui.Deep, 1.4f)) { Rectangle rr = new Rectangle(6, 7, btnMail.Width - 13, btnMail.Height - 15); g.DrawRectangle(bp, rr); g.DrawLine(bp, rr.Left, rr.Top, rr.Left + rr.Width / 2, rr.Top + rr.Height / 2); g.DrawLine(bp, rr.Right, rr.Top, rr.Left + rr.Width / 2, rr.Top + rr.Height / 2); } };
            btnMail.Click += delegate { ShowMsgList(); };
            btnMail.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // This first position is replaced once the icon is parented to mailBox below.
            btnMail.Location = new Point(body.ClientSize.Width - 86, 14);
            mailBox.Controls.Add(btnMail);
            // 圆角色块按钮居中（28*24）
            btnMail.Location = new Point((mailBox.Width - 28) / 2, (mailBox.Height - 24) / 2);
            btnMail.Anchor = AnchorStyles.None;

            // 问候
            lblHello = new Label();
            lblHello.Text = "你好"; lblHello.Font = new Font("Microsoft YaHei", 15, FontStyle.Bold);
            // lblHello is AutoSize, so its right edge moves with the name that FillLocal or
            // RefreshMe puts in it. The avatar placed below follows that edge.
            lblHello.ForeColor = Color.FromArgb(27, 43, 34); lblHello.AutoSize = true;
            lblHello.Location = new Point(24, 70); lblHello.BackColor = Ui.Bg; pHome.Controls.Add(lblHello);
            // 统一头像：放在问候语后面（圆形）
            RoundAvatar helloAv = new RoundAvatar();
            helloAv.Name = "helloAv";
            helloAv.Initial = ""; // 没图就不显示字母
            helloAv.Size = new Size(40, 40);
            helloAv.Location = new Point(150, 62);
            helloAv.BackColor = Ui.Bg;
            pHome.Controls.Add(helloAv);
            // 头像跟着名字走（名字变化时重新定位）
            Action placeHelloAv = delegate
            {
                // Places the avatar 10 px right of the greeting and 4 px lower. It runs now, on
                // every page resize and on every change to the greeting text. For example, a
                // greeting at Top 70 whose Right is 130 puts the avatar at (140, 74).
                try { helloAv.Left = lblHello.Right + 10; helloAv.Top = lblHello.Top + 4; }
                catch { }
            };
            pHome.Resize += delegate { placeHelloAv(); };
            lblHello.TextChanged += delegate { placeHelloAv(); };
            placeHelloAv();
            // 日期 + 本地时间
            RoundPanel dWrap = new RoundPanel { Fill = Color.FromArgb(240, 247, 243), Line = Color.FromArgb(224, 236, 229), Radius = 10, Size = new Size(168, 54), Location = new Point(pHome.ClientSize.Width - 196, 62), };
            // The date and time pill is 168 px wide and anchored right, starting 196 px from the
            // page's right edge, so it keeps a 28 px margin as the page width changes.
            dWrap.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pHome.Controls.Add(dWrap);
            Label lblDate2 = new Label();
            lblDate2.Text = DateTime.Now.ToString("yyyy-MM-dd  ") + WeekCn(DateTime.Now);
            lblDate2.Font = new Font("Microsoft YaHei", 8.5f);
            lblDate2.ForeColor = Color.FromArgb(120, 138, 128);
            lblDate2.BackColor = dWrap.Fill;
            lblDate2.AutoSize = true;
            lblDate2.Location = new Point(14, 8); dWrap.Controls.Add(lblDate2);
            Label lblTime2 = new Label();
            lblTime2.Text = DateTime.Now.ToString("HH:mm:ss");
            lblTime2.Font = new Font("Consolas", 15, FontStyle.Bold);
            lblTime2.ForeColor = Color.FromArgb(31, 107, 74);
            lblTime2.BackColor = dWrap.Fill;
            lblTime2.AutoSize = true;
            lblTime2.Location = new Point(12, 24); dWrap.Controls.Add(lblTime2);
            // This Timer is the WinForms one, so Tick runs on the UI thread and can set label text
            // directly. Each tick rewrites both the date with weekday and the time, and the
            // FormClosed handler stops and disposes the timer.
            Timer tclock = new Timer(); tclock.Interval = 1000;
            tclock.Tick += delegate
            {
                try { var n = DateTime.Now; lblDate2.Text = n.ToString("yyyy-MM-dd  ") + WeekCn(n); lblTime2.Text = n.ToString("HH:mm:ss"); } catch { }
            };
            tclock.Start();
            FormClosed += delegate { try { tclock.Stop(); tclock.Dispose(); } catch { } };
            // 兼容旧引用
            lblDate = new Label();
            lblDate.Text = DateTime.Now.ToString("yyyy年M月d日 dddd HH:mm");
            lblDate.Font = new Font("Microsoft YaHei", 8.5f);
            lblDate.ForeColor = Ui.Gray;
            lblDate.AutoSize = true; lblDate.Location = new Point(174, 80);
            lblDate.BackColor = Ui.Bg; pHome.Controls.Add(lblDate); lblDate.Visible = false;

            // half is kept at 280 or more. It sets the team card's width and the width of the
            // value labels on the account card.
            int gap = 16;
            int half = (W - gap) / 2;
            if (half < 280) half = 280;
            // 左卡：我的账号
            RoundPanel ca = Card(20, 128, 380, 268);
            // The account card starts 380 wide. fitCards below resets its width to the page width
            // minus 40.
            ca.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            pHome.Controls.Add(ca);
            // 右卡：我的团队（未加入时占位）
            RoundPanel cb = Card(24 + half + gap, 112, half, 292);
            cb.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The team card starts at x = 24 + half + gap, and its width is then recomputed from
            // W. It is hidden a few lines down, but FillLocal, RefreshMe and DoDissolveTeam still
            // update its lblMsg and buttons.
            cb.Width = W - half - gap;
            pHome.Controls.Add(cb);

            Label ta = new Label(); ta.Text = "我的账号"; ta.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold); ta.ForeColor = Color.FromArgb(27, 43, 34); ta.AutoSize = true; ta.Location = new Point(18, 16); ta.BackColor = Color.White; ca.Controls.Add(ta);

            // 账号 / 账号名 / 角色 / 登录邮箱
            lblAccount = Big(ca, "账号", 18, 52, half - 36);
            // Each Big call adds a caption and a bold value label 34 px below the previous row, at
            // 52, 86, 120, 154 and 188. It returns the value label, which shows a dash until
            // FillLocal fills it.
            lblName = Big(ca, "账号名", 18, 86, half - 36);
            lblRole = Big(ca, "平台角色", 18, 120, half - 36);
            lblTeamRole = Big(ca, "团队角色", 18, 154, half - 36);
            lblEmail = Big(ca, "登录邮箱", 18, 188, half - 36);
            // 「平台管理员」金色标签（只有 owner 可见）
            lblRoleBadge = new Label();
            lblRoleBadge.Text = "平台最高"; lblRoleBadge.Font = new Font("Microsoft YaHei", 8.0f);
            lblRoleBadge.ForeColor = Color.FromArgb(138, 109, 18);
            lblRoleBadge.BackColor = Color.FromArgb(251, 243, 217);
            lblRoleBadge.TextAlign = ContentAlignment.MiddleCenter;
            // The badge sits at (178, 123), level with the platform-role row at y = 120. FillLocal
            // shows it only when the role is "owner".
            lblRoleBadge.Size = new Size(52, 18); lblRoleBadge.Location = new Point(178, 123);
            ca.Controls.Add(lblRoleBadge);

            Button btnPass = Ui.Btn("修改密码", 18, 0, 96, 34, false);
            btnPass.FlatStyle = FlatStyle.Flat; btnPass.FlatAppearance.BorderColor = Color.FromArgb(228, 233, 229);
            btnPass.BackColor = Color.White; btnPass.ForeColor = Color.FromArgb(27, 43, 34); btnPass.Click += delegate { ShowPage("acct"); };
            btnPass.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The card is 268 tall, so Top = 268 - 46 = 222. The bottom anchor keeps that 46 px
            // gap if the card grows.
            btnPass.Top = ca.Height - 46;
            ca.Controls.Add(btnPass);
            Button btnSwitch = Ui.Btn("换绑邮箱", 122, 0, 96, 34, false);
            btnSwitch.FlatStyle = FlatStyle.Flat; btnSwitch.FlatAppearance.BorderColor = Color.FromArgb(228, 233, 229);
            // btnSwitch changes nothing itself. It only shows a message pointing the user to the
            // settings page.
            btnSwitch.BackColor = Color.White; btnSwitch.ForeColor = Color.FromArgb(27, 43, 34); btnSwitch.Click += delegate { MessageBox.Show("换绑邮箱：请到「账号设置」里用邮箱验证码方式修改。", "renletor"); };
            btnSwitch.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnSwitch.Top = ca.Height - 46;
            ca.Controls.Add(btnSwitch);

            // 右卡：团队
            Label tb = new Label(); tb.Text = "我的团队"; tb.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold); tb.ForeColor = Color.FromArgb(27, 43, 34); tb.AutoSize = true; tb.Location = new Point(18, 16); tb.BackColor = Color.White;
            // 团队卡片不显示
            cb.Visible=false;
            // Hidden controls stay in the control tree. Controls.Find with a name and true, as
            // used in FillLocal, RefreshMe and DoDissolveTeam, still finds the buttons added to
            // this hidden card.
            lblMsg = new Label();
            lblMsg.Text = "";
            lblMsg.Font = new Font("Microsoft YaHei", 13, FontStyle.Bold);
            lblMsg.ForeColor = Color.FromArgb(27, 43, 34);
            lblMsg.Location = new Point(18, 58); lblMsg.Size = new Size(cb.Width - 36, 64); lblMsg.BackColor = Color.White; cb.Controls.Add(lblMsg);
            // 右上角时钟（Consolas）
            Label lblClock = new Label(); lblClock.Name = "lblClock";
            lblClock.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss");
            lblClock.Font = new Font("Consolas", 11, FontStyle.Bold); lblClock.ForeColor = Color.FromArgb(31, 107, 74); lblClock.BackColor = Color.FromArgb(240, 247, 243);
            lblClock.TextAlign = ContentAlignment.MiddleCenter;
            lblClock.Size = new Size(196, 30); lblClock.Location = new Point(cb.Width - 214, 14);
            lblClock.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cb.Controls.Add(lblClock);
            // A clock belonging to this card, updated once a second by its own timer. The timer is
            // disposed in FormClosed.
            System.Windows.Forms.Timer clk = new System.Windows.Forms.Timer(); clk.Interval = 1000;
            clk.Tick += delegate
            {
                try { lblClock.Text = DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss"); } catch { }
            };
            clk.Start();
            FormClosed += delegate { try { clk.Stop(); clk.Dispose(); } catch { } };

            btnEnter = Ui.Btn("进入工作台", 18, 0, 120, 34, true);
            btnEnter.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnEnter.Top = cb.Height - 46;
            btnEnter.Click += delegate { OpenWorkbench(); };
            cb.Controls.Add(btnEnter);
            // btnLeave and btnDissolve take the same spot, cb.Width - 112 from the left. FillLocal
            // and RefreshMe show btnLeave only to a member and btnDissolve only to an owner or
            // admin, so at most one is visible. The later bottom-left Anchor assignment is the one
            // that applies.
            Button btnLeave = new Button();
            btnLeave.Name = "btnLeave";
            btnLeave.Text = "退出团队";
            btnLeave.Location = new System.Drawing.Point(cb.Width - 16 - 96, cb.Height - 46);
            btnLeave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnLeave.Size = new System.Drawing.Size(96, 34);
            btnLeave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnLeave.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(235, 214, 210);
            btnLeave.BackColor = System.Drawing.Color.FromArgb(253, 247, 246);
            btnLeave.ForeColor = System.Drawing.Color.FromArgb(176, 58, 46);
            btnLeave.Font = new System.Drawing.Font("Microsoft YaHei", 9F);
            btnLeave.Cursor = System.Windows.Forms.Cursors.Hand;
            btnLeave.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            btnLeave.Click += delegate { DoLeaveTeam(); };
            cb.Controls.Add(btnLeave);

            Button btnDissolve = new Button();
            btnDissolve.Name = "btnDissolve";
            btnDissolve.Text = "解散团队";
            btnDissolve.Location = new System.Drawing.Point(cb.Width - 16 - 96, cb.Height - 46);
            btnDissolve.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnDissolve.Size = new System.Drawing.Size(96, 34);
            btnDissolve.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnDissolve.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(235, 214, 210);
            btnDissolve.BackColor = System.Drawing.Color.FromArgb(253, 247, 246);
            btnDissolve.ForeColor = System.Drawing.Color.FromArgb(176, 58, 46);
            btnDissolve.Font = new System.Drawing.Font("Microsoft YaHei", 9F);
            btnDissolve.Cursor = System.Windows.Forms.Cursors.Hand;
            btnDissolve.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            // The first visibility comes from the local session. FillLocal, called later in the
            // constructor, sets it again by the same rule.
            btnDissolve.Visible = AppSession.Team.Length > 0 && (AppSession.Role == "owner" || AppSession.Role == "admin");
            btnDissolve.Click += delegate { DoDissolveTeam(); };
            cb.Controls.Add(btnDissolve);

            // 左卡：消息
            RoundPanel cc = Card(20, 410, 380, 198); cc.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right); pHome.Controls.Add(cc);
            // 宽度跟着窗口走
            Action fitCards = delegate
            {
                try
                {
                    // Both left-hand cards get the page width minus 40, with a floor of 420, and
                    // their left edge is reset to 20. A page 450 wide gives 410, which is raised
                    // to 420.
                    int w = pHome.ClientSize.Width - 40; if (w < 420) w = 420;
                    ca.Width = w; cc.Width = w;
                    ca.Left = 20; cc.Left = 20;
                }
                catch { }
            };
            pHome.Resize += delegate { fitCards(); };
            fitCards();
            // Writes the body, page and card bounds to the program log once, at build time.
            try { Program.Log("[布局] body=" + body.ClientSize.Width + "x" + body.ClientSize.Height + " home=" + pHome.ClientSize.Width + "x" + pHome.ClientSize.Height + " ca=" + ca.Bounds + " cc=" + cc.Bounds); } catch { }
            Label tc = new Label(); tc.Text = "消息"; tc.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold); tc.ForeColor = Color.FromArgb(27, 43, 34); tc.AutoSize = true; tc.Location = new Point(18, 14); tc.BackColor = Color.White; cc.Controls.Add(tc);
            // The unread badge. LoadMsgs sets it to an unread count or to an all-read label.
            lblUnread = new Label();
            lblUnread.Text = "";
            lblUnread.Font = new Font("Microsoft YaHei", 8.5f);
            lblUnread.ForeColor = Color.FromArgb(31, 107, 74);
            lblUnread.BackColor = Color.FromArgb(233, 242, 236);
            lblUnread.TextAlign = ContentAlignment.MiddleCenter;
            lblUnread.Size = new Size(70, 20);
            lblUnread.Location = new Point(60, 14);
            cc.Controls.Add(lblUnread);

            // 最近 3 条消息（公告 + 通知）
            msgRows = new MsgRow[3];
            // Creates three fixed preview rows 30 px apart, at y = 44, 74 and 104. Each is W - 36
            // wide, which is 584 when W is 620. They start hidden, LoadMsgs shows the ones it
            // fills, and a click on any row opens ShowMsgList.
            for (int i = 0; i < 3; i++)
            {
                MsgRow r = new MsgRow();
                r.Location = new Point(18, 44 + i * 30);
                r.Size = new Size(W - 36, 30);
                r.Visible = false;
                r.Click += delegate { ShowMsgList(); };
                cc.Controls.Add(r);
                msgRows[i] = r;
            }

            // Both buttons on this card open the message list. They sit at the card's bottom right
            // and are anchored there.
            Button btnAllRead = Ui.Btn("全部已读", 0, 0, 92, 30, false);
            btnAllRead.FlatStyle = System.Windows.Forms.FlatStyle.Flat; btnAllRead.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(228, 233, 229); btnAllRead.BackColor = System.Drawing.Color.White; btnAllRead.ForeColor = System.Drawing.Color.FromArgb(27, 43, 34);
            btnAllRead.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnAllRead.Location = new Point(cc.Width - 16 - 92, cc.Height - 16 - 30);
            btnAllRead.Click += delegate
            {
                ShowMsgList();
            };
            cc.Controls.Add(btnAllRead);
            Button btnSeeAll = Ui.Btn("查看全部", 0, 0, 92, 30, false);
            btnSeeAll.FlatStyle = System.Windows.Forms.FlatStyle.Flat; btnSeeAll.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(228, 233, 229); btnSeeAll.BackColor = System.Drawing.Color.White; btnSeeAll.ForeColor = System.Drawing.Color.FromArgb(27, 43, 34);
            btnSeeAll.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSeeAll.Location = new Point(cc.Width - 108, cc.Height - 42);
            btnSeeAll.Click += delegate
            {
                ShowMsgList();
            };
            cc.Controls.Add(btnSeeAll);

            // 版本号放到侧栏左下角
            Label lblVer = new Label();
            // Named "lblVer" so that CheckVersion can find it among nav.Controls. It is built with
            // the home page but belongs to nav.
            lblVer.Name = "lblVer";
            lblVer.Text = "版本 " + Program.AppVersion;
            lblVer.Location = new Point(24, 604);
            lblVer.Size = new Size(300, 20);
            lblVer.ForeColor = Color.FromArgb(120, 134, 126);
            lblVer.Font = new Font("Microsoft YaHei", 8.5f);
            lblVer.BackColor = Ui.Bg;
            lblVer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            nav.Controls.Add(lblVer);
            try
            {
                // 版本号贴在侧栏左下角
                Action placeVer = delegate {
                    try
                    {
                        // Keeps the version label 22 px above the nav bottom. It runs on every nav
                        // resize and once now.
                        lblVer.Top = nav.ClientSize.Height - 22;
                    }
                    catch { }
                };
                nav.Resize += delegate { placeVer(); };
                placeVer();
                // Repositions the owner button only if it already exists at this point.
                if (btnOwnerPanel != null)
                {
                    try { btnOwnerPanel.Location = new System.Drawing.Point(20, nav.Height - 74); }
                    catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Adds a gray caption 84 px wide and a bold value label on one row. The value label starts
        /// 88 px right of x and is w - 88 wide, so with w = 266 it is 178 wide. Returns the value
        /// label so the caller can keep it in a field.
        /// </summary>
        Label Big(Control parent, string title, int x, int y, int w)
        {
            Label t = new Label();
            t.Text = title;
            t.Location = new Point(x, y); t.Size = new Size(84, 24); t.ForeColor = Ui.Gray; t.BackColor = System.Drawing.Color.White;
            parent.Controls.Add(t);
            Label l = new Label();
            l.Text = "—";
            l.Location = new Point(x + 88, y); l.Size = new Size(w - 88, 26);
            l.Font = new System.Drawing.Font("Microsoft YaHei", 10.5f, System.Drawing.FontStyle.Bold);
            l.ForeColor = System.Drawing.Color.FromArgb(30, 50, 40); l.BackColor = System.Drawing.Color.White; l.AutoSize = false;
            parent.Controls.Add(l);
            l.BringToFront();
            return l;
        }

        /// <summary>
        /// Builds the hidden join page: an invite-code box, a submit button wired to DoJoin, and a
        /// status label that DoJoin writes to.
        /// </summary>
        void BuildJoin()
        {
            pJoin = new Panel();
            pJoin.Dock = DockStyle.Fill;
            pJoin.BackColor = Ui.Bg;
            pJoin.Visible = false;
            body.Controls.Add(pJoin);

            RoundPanel ci = Card(24, 20, 700, 300);
            pJoin.Controls.Add(ci);
            Label ti = new Label(); ti.Text = "加入团队"; ti.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold); ti.ForeColor = Color.FromArgb(27, 43, 34); ti.AutoSize = true; ti.Location = new Point(20, 16); ci.Controls.Add(ti);
            Label tip = new Label();
            tip.Text = "向团队管理员要一个邀请码（24 小时内有效，只能用一次），填进来提交申请。\n管理员同意后，你就能进入工作台。";
            tip.Location = new Point(20, 50); tip.Size = new Size(650, 44); tip.ForeColor = Ui.Gray; ci.Controls.Add(tip);

            Label l1 = new Label(); l1.Text = "邀请码"; l1.Location = new Point(20, 108); l1.Size = new Size(60, 24); ci.Controls.Add(l1);
            tCode = new TextBox();
            tCode.Location = new Point(86, 105); tCode.Size = new Size(220, 30);
            tCode.Font = new Font("Consolas", 13, FontStyle.Bold);
            // The box uppercases what is typed. DoJoin also trims and uppercases the code before
            // sending it.
            tCode.CharacterCasing = CharacterCasing.Upper;
            ci.Controls.Add(tCode);
            btnJoin = Ui.Btn("提交申请", 320, 104, 120, 32, true);
            btnJoin.Click += delegate { DoJoin(); };
            ci.Controls.Add(btnJoin);
            lblJoinStat = new Label();
            lblJoinStat.Text = "";
            lblJoinStat.Location = new Point(20, 150); lblJoinStat.Size = new Size(650, 120); lblJoinStat.ForeColor = Ui.Gray;
            ci.Controls.Add(lblJoinStat);
        }

        /// <summary>
        /// Builds the hidden create page: a team-name box, two payment QR images loaded from disk,
        /// a submit button wired to DoCreate and a status label.
        /// </summary>
        void BuildCreate()
        {
            pCreate = new Panel();
            pCreate.Dock = DockStyle.Fill;
            pCreate.BackColor = Ui.Bg;
            pCreate.Visible = false;
            body.Controls.Add(pCreate);

            RoundPanel cc = Card(24, 20, 700, 380);
            pCreate.Controls.Add(cc);
            Label ti = new Label(); ti.Text = "创建团队"; ti.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold); ti.ForeColor = Color.FromArgb(27, 43, 34); ti.AutoSize = true; ti.Location = new Point(20, 16); cc.Controls.Add(ti);
            Label tip = new Label();
            tip.Text = "起一个团队名（例如：renletor、青禾）。扫码付费后提交，管理员确认收款后开通，\n开通后你就是这个团队的管理员，可以邀请成员。";
            tip.Location = new Point(20, 50); tip.Size = new Size(650, 40); tip.ForeColor = Ui.Gray; cc.Controls.Add(tip);

            Label l1 = new Label(); l1.Text = "团队名"; l1.Location = new Point(20, 98); l1.Size = new Size(60, 24); cc.Controls.Add(l1);
            tTeamName = new TextBox(); tTeamName.Location = new Point(86, 95); tTeamName.Size = new Size(240, 28); cc.Controls.Add(tTeamName);

            // 两个二维码，用各自真实的图（img/pay-alipay.png、pay-wechat.png）
            PictureBox pic1 = new PictureBox(); pic1.Location = new Point(30, 140); pic1.Size = new Size(150, 150); pic1.SizeMode = PictureBoxSizeMode.Zoom; pic1.BorderStyle = BorderStyle.FixedSingle; pic1.BackColor = Color.White;
            LoadQr(pic1, "pay-alipay.png");
            cc.Controls.Add(pic1);
            PictureBox pic2 = new PictureBox(); pic2.Location = new Point(196, 140); pic2.Size = new Size(150, 150); pic2.SizeMode = PictureBoxSizeMode.Zoom; pic2.BorderStyle = BorderStyle.FixedSingle; pic2.BackColor = Color.White;
            LoadQr(pic2, "pay-wechat.png");
            cc.Controls.Add(pic2);
            Label la = new Label(); la.Text = "支付宝"; la.Location = new Point(30, 294); la.AutoSize = true; cc.Controls.Add(la);
            Label lb = new Label(); lb.Text = "微信"; lb.Location = new Point(196, 294); lb.AutoSize = true; cc.Controls.Add(lb);
            btnCreate = Ui.Btn("我已付款，提交申请", 380, 200, 190, 38, true);
            btnCreate.Click += delegate { DoCreate(); };
            cc.Controls.Add(btnCreate);
            lblCreateStat = new Label();
            lblCreateStat.Location = new Point(380, 250); lblCreateStat.Size = new Size(300, 100); lblCreateStat.ForeColor = Ui.Gray;
            cc.Controls.Add(lblCreateStat);
        }

        // 加载二维码：读 img 文件夹里的真实文件（没有就保持空白）
        void LoadQr(PictureBox pic, string name)
        {
            try
            {
                // Looks only in the img folder next to the executable. A missing file leaves the
                // box blank, and any load error is swallowed, so a bad image does not stop the
                // page from building.
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", name);
                if (File.Exists(p)) pic.Image = Image.FromFile(p);
            }
            catch { }
        }

        /// <summary>
        /// Builds the team page: a 380-wide card kept centred, holding the team name, tip and
        /// member-count labels and three buttons whose roles RefreshTeamPage changes. The member
        /// list follows below the card.
        /// </summary>
        void BuildTeamPage()
        {
            pTeam = new Panel();
            pTeam.Dock = DockStyle.Fill;
            pTeam.BackColor = Ui.Bg;
            pTeam.Visible = false;
            body.Controls.Add(pTeam);

            // 中间靠上的一张卡（窗口变化时水平居中）
            teamCard = Card(0, 24, 380, 300);
            pTeam.Controls.Add(teamCard);
            Action centerCard = delegate
            {
                // Centres the card but keeps it at least 12 px from the left. A page 450 wide
                // gives (450 - 380) / 2 = 35, and any page under 404 wide gives 12.
                try { teamCard.Left = Math.Max(12, (pTeam.ClientSize.Width - 380) / 2); } catch { }
            };
            pTeam.Resize += delegate { centerCard(); };
            centerCard();

            // 1) 顶部小标题
            Label h0 = new Label();
            h0.Text = "团队";
            h0.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
            h0.ForeColor = Color.FromArgb(130, 145, 137);
            h0.TextAlign = ContentAlignment.MiddleCenter;
            h0.Size = new Size(380, 22); h0.Location = new Point(0, 26);
            teamCard.Controls.Add(h0);
            // 2) 团队名（显示团队名字，不是编号）
            lblTName = new Label();
            lblTName.Text = "";
            lblTName.Font = new Font("Microsoft YaHei", 17, FontStyle.Bold);
            lblTName.ForeColor = Color.FromArgb(27, 43, 34);
            lblTName.TextAlign = ContentAlignment.MiddleCenter;
            lblTName.Size = new Size(380, 38); lblTName.Location = new Point(0, 54);
            teamCard.Controls.Add(lblTName);

            // 3) 日期 + 时间卡片（隐藏）
            RoundPanel dWrap2 = new RoundPanel { Fill = Color.FromArgb(240, 247, 243), Line = Color.FromArgb(224, 236, 229), Radius = 10, Size = new Size(168, 54), Location = new Point(106, 96), };
            // The date and time pill on this card is hidden, but the timer below still updates its
            // labels every second.
            dWrap2.Visible = false;
            teamCard.Controls.Add(dWrap2);
            lblTDate = new Label();
            lblTDate.Text = DateTime.Now.ToString("yyyy-MM-dd  ") + WeekCn(DateTime.Now);
            lblTDate.Font = new Font("Microsoft YaHei", 8.5f);
            lblTDate.ForeColor = Color.FromArgb(120, 138, 128);
            lblTDate.BackColor = dWrap2.Fill;
            lblTDate.AutoSize = true;
            lblTDate.Location = new Point(14, 8); dWrap2.Controls.Add(lblTDate);
            lblTClock = new Label();
            lblTClock.Text = DateTime.Now.ToString("HH:mm:ss");
            lblTClock.Font = new Font("Consolas", 15, FontStyle.Bold);
            lblTClock.ForeColor = Color.FromArgb(31, 107, 74);
            lblTClock.BackColor = dWrap2.Fill;
            lblTClock.AutoSize = true;
            lblTClock.Location = new Point(12, 24); dWrap2.Controls.Add(lblTClock);
            // 每秒刷一次本地时间
            System.Windows.Forms.Timer tk = new System.Windows.Forms.Timer { Interval = 1000 };
            tk.Tick += delegate
            {
                try
                {
                    DateTime n = DateTime.Now;
                    lblTDate.Text = n.ToString("yyyy-MM-dd  ") + WeekCn(n);
                    lblTClock.Text = n.ToString("HH:mm:ss");
                }
                catch { }
            };
            tk.Start();
            FormClosed += delegate { try { tk.Stop(); tk.Dispose(); } catch { } };
            // 4) 小字（例如：还没有加入团队）
            lblTTip = new Label();
            lblTTip.Text = "";
            lblTTip.ForeColor = Color.FromArgb(120, 134, 126);
            lblTTip.TextAlign = ContentAlignment.MiddleCenter;
            lblTTip.Size = new Size(380, 22); lblTTip.Location = new Point(0, 138);
            teamCard.Controls.Add(lblTTip);
            // 5) 成员数量（有团队时显示）
            lblTCount = new Label();
            lblTCount.Text = "";
            lblTCount.Font = new Font("Microsoft YaHei", 9.5f);
            lblTCount.ForeColor = Color.FromArgb(120, 138, 128);
            lblTCount.TextAlign = ContentAlignment.MiddleCenter;
            lblTCount.Size = new Size(380, 22); lblTCount.Location = new Point(0, 158);
            teamCard.Controls.Add(lblTCount);

            // 按钮（横排）
            btnTEnter = new Button();
            btnTEnter.Text = "进入工作台";
            btnTEnter.Size = new Size(140, 40);
            btnTEnter.Location = new Point(44, 196);
            btnTEnter.BackColor = Color.FromArgb(31, 107, 74); btnTEnter.ForeColor = Color.White;
            btnTEnter.FlatStyle = FlatStyle.Flat; btnTEnter.FlatAppearance.BorderSize = 0;
            btnTEnter.Cursor = Cursors.Hand;
            btnTEnter.Click += delegate { OpenWorkbench(); };
            teamCard.Controls.Add(btnTEnter);
            // One button with three jobs, chosen at click time. Without a team it opens the create
            // dialog. With a team, an owner or admin dissolves the team and anyone else leaves it.
            // RefreshTeamPage changes its caption and colours to match.
            btnTAction = new Button();
            btnTAction.Text = "解散团队";
            btnTAction.Size = new Size(140, 40);
            btnTAction.Location = new Point(btnTEnter.Right + 12, 196);
            btnTAction.FlatStyle = FlatStyle.Flat;
            btnTAction.FlatAppearance.BorderColor = Color.FromArgb(235, 214, 210);
            btnTAction.BackColor = Color.FromArgb(253, 247, 246);
            btnTAction.ForeColor = Color.FromArgb(176, 58, 46);
            btnTAction.Cursor = Cursors.Hand;
            btnTAction.Click += delegate
            {
                if (AppSession.Team.Length == 0) { ShowCreateDialog(); return; }
                bool isOwner = AppSession.Role == "owner" || AppSession.Role == "admin";
                if (isOwner) DoDissolveTeam(); else DoLeaveTeam();
            };
            teamCard.Controls.Add(btnTAction);
            // Starts hidden on the same spot as btnTAction. RefreshTeamPage shows it only when
            // there is no team and then places the two buttons side by side.
            btnTJoin = new Button();
            btnTJoin.Text = "加入团队";
            btnTJoin.Size = new Size(140, 40);
            btnTJoin.Location = new Point(btnTEnter.Right + 12, 196);
            btnTJoin.FlatStyle = FlatStyle.Flat;
            btnTJoin.BackColor = Color.FromArgb(246, 243, 236);
            btnTJoin.Cursor = Cursors.Hand;
            btnTJoin.Click += delegate { ShowJoinDialog(); };
            btnTJoin.Visible = false;
            teamCard.Controls.Add(btnTJoin);
            BuildTeamMembers();
        }

        // 团队成员列表
        void BuildTeamMembers()
        {
            // The member list and the invite and requests buttons sit on the page below the card.
            // The two buttons start hidden. RefreshTeamPage shows the list to any team member and
            // the two buttons only to an owner or admin.
            tmList = new RoundPanel(); ((RoundPanel)tmList).Fill = Color.White; ((RoundPanel)tmList).Line = Color.FromArgb(228, 233, 229); tmList.Size = new Size(380, 150); tmList.Location = new Point(20, 328); tmList.BackColor = Color.White;
            pTeam.Controls.Add(tmList);
            btnTInvite = new Button();
            btnTInvite.Text = "邀请成员"; btnTInvite.Size = new Size(120, 34); btnTInvite.Location = new Point(20, 490); btnTInvite.FlatStyle = FlatStyle.Flat; btnTInvite.BackColor = Color.FromArgb(240, 247, 243); btnTInvite.Visible = false;
            btnTInvite.Click += delegate { DoInvite(); };
            pTeam.Controls.Add(btnTInvite);
            btnTReq = new Button();
            btnTReq.Text = "加入申请"; btnTReq.Size = new Size(120, 34); btnTReq.Location = new Point(152, 490); btnTReq.FlatStyle = FlatStyle.Flat; btnTReq.BackColor = Color.FromArgb(240, 247, 243); btnTReq.Visible = false;
            btnTReq.Click += delegate { DoRequests(); };
            pTeam.Controls.Add(btnTReq);
        }

        // 加入申请：逐条问同意 / 拒绝，再一起交给服务器，最后刷新成员列表
        void DoRequests()
        {
            // Fetches pending join requests on a worker, then asks about each one in turn on the
            // UI thread. The button stays disabled until the reply arrives.
            btnTReq.Enabled = false;
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.TeamRequests();
                BeginInvoke((Action)delegate
                {
                    btnTReq.Enabled = true;
                    // A reply whose "ok" is missing or false stops here, showing the reply's error
                    // text.
                    if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) { MessageBox.Show("读取申请失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""), "renletor"); return; }
                    var picks = new List<KeyValuePair<string, bool>>();
                    int n = 0;
                    object lv;
                    // Each item that is a dictionary adds to n and gets one Yes/No/Cancel prompt.
                    // Yes records an approval, No records a rejection and Cancel records nothing.
                    // For example, three requests answered Yes, Cancel, No give n = 3 and two
                    // picks, (id1, true) and (id3, false).
                    if (r.TryGetValue("requests", out lv) && lv is System.Collections.IEnumerable)
                        foreach (object o in (System.Collections.IEnumerable)lv)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            n++;
                            var a = MessageBox.Show(Convert.ToString(d["name"]) + "（" + Convert.ToString(d["user"]) + "）申请加入团队。\n\n是 = 同意，否 = 拒绝，取消 = 先不处理", "renletor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                            if (a != DialogResult.Cancel) picks.Add(new KeyValuePair<string, bool>(Convert.ToString(d["id"]), a == DialogResult.Yes));
                        }
                    // n counts requests shown, not decisions made. The no-requests message
                    // therefore appears only when the list held no dictionaries, and answering
                    // Cancel to all of them still goes on with an empty pick list.
                    if (n == 0) { MessageBox.Show("没有待处理的加入申请。", "renletor"); return; }
                    // Decisions are sent one at a time on a second worker. Each failure adds a
                    // line: three known codes become readable text and other codes are shown raw.
                    Task.Factory.StartNew(delegate
                    {
                        string fails = "";
                        foreach (var pk in picks)
                        {
                            var x = SlApi.TeamDecide(pk.Key, pk.Value);
                            if (x.ContainsKey("ok") && Convert.ToBoolean(x["ok"])) continue;
                            string e = x.ContainsKey("error") ? Convert.ToString(x["error"]) : "";
                            fails += "\n" + (e == "team_full" ? "团队人数已满" : e == "already_in_team" ? "对方已经在别的团队里了" : e == "no_request" ? "这条申请已经处理过了" : e);
                        }
                        // After all decisions are sent, any failures are shown together, and the
                        // member list is refreshed whether or not some failed.
                        BeginInvoke((Action)delegate
                        {
                            if (fails.Length > 0) MessageBox.Show("有申请没处理成功：" + fails, "renletor");
                            RefreshMemberCount();
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Requests a new invite code on a worker. The code is shown only when "ok" is true and the
        /// code is not empty; otherwise the reply's error is shown. The button is re-enabled either
        /// way.
        /// </summary>
        void DoInvite()
        {
            btnTInvite.Enabled = false;
            System.Threading.Tasks.Task.Factory.StartNew(delegate
            {
                var r = SlApi.TeamInvite();
                BeginInvoke((Action)delegate
                {
                    btnTInvite.Enabled = true;
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    string code = r.ContainsKey("code") ? Convert.ToString(r["code"]) : "";
                    if (ok && code.Length > 0) MessageBox.Show("邀请码：" + code + "\n\n24 小时内有效，只能使用一次。\n发给要加入的人，在「加入团队」里填。", "renletor");
                    else MessageBox.Show("生成失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""), "renletor");
                });
            });
        }

        /// <summary>
        /// Reads the member list on a worker and keeps the entries that are dictionaries. On the UI
        /// thread it sets the count label to the full count and rebuilds the list panel with at
        /// most three rows. A reply without a true "ok" leaves the page unchanged, and any
        /// exception is swallowed.
        /// </summary>
        void RefreshMemberCount()
        {
            Task.Factory.StartNew(delegate
            {
                try
                {
                    var r = SlApi.TeamMembers();
                    if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return;
                    var ms = new List<Dictionary<string, object>>();
                    object mv;
                    if (r.TryGetValue("members", out mv) && mv is System.Collections.IEnumerable)
                    {
                        foreach (object e in (System.Collections.IEnumerable)mv)
                        {
                            var d = e as Dictionary<string, object>;
                            if (d != null) ms.Add(d);
                        }
                    }
                    BeginInvoke((Action)delegate
                    {
                        try
                        {
                            if (lblTCount != null) lblTCount.Text = "成员 " + ms.Count + " 人";
                            if (tmList != null)
                            { // 使用团队成员长方形列表
                                // Clearing first makes each refresh replace the previous rows
                                // rather than add to them.
                                tmList.Controls.Clear();
                            tmList.Visible = true;
                            // Rows start at y = 8 and step by 42, so three rows sit at 8, 50 and
                            // 92 and the last one ends inside the 150-high panel. Members beyond
                            // the third are counted but not listed.
                            int my = 8, max = 3, i = 0;
                            foreach (var m in ms)
                            {
                                if (i >= max) break;
                                string nm = m.ContainsKey("name") ? Convert.ToString(m["name"]) : "";
                                string user = m.ContainsKey("user") ? Convert.ToString(m["user"]) : "";
                                string role = m.ContainsKey("role") ? Convert.ToString(m["role"]) : "";
                                // A member counts as online only when its "online" field, read as
                                // text, is exactly "online". A missing field reads as offline.
                                bool online = m.ContainsKey("online") && Convert.ToString(m["online"]) == "online";
                                RoundAvatar av = new RoundAvatar();
                                av.Size = new Size(26, 26); av.Location = new Point(12, my);
                                av.Initial = nm.Length > 0 ? nm.Substring(0,1) : "笙";
                                tmList.Controls.Add(av);
                                Label ln = new Label();
                                ln.Text = nm.Length > 0 ? nm : user;
                                ln.Font = new Font("Microsoft YaHei", 9.5f); ln.ForeColor = Color.FromArgb(27,43,34);
                                ln.AutoSize = true; ln.Location = new Point(46, my + 4);
                                tmList.Controls.Add(ln);
                                Label lo = new Label();
                                lo.Text = online ? "● 在线" : "离线";
                                lo.Font = new Font("Microsoft YaHei", 8.5f);
                                lo.ForeColor = online ? Color.FromArgb(31,150,90) : Color.FromArgb(160,172,165);
                                lo.AutoSize = true; lo.Location = new Point(200, my + 6);
                                tmList.Controls.Add(lo);
                                Label lr = new Label();
                                // Owner and admin both show the creator label. Any other role,
                                // including an empty one, shows as member.
                                lr.Text = (role=="owner" || role=="admin") ? "创建者" : "成员";
                                lr.Font = new Font("Microsoft YaHei", 8.5f);
                                lr.ForeColor = Color.FromArgb(140,154,147);
                                lr.AutoSize = true; lr.Location = new Point(300, my + 6);
                                tmList.Controls.Add(lr);
                                my += 42; i++;
                            }
                                
                            }
                        }
                        catch (Exception ex) { Program.Log("[成员列表] 异常: " + ex.Message); }
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Opens the create dialog for the workbench team. On OK it refreshes the session and tells
        /// the user the request is waiting for payment to be confirmed.
        /// </summary>
        void ShowCreateDialog()
        { using (var dlg=new CreateTeamDialog()) { if (dlg.ShowDialog(this)==DialogResult.OK) { RefreshMe();
              MessageBox.Show("申请已提交，等待老板确认收款后开通。", "renletor");
              } } }


        /// <summary>
        /// Opens the onboarding form used for joining. On OK it refreshes the session.
        /// </summary>
        void ShowJoinDialog()
        { using (var dlg=new OnboardingForm()) { if (dlg.ShowDialog(this)==DialogResult.OK) { RefreshMe();
              } } }


        // 按团队状态刷新“团队”页面
        void RefreshTeamPage()
        {
            try
            {
            // Returns if the team page has not been built. Here owner means team role owner or
            // admin: the list shows for any member, while the invite and requests buttons need
            // that role.
            if (pTeam == null || lblTName == null) return;
            bool has = AppSession.Team.Length > 0;
            bool owner = AppSession.Role=="owner" || AppSession.Role=="admin";
            tmList.Visible = has; btnTInvite.Visible = has && owner; btnTReq.Visible = has && owner;
            // Member rows load only when a team is set. Without a team the list panel is hidden
            // and its old rows are left as they are.
            if (has) RefreshMemberCount();
            if (!has)
            {
                lblTName.Text = "还没有加入团队";
                lblTTip.Text = "创建自己的团队，或用邀请码加入别人的团队";
                lblTCount.Text = "";
                btnTEnter.Visible = false;
                btnTAction.Text = "创建团队";
                // With no team, btnTAction and btnTJoin are centred as a pair: (380 - 280 - 12) /
                // 2 = 44. The action button spans 44 to 184, and the join button starts at 196.
                btnTAction.Location = new Point((teamCard.Width - 280 - 12)/2,196);
                btnTAction.BackColor = Color.FromArgb(31,107,74); btnTAction.ForeColor = Color.White;
                btnTJoin.Visible = true;
                btnTJoin.Location = new Point(btnTAction.Right + 12, 196);
            }
            else
            {
                // With a team, the button becomes dissolve for an owner or admin and leave for
                // anyone else, and it moves back beside the enter button.
                lblTName.Text = AppSession.TeamName;
                lblTTip.Text = "";
                btnTEnter.Visible = true;
                btnTAction.Text = owner ? "解散团队" : "退出团队";
                btnTAction.Location = new Point(btnTEnter.Right + 12, 196);
                btnTAction.BackColor = Color.FromArgb(253, 247, 246);
                btnTAction.ForeColor = Color.FromArgb(176, 58, 46);
                btnTJoin.Visible = false;
            }
            }
            catch { }
        }

        // ===== 笙林快手页（和 Ozon 团队独立，服务端 apps='kefu'）=====
        void BuildKefuPage()
        {
            // Builds the kefu page: an info label, the enter, create, join, invite and leave
            // buttons wired to the Kefu methods, a message line, and the 3-second process poll.
            pKefu = new Panel();
            pKefu.Dock = DockStyle.Fill;
            pKefu.BackColor = Ui.Bg;
            pKefu.Visible = false;
            body.Controls.Add(pKefu);

            RoundPanel ck = Card(20, 16, 420, 300);
            pKefu.Controls.Add(ck);
            Label tk = new Label(); tk.Text = "笙林快手"; tk.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold); tk.ForeColor = Color.FromArgb(27, 43, 34); tk.AutoSize = true; tk.Location = new Point(18, 12); tk.BackColor = Color.White; ck.Controls.Add(tk);
            Label tk2 = new Label(); tk2.Text = "和 Ozon 工作台是两个独立软件，账号共用"; tk2.Font = new Font("Microsoft YaHei", 9f); tk2.ForeColor = Color.FromArgb(140, 152, 145); tk2.AutoSize = true; tk2.Location = new Point(18, 42); tk2.BackColor = Color.White; ck.Controls.Add(tk2);
            lblKInfo = new Label(); lblKInfo.Text = "读取中…"; lblKInfo.Font = new Font("Microsoft YaHei", 10f); lblKInfo.ForeColor = Color.FromArgb(44, 58, 52); lblKInfo.AutoSize = false; lblKInfo.Size = new Size(380, 74); lblKInfo.Location = new Point(18, 72); lblKInfo.BackColor = Color.White; ck.Controls.Add(lblKInfo);

            btnKEnter = Ui.Btn("进入笙林快手", 18, 152, 160, 36, true);
            btnKEnter.Click += delegate { LaunchKefu(); };
            ck.Controls.Add(btnKEnter);
            btnKCreate = Ui.Btn("创建团队", 190, 152, 100, 36, false);
            btnKCreate.Click += delegate { KefuCreateTeam(); };
            ck.Controls.Add(btnKCreate);
            btnKJoin = Ui.Btn("加入团队", 300, 152, 100, 36, false);
            btnKJoin.Click += delegate { KefuJoinTeam(); };
            ck.Controls.Add(btnKJoin);
            btnKInvite = Ui.Btn("邀请码", 18, 200, 100, 34, false);
            btnKInvite.Click += delegate { KefuShowInvite(); };
            ck.Controls.Add(btnKInvite);
            btnKLeave = Ui.Btn("退出团队", 128, 200, 100, 34, false);
            btnKLeave.Click += delegate { KefuLeaveTeam(); };
            ck.Controls.Add(btnKLeave);

            // lblKMsg is shared. The kefu action methods write their results to it, and
            // RefreshKefuState rewrites it with the process state on every poll, so a result text
            // stays only until the next rewrite.
            lblKMsg = new Label(); lblKMsg.Text = ""; lblKMsg.Font = new Font("Microsoft YaHei", 9f); lblKMsg.ForeColor = Color.FromArgb(150, 110, 60); lblKMsg.AutoSize = false; lblKMsg.Size = new Size(380, 40); lblKMsg.Location = new Point(18, 244); lblKMsg.BackColor = Color.White; ck.Controls.Add(lblKMsg);

            // 快手进程的状态轮询：显示“正在运行/退出了”
            kefuTimer = new System.Windows.Forms.Timer(); kefuTimer.Interval = 3000; kefuTimer.Tick += delegate { try { RefreshKefuState(); } catch { } }; kefuTimer.Start();
            // 窗口没了轮询跟着停：每次都要按名字列一遍进程，留下来会一直占着 UI 线程
            Disposed += delegate { try { kefuTimer.Stop(); kefuTimer.Dispose(); } catch { } };
        }

        /// <summary>
        /// Shows a loading text, reads the kefu team on a worker and passes the reply to
        /// ApplyKefuInfo on the UI thread.
        /// </summary>
        void RefreshKefuPage()
        {
            if (lblKInfo == null) return;
            lblKInfo.Text = "读取中…";
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.KefuTeam();
                BeginInvoke((Action)delegate { ApplyKefuInfo(r); });
            });
        }

        /// <summary>
        /// Turns a kefu team reply into the info text, the kefu fields of AppSession and which
        /// buttons are shown. A failed reply maps its error code to a message and disables or hides
        /// every action. A good reply decides by whether "team" is non-empty. Either way it ends
        /// with RefreshKefuState.
        /// </summary>
        void ApplyKefuInfo(Dictionary<string, object> r)
        {
            try
            {
                bool ok = r != null && r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                if (!ok)
                {
                    string err = (r != null && r.ContainsKey("error")) ? Convert.ToString(r["error"]) : "";
                    // 404 or not_found means the feature is not yet enabled on the server.
                    // bad_token, no_user or 401 means the login has expired, and any code starting
                    // with http_5 is a server error. Anything else, including an empty code, is
                    // shown as a connection failure.
                    if (err == "http_404" || err == "not_found") lblKInfo.Text = "服务端还没开通快手功能\r\n（等我们上线后这里就能用了）";
                    else if (err == "bad_token" || err == "no_user" || err == "http_401") lblKInfo.Text = "登录已过期，请退出重新登录";
                    else if (err.StartsWith("http_5")) lblKInfo.Text = "服务端出错，稍后再试";
                    else lblKInfo.Text = "连不上服务器：" + (err.Length > 0 ? err : "未知错误");
                    // After a failure, enter is disabled and all other action buttons are hidden.
                    if (btnKEnter != null) btnKEnter.Enabled = false;
                    if (btnKCreate != null) btnKCreate.Visible = false;
                    if (btnKJoin != null) btnKJoin.Visible = false;
                    if (btnKInvite != null) btnKInvite.Visible = false;
                    if (btnKLeave != null) btnKLeave.Visible = false;
                    return;
                }
                // Missing keys fall back to an empty string or 0, so a reply holding only "ok"
                // reads as no team.
                string team = r.ContainsKey("team") ? Convert.ToString(r["team"]) : "";
                string tname = r.ContainsKey("name") ? Convert.ToString(r["name"]) : "";
                string role = r.ContainsKey("role") ? Convert.ToString(r["role"]) : "";
                int members = r.ContainsKey("members") ? Convert.ToInt32(r["members"]) : 0;
                int online = r.ContainsKey("online") ? Convert.ToInt32(r["online"]) : 0;
                // The values are copied into AppSession, and RefreshKefuState reads
                // AppSession.KefuTeam from there to choose its idle text.
                AppSession.KefuTeam = team; AppSession.KefuTeamName = tname; AppSession.KefuRole = role; AppSession.KefuMembers = members; AppSession.KefuOnline = online;
                bool has = team.Length > 0;
                // The role text shows "owner" as creator, "admin" as admin, and anything else as
                // member.
                if (has) lblKInfo.Text = "团队：" + tname + "\r\n角色：" + (role == "owner" ? "创建者" : role == "admin" ? "管理员" : "成员") + "\r\n成员 " + members + " 人　在线 " + online + " 人";
                else lblKInfo.Text = "还没有加入快手团队\r\n创建自己的团队，或用同事的邀请码加入";
                // Enter works only with a team. Create and join show only without one. Invite
                // needs owner or admin, and leave shows for any team member.
                if (btnKEnter != null) btnKEnter.Enabled = has;
                if (btnKCreate != null) btnKCreate.Visible = !has;
                if (btnKJoin != null) btnKJoin.Visible = !has;
                if (btnKInvite != null) btnKInvite.Visible = has && (role == "owner" || role == "admin");
                if (btnKLeave != null) btnKLeave.Visible = has;
            }
            catch { }
            // This call sits outside the try, so the running-state line still updates when the
            // reply could not be applied.
            try { RefreshKefuState(); } catch { }
        }

        /// <summary>
        /// Opens the create dialog in kefu mode. On OK it notes the request and reloads both the
        /// session and the kefu page.
        /// </summary>
        void KefuCreateTeam()
        {
            using (var f = new CreateTeamDialog("kefu"))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    lblKMsg.Text = "申请已提交，管理员确认收款后开通";
                    RefreshMe(); RefreshKefuPage();
                }
            }
        }

        /// <summary>
        /// Reads an invite code from a dialog, trims and uppercases it, and drops an empty one. The
        /// join runs on a worker. Success here means the reply has no "error" value. On failure the
        /// code is mapped through KefuErrText; on success the session and page reload.
        /// </summary>
        void KefuJoinTeam()
        {
            using (var f = new InputDialog("加入快手团队（填邀请码）", ""))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                string code = f.Value.Trim().ToUpper();
                if (code.Length == 0) return;
                Task.Factory.StartNew(delegate
                {
                    var r = SlApi.KefuJoin(code);
                    BeginInvoke((Action)delegate
                    {
                        string err = (r != null && r.ContainsKey("error")) ? Convert.ToString(r["error"]) : "";
                        if (err.Length > 0) { lblKMsg.Text = "加入失败：" + KefuErrText(err); return; }
                        lblKMsg.Text = "已加入团队";
                        RefreshMe(); RefreshKefuPage();
                    });
                });
            }
        }

        /// <summary>
        /// Creates a kefu invite code on a worker. Success means the reply has no "error" value,
        /// and the code, which may be empty, is shown in a message box.
        /// </summary>
        void KefuShowInvite()
        {
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.KefuInvite();
                BeginInvoke((Action)delegate
                {
                    string err = (r != null && r.ContainsKey("error")) ? Convert.ToString(r["error"]) : "";
                    if (err.Length > 0) { lblKMsg.Text = "生成失败：" + KefuErrText(err); return; }
                    string code = r.ContainsKey("code") ? Convert.ToString(r["code"]) : "";
                    MessageBox.Show("邀请码：" + code + "（24 小时有效）", "renletor");   // 提示行每 3 秒会被运行状态刷掉，用弹框
                });
            });
        }

        /// <summary>
        /// Asks for confirmation, then leaves the kefu team on a worker. An error is shown through
        /// KefuErrText, and success reloads the session and the page.
        /// </summary>
        void KefuLeaveTeam()
        {
            if (!ConfirmDialog.Ask(this, "退出快手团队", "确定退出当前快手团队？", true)) return;
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.KefuLeave();
                BeginInvoke((Action)delegate
                {
                    string err = (r != null && r.ContainsKey("error")) ? Convert.ToString(r["error"]) : "";
                    if (err.Length > 0) { lblKMsg.Text = "退出失败：" + KefuErrText(err); return; }
                    lblKMsg.Text = "已退出团队";
                    RefreshMe(); RefreshKefuPage();
                });
            });
        }

        /// <summary>
        /// Maps known kefu error codes to user text. An unknown code is returned unchanged, so any
        /// other code still shows something.
        /// </summary>
        string KefuErrText(string e)
        {
            switch (e)
            {
                case "already_in_team": return "你已经在快手团队里了";
                case "bad_code": return "邀请码不存在";
                case "code_used": return "邀请码已被使用";
                case "code_expired": return "邀请码已过期";
                case "wrong_app": return "这是 Ozon 的邀请码，不能用于快手";
                case "team_full": return "团队人数已满";
                case "no_team_name": return "团队名不能为空";
                case "not_admin": return "只有创建者/管理员能生成邀请码";
                case "owner_must_dissolve": return "你是创建者，团队里还有人，不能直接退出";
                default: return e;
            }
        }

        // 找快手客服的程序。先看 kefu-exe.txt 里指定过的路径
        string KefuExePath()
        {
            // The path saved in kefu-exe.txt next to the executable is used first, if it is longer
            // than 3 characters and the file exists. Read errors fall through to the fixed list.
            try
            {
                string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kefu-exe.txt");
                if (File.Exists(cfg))
                {
                    string p = File.ReadAllText(cfg, Encoding.UTF8).Trim();
                    if (p.Length > 3 && File.Exists(p)) return p;
                }
            }
            catch { }
            // Fixed fallbacks, tried in order: two file names in the application folder, then
            // absolute paths. The first one that exists is returned.
            var cands = new[] {
                 Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "快手工作台.exe"),
                 Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KuaishouCsDesktop-v2.exe"),
                 @"D:\devuser\kuaishou-cs-desktop\快手工作台.exe",
                 @"D:\devuser\kuaishou-cs-desktop\KuaishouCsDesktop-v2.exe",
                 @"D:\devuser\kuaishou-cs-desktop\recovered\KuaishouCsDesktop\bin\Release\KuaishouCsDesktop-v2.exe",
                 @"D:\笙林客服\KuaishouCsDesktop-v2.exe",
                 @"D:\renletor\KuaishouCsDesktop-v2.exe",
            };
            foreach (string p in cands) { try { if (File.Exists(p)) return p; } catch { } }
            // An empty string tells LaunchKefu that no program was found and the user must pick
            // one.
            return "";
        }

        /// <summary>
        /// Finds the kefu program or asks the user for it, and swaps in a kefu token when one is
        /// granted. It starts the program with the token, the app name and this process's id as
        /// arguments, and stores the child's id for KefuAlive and OnFormClosing.
        /// </summary>
        void LaunchKefu()
        {
            try
            {
                string exe = KefuExePath();
                if (exe.Length == 0)
                {
                    using (var f = new OpenFileDialog())
                    {
                        f.Filter = "快手客服 (KuaishouCsDesktop-v2.exe)|KuaishouCsDesktop-v2.exe|程序 (*.exe)|*.exe";
                        f.Title = "第一次用，选一下快手客服的程序";
                        if (f.ShowDialog(this) != DialogResult.OK) return;
                        exe = f.FileName;
                    }
                    // The chosen path is written to kefu-exe.txt, which KefuExePath checks first
                    // next time. If the write fails, the user is asked again on the next launch.
                    try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kefu-exe.txt"), exe, Encoding.UTF8); } catch { }
                }
                // 用 kefu token（客服端只认自己的 token，不认工作台的）
                string token = SlApi.Token;
                try
                {
                    // SlApi.Token is kept unless TokenForApp("kefu") answers with a true "ok" and
                    // a "token" value. Any exception also leaves the original token in place.
                    var kt = SlApi.TokenForApp("kefu");
                    if (kt != null && kt.ContainsKey("ok") && Convert.ToBoolean(kt["ok"]) && kt.ContainsKey("token")) token = Convert.ToString(kt["token"]);
                }
                catch { }
                int myPid = Process.GetCurrentProcess().Id;
                // --launcher-pid passes this process's id to the started program.
                string args = "--token " + token + " --app kefu --launcher-pid " + myPid;
                var proc = Process.Start(exe, args);
                // Process.Start returns null when it does not start a new process. The id is then
                // stored as 0, and RefreshKefuState may fill it later by searching by name.
                try { launchedKefuPid = proc != null ? proc.Id : 0; } catch { }
                lblKMsg.Text = "正在启动笙林快手…";
                // The state check is queued with BeginInvoke, so it runs after the current handler
                // returns instead of inside it.
                BeginInvoke((Action)delegate { try { RefreshKefuState(); } catch { } });
            }
            catch (Exception ex) { lblKMsg.Text = "启动失败：" + ex.Message; }
        }

        /// <summary>
        /// Reports whether the kefu program is running, first by the stored id and then by either
        /// of two process names. GetProcessById throws when no process has that id, and that resets
        /// the stored id to 0. Any other failure returns false.
        /// </summary>
        static bool KefuAlive()
        {
            try
            {
                if (launchedKefuPid > 0)
                {
                    try { var p = Process.GetProcessById(launchedKefuPid); if (p != null && !p.HasExited) return true; }
                    catch { launchedKefuPid = 0; }
                }
                try { return Process.GetProcessesByName("KuaishouCsDesktop-v2").Length > 0 || Process.GetProcessesByName("KuaishouCsDesktop").Length > 0; }
                catch { return false; }
            }
            catch { return false; }
        }

        void RefreshKefuState()
        {
            try
            {
                if (lblKMsg == null || btnKEnter == null) return;
                bool alive = KefuAlive();
                // While the program is running, the enter button gets a switch-to caption. If no
                // id is stored, the first process found by name fills it, so OnFormClosing can
                // still end that process.
                if (alive) { lblKMsg.Text = "笙林快手正在运行"; btnKEnter.Text = "切到笙林快手";
                  // 补抓快手进程 PID：关账号页时把它一起关掉
                  try { if (!(launchedKefuPid > 0)) { Process[] ps = Process.GetProcessesByName("KuaishouCsDesktop-v2"); if (ps.Length==0) ps = Process.GetProcessesByName("KuaishouCsDesktop"); if (ps.Length>0) launchedKefuPid = ps[0].Id; } } catch { }
            }
                else { lblKMsg.Text = AppSession.KefuTeam.Length > 0 ? "还没启动（点右边「进入笙林快手」）" : "还没开通快手团队"; btnKEnter.Text = "进入笙林快手"; }
            }
            catch { }
        }

        /// <summary>
        /// Creates a flat 78 x 30 button styled by StyleToggle for the given state. The caller
        /// wires Click.
        /// </summary>
        Button ToggleBtn(bool on, int x, int y)
        {
            Button b = new Button();
            b.Size = new Size(78, 30); b.Location = new Point(x, y);
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            StyleToggle(b, on);
            return b;
        }
        /// <summary>
        /// Sets the caption and colours from on: green with white text when on, gray when off. A
        /// null button is ignored.
        /// </summary>
        void StyleToggle(Button b, bool on)
        {
            if (b == null) return;
            b.Text = on ? "已开启" : "已关闭";
            b.BackColor = on ? Color.FromArgb(28, 122, 87) : Color.FromArgb(226, 232, 229);
            b.ForeColor = on ? Color.White : Color.FromArgb(110, 124, 117);
        }

        // 第一次打开时，把店铺 Client-Id／Api-Key 传给服务器
        void PushStoreKeysOnce()
        {
            // keysPushed is set before the upload starts, so a failed or skipped upload is not
            // retried by later windows in this process.
            if (keysPushed) return;
            keysPushed = true;
            try
            {
                Task.Factory.StartNew(delegate
                {
                    try
                    {
                        string keys = SlApi.BuildStoreKeysJson();
                        // Key data shorter than 10 characters counts as no keys, and nothing is
                        // sent.
                        if (keys.Length < 10) return; // 没拿到密钥就不传
                        var r = SlApi.PushStoreKeys(keys);
                        // Logs the reply's "ok" value as text, or "?" when the reply lacks it. The
                        // dashboard refresh call follows whatever the result.
                        Program.Log("[密钥] 上传给服务器: " + (r != null && r.ContainsKey("ok") ? Convert.ToString(r["ok"]) : "?"));
                        // 顺手让服务器立刻刷新一次大屏
                        SlApi.DashRefresh();
                        Program.Log("[大屏] 已请服务器刷新一次");
                    }
                    catch (Exception ex) { Program.Log("[密钥] 上传失败: " + ex.Message); }
                });
            }
            catch { }
        }

        // 设置里的自动进入（只在程序启动时试一次）
        void TryAutoLaunchOnce()
        {
            // Runs once per process through the static autoLaunchTried. The flag is set before any
            // work, so an attempt that throws still counts as the one try.
            if (autoLaunchTried) return;
            autoLaunchTried = true;
            try
            {
                // The workbench opens only when the preference is on and the local session has a
                // team. The kefu launch below is checked separately and can also run.
                if (AppSession.OzonAuto && AppSession.Team.Length > 0)
                {
                    Program.Log("[自动] 进 Ozon 工作台");
                    OpenWorkbench();
                }
                // The kefu launch waits 1.5 s in a continuation off the UI thread and checks for a
                // kefu team there. Only then does it pass LaunchKefu back with BeginInvoke,
                // because LaunchKefu may show a file dialog and sets labels.
                if (AppSession.KefuAuto)
                {
                    // 延后一点，先让主界面出来
                    System.Threading.Tasks.Task.Delay(1500).ContinueWith(delegate
                    {
                        try
                        {
                            // 没有快手团队就别启动，否则客服账号为空、转人工全失败
                            var kt = SlApi.KefuTeam();
                            // An empty or missing "team" value, including one from a failed reply,
                            // skips the launch.
                            string ktm = (kt != null && kt.ContainsKey("team")) ? Convert.ToString(kt["team"]) : "";
                            if (ktm.Length == 0) { Program.Log("[自动] 没有快手团队，跳过"); return; }
                            Program.Log("[自动] 启动快手客服");
                            BeginInvoke((Action)LaunchKefu);
                        }
                        catch (Exception ex) { Program.Log("[自动] 快手启动失败: " + ex.Message); }
                    });
                }
            }
            catch (Exception ex) { Program.Log("[自动] 失败: " + ex.Message); }
        }

        /// <summary>
        /// Builds the settings page. It has a profile card with avatar upload, nickname and a
        /// password-dialog link, a hidden password card with old-password and mail-code modes, and
        /// a general card with two auto-start toggles.
        /// </summary>
        void BuildAcct()
        {
            pAcct = new Panel();
            pAcct.Dock = DockStyle.Fill;
            pAcct.BackColor = Ui.Bg;
            pAcct.Visible = false;
            pAcct.AutoScroll = true; // 通用设置往下排，窗口放不下时可以滚动
            body.Controls.Add(pAcct);
            // “修改密码”大卡片藏起来
            RoundPanel ca = Card(24, 16, 700, 430);
            pAcct.Controls.Add(ca);
            // The password card is built in full but hidden. Its controls still back DoChangePass,
            // DoSendMailCode and the mail-code save handler.
            ca.Visible = false;

            // 账户信息卡：头像 + 昵称
            RoundPanel pc = Card(20, 16, 380, 300);
            // The profile card is the page width minus 40, never under 320. It is set now and on
            // every resize.
            pAcct.Resize += delegate { try { pc.Width = Math.Max(320, pAcct.ClientSize.Width - 40); pc.Left = 20; } catch { } };
            try { pc.Width = Math.Max(320, pAcct.ClientSize.Width - 40); pc.Left = 20; } catch { }
            pAcct.Controls.Add(pc);
            Label tt = new Label();
            tt.Text = "账号设置"; tt.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            tt.ForeColor = Color.FromArgb(27, 43, 34); tt.AutoSize = true; tt.Location = new Point(20, 12); tt.BackColor = Color.White; pc.Controls.Add(tt);
            // 上传头像（大号头像）
            Button btnAvatar = new Button();
            // Named so LoadMyAvatar can find it and replace the initial with the round picture.
            btnAvatar.Name = "btnAvatar";
            // Until a picture loads, the button shows the first character of the name, or a
            // fallback character when the name is empty.
            btnAvatar.Text = AppSession.Name.Length>0 ? AppSession.Name.Substring(0,1) : "笙";
            btnAvatar.Font = new Font("Microsoft YaHei", 16, FontStyle.Bold);
            btnAvatar.ForeColor = Color.White; btnAvatar.BackColor = Color.FromArgb(31, 107, 74);
            btnAvatar.FlatStyle = FlatStyle.Flat; btnAvatar.FlatAppearance.BorderSize = 0;
            btnAvatar.Size = new Size(64, 64); btnAvatar.Location = new Point(20, 50); btnAvatar.Cursor = System.Windows.Forms.Cursors.Hand;
            btnAvatar.Click += delegate {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Filter = "图片 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        byte[] b = File.ReadAllBytes(dlg.FileName);
                        // Files larger than 700 * 1024 = 716800 bytes are refused before any
                        // upload.
                        if (b.Length > 700*1024) { MessageBox.Show("图片太大，选 700KB 以内的", "renletor"); return; }
                        string ext = System.IO.Path.GetExtension(dlg.FileName).ToLower();
                        // Only ".png" maps to png; every other extension the filter allows (jpg or
                        // jpeg) is labelled jpeg. The bytes are sent as a data URL: "data:image/",
                        // the type, ";base64," and the Base64 text.
                        string t = ext==".png" ? "png" : "jpeg";
                        string du = "data:image/"+t+";base64,"+Convert.ToBase64String(b);
                        Task.Factory.StartNew(delegate
                        {
                            var r = SlApi.AvatarUpload(du);
                            BeginInvoke((Action)delegate
                            {
                                bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                                // On success the avatar is downloaded again, so every RoundAvatar
                                // and the settings button show the new picture.
                                if (ok) { try { LoadMyAvatar(); } catch { } }
                                MessageBox.Show(ok ? "头像已更新（团队里其他人也能看到）" : "上传失败，请稍后再试", "renletor");
                            });
                        });
                    }
                    catch (Exception ex) { Program.Log("[头像] 失败: " + ex.Message); }
                }
            };
            pc.Controls.Add(btnAvatar);
            Label lName = new Label(); lName.Text = "昵称"; lName.Location = new Point(96, 48); lName.Size = new Size(40, 24); lName.ForeColor = Color.FromArgb(94, 113, 104); lName.BackColor = Color.White; pc.Controls.Add(lName);
            TextBox tNick = new TextBox(); tNick.Name = "tNick";
            tNick.Text = AppSession.Name;
            tNick.Location = new Point(136, 45); tNick.Size = new Size(140, 28); tNick.BorderStyle = BorderStyle.FixedSingle;
            pc.Controls.Add(tNick);
            Button btnSaveNick = new Button();
            btnSaveNick.Text = "保存"; btnSaveNick.Location = new Point(284, 44); btnSaveNick.Size = new Size(76, 30); btnSaveNick.FlatStyle = FlatStyle.Flat; btnSaveNick.BackColor = Color.FromArgb(240, 247, 243);
            btnSaveNick.Click += delegate
            {
                // The trimmed nickname must not be empty. On success it is stored in AppSession,
                // saved and copied into the home card. name_taken gets its own message, and other
                // codes are shown raw.
                string nm = (tNick.Text ?? "").Trim();
                if (nm.Length == 0) { MessageBox.Show("昵称不能为空", "renletor"); return; }
                Task.Factory.StartNew(delegate
                {
                    var rr = SlApi.Rename(nm);
                    BeginInvoke((Action)delegate
                    {
                        bool ok = rr.ContainsKey("ok") && Convert.ToBoolean(rr["ok"]);
                        if (ok) { AppSession.Name = nm; AppSession.Save(); if (lblName != null) lblName.Text = nm; MessageBox.Show("昵称已改为「" + nm + "」", "renletor"); }
                        else { string err = rr.ContainsKey("error") ? Convert.ToString(rr["error"]) : ""; MessageBox.Show(err == "name_taken" ? "这个昵称已经有人用了，换一个" : ("保存失败：" + err), "renletor"); }
                    });
                });
            };
            pc.Controls.Add(btnSaveNick);
            Label lAcct = new Label();
            // Built once from the session values at construction. Later session changes do not
            // update this line.
            lAcct.Text = "账号 " + AppSession.User + "　·　邮箱 " + (AppSession.Email.Length > 0 ? AppSession.Email : "未绑定");
            lAcct.Location = new Point(96, 84); lAcct.Size = new Size(270, 24); lAcct.ForeColor = Color.FromArgb(120, 134, 126); lAcct.BackColor = Color.White; pc.Controls.Add(lAcct);
            Button btnForget = new Button();
            btnForget.Text = "忘记密码？点这里改密码"; btnForget.Location = new Point(96, 120); btnForget.Size = new Size(210, 30); btnForget.FlatStyle = FlatStyle.Flat; btnForget.FlatAppearance.BorderSize = 0; btnForget.ForeColor = Color.FromArgb(31, 107, 74);
            // This link opens PasswordDialog modally, not the hidden password card below.
            btnForget.Click += delegate { using (PasswordDialog dlg=new PasswordDialog()) { dlg.ShowDialog(this); } };
            pc.Controls.Add(btnForget);

            // 修改密码（大卡片一直藏着，不显示）
            Label tt2 = new Label();
            tt2.Text = "修改密码"; tt2.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            tt2.ForeColor = Color.FromArgb(27, 43, 34); tt2.AutoSize = true; tt2.Location = new Point(20, 14); tt2.BackColor = Color.White; ca.Controls.Add(tt2);
            Label tip = new Label();
            tip.Text = "记得原密码就用方式一；忘了密码用方式二，验证码发到注册邮箱。";
            tip.Location = new Point(20, 46); tip.Size = new Size(620, 22); tip.ForeColor = Ui.Gray; tip.BackColor = Color.White; ca.Controls.Add(tip);

            rOld = new RadioButton();
            rOld.Text = "方式一 · 用旧密码";
            rOld.Location = new Point(20, 78); rOld.Size = new Size(170, 24);
            rOld.Checked = true;
            rOld.ForeColor = Color.FromArgb(30, 50, 40); rOld.BackColor = Color.White;
            // The two radio buttons swap the panels through SwitchMode. Only the button that
            // becomes checked acts, so each change runs once.
            rOld.CheckedChanged += delegate { if (rOld.Checked) SwitchMode(true); };
            ca.Controls.Add(rOld);
            rMail = new RadioButton();
            rMail.Text = "方式二 · 用邮箱验证码";
            rMail.Location = new Point(200, 78); rMail.Size = new Size(200, 24);
            rMail.ForeColor = Color.FromArgb(30, 50, 40); rMail.BackColor = Color.White;
            rMail.CheckedChanged += delegate { if (rMail.Checked) SwitchMode(false); };
            ca.Controls.Add(rMail);

            // 方式一面板
            pOld = new Panel();
            // Both mode panels occupy the same spot, (0, 110), in the card, and SwitchMode shows
            // exactly one of them.
            pOld.Location = new Point(0, 110); pOld.Size = new Size(700, 200); pOld.BackColor = Color.White;
            ca.Controls.Add(pOld);
            Label l1 = new Label(); l1.Text = "旧密码"; l1.Location = new Point(20, 18); l1.Size = new Size(70, 24); l1.BackColor = Color.White; pOld.Controls.Add(l1);
            tOldPass = new TextBox();
            tOldPass.Location = new Point(100, 15); tOldPass.Size = new Size(280, 28);
            tOldPass.UseSystemPasswordChar = true; pOld.Controls.Add(tOldPass);
            Label l2 = new Label(); l2.Text = "新密码"; l2.Location = new Point(20, 62); l2.Size = new Size(70, 24); l2.BackColor = Color.White; pOld.Controls.Add(l2);
            tNewPass = new TextBox();
            tNewPass.Location = new Point(100, 59); tNewPass.Size = new Size(280, 28);
            tNewPass.UseSystemPasswordChar = true; pOld.Controls.Add(tNewPass);
            PictureBox eye2 = Ui.Eye(tNewPass); eye2.Location = new Point(tNewPass.Right - 25, tNewPass.Top + 6); pOld.Controls.Add(eye2); eye2.BringToFront();
            Label l3 = new Label(); l3.Text = "再输一次"; l3.Location = new Point(20, 106); l3.Size = new Size(70, 24); l3.BackColor = Color.White; pOld.Controls.Add(l3);
            tNewPass2 = new TextBox();
            tNewPass2.Location = new Point(100, 103); tNewPass2.Size = new Size(280, 28);
            tNewPass2.UseSystemPasswordChar = true; pOld.Controls.Add(tNewPass2);
            btnSavePass = Ui.Btn("保存新密码", 100, 148, 150, 36, true);
            btnSavePass.Click += delegate { DoChangePass(); };
            pOld.Controls.Add(btnSavePass);

            // 方式二面板
            pMail = new Panel();
            pMail.Location = new Point(0, 110); pMail.Size = new Size(700, 260); pMail.BackColor = Color.White;
            pMail.Visible = false;
            ca.Controls.Add(pMail);
            Label le = new Label(); le.Text = "邮箱"; le.Location = new Point(20, 18); le.Size = new Size(60, 24); le.BackColor = Color.White; pMail.Controls.Add(le);
            tMailAddr = new TextBox();
            tMailAddr.Location = new Point(84, 15); tMailAddr.Size = new Size(260, 28);
            // Prefilled from the session when the page is built. RefreshMe later updates the tip
            // beside this box, not the box itself.
            tMailAddr.Text = AppSession.Email;
            pMail.Controls.Add(tMailAddr);
            lblMailTip = new Label();
            lblMailTip.Text = "验证码会发到这个邮箱，15 分钟内有效";
            lblMailTip.Location = new Point(354, 18); lblMailTip.Size = new Size(320, 22); lblMailTip.ForeColor = Ui.Gray; lblMailTip.BackColor = Color.White;
            pMail.Controls.Add(lblMailTip);
            btnSendCode = Ui.Btn("发送验证码", 20, 48, 120, 32, false);
            btnSendCode.Click += delegate { DoSendMailCode(); };
            pMail.Controls.Add(btnSendCode);
            Label l4 = new Label(); l4.Text = "验证码"; l4.Location = new Point(160, 52); l4.Size = new Size(60, 24); l4.BackColor = Color.White; pMail.Controls.Add(l4);
            tMailCode = new TextBox();
            tMailCode.Location = new Point(224, 49); tMailCode.Size = new Size(140, 28);
            tMailCode.Font = new Font("Consolas", 12, FontStyle.Bold);
            // The code box holds at most 6 characters. The save handler needs at least 4 after
            // trimming.
            tMailCode.MaxLength = 6;
            pMail.Controls.Add(tMailCode);
            Label l5 = new Label(); l5.Text = "新密码"; l5.Location = new Point(20, 96); l5.Size = new Size(70, 24); l5.BackColor = Color.White; pMail.Controls.Add(l5);
            TextBox p1 = new TextBox();
            p1.Location = new Point(100, 93); p1.Size = new Size(280, 28);
            p1.UseSystemPasswordChar = true; pMail.Controls.Add(p1);
            PictureBox eye3 = Ui.Eye(p1); eye3.Location = new Point(p1.Right - 25, p1.Top + 6); pMail.Controls.Add(eye3); eye3.BringToFront();
            Label l6 = new Label(); l6.Text = "再输一次"; l6.Location = new Point(20, 140); l6.Size = new Size(70, 24); l6.BackColor = Color.White; pMail.Controls.Add(l6);
            TextBox p2 = new TextBox();
            p2.Location = new Point(100, 137); p2.Size = new Size(280, 28);
            p2.UseSystemPasswordChar = true; pMail.Controls.Add(p2);
            Button btnSaveMail = Ui.Btn("保存新密码", 100, 182, 150, 36, true);
            btnSaveMail.Click += delegate
            {
                // This handler checks only the code length, a new-password length of at least 8
                // and that the two entries match. DoChangePass also requires a letter and a digit.
                if (tMailCode.Text.Trim().Length < 4) { MessageBox.Show("请先填验证码"); return; }
                if (p1.Text.Length < 8) { MessageBox.Show("新密码至少 8 位，含字母和数字"); return; }
                if (p1.Text != p2.Text) { MessageBox.Show("两次输入不一致"); return; }
                btnSaveMail.Enabled = false;
                string code = tMailCode.Text.Trim();
                string pw = p1.Text;
                Task.Factory.StartNew(delegate
                {
                    var r = SlApi.ChangePassByCode(code, pw);
                    BeginInvoke((Action)delegate
                    {
                        btnSaveMail.Enabled = true;
                        // On success the fields are cleared and AfterPassChanged logs in with the
                        // new password and ends the session. Failures go to FailPass.
                        if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) { tMailCode.Text=""; p1.Text=""; p2.Text=""; AfterPassChanged("邮箱验证码", pw); }
                        else FailPass(r);
                    });
                });
            };
            pMail.Controls.Add(btnSaveMail);

            // ====== 通用设置（和"账号设置"并列） ======
            Label tt3 = new Label();
            tt3.Text = "通用设置"; tt3.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            tt3.ForeColor = Color.FromArgb(27, 43, 34); tt3.AutoSize = true; tt3.Location = new Point(20, 340); tt3.BackColor = Ui.Bg; pAcct.Controls.Add(tt3);
            // The toggles card sits below the profile card at y = 372. It keeps its fixed width of
            // 420 and does not follow the resize fitting the profile card gets.
            RoundPanel pn = Card(20, 372, 420, 178);
        pAcct.Controls.Add(pn);
            Label n1 = new Label(); n1.Text = "自动进入 Ozon 工作台"; n1.Font = new Font("Microsoft YaHei", 10f); n1.ForeColor = Color.FromArgb(44, 58, 52); n1.AutoSize = true; n1.Location = new Point(18, 22); n1.BackColor = Color.White; pn.Controls.Add(n1);
            Label n1s = new Label(); n1s.Text = "打开笙林自动进入工作台（需已加入 Ozon 团队）"; n1s.Font = new Font("Microsoft YaHei", 8.5f); n1s.ForeColor = Color.FromArgb(140, 152, 145); n1s.AutoSize = false; n1s.Size = new Size(285, 18); n1s.Location = new Point(18, 44); n1s.BackColor = Color.White; pn.Controls.Add(n1s);
            btnOzonAuto = ToggleBtn(AppSession.OzonAuto, 320, 26);
              // Each toggle flips its AppSession flag, saves the preferences at once and restyles
              // itself. TryAutoLaunchOnce reads these flags on the next start.
              btnOzonAuto.Click += delegate { AppSession.OzonAuto = !AppSession.OzonAuto; AppSession.SavePrefs(); StyleToggle(btnOzonAuto, AppSession.OzonAuto); };
            pn.Controls.Add(btnOzonAuto);

            Label n2 = new Label(); n2.Text = "自动启动 笙林快手"; n2.Font = new Font("Microsoft YaHei", 10f); n2.ForeColor = Color.FromArgb(44, 58, 52); n2.AutoSize = true; n2.Location = new Point(18, 96); n2.BackColor = Color.White; pn.Controls.Add(n2);
            Label n2s = new Label(); n2s.Text = "打开笙林自动拉起快手（需已加入快手团队）"; n2s.Font = new Font("Microsoft YaHei", 8.5f); n2s.ForeColor = Color.FromArgb(140, 152, 145); n2s.AutoSize = false; n2s.Size = new Size(285, 18); n2s.Location = new Point(18, 118); n2s.BackColor = Color.White; pn.Controls.Add(n2s);
            btnKefuAuto = ToggleBtn(AppSession.KefuAuto, 320, 100);
            btnKefuAuto.Click += delegate { AppSession.KefuAuto = !AppSession.KefuAuto; AppSession.SavePrefs(); StyleToggle(btnKefuAuto, AppSession.KefuAuto); };
            pn.Controls.Add(btnKefuAuto);
        }

        /// <summary>
        /// Shows the old-password panel when byOld is true and the mail-code panel otherwise, so
        /// exactly one is visible.
        /// </summary>
        void SwitchMode(bool byOld)
        {
            pOld.Visible = byOld;
            pMail.Visible = !byOld;
        }

        /// <summary>
        /// Sends a reset code to the typed address, checking only that it contains "@". The button
        /// is disabled with a sending caption until the reply comes, then reads as resend. too_fast
        /// and mail_not_configured get their own text in the tip label.
        /// </summary>
        void DoSendMailCode()
        {
            string mail = (tMailAddr.Text ?? "").Trim();
            if (mail.IndexOf("@") < 0) { MessageBox.Show("请填收验证码的邮箱"); tMailAddr.Focus(); return; }
            btnSendCode.Enabled = false;
            btnSendCode.Text = "发送中…";
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.ResetRequest(mail);
                BeginInvoke((Action)delegate
                {
                    btnSendCode.Enabled = true;
                    btnSendCode.Text = "重新发送";
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    if (ok) lblMailTip.Text = "已发送，请查收（含垃圾箱）";
                    else
                    {
                        string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        lblMailTip.Text = err=="too_fast" ? "发送太频繁，60 秒后再试" : err=="mail_not_configured" ? "服务端没配邮件，联系管理员" : "发送失败："+err;
                    }
                });
            });
        }

        /// <summary>
        /// Marks one nav button as selected or not and repaints it. The pill slides only to a
        /// selected button that is visible. Visible reads false for every control until the form is
        /// shown, and hidden buttons such as bJoin and bCreate get the flag but leave the pill
        /// where it is.
        /// </summary>
        void SetNavSel(Button b, bool on)
        {
            NavButton nb = b as NavButton;
            if (nb != null) { nb.Selected = on; nb.Invalidate(); }
            if (on && b != null && b.Visible) MovePill(b.Top);
        }

        // 侧栏把胶囊一点点挪到新按钮位置（滑动动画）
        void MovePill(int top)
        {
            try
            {
                // Slides the nav pill toward top. A repeat call changes only the target, and the
                // running timer picks it up, so a second click mid-slide redirects the pill.
                pillTarget = top;
                // The timer is created once, with a 15 ms interval, and reused after that.
                if (pillTimer == null)
                {
                    pillTimer = new System.Windows.Forms.Timer(); pillTimer.Interval = 15;
                    pillTimer.Tick += delegate
                    {
                        try
                        {
                            int oldY = (int)Math.Round(pillY);
                            float d = pillTarget - pillY;
                            // Each tick moves 28 percent of the remaining gap. Once the gap is
                            // under 0.6 px it snaps to the target and stops. From 90 to 134, the
                            // gap of 44 gives 102.32, the next gap of 31.68 gives 111.19, and so
                            // on until it snaps to 134.
                            if (Math.Abs(d) < 0.6f) { pillY = pillTarget; pillTimer.Stop(); }
                            else pillY += d * 0.28f;
                            // NavButton.PillY is kept equal to pillY on every tick.
                            NavButton.PillY = pillY;
                            // Only a strip is invalidated, on nav and on the visible children that
                            // overlap it. It starts 2 px above the upper of the old and new tops
                            // and is |new - old| + PillH + 6 tall, so a tick does not repaint the
                            // whole column.
                            int newY=(int)Math.Round(pillY); if (nav!=null) { Rectangle inv=new Rectangle(0, Math.Min(oldY,newY)-2, nav.ClientSize.Width, Math.Abs(newY-oldY)+NavButton.PillH+6); nav.Invalidate(inv,false); foreach (Control c in nav.Controls) { if (c.Visible && inv.IntersectsWith(c.Bounds)) c.Invalidate(); } }
                        }
                        catch { }
                    };
                }
                // If NavButton.PillY is below -1000, it is set straight to the target before the
                // timer starts.
                if (NavButton.PillY < -1000) NavButton.PillY = top;
                pillTimer.Start();
            }
            catch { }
        }

        // 侧栏胶囊背景的绘制
        void NavPadPaint(object s, PaintEventArgs e)
        {
            try
            {
                Graphics pg = e.Graphics; pg.SmoothingMode = SmoothingMode.AntiAlias;
                // Fills a rounded rectangle with radius 9 at the rounded pillY. It is PillH tall
                // and one pixel narrower than the nav width, capped at 150. Errors during painting
                // are swallowed.
                int top = (int)Math.Round(pillY); var r = new Rectangle(0, top, Math.Min(150, nav.ClientSize.Width) - 1, NavButton.PillH);
                using (var p = new GraphicsPath())
                {
                    int rr = 9;
                    p.AddArc(r.X, r.Y, rr * 2, rr * 2, 180, 90);
                    p.AddArc(r.Right - rr * 2, r.Y, rr * 2, rr * 2, 270, 90);
                    p.AddArc(r.Right - rr * 2, r.Bottom - rr * 2, rr * 2, rr * 2, 0, 90);
                    p.AddArc(r.X, r.Bottom - rr * 2, rr * 2, rr * 2, 90, 90);
                    p.CloseFigure();
                    using (var br = new SolidBrush(Color.FromArgb(233, 242, 236)))
                        pg.FillPath(br, p);
                }
            }
            catch { }
        }

        /// <summary>
        /// Selects a page by key. It sets the nav selection, then shows the matching panel and
        /// hides the rest while layout is suspended. The team page is refreshed from the session
        /// each time it is shown, and the kefu page reloads from the server after layout resumes.
        /// </summary>
        void ShowPage(string page)
        {
            active = page;
            // Every button gets a selection call, so only the button matching the key is marked.
            // An unknown key leaves all of them unselected.
            SetNavSel(bHome, page == "home");
            SetNavSel(bJoin, page == "join");
            SetNavSel(bCreate, page == "create");
            SetNavSel(bAcct, page == "acct");
            // 团队页、快手页侧栏按钮
            try { SetNavSel(bTeam, page == "team"); }catch{}
            try { SetNavSel(bKefuNav, page == "kefu"); } catch { }
            // SuspendLayout is paired with ResumeLayout in finally, so layout always resumes even
            // if a page refresh throws.
            this.SuspendLayout();
            try
            {
                pHome.Visible = page == "home";
                pJoin.Visible = page == "join";
                pCreate.Visible = page == "create";
                pAcct.Visible = page == "acct";
                if (pKefu != null) pKefu.Visible = page == "kefu";
                if (pTeam != null)
                {
                    if (page == "team")
                    {
                        pTeam.Visible = true;
                        RefreshTeamPage();
                    }
                    else pTeam.Visible = false;
                }
            }
            catch { }
            finally { this.ResumeLayout(true); }
            // This runs after layout resumes. It starts a request, so each visit to the kefu page
            // fetches fresh data.
            if (page == "kefu") { try { RefreshKefuPage(); } catch { } }
        }

// 被挤下线：管理员发了“踢下线”。客户端收到就退出登录
public void ShowKicked()
        {
            // Closes this form's workbench first. It then marks the process as exiting and clears
            // the session and auth, the same end state as a logout, but it keeps this window open.
            try { if (shell != null && !shell.IsDisposed) { shell.Close(); shell = null; } } catch { }
            Program.exiting = true;
            AppSession.Clear();
            SlApi.ClearAuth();
            // The red banner is created on the first kick and reused after that. Its width,
            // ClientSize.Width - 150, matches the body, and its anchors make it stretch with the
            // body.
            if (lblKick == null)
            {
                lblKick = new System.Windows.Forms.Label();
                lblKick.BackColor = System.Drawing.Color.FromArgb(192, 57, 43);
                lblKick.ForeColor = System.Drawing.Color.White;
                lblKick.Font = new System.Drawing.Font("Microsoft YaHei", 10F, System.Drawing.FontStyle.Bold);
                lblKick.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                lblKick.Location = new System.Drawing.Point(0, 0);
                lblKick.Size = new System.Drawing.Size(this.ClientSize.Width - 150, 44);
                lblKick.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
                lblKick.Text = "你的账号已在另一台电脑登录，本机已退出";
                this.body.Controls.Add(lblKick);
                lblKick.BringToFront();
            }
            lblKick.Visible = true;
            // Switches to the home page with the banner in front and calls RefreshMe on the
            // cleared session.
            ShowPage("home");
            RefreshMe();
        }

        /// <summary>
        /// Opens or brings up the workbench, which needs a team; without one the user is sent to
        /// the join page. A live Program.shellForm is maximized and focused. Otherwise a new
        /// ShellForm is created, stored in both shell and Program.shellForm, and shown maximized.
        /// In both cases this window minimizes.
        /// </summary>
        void OpenWorkbench()
        {
            if (AppSession.Team.Length == 0)
            {
                MessageBox.Show("你还没有加入团队，先去「加入团队」或「创建团队」。", "renletor");
                ShowPage("join");
                return;
            }
            // 工作台已经开着：弹到最前，账号窗口最小化
            ShellForm existing = Program.shellForm;
            // A modeless form is disposed when it closes. IsDisposed therefore tells a closed
            // workbench from a live one, and a new workbench is built after a close.
            if (existing != null && !existing.IsDisposed)
            {
                existing.Show();
                existing.WindowState = FormWindowState.Maximized;
                existing.BringToFront(); existing.Activate();
                WindowState = FormWindowState.Minimized;
                return;
            }
            shell = new ShellForm();
            Program.shellForm = shell;
            // When the workbench closes, the field is cleared. Unless the program is exiting, this
            // window is then restored, shown, focused and refreshed.
            shell.FormClosed += delegate
            {
                shell = null;
                // 笙林在退出中：账号窗口不弹回来，让退出干干净净
                if (Program.exiting) return;
                // 关工作台 = 回到账号窗口，取消最小化
                WindowState = FormWindowState.Normal;
                Show(); BringToFront(); Activate();
                RefreshMe();
            };
            shell.Show();
            // 工作台先最大化，再把账号窗口最小化
            shell.WindowState = FormWindowState.Maximized;
            shell.BringToFront(); shell.Activate();
            // The account window minimizes only after the workbench has been shown and activated.
            WindowState = FormWindowState.Minimized;
        }

        // 关账号窗口 = 退出登录（工作台一起关）
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 账号窗口要关 → 先确认（有工作台一起关）
            ShellForm shellf = Program.shellForm;
            // Program.shellForm is checked first and this form's own shell field second. Either
            // one counts as an open workbench only if it is not disposed. The answer decides which
            // confirmation text is shown and whether a workbench is closed after Yes. A close
            // that is already exiting (a confirmed logout) is not asked again.
            if (shellf==null || shellf.IsDisposed) shellf = (shell!=null && !shell.IsDisposed) ? shell : null;
            // There are two confirmations: a stronger text when a workbench is open and a plain
            // one otherwise, and No cancels the close. Neither is shown when Program.exiting is
            // already set, as it is after a logout, a kick or a password change.
            if (shellf != null && !Program.exiting)
            {
                if (MessageBox.Show("关闭账号页会一起退出登录，并关闭工作台。\n确定吗？", "renletor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            else if (!Program.exiting)
            {
                if (MessageBox.Show("确定关闭账号页并退出登录？", "renletor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            // Set before the workbench is closed below, so the workbench's FormClosed handler sees
            // exiting and does not show this closing window again.
            Program.exiting = true; // 先标记正在退出
            // 关账号页也把笙林拉起来的快手进程一起退
            try { if (launchedKefuPid > 0) { Process kp = Process.GetProcessById(launchedKefuPid); if (kp != null && !kp.HasExited) kp.Kill(); } } catch { }
            // The stored kefu process was ended just above if it was still running. Next the
            // session and auth are cleared, then any workbench found above is closed, and last the
            // base class runs.
            AppSession.Clear();
            SlApi.ClearAuth();
            try { if (shellf != null && !shellf.IsDisposed) shellf.Close(); } catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Dissolves the team after two confirmations, a dialog and then a Yes/No box; only an
        /// owner or admin may try. On success the local team is cleared and saved, the dissolve
        /// buttons are hidden and the session is refreshed. only_owner gets its own message.
        /// </summary>
        void DoDissolveTeam()
        {
            if (AppSession.Team.Length == 0) return;
            if (AppSession.Role != "owner" && AppSession.Role != "admin")
            {
                MessageBox.Show("只有团队创建者可以解散团队。", "renletor");
                return;
            }
            using (var d = new ConfirmDialog("解散团队",
                "要把团队「" + AppSession.TeamName + "」整体解散吗？\n\n" +
                "· 所有成员会被移出团队\n" +
                "· 团队店铺、待办、任务都清空\n" +
                "· 这个操作不能撤销", true))
            { if (d.ShowDialog(this) != DialogResult.OK) return; }
            if (MessageBox.Show("最后确认：解散「" + AppSession.TeamName + "」？",
                "renletor", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;

            Task.Factory.StartNew(delegate
            {
                var r = SlApi.TeamDissolve();
                BeginInvoke((Action)delegate
                {
                    if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                    {
                        // The team is cleared locally at once, before RefreshMe returns, so code
                        // that reads AppSession.Team already sees no team.
                        AppSession.Team = "";
                        AppSession.TeamName = "";
                        AppSession.Save();
                        // Controls.Find searches all descendants by name, which reaches the button
                        // on the hidden home team card.
                        var dissolveRes = Controls.Find("btnDissolve", true);
                        foreach (var c in dissolveRes) c.Visible = false;
                        MessageBox.Show("团队已解散。", "renletor");
                        RefreshMe();
                    }
                    else
                    {
                        string e = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        MessageBox.Show(e == "only_owner" ? "只有团队创建者可以解散团队。" : ("解散失败：" + e), "renletor");
                    }
                });
            });
        }

        // 退出当前团队
        void DoLeaveTeam()
        {
            // Without a team there is nothing to leave, so the join page opens instead. With a
            // team, a Yes/No box confirms before the request runs on a worker.
            if (AppSession.Team.Length == 0) { ShowPage("join"); return; }
            if (MessageBox.Show("确定退出团队「" + AppSession.TeamName + "」？\n\n退出后你看不到这个团队的数据，\n要重新加入需要管理员再发邀请码。",
                "renletor", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.TeamLeave();
                BeginInvoke((Action)delegate
                {
                    if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                    {
                        MessageBox.Show("已退出团队。", "renletor");
                        RefreshMe();
                    }
                    else
                    {
                        string e = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        // owner_cannot_leave gets its own text telling the owner to transfer or
                        // dissolve the team. Other codes are shown raw.
                        MessageBox.Show(e == "owner_cannot_leave" ? "你是团队所有者，不能直接退出。\n请先把团队转让给别人，或解散团队。" : ("退出失败：" + e), "renletor");
                    }
                });
            });
        }

        /// <summary>
        /// Copies the local session into every label, checking each one for null first. For the
        /// team buttons, owner means "owner" or "admin", while the platform-role label and the
        /// badge use "owner" alone.
        /// </summary>
        void FillLocal()
        {
            try
            {
                if (lblHello != null) lblHello.Text = "你好，" + (AppSession.Name.Length > 0 ? AppSession.Name : AppSession.User);
                if (lblAccount != null) lblAccount.Text = AppSession.User;
                if (lblName != null) lblName.Text = AppSession.Name;
                if (lblRole != null) lblRole.Text = AppSession.Role == "owner" ? "平台管理员" : "普通用户";
                if (lblStatus != null) lblStatus.Text = "正常";
                // The team role shows creator for owner or admin and member for anyone else, or a
                // not-joined text when there is no team.
                if (lblTeamRole != null) lblTeamRole.Text = AppSession.Team.Length > 0 ? (AppSession.Role == "owner" || AppSession.Role == "admin" ? "创建者" : "成员") : "（未加入）";
                if (lblRoleBadge != null) lblRoleBadge.Visible = AppSession.Role == "owner";
                if (lblTeam != null) lblTeam.Text = AppSession.TeamName.Length > 0 ? AppSession.TeamName : "（未加入）";
                if (lblEmail != null) lblEmail.Text = AppSession.Email.Length > 0 ? AppSession.Email : "（未绑定）";
                if (lblMsg != null) lblMsg.Text = AppSession.TeamName.Length > 0 ? AppSession.TeamName : "还没有加入团队。";
                if (bJoin != null) bJoin.Text = AppSession.Team.Length > 0 ? "退出团队" : "加入团队";
                try
                {
                    bool has = AppSession.Team.Length > 0;
                    bool owner = AppSession.Role=="owner" || AppSession.Role=="admin";
                    // The home card's leave and dissolve buttons are found by name. In a team
                    // exactly one of them is visible, and outside a team both are hidden.
                    var leaveRes = this.Controls.Find("btnLeave", true);
                    foreach (Control c in leaveRes) c.Visible = has && !owner;
                    var dissolveRes = this.Controls.Find("btnDissolve", true);
                    foreach (Control c in dissolveRes) c.Visible = has && owner;
                }
                catch { }
            }
            catch { }
        }

        // 头像统一处理：拿到图片后换到所有头像控件上

        void SetAllAvatars(Control root, Image img)
        {
            // Walks every descendant of root and sets Img on each RoundAvatar. It does not go into
            // a RoundAvatar's own children.
            foreach (Control c in root.Controls)
            {
                RoundAvatar a = c as RoundAvatar;
                if (a != null) { a.Img = img; a.Invalidate(); }
                else if (c.Controls != null && c.Controls.Count > 0) SetAllAvatars(c, img);
            }
        }
        /// <summary>
        /// Downloads the current user's picture on a worker and decodes it. On the UI thread it
        /// applies the picture to every round avatar and, as a 60 px circle, to the settings
        /// button. Any failure, including a short reply, leaves the avatars as they were.
        /// </summary>
        void LoadMyAvatar()
        {
            Task.Factory.StartNew(delegate
            {
                try
                {
                    // The query carries the URL-escaped user name and the current tick count, so
                    // each call builds a different URL.
                    string url = SlApi.Base.TrimEnd('/') + "/avatar?u=" + Uri.EscapeDataString(AppSession.User) + "&t=" + DateTime.Now.Ticks;
                    WebClient wc = new WebClient();
                    byte[] b;
                    using (wc)
                    {
                        b = wc.DownloadData(url);
                        // A reply under 50 bytes is taken as no picture.
                        if (b == null || b.Length < 50) return;
                        using (MemoryStream ms = new MemoryStream(b))
                        {
                            // A copy is drawn later on the UI thread: an image read from a stream
                            // needs that stream, and this one is closed by then.
                            Image img; using (Image raw = Image.FromStream(ms)) img = new Bitmap(raw);
                            BeginInvoke((Action)delegate
                            {
                                try
                                {
                                    Control[] res = Controls.Find("btnAvatar", true);
                                    foreach (Control ctrl in res)
                                    {
                                        // The loop runs once per control named btnAvatar.
                                        // SetAllAvatars is called inside the same loop, so with
                                        // one such button it runs once.
                                        Bitmap rb = RoundAvatar(img, 60);
                                        try { this.SetAllAvatars(this, img); } catch { }
                                        if (rb != null) { ctrl.BackgroundImage = rb; ctrl.BackgroundImageLayout = ImageLayout.Center; ctrl.Text = ""; ctrl.BackColor = Color.White; }
                                    }
                                }
                                catch { }
                            });
                        }
                    }
                }
                catch { }
            });
        }
        // 把图片裁成圆形（头像）
        static Bitmap RoundAvatar(Image src, int size)
        {
            // Crops the centred square of src and draws it, scaled, into a size x size circle on a
            // transparent bitmap. A 300 x 200 image gives side 200 and the source square (50, 0,
            // 200, 200). Returns null if drawing fails.
            try
            {
                int w = src.Width, h = src.Height;
                int side = Math.Min(w, h);
                int x = (w - side) / 2, y = (h - side) / 2;
                Bitmap bmp = new Bitmap(size, size);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.Clear(Color.Transparent);
                    using (GraphicsPath gp = new GraphicsPath())
                    {
                        gp.AddEllipse(0, 0, size, size);
                        // Clipping to the ellipse leaves the four corners transparent.
                        g.SetClip(gp);
                        g.DrawImage(src, new Rectangle(0, 0, size, size), new Rectangle(x, y, side, side), GraphicsUnit.Pixel);
                    }
                }
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Refreshes the session from the Me reply. On failure only lblMsg changes. On success the
        /// reply fills AppSession, which is saved, and then the labels, team buttons, owner entry,
        /// team page and mail tip are redrawn. Last, lblMsg gets the team or pending state.
        /// </summary>
        void RefreshMe()
        {
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.Me();
                BeginInvoke((Action)delegate
                {
                    if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"]))
                    {
                        string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        // bad_token gets the expired-login text. Any other failure, including a
                        // reply without "ok", asks the user to retry.
                        if (lblMsg != null) lblMsg.Text = err == "bad_token" ? "登录已过期，请退出后重新登录" : "团队信息获取失败，请点「刷新」重试";
                        return;
                    }
                    // 拿到的权限 → 写回本地（否则重开还是旧的）
                    AppSession.FillFrom(r);
                    AppSession.Save();
                    if (lblAccount != null) lblAccount.Text = AppSession.User;
                    if (lblName != null) lblName.Text = AppSession.Name;
                    if (lblRole != null) lblRole.Text = AppSession.Role == "owner" ? "平台管理员" : "普通用户";
                    if (lblStatus != null) lblStatus.Text = "正常";
                    if (lblTeam != null) lblTeam.Text = AppSession.TeamName.Length > 0 ? AppSession.TeamName : "（未加入）";
                    if (lblTeamRole != null) lblTeamRole.Text = AppSession.TeamName.Length > 0 ? (AppSession.Role == "owner" || AppSession.Role == "admin" ? "创建者" : "成员") : "（未加入）";
                    if (lblPerms != null) lblPerms.Text = "";
                    if (lblEmail != null) lblEmail.Text = AppSession.Email.Length > 0 ? AppSession.Email : "（未绑定）";
                    if (bJoin != null) bJoin.Text = AppSession.Team.Length > 0 ? "退出团队" : "加入团队";
                    try
                    {
                        bool has = AppSession.Team.Length > 0;
                        bool owner = AppSession.Role=="owner" || AppSession.Role=="admin";
                        var leaveRes = this.Controls.Find("btnLeave", true);
                        foreach (Control c in leaveRes) c.Visible = has && !owner;
                        var dissolveRes = this.Controls.Find("btnDissolve", true);
                        foreach (Control c in dissolveRes) c.Visible = has && owner;
                    }
                    catch { }
                    BuildOwnerEntry(); // 权限刷新后看要不要显示后台入口
                    try { RefreshTeamPage(); } catch { }
                    // This replaces the 15-minute hint with the address the code will be sent to.
                    if (lblMailTip != null) lblMailTip.Text = "验证码会发到：" + (AppSession.Email.Length > 0 ? AppSession.Email : "（未绑定邮箱）");
                    // lblMsg gets the "name" of the last dictionary in "teams", because each pass
                    // of the loop overwrites msg; teams [A, B] shows B. If that leaves it empty, a
                    // waiting text shows when "pending" has any entries, and the not-joined hint
                    // shows otherwise.
                    string msg = "";
                    var pendings = r.ContainsKey("teams") ? (r["teams"] as System.Collections.IEnumerable) : null;
                    if (pendings != null)
                    {
                        foreach (object o in pendings)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            msg = Convert.ToString(d["name"]);
                        }
                    }
                    if (msg.Length == 0)
                    {
                        var pendings2 = r.ContainsKey("pending") ? (r["pending"] as System.Collections.IEnumerable) : null;
                        int c = 0;
                        if (pendings2 != null) foreach (object o in pendings2) c++;
                        msg = c > 0 ? "申请已提交，等待管理员处理…" : "还没有加入团队。\r\n可以用「加入团队」输入邀请码，或「创建团队」开通自己的团队。";
                    }
                    lblMsg.Text = msg;
                });
            });
        }

        /// <summary>
        /// Reads announcements, then notices, on a worker. On the UI thread it counts unread items,
        /// builds msgDetail and fills the preview rows. Announcements come first: with two
        /// announcements and four notices, rows 0 and 1 are announcements, row 2 is the first
        /// notice, and the badge counts unread items across all six.
        /// </summary>
        void LoadMsgs()
        {
            Task.Factory.StartNew(delegate
            {
                var a = SlApi.AnnList();
                var m = SlApi.MsgList();
                BeginInvoke((Action)delegate
                {
                    var bd = new System.Text.StringBuilder();
                    int unread = 0, rowIdx = 0;
                    string me = AppSession.User;
                    // 公告
                    var anns = a.ContainsKey("anns") ? (a["anns"] as System.Collections.IEnumerable) : null;
                    if (anns != null)
                    {
                        foreach (object o in anns)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            string t = d.ContainsKey("title") ? Convert.ToString(d["title"]) : "";
                            string bb = d.ContainsKey("body") ? Convert.ToString(d["body"]) : "";
                            bool seen = false;
                            // An announcement counts as read when its "readBy" list holds the
                            // current user name as text. Without that list it is unread.
                            if (d.ContainsKey("readBy") && d["readBy"] is System.Collections.IEnumerable)
                                foreach (object rd in (System.Collections.IEnumerable)d["readBy"])
                                    if (Convert.ToString(rd) == me) seen = true;
                            if (!seen) unread++;
                            bd.AppendLine("【公告】" + t + (seen ? "" : "（未读）") + "\r\n" + bb + "\r\n");
                            // Rows stop filling at 3, but counting and text building continue for
                            // every item.
                            if (rowIdx < 3 && msgRows != null)
                            {
                                var row = msgRows[rowIdx];
                                if (row != null)
                                {
                                    row.Kind = "公告"; row.IsNotice = false; row.Title = t; row.Unread = !seen; row.TimeText = ""; row.Visible = true;
                                }
                                rowIdx++;
                            }
                        }
                    }
                    // 通知
                    var msgs = m.ContainsKey("msgs") ? (m["msgs"] as System.Collections.IEnumerable) : null;
                    if (msgs != null)
                    {
                        foreach (object o in msgs)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            string t = d.ContainsKey("title") ? Convert.ToString(d["title"]) : "";
                            string tx = d.ContainsKey("text") ? Convert.ToString(d["text"]) : "";
                            // A notice is unread unless its "read" field converts to true.
                            bool read = d.ContainsKey("read") && Convert.ToBoolean(d["read"]);
                            if (!read) unread++;
                            bd.AppendLine("【通知】" + t + (read ? "" : "（未读）") + "\r\n" + tx + "\r\n");
                            if (rowIdx < 3 && msgRows != null)
                            {
                                var row = msgRows[rowIdx];
                                if (row != null)
                                {
                                    row.Kind = "通知"; row.IsNotice = true; row.Title = t; row.Unread = !read; row.TimeText = ""; row.Visible = true;
                                }
                                rowIdx++;
                            }
                        }
                    }
                    // An empty list gives the fixed no-messages text, which ShowMsgList falls back
                    // to.
                    msgDetail = bd.Length > 0 ? bd.ToString() : "暂时没有消息";
                    if (lblUnread != null) lblUnread.Text = unread > 0 ? ("未读 " + unread) : "全部已读";
                });
            });
        }

        /// <summary>
        /// Shows the popup modally. If that throws, the plain msgDetail text is shown in a message
        /// box instead.
        /// </summary>
        void ShowMsgList()
        {
            try
            {
                using (var f = new MsgPopupForm()) { f.ShowDialog(this); }
            }
            catch { MessageBox.Show(msgDetail.Length > 0 ? msgDetail : "暂时没有消息", "renletor · 消息"); }
        }

        /// <summary>
        /// Asks for the current release on a worker and updates the nav version label on the UI
        /// thread.
        /// </summary>
        void CheckVersion()
        {
            Task.Factory.StartNew(delegate
            {
                var v = SlApi.PostJson("/version/current", new Dictionary<string, object>());
                BeginInvoke((Action)delegate
                {
                    // 找到左栏里的版本提示
                    foreach (Control c in nav.Controls)
                    {
                        if (c.Name != "lblVer") continue;
                        if (v.ContainsKey("ok") && Convert.ToBoolean(v["ok"]) && v.ContainsKey("latest"))
                        {
                            string latest = Convert.ToString(v["latest"]);
                            string cur = Program.AppVersion; // 客户端当前版本
                            // Any difference between the reply's "latest" and Program.AppVersion,
                            // compared as strings, turns the label red with an update hint. Equal
                            // strings show an up-to-date text. A failed reply leaves the label as
                            // it was.
                            if (latest != cur)
                            {
                                c.ForeColor = Ui.Red;
                                c.Text = "有新版本 " + latest + "（当前 " + cur + "），请联系管理员更新";
                            }
                            else c.Text = "版本 " + cur + " · 已是最新";
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Submits a join request with the trimmed, uppercased invite code; codes under 4
        /// characters are refused locally. The button is disabled and relabelled while waiting and
        /// restored before the result is shown. The status label turns green on success and red
        /// with a mapped message otherwise.
        /// </summary>
        void DoJoin()
        {
            string code = (tCode.Text ?? "").Trim().ToUpper();
            if (code.Length < 4) { lblJoinStat.ForeColor = Ui.Red; lblJoinStat.Text = "请输入正确的邀请码"; return; }
            btnJoin.Enabled = false;
            btnJoin.Text = "提交中…";
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.TeamJoin(code);
                BeginInvoke((Action)delegate
                {
                    btnJoin.Enabled = true;
                    btnJoin.Text = "提交申请";
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    if (ok)
                    {
                        lblJoinStat.ForeColor = Ui.Green;
                        lblJoinStat.Text = "申请已提交，等团队管理员同意。\n同意后回到「我的主页」点刷新即可。";
                    }
                    else
                    {
                        string e = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        string msg = "提交失败：" + e;
                        // Six known codes get their own text. Any other code is shown raw after
                        // the failure prefix.
                        if (e == "bad_code") msg = "邀请码不存在";
                        else if (e == "code_used") msg = "邀请码已被使用";
                        else if (e == "code_expired") msg = "邀请码已过期（24 小时有效）";
                        else if (e == "team_full") msg = "这个团队已满 10 人";
                        else if (e == "already_in_team") msg = "你已经在团队里了";
                        else if (e == "already_pending") msg = "你已经提交过申请，等管理员处理";
                        lblJoinStat.ForeColor = Ui.Red;
                        lblJoinStat.Text = msg;
                    }
                });
            });
        }

        /// <summary>
        /// Submits a create request for the trimmed team name, refusing names under 2 characters.
        /// The button is disabled while waiting, and already_pending gets its own text.
        /// </summary>
        void DoCreate()
        {
            string name = (tTeamName.Text ?? "").Trim();
            if (name.Length < 2) { lblCreateStat.ForeColor = Ui.Red; lblCreateStat.Text = "请填团队名（至少 2 个字）"; return; }
            btnCreate.Enabled = false;
            btnCreate.Text = "提交中…";
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.TeamCreate(name);
                BeginInvoke((Action)delegate
                {
                    btnCreate.Enabled = true;
                    btnCreate.Text = "我已付款，提交申请";
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    if (ok)
                    {
                        lblCreateStat.ForeColor = Ui.Green;
                        lblCreateStat.Text = "申请已提交。\n管理员确认收款后会开通，开通后你就是团队管理员。";
                    }
                    else
                    {
                        string e = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        lblCreateStat.ForeColor = Ui.Red;
                        lblCreateStat.Text = e == "already_pending" ? "你已经提交过申请，等待审核" : ("提交失败：" + e);
                    }
                });
            });
        }

        /// <summary>
        /// Changes the password using the old one. It checks the input locally and sends the old
        /// and new passwords on a worker. On success it clears the boxes and hands over to
        /// AfterPassChanged; failures go to FailPass.
        /// </summary>
        void DoChangePass()
        {
            string oldp = tOldPass.Text, p1 = tNewPass.Text, p2 = tNewPass2.Text;
            if (oldp.Length == 0) { MessageBox.Show("请输入旧密码"); tOldPass.Focus(); return; }
            // The new password needs 8 or more characters, at least one ASCII letter and at least
            // one digit. "abcdefg1" passes; "abcdefgh" and "12345678" fail.
            if (p1.Length < 8 || !Regex.IsMatch(p1, "[A-Za-z]") || !Regex.IsMatch(p1, "\\d")) { MessageBox.Show("新密码至少 8 位，含字母和数字"); tNewPass.Focus(); return; }
            if (p1 != p2) { MessageBox.Show("两次输入不一致"); tNewPass2.Focus(); return; }
            // The save button is disabled during the request and restored when the reply arrives.
            btnSavePass.Enabled = false;
            btnSavePass.Text = "保存中…";
            Task.Factory.StartNew(delegate
            {
                var r = SlApi.ChangePass(oldp, p1);
                BeginInvoke((Action)delegate
                {
                    btnSavePass.Enabled = true;
                    btnSavePass.Text = "保存新密码";
                    if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                    {
                        tOldPass.Text = ""; tNewPass.Text = ""; tNewPass2.Text = "";
                        AfterPassChanged("旧密码", p1);
                    }
                    else FailPass(r);
                });
            });
        }

        // 改密成功后：先用新密码静默登一次，确认新密码可用
        void AfterPassChanged(string how, string newPass)
        {
            // After a password change, tries a login with the new password, then ends the session
            // either way. It clears the boxes, sets Program.exiting, clears the session and auth,
            // and closes with DialogResult.Cancel. The login result only decides which message is
            // shown.
            string user = AppSession.User;
            Dictionary<string, object> login = null;
            // LoginV2 runs on the calling thread, which here is the UI thread inside the reply
            // callback. An exception leaves login null, and null counts as a failed login.
            try { login = SlApi.LoginV2(user, newPass); } catch { }
            bool ok = login != null && login.ContainsKey("ok") && Convert.ToBoolean(login["ok"]);
            string err = (login != null && login.ContainsKey("error")) ? Convert.ToString(login["error"]) : "";
            // 密码改了 → 退出登录，用户得重新用新密码登
            tNewPass.Text = ""; tNewPass2.Text = ""; tOldPass.Text = "";
            // Program.exiting is set before Close, so OnFormClosing skips its confirmation and
            // closes at once.
            Program.exiting = true;
            AppSession.Clear();
            SlApi.ClearAuth();
            if (ok)
            {
                MessageBox.Show("密码已修改（" + how + "）。\n\n安全要求：所有已登录设备已退出，\n请用新密码重新登录。", "renletor");
                DialogResult = DialogResult.Cancel; Close();
            }
            else
            {
                MessageBox.Show("密码已改成新密码，但用它登录失败：\n" + (err.Length > 0 ? err : "未知原因") + "\n\n请立刻联系管理员重置，不要反复尝试（会锁 10 分钟）。", "renletor");
                DialogResult = DialogResult.Cancel; Close();
            }
        }

        /// <summary>
        /// Maps password-change error codes from both paths, old password and mail code, to text.
        /// Unknown codes are shown raw after the failure prefix.
        /// </summary>
        void FailPass(Dictionary<string, object> r)
        {
            string e = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
            string msg = "修改失败：" + e;
            if (e == "bad_old") msg = "旧密码不对";
            else if (e == "weak_pass") msg = "新密码至少 8 位，含字母和数字";
            else if (e == "need_old") msg = "必须提供旧密码或邮箱验证码";
            else if (e == "bad_code") msg = "验证码不对";
            else if (e == "code_expired") msg = "验证码过期，重新发送";
            else if (e == "no_code") msg = "没有待验证的验证码，先点「发送验证码」";
            MessageBox.Show(msg, "renletor");
        }
    }
}
