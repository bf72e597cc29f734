/*
 * Provides a small borderless always-on-top window that shows running counters, the current action
 * and a coloured, timestamped log, with Pause and Stop buttons that report back through events.
 * Append, Stat and SetPaused go through SafeInvoke, so calls from other threads are queued onto
 * the UI thread. The window is dragged by its header or title, hidden by the dash label, and
 * placed near the top right of the owner's screen by PlaceAt or ShowTop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
// 简洁始终置顶的"活指标"小窗 —— 勾选数 / 改价数 / 失败数 / 重试数 / 当前动作
namespace GarviVo
{
    public class PromoHud : Form
    {
        Label lblTitle, lblStat, lblNow;
        RichTextBox log;
        Button btnStop;            // 「停止」按钮
        bool dragging; Point dragAt;
        public event Action OnStop;   // 点击「停止」时触发
        public event Action OnPauseToggle; // 点击「暂停/继续」时触发
        /// <summary>
        /// The Pause button flips this and SetPaused sets it; unlike a click, SetPaused neither
        /// raises OnPauseToggle nor writes to the log.
        /// </summary>
        public bool Paused = false;
        /// <summary>
        /// Runs the action directly on the UI thread, otherwise queues it with BeginInvoke without
        /// waiting; calls after disposal are ignored and any exception is swallowed.
        /// </summary>
        void SafeInvoke(Action a) { try { if (IsDisposed) return; if (InvokeRequired) BeginInvoke(a); else a(); } catch {} }
        // 远程暂停控制：外部要求暂停/继续时用，同步本地状态 + 文案
        public void SetPaused(bool v) { SafeInvoke(()=>{ Paused=v; if(btnPause!=null) btnPause.Text=v?"继续":"暂停"; if(lblNow!=null) lblNow.Text=v?"已暂停（点「继续」接着跑）":"运行中…"; }); }
        Button btnPause;           // 「暂停/继续」按钮
        public PromoHud(string title)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(430, 300);
            BackColor = Color.FromArgb(255, 253, 246);
            Font = new Font("Microsoft YaHei", 9f);
            // 深绿渐变标题条 + 拖动
            var head = new Panel { Dock = DockStyle.Top, Height = 40, Cursor = Cursors.SizeAll };
            head.Paint += (s,e)=>{ using(var br=new System.Drawing.Drawing2D.LinearGradientBrush(head.ClientRectangle, Color.FromArgb(23,59,44), Color.FromArgb(16,42,31), 20f)) e.Graphics.FillRectangle(br, head.ClientRectangle); };
            // Dragging uses the mouse position relative to the header: moving from (50,10) to
            // (53,12) shifts the form by (3,2), and since the header moves too, dragAt stays
            // valid.
            head.MouseDown += (s,e)=>{ dragging=true; dragAt=e.Location; };
            head.MouseMove += (s,e)=>{ if(dragging){ Left+=e.X-dragAt.X; Top+=e.Y-dragAt.Y; } };
            head.MouseUp += (s,e)=>{ dragging=false; };
            lblTitle = new Label { Text=title, ForeColor=Color.FromArgb(245,232,200),
                Font=new Font("Microsoft YaHei",9.5f,FontStyle.Bold), AutoSize=true, BackColor=Color.Transparent, Location=new Point(12,12) };
            lblTitle.MouseDown += (s,e)=>{ dragging=true; dragAt=e.Location; };
            lblTitle.MouseMove += (s,e)=>{ if(dragging){ Left+=e.X-dragAt.X; Top+=e.Y-dragAt.Y; } };
            lblTitle.MouseUp += (s,e)=>{ dragging=false; };
            head.Controls.Add(lblTitle);
            // Its position comes from the 430 px client width at construction, so x is 396.
            // Clicking only hides the window and leaves the events wired.
            var btnMin=new Label { Text="—", ForeColor=Color.FromArgb(200,215,205), Font=new Font("Microsoft YaHei",11f,FontStyle.Bold), Size=new Size(26,22),
                TextAlign=ContentAlignment.MiddleCenter, Location=new Point(ClientSize.Width-34,9), Cursor=Cursors.Hand, BackColor=Color.Transparent };
            btnMin.Click += (s,e)=>{ Hide(); };
            head.Controls.Add(btnMin);
            Controls.Add(head);
            // 统计 + 当前动作
            lblStat = new Label { Text="勾选 0   改价 0   失败 0   重试 0", AutoSize=true, Location=new Point(12,48), ForeColor=Color.FromArgb(40,60,50) };
            Controls.Add(lblStat);
            lblNow = new Label { Text="准备中…", AutoSize=true, Location=new Point(12,70), ForeColor=Color.FromArgb(90,110,98) };
            Controls.Add(lblNow);
            log = new RichTextBox { Location=new Point(12,94), Size=new Size(406,160), BackColor=Color.FromArgb(15,36,28), ForeColor=Color.FromArgb(207,230,218), BorderStyle=BorderStyle.None, Font=new Font("Consolas",8.5f), ReadOnly=true, ScrollBars=RichTextBoxScrollBars.Vertical, DetectUrls=false };
            Controls.Add(log);
            // 暂停按钮（还可以继续）
            btnPause = new Button { Text="暂停", Size=new Size(84,28), Location=new Point(244,262), FlatStyle=FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(200,195,185) }, BackColor = Color.FromArgb(250,247,240), ForeColor=Color.FromArgb(90,100,92) };
            // Paused is flipped before OnPauseToggle fires, so handlers see the new state; lblNow
            // is left unchanged here.
            btnPause.Click += (s,e)=>{ Paused = !Paused; btnPause.Text=Paused?"继续":"暂停"; if (OnPauseToggle!=null) OnPauseToggle(); Append(Paused?"已暂停":"已继续",1); };
            Controls.Add(btnPause);
            // 停止按钮
            btnStop = new Button { Text="停止", Size=new Size(84,28), Location=new Point(334,262), FlatStyle=FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(200,195,185) }, BackColor = Color.FromArgb(250,247,240), ForeColor=Color.FromArgb(90,100,92) };
            btnStop.Click += (s,e)=>{ if (OnStop!=null) OnStop(); Append("已请求停止…",1); };
            Controls.Add(btnStop);
        }
        // 永不获得焦点 —— 顶层小窗绝不抢 WebView2 输入焦点
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            get { var cp = base.CreateParams;
                cp.ExStyle |= 0x00000080;   // WS_EX_TOOLWINDOW：小窗，不进任务栏
                cp.ExStyle |= 0x08000000;   // WS_EX_NOACTIVATE：绝不获得焦点
                return cp; }
        }
        public void PlaceAt(Form owner)
        {
            try {
                var wa = Screen.FromControl(owner).WorkingArea;
                // Keeps the right edge 24 px inside the working area and 90 px below its top, e.g.
                // a 1920 px area from 0 gives Left = 1920 - 430 - 24 = 1466.
                Left = wa.Right - Width - 24;
                Top  = wa.Top + 90;
                BringToFront();
            } catch {}
        }
        public void ShowTop(Form owner)               // 右上角
        {
            // Setting TopMost false then true re-asserts the topmost order even when it was
            // already set.
            try { if (!Visible) Show(); PlaceAt(owner); TopMost=false; TopMost=true; BringToFront(); } catch {}
        }
        public void Append(string text, int cls)
        {
            SafeInvoke(()=>{
                // Moves the caret to the end so SelectionColor colours only the appended line.
                log.SelectionStart=log.TextLength; log.SelectionLength=0;
                Color c=Color.FromArgb(207,230,218);
                // Class 1 is amber, 2 salmon, 3 green; any other value keeps the default colour.
                if(cls==1) c=Color.FromArgb(240,196,106); else if(cls==2) c=Color.FromArgb(255,155,138); else if(cls==3) c=Color.FromArgb(127,214,166);
                log.SelectionColor=c;
                log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine);
                log.ScrollToCaret(); });
        }
        public void Stat(int chk,int price,int fail,int retry,string now)
        {
            // A null now leaves the current action text unchanged, so the counters can be
            // refreshed alone.
            SafeInvoke(()=>{ lblStat.Text="勾选 "+chk+"   改价 "+price+"   失败 "+fail+"   重试 "+retry; if(now!=null) lblNow.Text=now; });
        }
    }
}
