using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarviVo.Tests
{
    // 像人一样操作窗口：按类型/文字找控件，泵消息直到后台请求的 BeginInvoke 落地
    static class FormDrive
    {
        public static List<T> All<T>(Control c) where T : Control
        {
            var o = new List<T>();
            foreach (Control k in c.Controls) { if (k is T) o.Add((T)k); o.AddRange(All<T>(k)); }
            return o;
        }
        public static Button Btn(Control c, string text) { return All<Button>(c).First(b => b.Text == text); }
        public static bool Pump(Func<bool> until, int ms = 60000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }
        // 模态框弹出后由计时器接手：对第一个（符合 match 的）T 类型窗口执行 act（ShowDialog 的消息循环里也会走）
        public static System.Windows.Forms.Timer OnDialog<T>(Action<T> act, Func<T, bool> match = null) where T : Form
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) => { var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (match == null || match(x))); if (f != null) { t.Stop(); act(f); } };
            t.Start();
            return t;
        }
    }
}
