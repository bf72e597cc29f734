using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarviVo {
  // 各窗口共用的配色和小控件，样式跟登录窗一致
  public static class Ui {
    public static readonly Color Bg = Color.FromArgb(242, 244, 241);     // 窗口底色
    public static readonly Color Deep = Color.FromArgb(20, 51, 38);      // 品牌深绿
    public static readonly Color Cream = Color.FromArgb(242, 231, 201);  // 深绿上的米色字
    public static readonly Color Gray = Color.FromArgb(152, 164, 157);   // 说明文字
    public static readonly Color Red = Color.FromArgb(176, 58, 46);      // 出错
    public static readonly Color Green = Color.FromArgb(31, 107, 74);    // 成功
    public static Label Lab(string text, int x, int y, int w, int h) {
      Label l = new Label(); l.Text = text; l.AutoSize = false; l.Location = new Point(x, y); l.Size = new Size(w, h);
      return l;
    }
    public static TextBox Txt(int x, int y, int w, int h, bool password = false) {
      TextBox t = new TextBox(); t.Location = new Point(x, y); t.Size = new Size(w, h); t.BorderStyle = BorderStyle.FixedSingle;
      t.UseSystemPasswordChar = password;
      return t;
    }
    // primary：深绿底米色字；否则浅底细边框
    public static Button Btn(string text, int x, int y, int w, int h, bool primary = false) {
      Button b = new Button(); b.Text = text; b.Location = new Point(x, y); b.Size = new Size(w, h);
      b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand;
      if (primary) {
        b.FlatAppearance.BorderSize = 0; b.BackColor = Color.FromArgb(28, 74, 53); b.ForeColor = Color.FromArgb(245, 232, 200);
        b.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
      } else {
        b.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185); b.BackColor = Color.FromArgb(250, 247, 240); b.ForeColor = Color.FromArgb(90, 100, 92);
      }
      return b;
    }
    // 密码框里的小眼睛：点一下显示/隐藏密码，隐藏时眼睛上画一道斜线
    public static PictureBox Eye(TextBox t) {
      PictureBox p = new PictureBox(); p.Size = new Size(16, 12); p.BackColor = t.BackColor; p.Cursor = Cursors.Hand;
      p.Click += (s, e) => { t.UseSystemPasswordChar = !t.UseSystemPasswordChar; p.Invalidate(); };
      p.Paint += (s, e) => {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(Color.FromArgb(120, 134, 126), 1.3f)) {
          using (GraphicsPath gp = new GraphicsPath()) {
            gp.AddBezier(1, 6, 5, 0, 10, 0, 14, 6); gp.AddBezier(14, 6, 10, 12, 5, 12, 1, 6);
            g.DrawPath(pen, gp);
          }
          g.DrawEllipse(pen, 5.5f, 3.5f, 4, 4);
          if (t.UseSystemPasswordChar) g.DrawLine(pen, 3, 11, 13, 1);
        }
      };
      return p;
    }
    // 窗口超出屏幕工作区时缩回来
    public static void Fit(Form f) {
      Rectangle wa = Screen.FromControl(f).WorkingArea;
      int w = Math.Min(f.Width, wa.Width), h = Math.Min(f.Height, wa.Height);
      int x = Math.Max(wa.Left, Math.Min(f.Left, wa.Right - w)), y = Math.Max(wa.Top, Math.Min(f.Top, wa.Bottom - h));
      f.Bounds = new Rectangle(x, y, w, h);
    }
    // 圆角矩形路径，rad 为圆角半径
    internal static GraphicsPath Round(Rectangle r, int rad) {
      GraphicsPath gp = new GraphicsPath(); int d = Math.Max(1, Math.Min(rad * 2, Math.Min(r.Width, r.Height)));
      gp.AddArc(r.X, r.Y, d, d, 180, 90); gp.AddArc(r.Right - d, r.Y, d, d, 270, 90);
      gp.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90); gp.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
      gp.CloseFigure(); return gp;
    }
  }
}
