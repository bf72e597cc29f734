using System.Windows.Forms;

namespace GarviVo {
  // 双缓冲面板：侧栏胶囊滑动时不闪
  public class BufPanel : Panel {
    public BufPanel() { DoubleBuffered = true; ResizeRedraw = true; }
  }
}
