using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarviVo
{
    // 创建团队（付费）：填团队名 → 扫码付款 → 提交申请，老板确认收款后开通。
    // app="kefu" 时提交的是快手团队的申请
    public class CreateTeamDialog : Form
    {
        TextBox tTeam;
        Label msg;
        Button btn;
        string app;

        public CreateTeamDialog() : this("") { }

        public CreateTeamDialog(string app)
        {
            this.app = app ?? "";
            this.Text = this.app == "kefu" ? "renletor · 创建快手团队" : "renletor · 创建团队";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 400);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            Controls.Add(Ui.Lab("团队名", 24, 22, 60, 22));
            tTeam = Ui.Txt(92, 19, 300, 26);
            Controls.Add(tTeam);
            // 两张收款码
            var picAli = new PictureBox { Size = new Size(150, 150), Location = new Point(40, 64), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            OnboardingForm.LoadQr(picAli, "pay-alipay.png");
            Controls.Add(picAli);
            var picWx = new PictureBox { Size = new Size(150, 150), Location = new Point(226, 64), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            OnboardingForm.LoadQr(picWx, "pay-wechat.png");
            Controls.Add(picWx);
            Controls.Add(Ui.Lab("支付宝", 40, 218, 60, 20));
            Controls.Add(Ui.Lab("微信", 226, 218, 60, 20));
            var b = Ui.Lab("扫码付款后点下面的按钮提交申请；老板确认收款后团队即开通。", 24, 246, 372, 40);
            b.ForeColor = Ui.Gray;
            Controls.Add(b);
            msg = Ui.Lab("", 24, 288, 372, 40);
            msg.ForeColor = Ui.Red;
            Controls.Add(msg);
            btn = Ui.Btn("我已付款，提交申请", 196, 340, 200, 38, true);
            btn.Click += (s, e) => DoCreate();
            Controls.Add(btn);
            var cancel = Ui.Btn("取消", 64, 340, 120, 38);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            this.AcceptButton = btn;
        }

        void DoCreate()
        {
            var name = (tTeam.Text ?? "").Trim();
            if (name.Length < 2) { msg.Text = "请填团队名（至少 2 个字）"; return; }
            btn.Enabled = false; btn.Text = "提交中…";
            bool kefu = app == "kefu";
            Task.Factory.StartNew(() =>
            {
                var r = kefu ? SlApi.KefuTeamRequest(name) : SlApi.TeamCreate(name);
                this.BeginInvoke(new Action(() =>
                {
                    btn.Enabled = true; btn.Text = "我已付款，提交申请";
                    bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
                    if (ok) { DialogResult = DialogResult.OK; Close(); return; }
                    string err = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "";
                    if (err == "already_pending") msg.Text = "你已经提交过申请，等待审核";
                    else if (err == "already_in_team") msg.Text = "你已经在团队里了";
                    else if (err == "name_taken") msg.Text = "这个团队名已经有人用了，换一个";
                    else msg.Text = "提交失败：" + err;
                }));
            });
        }
    }
}
