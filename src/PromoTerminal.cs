using System.Drawing;
using System.Windows.Forms;

namespace GarviVo
{
    /// <summary>报活动终端：一个窗口装一个进度面板；面板的「结束」会关掉它。</summary>
    public class PromoTerminal : Form
    {
        public readonly PromoPanel Promo = new PromoPanel();

        public PromoTerminal()
        {
            Text = "报活动";
            try { Icon = Icons.App(); } catch { }
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Promo.Width, Promo.Height);
            BackColor = Color.White;
            Promo.Dock = DockStyle.Fill;
            Controls.Add(Promo);
        }
    }
}
