using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarviVo
{
    // 单行输入框：确定后从 Value 取填的内容
    public class InputDialog : Form
    {
        TextBox t;
        public string Value { get { return t.Text; } }

        public InputDialog(string title, string initial)
        {
            this.Text = "renletor · " + title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(400, 170);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            Controls.Add(Ui.Lab(title, 24, 20, 352, 24));
            t = Ui.Txt(24, 56, 352, 28);
            t.Text = initial ?? "";
            Controls.Add(t);
            var ok = Ui.Btn("确定", 236, 110, 140, 38, true);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);
            var cancel = Ui.Btn("取消", 104, 110, 120, 38);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            this.AcceptButton = ok; this.CancelButton = cancel;
            Shown += (s, e) => t.Focus();
        }
    }
}
