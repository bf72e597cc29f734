/*
 * A registration dialog that takes a display name, a password and an email, has the server send a
 * verification code, then checks the code and logs in to the account the server assigned.
 * DoSendCode validates everything except the code and calls Signup2 the first time or ResendVerify
 * once an account is held in assigned; it then starts a 60-second resend countdown. DoRegister
 * refuses to run until assigned is set, then calls VerifyEmail followed by LoginV2. Every server
 * call runs on a background task, and its results come back to the UI thread through BeginInvoke.
 * The dialog closes with OK once logged in, Retry from the login link, and Cancel otherwise.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace GarviVo
{
    // 注册：用户名称 / 密码 / 邮箱 →（发验证码）→ 填码 → 完成。
    // 不开放“想用什么登录账号”——系统自动分一个。
    public class RegisterForm : Form
    {
        TextBox tName, tPass, tPass2, tEmail, tCode;
        Label msg;
        Button ok;
        /// <summary>
        /// codeWait is the number of seconds left before another send is allowed, and DoSendCode
        /// returns early while it is above zero. The timer is created lazily on the first
        /// successful send and reused after that.
        /// </summary>
        int codeWait = 0; Timer codeTimer = null;
        string assigned = ""; // 收到验证码后，给注册用的固定登录账号
        /// <summary>
        /// Set to the assigned account only when the login after verification succeeds; in every
        /// other case it stays empty.
        /// </summary>
        public string LoggedUser = "";

        public RegisterForm()
        {
            Text = "renletor · 注册";
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(440, 600);
            BackColor = Ui.Bg; Font = new Font("Microsoft YaHei", 9f);
            // A failure while loading the icon is swallowed, so the form still opens, just without
            // an icon.
            try { Icon = Icons.App(); } catch { }

            Panel head = new Panel();
            head.Dock = DockStyle.Top; head.Height = 72; head.BackColor = Ui.Deep;
            Label t1 = new Label(); t1.Text = "注册新账号"; t1.ForeColor = Color.FromArgb(245, 232, 200);
            t1.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold); t1.AutoSize = false; t1.BackColor = Ui.Deep;
            t1.Location = new Point(20, 14); t1.Size = new Size(300, 26);
            Label t2 = new Label(); t2.Text = "名字 + 邮箱 + 密码，登录账号自动分配";
            t2.ForeColor = Color.FromArgb(163, 192, 174); t2.Font = new Font("Microsoft YaHei", 8.5f); t2.AutoSize = false; t2.BackColor = Ui.Deep;
            t2.Location = new Point(22, 42); t2.Size = new Size(380, 20);
            head.Controls.Add(t1); head.Controls.Add(t2); Controls.Add(head);

            Panel card = new Panel();
            card.Location = new Point(16, 84); card.Size = new Size(408, 438); card.BackColor = Color.White;
            // The border is drawn at Width-1 and Height-1 so that the right and bottom edges fall
            // inside the panel and are not clipped.
            card.Paint += delegate(object s2, PaintEventArgs e2) {
                using (Pen p = new Pen(Color.FromArgb(228, 233, 229))) { e2.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); }
            };
            Controls.Add(card);

            int labelX = 22, fieldX = 104, fieldW = 258;
            Label l1 = Mini("用户名称", labelX, 26); card.Controls.Add(l1);
            tName = Ui.Txt(fieldX, 22, fieldW, 28, false); card.Controls.Add(tName);

            Label l2 = Mini("密码", labelX, 84); card.Controls.Add(l2);
            tPass = Ui.Txt(fieldX, 80, fieldW, 28, true); card.Controls.Add(tPass);
            // The eye sits over the right end of tPass, 22 px in from its right edge and 8 px
            // down; BringToFront keeps it drawn above the text box.
            PictureBox eye = Ui.Eye(tPass); eye.Location = new Point(tPass.Right - 22, tPass.Top + 8); card.Controls.Add(eye); eye.BringToFront();
            Label l3 = Mini("确认密码", labelX, 128); card.Controls.Add(l3);
            tPass2 = Ui.Txt(fieldX, 124, fieldW, 28, true); card.Controls.Add(tPass2);

            Label l4 = Mini("邮箱", labelX, 172); card.Controls.Add(l4);
            tEmail = Ui.Txt(fieldX, 168, 168, 28, false); tEmail.ImeMode = ImeMode.Off; tEmail.MaxLength = 64; card.Controls.Add(tEmail);
            Button q1 = Ui.Btn("@", fieldX + 172, 168, 30, 28, false); q1.Font = new Font("Consolas", 11f, FontStyle.Bold);
            // Appends "@" even when one is already there, then moves the caret to the end.
            q1.Click += delegate { tEmail.Text = tEmail.Text + "@"; tEmail.SelectionStart = tEmail.Text.Length; tEmail.Focus(); };
            card.Controls.Add(q1);
            Button q2 = Ui.Btn("qq.com", fieldX + 204, 168, 56, 28, false); q2.Font = new Font("Microsoft YaHei", 7.5f);
            q2.Click += delegate {
                string pre = tEmail.Text.Trim(); if (pre.IndexOf('@') < 0) pre = pre + "@"; else pre = pre.Substring(0, pre.IndexOf('@') + 1);
                tEmail.Text = pre + "qq.com"; tEmail.SelectionStart = tEmail.Text.Length; tEmail.Focus();
            };
            card.Controls.Add(q2);
            Label hint = Mini("用来收验证码、找回密码", fieldX, 198); card.Controls.Add(hint);

            Label l5 = Mini("验证码", labelX, 230); card.Controls.Add(l5);
            // A limit of 6 matches the six-digit check in CheckFields.
            tCode = Ui.Txt(fieldX, 226, 110, 28, false); tCode.MaxLength = 6; card.Controls.Add(tCode);
            Button btnCode = Ui.Btn("获取验证码", fieldX + 118, 225, 140, 30, false);
            btnCode.Click += delegate { DoSendCode(btnCode); };
            card.Controls.Add(btnCode);

            msg = new Label(); msg.Text = ""; msg.Location = new Point(fieldX, 268); msg.Size = new Size(270, 56);
            msg.ForeColor = Ui.Red; msg.BackColor = Color.White; msg.Font = new Font("Microsoft YaHei", 8.5f);
            card.Controls.Add(msg);

            Button cancel = Ui.Btn("取消", 110, 536, 120, 40, false); cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; Controls.Add(cancel);
            ok = Ui.Btn("完成注册", 240, 536, 130, 40, true); ok.Click += delegate { DoRegister(); }; Controls.Add(ok);

            LinkLabel toLogin = new LinkLabel(); toLogin.Text = "已有账号？点这里登录";
            toLogin.Location = new Point(110, 578); toLogin.Size = new Size(200, 20); toLogin.LinkColor = Color.FromArgb(28, 74, 53);
            toLogin.LinkBehavior = LinkBehavior.HoverUnderline;
            toLogin.Click += delegate { DialogResult = DialogResult.Retry; Close(); };
            Controls.Add(toLogin);

            // Enter runs DoRegister through ok, and Esc runs the cancel handler.
            AcceptButton = ok; CancelButton = cancel;
            Shown += delegate { tName.Focus(); };
        }

        Label Mini(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(110, 124, 115), Font = new Font("Microsoft YaHei", 8.5f) };
        }

        string NormalizeEmail(string v)
        {
            if (v == null) return "";
            v = v.Trim().Replace("　", "").Replace(" ", "");
            v = v.Replace('＠', '@').Replace('．', '.').Replace('。', '.');
            return v.ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first failing rule's message, or "" when all pass, checking in order: name,
        /// password strength, confirmation, email, code. The send step passes false because no code
        /// exists yet. Name length is counted in UTF-16 characters.
        /// </summary>
        string CheckFields(bool needCode)
        {
            string nm = tName.Text.Trim();
            string pw = tPass.Text;
            string em = NormalizeEmail(tEmail.Text);
            if (nm.Length < 1) return "请填用户名称（例如：轩）";
            if (nm.Length > 20) return "用户名称最多 20 个字";
            // "abcdefg1" passes; "abcdefgh" fails for lack of a digit, and "1234567a" passes.
            if (pw.Length < 8 || !System.Text.RegularExpressions.Regex.IsMatch(pw, "[A-Za-z]") || !System.Text.RegularExpressions.Regex.IsMatch(pw, "[0-9]"))
                return "密码至少 8 位，且要包含字母和数字";
            if (pw != tPass2.Text) return "两次密码不一致";
            if (!System.Text.RegularExpressions.Regex.IsMatch(em, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return "邮箱格式不对（例如 123@qq.com）";
            if (needCode && !System.Text.RegularExpressions.Regex.IsMatch(tCode.Text.Trim(), @"^\d{6}$")) return "请填 6 位邮箱验证码";
            return "";
        }

        void DoSendCode(Button btn)
        {
            string err = CheckFields(false);
            if (err.Length > 0) { msg.ForeColor = Ui.Red; msg.Text = err; return; }
            // The button is re-enabled as soon as a response arrives, even while the countdown
            // runs, so clicks during the countdown are dropped here without any message.
            if (codeWait > 0) return;
            btn.Enabled = false; btn.Text = "发送中…"; msg.ForeColor = Color.FromArgb(31, 107, 74); msg.Text = "正在发送验证码…";
            // 账号按这次的密码建：从发码起密码框锁住，发送失败且还没分到账号才解开
            tPass.ReadOnly = tPass2.ReadOnly = true;
            // Values are read on the UI thread before the task starts, because the background
            // delegate must not touch controls.
            string nm = tName.Text.Trim(), pw = tPass.Text, em = NormalizeEmail(tEmail.Text);
            // Once an account has been assigned, later clicks only resend the code instead of
            // signing up again.
            bool resend = assigned.Length > 0;
            System.Threading.Tasks.Task.Factory.StartNew(delegate {
                Dictionary<string, object> r = resend ? SlApi.ResendVerify(em) : SlApi.Signup2(nm, pw, em);
                // A response with no "ok" key counts as a failure.
                bool okk = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                string e2 = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                string acc = r.ContainsKey("user") ? Convert.ToString(r["user"]) : "";
                string mailErr = r.ContainsKey("mailError") ? Convert.ToString(r["mailError"]) : "";
                this.BeginInvoke((Action)delegate {
                    btn.Enabled = true;
                    if (!okk) {
                        // After a failure the password boxes unlock only if no account has been
                        // assigned yet, so a failed resend leaves them locked.
                        tPass.ReadOnly = tPass2.ReadOnly = assigned.Length > 0;
                        btn.Text = "获取验证码";
                        msg.ForeColor = Ui.Red;
                        if (e2 == "name_taken") msg.Text = "这个用户名称已经有人用了，换一个";
                        else if (e2 == "email_taken") msg.Text = "这个邮箱已经注册过账号了";
                        else if (e2 == "weak_pass") msg.Text = "密码太简单（至少 8 位，含字母和数字）";
                        else if (e2 == "bad_email") msg.Text = "邮箱格式不对";
                        else msg.Text = "注册失败：" + e2;
                        return;
                    }
                    // The account is stored even when mailError is set, so the next click goes
                    // down the resend path.
                    assigned = acc;
                    // A non-empty mailError means the call succeeded but no mail left; the message
                    // turns red, yet the countdown still starts.
                    msg.ForeColor = (mailErr.Length > 0) ? Ui.Red : Ui.Green;
                    msg.Text = (mailErr.Length > 0) ? ("验证码没发出去（" + mailErr + "），可点重发") : "验证码已发到邮箱，15 分钟内有效（没收到看垃圾箱）";
                    codeWait = 60; btn.Text = "60 秒后可重发";
                    if (codeTimer == null) {
                        codeTimer = new Timer(); codeTimer.Interval = 1000;
                        // The handler is attached only once, when the timer is created, so
                        // repeated sends do not stack extra decrements.
                        codeTimer.Tick += delegate {
                            codeWait--;
                            // At zero the timer stops and the button goes back to its first label.
                            if (codeWait <= 0) { codeTimer.Stop(); btn.Text = "获取验证码"; btn.Enabled = true; }
                            else btn.Text = codeWait + " 秒后可重发";
                        };
                    }
                    codeTimer.Start();
                });
            });
        }

        void DoRegister()
        {
            string err = CheckFields(true);
            if (err.Length > 0) { msg.ForeColor = Ui.Red; msg.Text = err; return; }
            // Catches the case where a well-formed code was typed but no send step ever succeeded.
            if (assigned.Length == 0) { msg.ForeColor = Ui.Red; msg.Text = "请先点「获取验证码」"; return; }
            ok.Enabled = false; ok.Text = "提交中…"; msg.ForeColor = Color.FromArgb(31, 107, 74); msg.Text = "正在验证…";
            // Captured on the UI thread for the background task; acc is the account the server
            // returned, not anything the user typed.
            string acc = assigned, em = NormalizeEmail(tEmail.Text), pw = tPass.Text, cd = tCode.Text.Trim();
            System.Threading.Tasks.Task.Factory.StartNew(delegate {
                // Verification is keyed by the normalized email and the code, not by the account.
                Dictionary<string, object> r = SlApi.VerifyEmail(em, cd);
                bool ok1 = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                if (!ok1) {
                    string e3 = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                    this.BeginInvoke((Action)delegate {
                        ok.Enabled = true; ok.Text = "完成注册";
                        msg.ForeColor = Ui.Red;
                        if (e3 == "bad_code") msg.Text = "验证码不对，再对一下邮件";
                        else if (e3 == "code_expired") msg.Text = "验证码过期了，点「获取验证码」重发";
                        else if (e3 == "too_many_tries") msg.Text = "试错太多次，点重发验证码";
                        else if (e3 == "no_code") msg.Text = "还没获取验证码，先点「获取验证码」";
                        else msg.Text = "验证失败：" + e3;
                    });
                    // Returning here skips the login, so a wrong code never reaches LoginV2.
                    return;
                }
                // Runs only after the code is verified, using the password in the box, which is
                // locked to the one the account was created with.
                Dictionary<string, object> lg = SlApi.LoginV2(acc, pw);
                bool lok = lg.ContainsKey("ok") && Convert.ToBoolean(lg["ok"]);
                this.BeginInvoke((Action)delegate {
                    ok.Enabled = true; ok.Text = "完成注册";
                    if (lok) {
                        // The session is filled from the login response and saved before the
                        // success dialog appears.
                        AppSession.FillFrom(lg); AppSession.Save();
                        LoggedUser = acc;
                        using (ConfirmDialog dlg = new ConfirmDialog("注册成功",
                            "你的登录账号是 " + acc + "（系统分配，请记下来）。\n现在直接进工作台。", false)) { dlg.ShowDialog(this); }
                        // The modal dialog has to be dismissed before the form closes with OK.
                        DialogResult = DialogResult.OK; Close();
                    } else {
                        using (ConfirmDialog dlg = new ConfirmDialog("注册成功",
                            "你的登录账号是 " + acc + "（系统分配）。\n请回登录页用它登录。", false)) { dlg.ShowDialog(this); }
                        // Registration is complete here, but the login failed, so the form returns
                        // Cancel and LoggedUser stays empty.
                        DialogResult = DialogResult.Cancel; Close();
                    }
                });
            });
        }
    }
}
