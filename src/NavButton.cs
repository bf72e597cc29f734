using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarviVo {
  // 侧栏导航按钮：浅色底，左侧小圆点，选中时加粗深绿；胶囊背景由 AccountCenterForm.MovePill 挪动
  public class NavButton : Button {
    public bool LightMode, PillMode, DotStyle, Selected;
    public static float PillY = -9999;   // 胶囊在侧栏里的 y，-1000 以下表示还没放
    public static int PillH = 44;
    public NavButton() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Cursor = Cursors.Hand; TabStop = false;
    }
    /// <summary>
    /// The pill is drawn in the parent's coordinates (same rectangle as NavPadPaint), so the part
    /// that falls on this button lines up with the part the nav panel paints around it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      Color bg = LightMode ? (Parent != null ? Parent.BackColor : Color.White) : Ui.Deep;
      g.Clear(bg);
      if (PillMode && PillY > -1000 && Parent != null) {
        Rectangle r = new Rectangle(-Left, (int)Math.Round(PillY) - Top, Math.Min(150, Parent.ClientSize.Width) - 1, PillH);
        using (GraphicsPath gp = Ui.Round(r, 9)) using (SolidBrush b = new SolidBrush(LightMode ? Color.FromArgb(233, 242, 236) : Color.FromArgb(28, 74, 53))) g.FillPath(b, gp);
      }
      int x = 22;
      if (DotStyle) {
        using (SolidBrush d = new SolidBrush(Selected ? Ui.Green : Color.FromArgb(200, 208, 203))) g.FillEllipse(d, x, Height / 2 - 3, 6, 6);
        x += 16;
      }
      Color fg = LightMode ? (Selected ? Ui.Deep : Color.FromArgb(94, 113, 104)) : Ui.Cream;
      using (Font f = new Font(Font, Selected ? FontStyle.Bold : FontStyle.Regular))
        TextRenderer.DrawText(g, Text, f, new Rectangle(x, 0, Width - x, Height), fg, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
    }
  }
}
