using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarviVo
{
    // 确认框：ask=true 有「确定」「取消」两个按钮；ask=false 只有「确定」，当提示用
    public class ConfirmDialog : Form
    {
        public ConfirmDialog(string title, string text, bool ask)
        {
            this.Text = "renletor · " + title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 210);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            var h = Ui.Lab(title, 24, 18, 372, 26);
            h.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            h.ForeColor = Color.FromArgb(18, 84, 60);
            Controls.Add(h);
            Controls.Add(Ui.Lab(text, 24, 54, 372, 96));
            var ok = Ui.Btn("确定", 256, 156, 140, 38, true);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);
            this.AcceptButton = ok;
            if (ask)
            {
                var cancel = Ui.Btn("取消", 124, 156, 120, 38);
                cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(cancel);
                this.CancelButton = cancel;
            }
        }

        public static bool Ask(IWin32Window owner, string title, string text, bool ask)
        {
            using (var d = new ConfirmDialog(title, text, ask)) { return d.ShowDialog(owner) == DialogResult.OK; }
        }
    }
}
