using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarviVo {
  // 圆角卡片：角外用父控件底色，里面 Fill 填充，Line 描边
  public class RoundPanel : Panel {
    public Color Fill = Color.White, Line = Color.Empty;   // Line 不设就不描边
    public int Radius = 12;
    public RoundPanel() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true); }
    protected override void OnPaintBackground(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      g.Clear(Parent != null ? Parent.BackColor : Ui.Bg);
      using (GraphicsPath gp = Ui.Round(new Rectangle(0, 0, Width - 1, Height - 1), Radius)) {
        using (SolidBrush b = new SolidBrush(Fill)) g.FillPath(b, gp);
        using (Pen p = new Pen(Line)) g.DrawPath(p, gp);
      }
    }
  }
}
