/*
 * Builds the platform owner's admin window: a header with a stats line, a refresh bar, and six
 * tabs for pending team requests, all teams, all users, the audit log, announcements and mail
 * settings. Each server call runs on a background task through SlApi, and the result is applied on
 * the UI thread with BeginInvoke. Success is judged by an "ok" key in the returned dictionary.
 * ReloadAll fetches teams, users and audit in one task and redraws the grids, while stats and
 * announcements load in parallel. Approve, reject and disable actions read hidden columns from the
 * selected grid row and end by calling ReloadAll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarviVo {
// 待审的团队 / 全部团队 / 全部用户 / 审计。走 /admin/*，凭平台管理员登录的 token。

public class OwnerPanelForm : Form {
    /// <summary>
    /// The all-teams grid has no field; FillTeamsAll finds it by searching the controls of the
    /// second tab page, so that tab must stay at index 1.
    /// </summary>
    TabControl tabs;
    TextBox tAnnTitle, tAnnBody;
    Label lblAnnMsg;
    Label lblStats;
    /// <summary>
    /// gvTeams holds only pending requests, and its hidden column c4 is the id that DecideTeam
    /// sends; gvUsers keeps the account in hidden column c8 for ToggleUser.
    /// </summary>
    DataGridView gvTeams, gvUsers, gvAudit;
    TextBox tHost, tPort, tMailUser, tMailPass, tFromName, tTestTo;
    Label lblMailStat;
    /// <summary>
    /// lblTop shows loading and refresh-time text, while lblStats beside it is filled separately by
    /// LoadStats.
    /// </summary>
    Label lblTop;
    /// <summary>
    /// btnRefresh is disabled while ReloadAll or DecideTeam is waiting on the server, so a second
    /// reload cannot be started until the first one's results arrive.
    /// </summary>
    Button btnRefresh;

    public OwnerPanelForm() {
        Text = "笙林管理器";
        // A failure to load the icon is swallowed, so the form still opens with the default icon.
        try { this.Icon = Icons.App(); } catch { }
        Size = new Size(1120, 720);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Ui.Bg;
        Font = new Font("Microsoft YaHei", 9f);
        MinimumSize = new Size(900, 600);

        // The header is 62 pixels tall and the button bar starts right below it at y=62, so their
        // heights add up to the tab control's top offset of 108.
        var top = new Panel { Location = new Point(0, 0), Size = new Size(ClientSize.Width, 62), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Ui.Deep };
        var lt = new Label { Text = "笙林管理器", ForeColor = Ui.Cream, Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 10) };
        lblTop = new Label { Text = "加载中…", ForeColor = Color.FromArgb(160, 190, 172), Font = new Font("Microsoft YaHei", 8.5f), AutoSize = true, Location = new Point(22, 38) };
        lblStats = new Label { Text = "", ForeColor = Ui.Cream, Font = new Font("Microsoft YaHei", 10f), AutoSize = true, Location = new Point(200, 18), BackColor = Color.Transparent };
        lt.BackColor = Color.Transparent; lblTop.BackColor = Color.Transparent;
        top.Controls.Add(lt); top.Controls.Add(lblTop); top.Controls.Add(lblStats);
        Controls.Add(top);

        var bar = new Panel { Location = new Point(0, 62), Size = new Size(ClientSize.Width, 46), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        btnRefresh = Ui.Btn("刷新", 16, 8, 90, 30, true); btnRefresh.Click += delegate { ReloadAll(); };
        bar.Controls.Add(btnRefresh);
        Controls.Add(bar);

        // Top 108 = 62 + 46. The height fills the remaining client area, and anchoring on all four
        // sides lets the tabs grow with the window.
        tabs = new TabControl { Location = new Point(0, 108), Size = new Size(ClientSize.Width, ClientSize.Height - 108), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Microsoft YaHei", 9.5f) };
        Controls.Add(tabs);

        // Tab order matters: pending 0, all teams 1, users 2, audit 3, announcements 4, mail 5.
        // FillTeamsAll and the mail-tab handler use these indexes.
        var tPend = new TabPage("待审团队"); gvTeams = MakeGrid(); tPend.Controls.Add(gvTeams);
        var pendBar = new Panel { Dock = DockStyle.Bottom, Height = 46 };
        // Only approval asks for confirmation, inside DecideTeam; rejection goes straight to the
        // server.
        var bOK = Ui.Btn("开通选中的团队", 12, 8, 150, 30, true); bOK.Click += delegate { DecideTeam(true); };
        var bNo = Ui.Btn("拒绝", 172, 8, 90, 30, false); bNo.Click += delegate { DecideTeam(false); };
        pendBar.Controls.Add(bOK); pendBar.Controls.Add(bNo); tPend.Controls.Add(pendBar);
        tabs.TabPages.Add(tPend);

        // The grid's Name is set, but FillTeamsAll finds it by type on tab page 1, not by name.
        var tAll = new TabPage("团队列表"); var gvTeamsAll = MakeGrid(); gvTeamsAll.Name = "gvTeamsAll"; tAll.Controls.Add(gvTeamsAll);
        tabs.TabPages.Add(tAll);

        var tUsers = new TabPage("全部用户"); gvUsers = MakeGrid(); tUsers.Controls.Add(gvUsers);
        var uBar = new Panel { Dock = DockStyle.Bottom, Height = 46 };
        var bTog = Ui.Btn("停用/启用选中", 12, 8, 150, 30, false); bTog.Click += delegate { ToggleUser(); };
        uBar.Controls.Add(bTog); tUsers.Controls.Add(uBar);
        tabs.TabPages.Add(tUsers);

        var tAudit = new TabPage("操作审计"); gvAudit = MakeGrid(); tAudit.Controls.Add(gvAudit);
        tabs.TabPages.Add(tAudit);

        // 公告（显示在所有用户工作台右上角的消息里）
        var tAnn = new TabPage("公告");
        tAnn.BackColor = Color.FromArgb(252, 250, 245);
        var tipA = new Label { Text = "发一条公告，所有用户打开工作台都能看到（右上角消息里）。", Location = new Point(18, 12), Size = new Size(700, 22), ForeColor = Ui.Gray };
        tAnn.Controls.Add(tipA);
        var alT = new Label { Text = "标题", Location = new Point(18, 52), Size = new Size(60, 24) }; tAnn.Controls.Add(alT);
        tAnnTitle = new TextBox { Location = new Point(84, 49), Size = new Size(420, 28) }; tAnn.Controls.Add(tAnnTitle);
        var alB = new Label { Text = "内容", Location = new Point(18, 92), Size = new Size(60, 24) }; tAnn.Controls.Add(alB);
        tAnnBody = new TextBox { Location = new Point(84, 89), Size = new Size(420, 160), Multiline = true, ScrollBars = ScrollBars.Vertical }; tAnn.Controls.Add(tAnnBody);
        var bSendA = Ui.Btn("发送公告", 84, 262, 140, 36, true); bSendA.Click += delegate { SendAnn(); };
        tAnn.Controls.Add(bSendA);
        lblAnnMsg = new Label { Text = "", Location = new Point(240, 270), Size = new Size(400, 24), ForeColor = Ui.Green }; tAnn.Controls.Add(lblAnnMsg);
        // 最近的公告
        var lbAnn = new ListBox { Name = "lbAnn", Location = new Point(540, 49), Size = new Size(520, 260), Font = new Font("Microsoft YaHei", 9f) };
        // LoadAnns finds this list box by its Name "lbAnn" across all tab pages, so renaming it
        // would leave the list empty.
        tAnn.Controls.Add(lbAnn);
        tabs.TabPages.Add(tAnn);

        var tMail = new TabPage("邮件设置"); tMail.BackColor = Color.FromArgb(252, 250, 245);
        var tipM = new Label { Text = "用于：注册验证码、忘记密码验证码。\nQQ 邮箱：设置 → 账户 → 开启 SMTP 服务 → 生成授权码（16 位），授权码不是 QQ 密码。", Location = new Point(18, 12), Size = new Size(760, 46), ForeColor = Ui.Gray };
        tMail.Controls.Add(tipM);
        tMail.Controls.Add(MailLab("SMTP 服务器", 18, 70)); tHost = MailBox(120, 67, 220, false); tHost.Text = "smtp.qq.com"; tMail.Controls.Add(tHost);
        tMail.Controls.Add(MailLab("端口", 360, 70)); tPort = MailBox(410, 67, 80, false); tPort.Text = "465"; tMail.Controls.Add(tPort);
        tMail.Controls.Add(MailLab("（465=SSL，587=STARTTLS）", 500, 70));
        tMail.Controls.Add(MailLab("邮箱账号", 18, 112)); tMailUser = MailBox(120, 109, 300, false); tMailUser.Text = "sender@mail.example"; tMail.Controls.Add(tMailUser);
        // Password masking is on for this box only; the saved code is never read back into it.
        tMail.Controls.Add(MailLab("授权码", 18, 154)); tMailPass = MailBox(120, 151, 300, true); tMail.Controls.Add(tMailPass);
        var tipP = MailLab("留空=不修改已保存的授权码", 430, 154); tMail.Controls.Add(tipP);
        tMail.Controls.Add(MailLab("发件人名称", 18, 196)); tFromName = MailBox(120, 193, 300, false); tFromName.Text = "renletor Ozon 工作台"; tMail.Controls.Add(tFromName);
        var bSaveM = Ui.Btn("保存设置", 120, 240, 120, 34, true); bSaveM.Click += delegate { SaveMail(); }; tMail.Controls.Add(bSaveM);
        var bTestM = Ui.Btn("测试发送", 252, 240, 120, 34, false); bTestM.Click += delegate { TestMail(); }; tMail.Controls.Add(bTestM);
        tMail.Controls.Add(MailLab("测试收件人", 18, 292)); tTestTo = MailBox(120, 289, 300, false); tMail.Controls.Add(tTestTo);
        lblMailStat = new Label { Location = new Point(120, 330), Size = new Size(660, 60), ForeColor = Ui.Gray };
        tMail.Controls.Add(lblMailStat);
        tabs.TabPages.Add(tMail);
        // Mail settings are loaded lazily, only when the sixth tab (index 5) is selected, and
        // again on each later selection. Switching to the tab therefore replaces any unsaved edits
        // with the server's values.
        tabs.SelectedIndexChanged += delegate { if (tabs.SelectedIndex == 5) LoadMail(); };

        // Loading starts on Load rather than in the constructor because BeginInvoke needs the
        // window handle, which exists by the time Load fires.
        this.Load += delegate { ReloadAll(); };
    }

    Label MailLab(string text, int x, int y) { return new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Ui.Gray }; }
    /// <summary>
    /// When pass is true the text is masked with the system password character.
    /// </summary>
    TextBox MailBox(int x, int y, int w, bool pass) {
        var t = new TextBox { Location = new Point(x, y), Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle };
        if (pass) t.UseSystemPasswordChar = true;
        return t;
    }
    /// <summary>
    /// Only fields whose keys are present in the reply are overwritten, so a missing key leaves the
    /// default or typed value. The status line turns green only when the reply also carries "ready"
    /// as true.
    /// </summary>
    void LoadMail() {
        lblMailStat.ForeColor = Ui.Gray; lblMailStat.Text = "读取中…";
        Task.Factory.StartNew(() => { var r = SlApi.PostJson("/admin/mail/get", new Dictionary<string, object>()); this.BeginInvoke((Action)(() => {
            if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) {
                if (r.ContainsKey("host")) tHost.Text = Convert.ToString(r["host"]);
                if (r.ContainsKey("port")) tPort.Text = Convert.ToString(r["port"]);
                if (r.ContainsKey("user")) tMailUser.Text = Convert.ToString(r["user"]);
                if (r.ContainsKey("fromName")) tFromName.Text = Convert.ToString(r["fromName"]);
                bool ready = r.ContainsKey("ready") && Convert.ToBoolean(r["ready"]);
                lblMailStat.ForeColor = ready ? Ui.Green : Ui.Red; lblMailStat.Text = ready ? "已配置，可以发信" : "未配置（缺少授权码）";
            } else { lblMailStat.ForeColor = Ui.Red; lblMailStat.Text = "读取失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""); }
        })); });
    }
    /// <summary>
    /// Host, port, account and sender name are always sent, trimmed; port goes as text, not a
    /// number.
    /// </summary>
    void SaveMail() {
        var p = new Dictionary<string, object> { { "host", tHost.Text.Trim() }, { "port", tPort.Text.Trim() }, { "user", tMailUser.Text.Trim() }, { "fromName", tFromName.Text.Trim() } };
        // The key "pass" is added only when the box is non-empty, so saving with a blank box does
        // not send a replacement authorization code.
        if (tMailPass.Text.Trim().Length > 0) p["pass"] = tMailPass.Text.Trim();
        lblMailStat.ForeColor = Ui.Gray; lblMailStat.Text = "保存中…";
        Task.Factory.StartNew(() => { var r = SlApi.PostJson("/admin/mail/save", p); this.BeginInvoke((Action)(() => {
            // On success the password box is cleared so the code is not kept on screen; the
            // "ready" flag from the reply decides which suffix is shown.
            if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) { tMailPass.Text = ""; lblMailStat.ForeColor = Ui.Green; lblMailStat.Text = "已保存" + (r.ContainsKey("ready") && Convert.ToBoolean(r["ready"]) ? "，可以发信" : "，但还没配授权码"); }
            else { lblMailStat.ForeColor = Ui.Red; lblMailStat.Text = "保存失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""); }
        })); });
    }
    void TestMail() {
        // If no test recipient is typed, the mail goes to the sender account in the account box.
        string to = tTestTo.Text.Trim(); if (to.Length == 0) to = tMailUser.Text.Trim();
        lblMailStat.ForeColor = Ui.Gray; lblMailStat.Text = "正在发送到 " + to + " …";
        Task.Factory.StartNew(() => { var r = SlApi.PostJson("/admin/mail/test", new Dictionary<string, object> { { "to", to } }); this.BeginInvoke((Action)(() => {
            bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
            lblMailStat.ForeColor = ok ? Ui.Green : Ui.Red;
            // On failure the server's "message" is preferred over "error", and an empty reason is
            // shown when neither key is present.
            lblMailStat.Text = ok ? "测试邮件已发送到 " + to + "，去收件箱（和垃圾箱）看看" : "发送失败：" + (r.ContainsKey("message") ? Convert.ToString(r["message"]) : r.ContainsKey("error") ? Convert.ToString(r["error"]) : "");
        })); });
    }

    // ---- 表格 ----

    DataGridView MakeGrid() {
        // Read-only, full-row, single selection, so SelectedRows holds at most one row; DecideTeam
        // and ToggleUser rely on this when they read SelectedRows[0].
        return new DataGridView {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(232, 243, 238), ForeColor = Color.FromArgb(18, 84, 60), Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold) },
            DefaultCellStyle = { Font = new Font("Microsoft YaHei", 9f) },
            RowTemplate = { Height = 28 }
        };
    }

    /// <summary>
    /// A null Text is treated as empty before trimming. The title is required, the body may be
    /// empty, and nothing is sent without a title.
    /// </summary>
    void SendAnn() {
        string title = (tAnnTitle.Text == null ? "" : tAnnTitle.Text).Trim();
        string body = (tAnnBody.Text == null ? "" : tAnnBody.Text).Trim();
        if (title.Length == 0) { lblAnnMsg.ForeColor = Ui.Red; lblAnnMsg.Text = "请填标题"; return; }
        lblAnnMsg.ForeColor = Ui.Gray; lblAnnMsg.Text = "发送中…";
        // The last argument "all" matches the success message, which says the announcement went to
        // every user.
        Task.Factory.StartNew(() => { var r = SlApi.AdminAnnSave("", title, body, "all"); this.BeginInvoke((Action)(() => {
            bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
            lblAnnMsg.ForeColor = ok ? Ui.Green : Ui.Red;
            lblAnnMsg.Text = ok ? "已发送给所有用户" : "发送失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : "");
            // Fields are cleared and the recent list reloaded only on success, so a failed send
            // keeps the typed text for retry.
            if (ok) { tAnnTitle.Text = ""; tAnnBody.Text = ""; LoadAnns(); }
        })); });
    }
    /// <summary>
    /// Rebuilds the recent-announcement list from the "anns" array. Items that are not dictionaries
    /// are skipped, and each entry becomes "MM-dd HH:mm  title".
    /// </summary>
    void LoadAnns() {
        Task.Factory.StartNew(() => { var r = SlApi.AdminAnnList(); this.BeginInvoke((Action)(() => {
            ListBox lb = null;
            foreach (TabPage tp in tabs.TabPages) { foreach (Control c in tp.Controls) { if (c.Name == "lbAnn") lb = c as ListBox; } }
            // If the list box cannot be found, the reply is discarded and nothing changes.
            if (lb == null) return;
            lb.Items.Clear();
            var list = r.ContainsKey("anns") ? r["anns"] as System.Collections.IEnumerable : null;
            if (list == null) return;
            foreach (var x in list) {
                var d = x as Dictionary<string, object>; if (d == null) continue;
                string t = d.ContainsKey("title") ? Convert.ToString(d["title"]) : "";
                string sAt = d.ContainsKey("at") ? Convert.ToString(d["at"]) : "";
                // "at" is milliseconds since the Unix epoch; text that does not parse, or a value
                // of 0 or less, gives an empty time prefix.
                long at = 0; long.TryParse(sAt, out at);
                // The 1970 DateTime has unspecified kind, which ToLocalTime treats as UTC. For
                // example, at=86400000 is 1970-01-02 00:00 UTC, shown in local time.
                string tm = at <= 0 ? "" : new DateTime(1970, 1, 1).AddMilliseconds(at).ToLocalTime().ToString("MM-dd HH:mm");
                lb.Items.Add(tm + "  " + t);
            }
        })); });
    }

    /// <summary>
    /// Fills the header stats line with team, account, online, pending and announcement counts from
    /// one request.
    /// </summary>
    void LoadStats() {
        Task.Factory.StartNew(() => {
            var r = SlApi.PostJson("/admin/stats", new Dictionary<string, object>());
            this.BeginInvoke((Action)(() => {
                // A failed reply returns early and keeps the previous stats text, so the line may
                // show stale counts without an error.
                if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) return;
                string s = Convert.ToString(r["teams"]) + " 个团队 · " + Convert.ToString(r["users"]) + " 个账号 · "
                    + Convert.ToString(r["online"]) + " 人在线 · 待审 " + Convert.ToString(r["pendingTeams"])
                    + " · 公告 " + Convert.ToString(r["anns"]) + " 条";
                if (this.lblStats != null) this.lblStats.Text = s;
            }));
        });
    }

    // 让表格看起来是「表」而不是系统灰框：去掉竖线、行高宽松、选中行柔绿
    void StyleGrid(DataGridView g) {
        try {
            g.BorderStyle = BorderStyle.None;
            g.BackgroundColor = Color.White;
            g.GridColor = Color.FromArgb(238, 242, 238);
            // Only horizontal lines are drawn between rows, with no vertical cell borders.
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(250, 247, 239);
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(93, 107, 99);
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(250, 247, 239);
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            g.ColumnHeadersHeight = 40;
            g.RowTemplate.Height = 40;
            g.DefaultCellStyle.BackColor = Color.White;
            g.DefaultCellStyle.ForeColor = Color.FromArgb(27, 43, 34);
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(233, 242, 236);
            g.DefaultCellStyle.SelectionForeColor = Ui.Deep;
            g.DefaultCellStyle.Font = new Font("Microsoft YaHei", 9f);
            g.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(252, 250, 244);
            g.RowHeadersVisible = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.ReadOnly = true;
        } catch { }
    }

    /// <summary>
    /// Three list requests run one after another in a single background task, and all four grids
    /// are redrawn together in one UI-thread callback. LoadStats and LoadAnns are started right
    /// away and finish on their own schedule.
    /// </summary>
    void ReloadAll() {
        lblTop.Text = "正在加载…";
        btnRefresh.Enabled = false;
        Task.Factory.StartNew(() => {
            var teams = SlApi.AdminTeams();
            var users = SlApi.AdminUsers();
            var audit = SlApi.AdminAudit();
            this.BeginInvoke((Action)(() => {
                // The button is re-enabled before filling, so a fill that throws still leaves
                // refresh usable.
                btnRefresh.Enabled = true;
                FillTeams(teams);
                // Both team grids are filled from the same reply: pending rows from "pending", all
                // teams from "teams".
                FillTeamsAll(teams);
                FillUsers(users);
                FillAudit(audit);
                // The stats line has its own label (LoadStats), so this one only tells the time.
                lblTop.Text = "已刷新 " + DateTime.Now.ToString("HH:mm:ss");
            }));
        });
        // Runs in parallel with the main task, so the stats can update before or after the grids.
        LoadStats();
        LoadAnns();
    }

    /// <summary>
    /// Turns a JSON-style array into a list of dictionaries. A null or non-enumerable value gives
    /// an empty list, and elements that are not dictionaries are dropped; a string value enumerates
    /// characters, none of which match, so it also yields an empty list.
    /// </summary>
    static List<Dictionary<string, object>> AsList(object o) {
        var list = new List<Dictionary<string, object>>();
        var arr = o as System.Collections.IEnumerable;
        if (arr == null) return list;
        foreach (var x in arr) { var d = x as Dictionary<string, object>; if (d != null) list.Add(d); }
        return list;
    }

    /// <summary>
    /// Returns "" for a null dictionary, a missing key or a null value, so cell text is never null.
    /// </summary>
    static string S(Dictionary<string, object> d, string k) { return (d == null || !d.ContainsKey(k) || d[k] == null) ? "" : Convert.ToString(d[k]); }
    /// <summary>
    /// Milliseconds since the Unix epoch in, local "MM-dd HH:mm" out. Zero or negative gives a
    /// dash, and so does a value too large for DateTime, which the catch turns into the same dash.
    /// </summary>
    static string T(long ts) { if (ts <= 0) return "—"; try { return new DateTime(1970, 1, 1).AddMilliseconds((double)ts).ToLocalTime().ToString("MM-dd HH:mm"); } catch { return "—"; } }

    // ---- 渲染 ----

    void FillTeams(Dictionary<string, object> r) {
        // Rows and columns are cleared and rebuilt on every fill, so the column set here is the
        // only one the grid has.
        gvTeams.Rows.Clear();
        gvTeams.Columns.Clear();
        gvTeams.Columns.Add("c0", "应用");
        gvTeams.Columns.Add("c1", "申请人");
        gvTeams.Columns.Add("c2", "团队名");
        gvTeams.Columns.Add("c3", "申请时间");
        gvTeams.Columns.Add("c4", "ID");
        foreach (var t in AsList(r.ContainsKey("pending") ? r["pending"] : null)) {
            // A missing or non-numeric createdAt leaves at at 0, which T shows as a dash.
            long at = 0; try { at = Convert.ToInt64(t["createdAt"]); } catch { }
            // Any app value other than the one literal checked is shown under the second label,
            // including an empty value.
            string who = S(t, "app") == "kefu" ? "快手" : "Ozon";
            gvTeams.Rows.Add(who, S(t, "name") + "（" + S(t, "user") + "）", S(t, "teamName"), T(at), S(t, "id"));
        }
        // The id column is hidden after rows are added; DecideTeam still reads it from the
        // selected row by name.
        gvTeams.Columns["c4"].Visible = false;
    }

    void FillTeamsAll(Dictionary<string, object> r) {
        DataGridView g = null; // 第二个表格
        // Takes the first DataGridView on tab page 1 and returns without drawing if none is there.
        foreach (Control c in tabs.TabPages[1].Controls) if (c is DataGridView) { g = (DataGridView)c; break; }
        if (g == null) return;
        g.Rows.Clear();
        g.Columns.Clear();
        g.Columns.Add("c0", "平台");
        g.Columns.Add("c1", "团队名");
        g.Columns.Add("c2", "管理员");
        g.Columns.Add("c3", "成员");
        g.Columns.Add("c4", "开通时间");
        foreach (var t in AsList(r.ContainsKey("teams") ? r["teams"] : null)) {
            long at = 0; try { at = Convert.ToInt64(t["created"]); } catch { }
            string who = S(t, "app") == "kefu" ? "快手" : "Ozon";
            // Members are shown as "members/max", for example "3/10"; a missing key leaves that
            // side blank, giving "3/".
            g.Rows.Add(who, S(t, "name"), S(t, "owner"), S(t, "members") + "/" + S(t, "max"), T(at));
        }
    }

    void FillUsers(Dictionary<string, object> r) {
        gvUsers.Rows.Clear();
        gvUsers.Columns.Clear();
        gvUsers.Columns.Add("c1", "姓名");
        gvUsers.Columns.Add("c2", "账号");
        gvUsers.Columns.Add("c3", "角色");
        gvUsers.Columns.Add("c4", "团队");
        gvUsers.Columns.Add("c5", "状态");
        gvUsers.Columns.Add("c6", "设备");
        gvUsers.Columns.Add("c7", "最后登录");
        gvUsers.Columns.Add("c8", "user");
        foreach (var u in AsList(r.ContainsKey("users") ? r["users"] : null)) {
            long ll = 0; try { ll = Convert.ToInt64(u["lastLogin"]); } catch { }
            bool dis = u.ContainsKey("disabled") && Convert.ToBoolean(u["disabled"]);
            // Only "owner" and "admin" get their own labels; any other value, including empty, is
            // shown as a member.
            string role = S(u, "role"); if (role == "owner") role = "老板"; else if (role == "admin") role = "管理员"; else role = "成员";
            // The status text written here is what ToggleUser compares against, so the two strings
            // must stay identical.
            gvUsers.Rows.Add(S(u, "name"), S(u, "user"), role, S(u, "teamName"), dis ? "已停用" : "正常", S(u, "devices") + "/" + S(u, "deviceLimit"), T(ll), S(u, "user"));
        }
        // c8 repeats the account for ToggleUser, which reads it by column name even though it is
        // hidden.
        gvUsers.Columns["c8"].Visible = false;
    }

    void FillAudit(Dictionary<string, object> r) {
        gvAudit.Rows.Clear();
        gvAudit.Columns.Clear();
        gvAudit.Columns.Add("c1", "时间");
        gvAudit.Columns.Add("c2", "账号");
        gvAudit.Columns.Add("c3", "动作");
        gvAudit.Columns.Add("c4", "对象");
        gvAudit.Columns.Add("c5", "结果");
        foreach (var a in AsList(r.ContainsKey("audit") ? r["audit"] : null)) {
            // A missing or non-numeric ts gives 0, shown as a dash in the time column.
            long ts = 0; try { ts = Convert.ToInt64(a["ts"]); } catch { }
            gvAudit.Rows.Add(T(ts), S(a, "user"), S(a, "action"), S(a, "target"), S(a, "result"));
        }
    }

    void DecideTeam(bool approve) {
        if (gvTeams.SelectedRows.Count == 0) { MessageBox.Show("先在列表里选一条申请"); return; }
        // The id comes from hidden column c4 set in FillTeams; an empty id ends the action
        // silently.
        string id = Convert.ToString(gvTeams.SelectedRows[0].Cells["c4"].Value);
        if (id.Length == 0) return;
        if (approve) {
            if (MessageBox.Show("确认已收到款，开通这个团队？", "笙林管理器", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        }
        // Refresh stays disabled until the server replies; the grids are reloaded whether the
        // decision succeeded or failed.
        btnRefresh.Enabled = false;
        Task.Factory.StartNew(() => {
            var r = SlApi.AdminDecideTeam(id, approve);
            this.BeginInvoke((Action)(() => {
                btnRefresh.Enabled = true;
                if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) MessageBox.Show("操作失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""), "笙林管理器");
                ReloadAll();
            }));
        });
    }

    void ToggleUser() {
        if (gvUsers.SelectedRows.Count == 0) { MessageBox.Show("先选一个用户"); return; }
        string u = Convert.ToString(gvUsers.SelectedRows[0].Cells["c8"].Value);
        // The current state is taken from the displayed status text, not from the server. A
        // disabled user is sent disabled=false (enable), any other user disabled=true.
        bool isDis = Convert.ToString(gvUsers.SelectedRows[0].Cells["c5"].Value) == "已停用";
        if (u.Length == 0) return;
        if (MessageBox.Show((isDis ? "启用" : "停用") + "账号 " + u + "？", "笙林管理器", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        Task.Factory.StartNew(() => {
            // No button is disabled during this call, and the grid is reloaded afterwards whatever
            // the result.
            var r = SlApi.AdminSetDisabled(u, !isDis);
            this.BeginInvoke((Action)(() => {
                if (!r.ContainsKey("ok") || !Convert.ToBoolean(r["ok"])) MessageBox.Show("操作失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""), "笙林管理器");
                ReloadAll();
            }));
        });
    }
}
}
