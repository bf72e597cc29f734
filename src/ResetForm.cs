using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarviVo
{
    // 忘记密码：邮箱 →（发验证码）→ 验证码 + 新密码两遍 → 重置
    public class ResetForm : Form
    {
        TextBox tEmail, tCode, tPass, tPass2;
        Label msg;
        Button btnSend, ok;

        public ResetForm()
        {
            this.Text = "renletor · 找回密码";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 380);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            try { Icon = Icons.App(); } catch { }
            var h = Ui.Lab("找回密码", 24, 18, 300, 26);
            h.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            h.ForeColor = Color.FromArgb(18, 84, 60);
            Controls.Add(h);
            var hl = Ui.Lab("填注册时用的邮箱，收到验证码后设置新密码", 24, 48, 372, 22);
            hl.ForeColor = Ui.Gray;
            Controls.Add(hl);
            Controls.Add(Ui.Lab("邮箱", 24, 88, 70, 22));
            tEmail = Ui.Txt(100, 85, 176, 26);
            tEmail.ImeMode = ImeMode.Off;
            Controls.Add(tEmail);
            btnSend = Ui.Btn("发送验证码", 284, 84, 112, 30);
            btnSend.Click += (s, e) => DoSend();
            Controls.Add(btnSend);
            Controls.Add(Ui.Lab("验证码", 24, 132, 70, 22));
            tCode = Ui.Txt(100, 129, 176, 26);
            tCode.MaxLength = 6;
            Controls.Add(tCode);
            Controls.Add(Ui.Lab("新密码", 24, 176, 70, 22));
            tPass = Ui.Txt(100, 173, 296, 26, true);
            Controls.Add(tPass);
            Controls.Add(Ui.Lab("再输一次", 24, 220, 70, 22));
            tPass2 = Ui.Txt(100, 217, 296, 26, true);
            Controls.Add(tPass2);
            msg = Ui.Lab("", 100, 254, 296, 44);
            msg.ForeColor = Ui.Red;
            Controls.Add(msg);
            ok = Ui.Btn("重置密码", 240, 316, 156, 38, true);
            ok.Click += (s, e) => DoReset();
            Controls.Add(ok);
            var cancel = Ui.Btn("取消", 100, 316, 120, 38);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            this.AcceptButton = ok; this.CancelButton = cancel;
            Shown += (s, e) => tEmail.Focus();
        }

        // 服务器的错误码 → 提示
        static string ErrText(string err)
        {
            if (err == "too_fast") return "发送太频繁，60 秒后再试";
            if (err == "mail_not_configured") return "服务器还没配置发信邮箱，请联系管理员";
            if (err == "bad_code") return "验证码不对";
            if (err == "code_expired") return "验证码过期了，点「发送验证码」重发";
            if (err == "no_user") return "这个邮箱没有注册过账号";
            if (err == "weak_pass") return "新密码太弱（至少 8 位，含字母和数字）";
            return "失败：" + err;
        }

        void DoSend()
        {
            string em = tEmail.Text.Trim();
            if (em.IndexOf('@') < 1) { msg.ForeColor = Ui.Red; msg.Text = "请填正确的邮箱"; return; }
            btnSend.Enabled = false; btnSend.Text = "发送中…";
            Task.Factory.StartNew(() =>
            {
                var r = SlApi.ResetRequest(em);
                this.BeginInvoke(new Action(() =>
                {
                    btnSend.Enabled = true; btnSend.Text = "发送验证码";
                    bool good = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    msg.ForeColor = good ? Ui.Green : Ui.Red;
                    msg.Text = good ? "验证码已发到邮箱，15 分钟内有效（没收到看垃圾箱）" : ErrText(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "");
                    if (good) tCode.Focus();
                }));
            });
        }

        void DoReset()
        {
            string em = tEmail.Text.Trim(), code = tCode.Text.Trim(), p = tPass.Text;
            msg.ForeColor = Ui.Red;
            if (em.IndexOf('@') < 1) { msg.Text = "请填正确的邮箱"; return; }
            if (code.Length < 4) { msg.Text = "请填邮件里的 6 位验证码"; return; }
            if (p.Length < 8) { msg.Text = "新密码至少 8 位"; return; }
            if (p != tPass2.Text) { msg.Text = "两次输入不一致"; return; }
            ok.Enabled = false; ok.Text = "提交中…";
            Task.Factory.StartNew(() =>
            {
                var r = SlApi.ResetConfirm(em, code, p);
                this.BeginInvoke(new Action(() =>
                {
                    ok.Enabled = true; ok.Text = "重置密码";
                    if (r.ContainsKey("ok") && Convert.ToBoolean(r["ok"])) { DialogResult = DialogResult.OK; Close(); }
                    else msg.Text = ErrText(r.ContainsKey("error") ? Convert.ToString(r["error"]) : "");
                }));
            });
        }
    }
}
