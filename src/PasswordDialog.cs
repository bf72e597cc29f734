/*
 * Changes the password of the account in AppSession, either with the old password or with an
 * emailed code. Two radio buttons choose the mode, and ApplyMode shows, hides and moves the
 * controls to match. SlApi calls run on a background task, and their results return to the UI
 * thread through BeginInvoke, which updates lblTip and the buttons. A successful change closes the
 * dialog with DialogResult.OK, and Cancel closes it with DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarviVo
{
    /// <summary>修改密码：两种模式 —— 旧密码模式（直接输旧密码+新密码）；
    /// 邮箱验证码模式（先拿验证码，再输新密码）。</summary>
    public class PasswordDialog : Form
    {
        private TextBox tOld, tNew, tNew2, tCode;
        private Label lblTip, lblMail;
        private Button btnSend, btnOk, btnCancel;
        private RadioButton rbOld, rbMail;
        /// <summary>
        /// Ticks once a second while the resend countdown runs; countdown holds the seconds that
        /// remain.
        /// </summary>
        private Timer cdTimer;
        private int countdown = 0;

        public PasswordDialog()
        {
            Text = "renletor · 修改密码";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 380);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9f);

            Label title = new Label(); title.Text = "修改密码"; title.Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(27, 43, 34); title.AutoSize = true; title.Location = new Point(24, 18);
            Controls.Add(title);

            rbOld = new RadioButton(); rbOld.Text = "用旧密码修改"; rbOld.Location = new Point(24, 56); rbOld.AutoSize = true; rbOld.Checked = true;
            // Both radio buttons call ApplyMode, so switching mode runs it twice; it reads only
            // rbOld.Checked, so both runs give the same layout.
            rbOld.CheckedChanged += delegate { ApplyMode(); };
            Controls.Add(rbOld);
            rbMail = new RadioButton(); rbMail.Text = "用邮箱验证码修改"; rbMail.Location = new Point(170, 56); rbMail.AutoSize = true;
            rbMail.CheckedChanged += delegate { ApplyMode(); };
            Controls.Add(rbMail);

            // 旧密码
            tOld = MiniBox(24, 88, 360, "旧密码", true);

            // 新密码 & 确认
            tNew  = MiniBox(24, 148, 360, "新密码（至少 8 位，含字母和数字）", true);
            tNew2 = MiniBox(24, 208, 360, "再输一次新密码", true);

            // 验证码相关
            lblMail = new Label(); lblMail.Location = new Point(24, 88); lblMail.AutoSize = true;
            lblMail.ForeColor = Color.FromArgb(94, 113, 104);
            // The address is read once, when the dialog is built.
            lblMail.Text = "验证码会发到：" + (string.IsNullOrEmpty(AppSession.Email) ? "（未绑定邮箱）" : AppSession.Email);
            Controls.Add(lblMail);
            btnSend = new Button(); btnSend.Text = "发送验证码"; btnSend.Location = new Point(24, 112);
            btnSend.Size = new Size(110, 28); btnSend.FlatStyle = FlatStyle.Flat;
            btnSend.BackColor = Color.FromArgb(240, 247, 243);
            btnSend.Click += delegate { SendCode(); };
            Controls.Add(btnSend);
            tCode = new TextBox(); tCode.Location = new Point(146, 114); tCode.Size = new Size(238, 26);
            tCode.BorderStyle = BorderStyle.FixedSingle; Controls.Add(tCode);
            TextBoxExt.PlaceholderTextSafe(tCode, "6 位验证码");

            lblTip = new Label(); lblTip.Location = new Point(24, 300); lblTip.Size = new Size(370, 40);
            lblTip.ForeColor = Ui.Red;
            Controls.Add(lblTip);

            btnOk = new Button(); btnOk.Text = "确定"; btnOk.Location = new Point(200, 336); btnOk.Size = new Size(96, 32);
            btnOk.BackColor = Color.FromArgb(31, 107, 74); btnOk.ForeColor = Color.White;
            btnOk.FlatStyle = FlatStyle.Flat; btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += delegate { DoSave(); };
            Controls.Add(btnOk);
            btnCancel = new Button(); btnCancel.Text = "取消"; btnCancel.Location = new Point(304, 336); btnCancel.Size = new Size(92, 32);
            btnCancel.FlatStyle = FlatStyle.Flat; btnCancel.BackColor = Color.FromArgb(246, 243, 236);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            cdTimer = new Timer(); cdTimer.Interval = 1000;
            // Example: after a send, countdown is 60 and the first tick shows 59. The tick that
            // reaches 0 restores the caption, stops the timer and re-enables the button, about 60
            // s later.
            cdTimer.Tick += delegate
            {
                countdown--;
                btnSend.Text = countdown > 0 ? (countdown + " 秒后重发") : "发送验证码";
                if (countdown <= 0) { cdTimer.Stop(); btnSend.Enabled = true; }
            };
            // Runs once so the default old-password layout hides the email controls, which use the
            // same area as the old-password box.
            ApplyMode();
        }

        /// <summary>
        /// Places the caption label 20 px above the box. Only the box is returned; its Tag holds
        /// the caption, so ApplyMode can move or hide the caption with it.
        /// </summary>
        private TextBox MiniBox(int x, int y, int w, string tip, bool pwd)
        {
            Label l = new Label(); l.Text = tip; l.Location = new Point(x, y - 20); l.AutoSize = true;
            l.ForeColor = Color.FromArgb(94, 113, 104);
            Controls.Add(l);
            TextBox t = new TextBox(); t.Location = new Point(x, y); t.Size = new Size(w, 26);
            t.BorderStyle = BorderStyle.FixedSingle;
            if (pwd) t.UseSystemPasswordChar = true;
            t.Tag = l;
            Controls.Add(t);
            return t;
        }

        private void ApplyMode()
        {
            bool oldMode = rbOld.Checked;
            tOld.Visible = oldMode;
            // Email mode moves both new-password boxes down 48 px to make room for the email
            // label, send button and code box; their captions follow, 20 px above.
            tNew.Top = oldMode ? 148 : 196;
            tNew2.Top = oldMode ? 208 : 256;
            ((Label)tOld.Tag).Visible = oldMode;
            ((Label)tNew.Tag).Top = tNew.Top - 20;
            ((Label)tNew2.Tag).Top = tNew2.Top - 20;
            lblMail.Visible = !oldMode;
            btnSend.Visible = !oldMode;
            tCode.Visible = !oldMode;
        }

        private void SendCode()
        {
            // Without a bound email nothing is sent, and the message points the user to the
            // old-password mode.
            if (string.IsNullOrEmpty(AppSession.Email))
            {
                lblTip.Text = "当前账号没有绑定邮箱，请先用旧密码修改。";
                return;
            }
            // The button stays disabled until the countdown ends or the request fails, so a second
            // request cannot start meanwhile.
            btnSend.Enabled = false;
            btnSend.Text = "发送中…";
            System.Threading.Tasks.Task.Factory.StartNew(delegate
            {
                var r = SlApi.ResetRequest(AppSession.Email);
                // BeginInvoke moves the result handling onto the UI thread, which owns the
                // controls.
                this.BeginInvoke((Action)delegate
                {
                    // A reply counts as success only when it has an ok key whose value converts to
                    // true.
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    if (ok)
                    {
                        lblTip.ForeColor = Color.FromArgb(26, 143, 76);
                        lblTip.Text = "验证码已发送到 " + AppSession.Email + "（15 分钟内有效）";
                        // Starts the 60 s resend lockout; the timer, not this code, re-enables the
                        // button.
                        countdown = 60; cdTimer.Start();
                    }
                    else
                    {
                        lblTip.ForeColor = Ui.Red;
                        string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        // too_fast gets its own message; any other code is shown verbatim after
                        // the failure prefix.
                        lblTip.Text = err == "too_fast" ? "发送太频繁，等 1 分钟再试" : ("发送失败：" + err);
                        btnSend.Enabled = true; btnSend.Text = "发送验证码";
                    }
                });
            });
        }

        private void DoSave()
        {
            // Checks run in order: length, then match, then the field the chosen mode needs. The
            // first failure stops with its own message.
            string np = tNew.Text ?? "";
            // Only the character count is checked here; a weak_pass reply is turned into the
            // letter-and-digit message below.
            if (np.Length < 8) { lblTip.Text = "新密码至少 8 位"; return; }
            if (np != (tNew2.Text ?? "")) { lblTip.Text = "两次输入的新密码不一致"; return; }
            // Captured so the background task uses the mode chosen at click time.
            bool useOld = rbOld.Checked;
            if (useOld && string.IsNullOrEmpty(tOld.Text)) { lblTip.Text = "请输入旧密码"; return; }
            if (!useOld && string.IsNullOrEmpty(tCode.Text)) { lblTip.Text = "请输入邮箱验证码"; return; }
            btnOk.Enabled = false; btnOk.Text = "提交中…";
            System.Threading.Tasks.Task.Factory.StartNew(delegate
            {
                // The code is trimmed before it is sent; the old password is sent as typed.
                var r = useOld
                    ? SlApi.ChangePass(tOld.Text, np)
                    : SlApi.ChangePassByCode(tCode.Text.Trim(), np);
                this.BeginInvoke((Action)delegate
                {
                    // The button is restored before the outcome is shown, so after a failure the
                    // user can try again.
                    btnOk.Enabled = true; btnOk.Text = "确定";
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    if (ok)
                    {
                        MessageBox.Show("密码已修改，请用新密码登录。", "renletor");
                        // Closing with OK tells the caller that the password changed.
                        this.DialogResult = DialogResult.OK; Close();
                    }
                    else
                    {
                        string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                        string display = err;
                        // Known error codes get specific messages; unknown ones are shown as
                        // received.
                        if (err == "bad_old") display = "旧密码不对";
                        else if (err == "weak_pass") display = "新密码太弱（至少 8 位，含字母和数字）";
                        else if (err == "code_expired") display = "验证码已过期，重新发送";
                        else if (err == "bad_code") display = "验证码不对";
                        lblTip.ForeColor = Ui.Red;
                        lblTip.Text = "修改失败：" + display;
                    }
                });
            });
        }
    }
}
