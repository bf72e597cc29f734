using System.Windows.Forms;
using System.Drawing;

namespace GarviVo
{
    public class Tab
    {
        public Microsoft.Web.WebView2.WinForms.WebView2 View;
        public string Title = "";
        public string Store = "";
        public string PendingUrl = "";
        public string Url = "";
        public System.Drawing.Image Favicon;
        public bool Pinned;
        public bool PinnedDefault;
    }
}
