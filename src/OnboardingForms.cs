/*
 * Three modal dialogs that each validate input, disable their submit button, call SlApi on a
 * background task and then use BeginInvoke to return to the UI thread. Each reads the reply as a
 * dictionary with an "ok" flag and an optional "error" code, which is mapped to a message.
 * OnboardingForm lets a user join a team with an invite code or request a paid team, and polls the
 * server until AppSession has a team. ChangePassForm posts a new password. VerifyCodeForm checks
 * an emailed code for a given address and can request a new one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

namespace GarviVo
{
    /// <summary>
    /// Modal dialog whose DialogResult tells the caller the outcome: OK only from RefreshStatus
    /// once the server reports a team, Cancel from the exit button.
    /// </summary>
    public class OnboardingForm : Form
    {
        TabControl tabs;
        TextBox tCode, tTeam;
        Label msgJoin, msgCreate, lblStat;
        Button btnJoin, btnCreate, btnRefresh;
        PictureBox picAli, picWx;

        public OnboardingForm()
        {
            this.Text = "renletor · 加入或创建团队";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 500);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);

            var hero = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Ui.Deep };
            // The greeting uses the display name when it is non-empty and falls back to the
            // account name otherwise.
            var lblHi = Ui.Lab("你好，" + (AppSession.Name.Length > 0 ? AppSession.Name : AppSession.User), 20, 12, 400, 26);
            lblHi.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
            lblHi.BackColor = Color.Transparent;
            lblHi.ForeColor = Ui.Cream;
            var sub = Ui.Lab("加入团队，或创建你自己的团队", 22, 40, 400, 20);
            sub.ForeColor = Color.FromArgb(160, 190, 172);
            sub.Font = new Font("Microsoft YaHei", 8.5f);
            sub.BackColor = Color.Transparent;
            lblHi.BackColor = Ui.Deep; lblHi.AutoSize = true;
            sub.BackColor = Ui.Deep; sub.AutoSize = true;
            hero.Controls.Add(lblHi); hero.Controls.Add(sub);
            Controls.Add(hero);

            // The tabs start at y=82, just below the 70-pixel header docked at the top.
            tabs = new TabControl { Location = new Point(16, 82), Size = new Size(528, 340), Font = new Font("Microsoft YaHei", 9.5f) };
            Controls.Add(tabs);

            /* ───────────── Tab 1：加入 ───────────── */
            var tJoin = new TabPage("加入已有团队");
            tJoin.BackColor = Color.FromArgb(252, 250, 245);
            tJoin.Controls.Add(Ui.Lab("向团队管理员要一个邀请码（24 小时内有效、只能用一次）", 18, 16, 470, 22));
            tJoin.Controls.Add(Ui.Lab("邀请码", 18, 52, 60, 22));
            tCode = Ui.Txt(86, 49, 200, 28);
            // Upper casing affects typed input only; DoJoin uppercases again, so pasted lowercase
            // codes are also normalised.
            tCode.CharacterCasing = CharacterCasing.Upper;
            tCode.Font = new Font("Consolas", 12f, FontStyle.Bold);
            tJoin.Controls.Add(tCode);
            btnJoin = Ui.Btn("提交申请", 300, 48, 140, 32, true);
            btnJoin.Click += (s, e) => DoJoin();
            tJoin.Controls.Add(btnJoin);
            msgJoin = Ui.Lab("", 18, 96, 470, 120);
            msgJoin.ForeColor = Ui.Gray;
            tJoin.Controls.Add(msgJoin);
            tabs.TabPages.Add(tJoin);

            /* ───────────── Tab 2：创建 ───────────── */
            var tCreate = new TabPage("创建团队（付费）");
            tCreate.BackColor = Color.FromArgb(252, 250, 245);
            tCreate.Controls.Add(Ui.Lab("团队名", 18, 18, 60, 22));
            tTeam = Ui.Txt(86, 15, 220, 26);
            tCreate.Controls.Add(tTeam);

            // 两张收款码
            picAli = new PictureBox { Size = new Size(150, 150), Location = new Point(28, 60), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            // If the image file is missing or unreadable, the picture box stays blank (white) and
            // the tab still works.
            LoadQr(picAli, "pay-alipay.png");
            tCreate.Controls.Add(picAli);
            picWx = new PictureBox { Size = new Size(150, 150), Location = new Point(196, 60), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            LoadQr(picWx, "pay-wechat.png");
            tCreate.Controls.Add(picWx);
            tCreate.Controls.Add(Ui.Lab("支付宝", 28, 214, 60, 20));
            tCreate.Controls.Add(Ui.Lab("微信", 196, 214, 60, 20));

            var b = Ui.Lab("扫码付款后点下面的按钮提交申请；老板确认收款后团队即开通。", 360, 60, 150, 140);
            b.ForeColor = Ui.Gray;
            tCreate.Controls.Add(b);

            btnCreate = Ui.Btn("我已付款，提交申请", 28, 240, 200, 34, true);
            btnCreate.Click += (s, e) => DoCreate();
            tCreate.Controls.Add(btnCreate);
            msgCreate = Ui.Lab("", 28, 282, 480, 40);
            msgCreate.ForeColor = Ui.Gray;
            tCreate.Controls.Add(msgCreate);
            tabs.TabPages.Add(tCreate);

            /* ───────────── 底部 ───────────── */
            lblStat = Ui.Lab("", 20, 430, 300, 22);
            lblStat.ForeColor = Ui.Gray;
            Controls.Add(lblStat);
            btnRefresh = Ui.Btn("刷新状态", 330, 428, 100, 32);
            // The same status check that runs on Load, triggered by the user, for example after an
            // admin has approved a join request.
            btnRefresh.Click += (s, e) => RefreshStatus(true);
            Controls.Add(btnRefresh);
            var btnExit = Ui.Btn("退出", 440, 428, 100, 32);
            btnExit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnExit);

            // Checking on Load means a user who already belongs to a team leaves the dialog with
            // OK without clicking anything.
            Load += (s, e) => RefreshStatus(false);
        }

        // 收款码：先找程序目录下的 img 子目录，再找程序目录本身
        internal static void LoadQr(PictureBox pic, string name)
        {
            try
            {
                // The first candidate is BaseDirectory\img\name; when it does not exist,
                // BaseDirectory\name is tried. If neither exists, pic.Image is left unchanged, and
                // the empty catch also swallows errors from loading a bad file.
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", name);
                if (!File.Exists(p)) p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                if (File.Exists(p)) pic.Image = Image.FromFile(p);
            }
            catch { }
        }

        void DoJoin()
        {
            // The code is trimmed and uppercased, so " ab12 " becomes "AB12". Anything shorter
            // than 4 characters is rejected locally without a request.
            var code = (tCode.Text ?? "").Trim().ToUpper();
            if (code.Length < 4) { msgJoin.ForeColor = Ui.Red; msgJoin.Text = "请输入正确的邀请码"; return; }
            // The button is disabled before the request so repeated clicks cannot send a second
            // join. The callback re-enables it whatever the result.
            btnJoin.Enabled = false; btnJoin.Text = "提交中…";
            Task.Factory.StartNew(() =>
            {
                // The blocking API call runs off the UI thread. Its result is handled inside
                // BeginInvoke because WinForms controls may only be changed on the thread that
                // created them.
                var r = SlApi.TeamJoin(code);
                this.BeginInvoke(new Action(() =>
                {
                    btnJoin.Enabled = true; btnJoin.Text = "提交申请";
                    // Success requires the "ok" key to be present and convert to true. A missing
                    // "error" key yields "", so an unknown failure displays only the prefix.
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                    if (ok)
                    {
                        msgJoin.ForeColor = Ui.Green;
                        // A successful submission does not close the dialog. Approval is only
                        // detected later by RefreshStatus.
                        msgJoin.Text = "已提交申请，等待团队管理员同意。\n同意后这里会自动放行（点「刷新状态」）。";
                    }
                    else
                    {
                        msgJoin.ForeColor = Ui.Red;
                        string t = "提交失败：" + err;
                        // Known error codes get specific messages. Any other code is shown raw
                        // after the "提交失败：" prefix.
                        if (err == "bad_code") t = "邀请码不存在";
                        else if (err == "code_used") t = "邀请码已被用掉";
                        else if (err == "code_expired") t = "邀请码已过期（24 小时有效）";
                        else if (err == "team_full") t = "这个团队已满 10 人";
                        else if (err == "already_in_team") t = "你已经在团队里了";
                        else if (err == "already_pending") t = "你已经提交过申请，等管理员处理";
                        msgJoin.Text = t;
                    }
                }));
            });
        }

        void DoCreate()
        {
            var name = (tTeam.Text ?? "").Trim();
            // A team name must be at least 2 characters after trimming. Shorter input shows an
            // example and sends nothing.
            if (name.Length < 2) { msgCreate.ForeColor = Ui.Red; msgCreate.Text = "请填团队名（例如：renletor、jalmerio，至少 2 个字）"; return; }
            btnCreate.Enabled = false; btnCreate.Text = "提交中…";
            Task.Factory.StartNew(() =>
            {
                // The create request is sent as soon as the user says they have paid. The form
                // does no payment check of its own.
                var r = SlApi.TeamCreate(name);
                this.BeginInvoke(new Action(() =>
                {
                    btnCreate.Enabled = true; btnCreate.Text = "我已付款，提交申请";
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                    if (ok)
                    {
                        msgCreate.ForeColor = Ui.Green;
                        // As with joining, the dialog stays open. The team appears only after the
                        // request is approved and a later status check sees it.
                        msgCreate.Text = "申请已提交，等待老板确认收款后开通。";
                    }
                    else { msgCreate.ForeColor = Ui.Red; msgCreate.Text = err == "already_pending" ? "你已经提交过申请，等待审核" : "提交失败：" + err; }
                }));
            });
        }

        // 检查当前状态：被分到团队了没 / 申请还在等待没
        void RefreshStatus(bool manual)
        {
            // The label shows progress at once. The server call runs in the background, like the
            // submit handlers.
            lblStat.Text = "正在检查…";
            Task.Factory.StartNew(() =>
            {
                var me = SlApi.Me();
                this.BeginInvoke(new Action(() =>
                {
                    // On success the session is filled from the reply and saved before the team
                    // check, so the caller sees fresh data after OK.
                    if (me.ContainsKey("ok") && Convert.ToBoolean(me["ok"]))
                    {
                        AppSession.FillFrom(me); AppSession.Save();
                        // A non-empty Team is the signal that the user is in a team. Only this
                        // branch sets DialogResult.OK and closes the dialog.
                        if (AppSession.Team.Length > 0)
                        {
                            lblStat.ForeColor = Ui.Green;
                            lblStat.Text = "已加入「" + AppSession.TeamName + "」，正在进入…";
                            DialogResult = DialogResult.OK; Close();
                        }
                        else
                        {
                            // The "pending" value is counted by enumerating it. If it is missing
                            // or not enumerable, pn stays 0. For example, a list with one request
                            // gives pn = 1 and the waiting message.
                            int pn = 0;
                            if (me.ContainsKey("pending") && me["pending"] is System.Collections.IEnumerable)
                                foreach (var _ in (System.Collections.IEnumerable)me["pending"]) pn++;
                            lblStat.ForeColor = Ui.Gray;
                            lblStat.Text = pn > 0 ? "申请已提交，等待管理员处理…" : "还没有加入任何团队";
                        }
                    }
                    else
                    {
                        lblStat.ForeColor = Ui.Red;
                        // On failure the dialog stays open and shows the server's error code, or
                        // nothing after the colon when there is none.
                        lblStat.Text = "状态获取失败：" + (me.ContainsKey("error") ? Convert.ToString(me["error"]) : "");
                    }
                }));
            });
        }
    }

    // ════════════════════════════ 修改密码 ════════════════════════════
    /// <summary>
    /// Sends the new password to "/passwd". Closes with OK only after the server accepts it.
    /// </summary>
    public class ChangePassForm : Form
    {
        /// <summary>
        /// t1 holds the new password and t2 its repetition. Both are compared in DoChange.
        /// </summary>
        TextBox t1, t2;
        Label msg;
        Button ok;
        public ChangePassForm()
        {
            this.Text = "renletor · 修改密码";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(400, 270);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            Controls.Add(Ui.Lab("请输入新密码（至少 6 位）", 24, 20, 340, 24));
            Controls.Add(Ui.Lab("新密码", 24, 60, 60, 22));
            t1 = Ui.Txt(92, 57, 280, 26, true);
            Controls.Add(t1);
            Controls.Add(Ui.Lab("再输一次", 24, 100, 70, 22));
            t2 = Ui.Txt(92, 97, 280, 26, true);
            Controls.Add(t2);
            msg = Ui.Lab("", 92, 132, 280, 40);
            msg.ForeColor = Ui.Red;
            Controls.Add(msg);
            ok = Ui.Btn("确定", 216, 200, 156, 38, true);
            ok.Click += (s, e) => DoChange();
            Controls.Add(ok);
            var skip = Ui.Btn("稍后", 92, 200, 110, 38);
            // "稍后" closes with Cancel without touching AppSession, so MustChangePass keeps its
            // previous value.
            skip.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(skip);
            // Setting AcceptButton lets Enter in either box run DoChange.
            this.AcceptButton = ok;
        }
        void DoChange()
        {
            // The length is checked before the match, on the untrimmed t1 text, so "abc12" (5
            // characters) fails here even if both boxes agree.
            if (t1.Text.Length < 6) { msg.Text = "密码至少 6 位"; return; }
            if (t1.Text != t2.Text) { msg.Text = "两次输入不一致"; return; }
            ok.Enabled = false; ok.Text = "提交中…";
            // The password is copied into a local before the task starts, so the background thread
            // never reads the TextBox.
            var p = t1.Text;
            Task.Factory.StartNew(() =>
            {
                var r = SlApi.PostJson("/passwd", new Dictionary<string, object> { { "pass", p } });
                this.BeginInvoke(new Action(() =>
                {
                    ok.Enabled = true; ok.Text = "确定";
                    if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]))
                    {
                        // The must-change flag is cleared and persisted only after the server
                        // accepts the password. A failure leaves the dialog open with the error.
                        AppSession.MustChangePass = false; AppSession.Save();
                        MessageBox.Show("密码已修改", "renletor");
                        DialogResult = DialogResult.OK; Close();
                    }
                    else msg.Text = "修改失败：" + (r.ContainsKey("error") ? Convert.ToString(r["error"]) : "");
                }));
            });
        }
    }

    // ════════════════════════════ 邮箱验证码输入框 ════════════════════════════
    public class VerifyCodeForm : Form
    {
        /// <summary>
        /// Dialog that verifies an email address. email and kind are fixed by the constructor and
        /// reused by every verify and resend request.
        /// </summary>
        TextBox tCode;
        Label msg;
        Button ok;
        string email, kind;
        public VerifyCodeForm(string email, string kind, string hint)
        {
            // kind becomes the bold heading text and hint the grey explanation below it. email
            // itself is not displayed.
            this.email = email; this.kind = kind;
            this.Text = "renletor · 邮箱验证";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 280);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            var h = Ui.Lab(kind, 24, 18, 300, 26);
            h.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            h.ForeColor = Color.FromArgb(18, 84, 60);
            Controls.Add(h);
            var hl = Ui.Lab(hint, 24, 50, 372, 60);
            hl.ForeColor = Ui.Gray;
            Controls.Add(hl);
            Controls.Add(Ui.Lab("验证码", 24, 118, 60, 22));
            // MaxLength 6 caps input at six characters. Together with the length check in
            // DoVerify, codes of 4 to 6 characters are sent.
            tCode = new TextBox { Location = new Point(96, 115), Size = new Size(160, 28), Font = new Font("Consolas", 14f, FontStyle.Bold), MaxLength = 6 };
            Controls.Add(tCode);
            var re = Ui.Btn("重新发送", 268, 114, 110, 30);
            re.Click += (s, e) => DoResend(re);
            Controls.Add(re);
            msg = Ui.Lab("", 96, 156, 300, 40);
            msg.ForeColor = Ui.Red; Controls.Add(msg);
            ok = Ui.Btn("验证", 236, 212, 156, 38, true);
            ok.Click += (s, e) => DoVerify();
            Controls.Add(ok);
            var cancel = Ui.Btn("取消", 96, 212, 120, 38);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            this.AcceptButton = ok;
            // Focus is set on Shown rather than in the constructor because the box must be visible
            // to take focus.
            Shown += (s, e) => tCode.Focus();
        }
        void DoVerify()
        {
            string code = tCode.Text.Trim();
            // Although the prompt asks for 6 digits, only inputs under 4 characters are rejected
            // here. The server decides the rest.
            if (code.Length < 4) { msg.Text = "请输入 6 位验证码"; return; }
            ok.Enabled = false; ok.Text = "验证中…";
            Task.Factory.StartNew(() =>
            {
                // The code is checked against the email given to the constructor.
                var r = SlApi.VerifyEmail(email, code);
                this.BeginInvoke(new Action(() =>
                {
                    ok.Enabled = true; ok.Text = "验证";
                    bool good = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    // A correct code closes the dialog with OK. Every failure keeps it open for
                    // another try or a resend.
                    if (good) { DialogResult = DialogResult.OK; Close(); }
                    else
                    {
                        string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        msg.ForeColor = Ui.Red;
                        // bad_code, code_expired and no_code get specific hints, the latter two
                        // pointing to the resend button. Other codes are shown raw.
                        if (err == "bad_code") msg.Text = "验证码不对";
                        else if (err == "code_expired") msg.Text = "验证码过期了，点「重新发送」";
                        else if (err == "no_code") msg.Text = "没有待验证的验证码，点「重新发送」";
                        else msg.Text = "验证失败：" + err;
                    }
                }));
            });
        }
        /// <summary>
        /// The resend button is passed in by the constructor's lambda so this method can disable it
        /// and change its text during the request.
        /// </summary>
        void DoResend(Button b)
        {
            b.Enabled = false; b.Text = "发送中…";
            Task.Factory.StartNew(() =>
            {
                var r = SlApi.ResendVerify(email);
                this.BeginInvoke(new Action(() =>
                {
                    b.Enabled = true; b.Text = "重新发送";
                    // The message colour follows the result: green on success, red otherwise. A
                    // "too_fast" error is shown as a 60-second wait, and any other code is shown
                    // raw.
                    bool good = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    msg.ForeColor = good ? Ui.Green : Ui.Red;
                    if (good) msg.Text = "已重新发送，请查收（含垃圾箱）";
                    else { string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : ""; msg.Text = err == "too_fast" ? "发送太频繁，60 秒后再试" : "发送失败：" + err; }
                }));
            });
        }
    }
}
