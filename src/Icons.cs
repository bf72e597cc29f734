using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace GarviVo {
  // 程序图标：exe 旁边有 app.ico 就用它，没有就画侧栏那个深绿圆角方块「笙」
  public static class Icons {
    public static Icon App() {
      string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
      if (File.Exists(ico)) return new Icon(ico);
      using (Bitmap bmp = new Bitmap(32, 32)) {
        using (Graphics g = Graphics.FromImage(bmp)) {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          using (GraphicsPath gp = Ui.Round(new Rectangle(0, 0, 31, 31), 8)) using (SolidBrush br = new SolidBrush(Ui.Deep)) g.FillPath(br, gp);
          using (Font f = new Font("Microsoft YaHei", 12f, FontStyle.Bold)) TextRenderer.DrawText(g, "笙", f, new Rectangle(0, 0, 32, 32), Ui.Cream, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        return Icon.FromHandle(bmp.GetHicon());
      }
    }
  }
}
