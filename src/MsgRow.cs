using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarviVo {
  // 主页消息卡里的一行：类别小标签（公告/通知）+ 标题，未读标红点加粗，右边时间
  public class MsgRow : Control {
    public string Kind = "", Title = "", TimeText = "";
    public bool IsNotice, Unread;
    public MsgRow() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true); BackColor = Color.Transparent; Cursor = Cursors.Hand; }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      // 底是透明的（卡片的圆角边框从下面透出来）；行可能比卡片宽，右边按卡片可见宽度算
      int right = Parent != null ? Math.Min(Width, Parent.ClientSize.Width - Left - 18) : Width;
      Rectangle tag = new Rectangle(0, (Height - 20) / 2, 40, 20);
      using (GraphicsPath gp = Ui.Round(tag, 5)) using (SolidBrush b = new SolidBrush(IsNotice ? Color.FromArgb(233, 242, 236) : Color.FromArgb(246, 243, 236))) g.FillPath(b, gp);
      using (Font f = new Font("Microsoft YaHei", 8f))
        TextRenderer.DrawText(g, Kind, f, tag, IsNotice ? Ui.Green : Color.FromArgb(138, 109, 18), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
      int x = 50;
      if (Unread) { using (SolidBrush d = new SolidBrush(Ui.Red)) g.FillEllipse(d, x, Height / 2 - 3, 6, 6); x += 12; }
      int tw = 0;
      using (Font f = new Font("Microsoft YaHei", 8.5f)) {
        if (TimeText.Length > 0) { tw = TextRenderer.MeasureText(TimeText, f).Width; TextRenderer.DrawText(g, TimeText, f, new Rectangle(right - tw, 0, tw, Height), Ui.Gray, TextFormatFlags.VerticalCenter); }
      }
      using (Font f = new Font("Microsoft YaHei", 9f, Unread ? FontStyle.Bold : FontStyle.Regular))
        TextRenderer.DrawText(g, Title, f, new Rectangle(x, 0, Math.Max(0, right - tw - 8 - x), Height), Color.FromArgb(27, 43, 34), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
      using (Pen p = new Pen(Color.FromArgb(240, 242, 240))) g.DrawLine(p, 0, Height - 1, right, Height - 1);
    }
  }
}
