using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarviVo {
  // 圆形头像：有图画图，没图画深绿圆底 + 名字首字（Initial 为空只画浅绿圆底）
  public class RoundAvatar : Control {
    public string Initial = "";
    public Image Img;
    public RoundAvatar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true); Cursor = Cursors.Hand; }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      g.Clear(Parent != null ? Parent.BackColor : Color.White);
      Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
      using (GraphicsPath gp = new GraphicsPath()) {
        gp.AddEllipse(r);
        if (Img != null) { g.SetClip(gp); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(Img, r); g.ResetClip(); return; }
        using (SolidBrush b = new SolidBrush(Initial.Length > 0 ? Ui.Deep : Color.FromArgb(224, 236, 229))) g.FillPath(b, gp);
      }
      using (Font f = new Font("Microsoft YaHei", Height * 0.36f, FontStyle.Bold, GraphicsUnit.Pixel))
        TextRenderer.DrawText(g, Initial, f, r, Ui.Cream, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
  }
}
