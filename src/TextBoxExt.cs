using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarviVo {
  // 输入框灰色提示：框里没字时画在框上，不写进 Text
  public static class TextBoxExt {
    public static void PlaceholderTextSafe(TextBox t, string text) {
      Label hint = new Label(); hint.Text = text; hint.ForeColor = Ui.Gray; hint.BackColor = t.BackColor;
      hint.AutoSize = false; hint.Location = new Point(2, 0); hint.Size = new Size(t.ClientSize.Width - 4, t.ClientSize.Height);
      hint.TextAlign = ContentAlignment.MiddleLeft; hint.Cursor = Cursors.IBeam;
      hint.Click += delegate { t.Focus(); };
      t.Controls.Add(hint);
      t.TextChanged += delegate { hint.Visible = t.Text.Length == 0; };
    }
  }
}
