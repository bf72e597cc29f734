/*
 * A progress panel for a promotion-filling run, with a title, shop name and page, three counters,
 * a coloured log, a screenshot overlay and five buttons. The worker flow pushes updates through
 * the public methods, and each goes through Safe, which queues it onto the UI thread when called
 * from another thread. User clicks only set the public flags (Paused, StopRequested,
 * SkipRequested, RetryRequested) or raise OnStop/OnResume, and the flow is expected to poll the
 * flags. ResetRun starts a batch. EnterRetry and ExitRetry bracket a manual hand-off, and Finish
 * unlocks the end button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GarviVo
{
    /// <summary>
    /// 报活动进度面板：标题与店铺、统计数字、日志、截图预览和控制按钮。
    /// </summary>
    public class PromoPanel : Panel
    {
        /// <summary>
        /// GoldText is shared by the counter digits and the circles drawn in OnPaint.
        /// </summary>
        static readonly Color Gold      = Color.FromArgb(217, 180, 91);
        static readonly Color GoldHover = Color.FromArgb(232, 199, 116);
        static readonly Color GoldText  = Color.FromArgb(190, 143, 55);
        static readonly Color Ink       = Color.FromArgb(24, 24, 24);
        static readonly Color Muted     = Color.FromArgb(140, 146, 150);
        static readonly Color Line      = Color.FromArgb(236, 233, 227);

        Label lblTitle, lblShop, lblPage, lblHint;
        /// <summary>
        /// Index order is 0 checked, 1 price-changed, 2 failed, matching the chk, price and fail
        /// parameters of Stat.
        /// </summary>
        Label[] numLbl=new Label[3], capLbl=new Label[3];
        RichTextBox log;
        Button btnPause, btnStop, btnNext, btnEnd, btnRetry;
        public event Action OnStop; public event Action OnResume;

        /// 状态：流程据此判断
        public bool Paused=false, RetryRequested=false, SkipRequested=false, StopRequested=false;
        /// <summary>
        /// Set by EnterRetry and cleared by ExitRetry or ResetRun; read from outside through
        /// IsWaitingUser.
        /// </summary>
        bool waitingUser=false;
        /// <summary>
        /// Only Finish sets this; ResetRun clears it again.
        /// </summary>
        bool canEnd=false; // 报完才允许结束

        // 店铺截图预览（点击打开原图）
        PictureBox shot=null; Label lblShotHint=null; string shotPath="";

        public PromoPanel()
        {
            // lblPage, lblHint and the log compute their positions from Width here, so they do not
            // move if Width changes later.
            Width=330; Height=520;
            BackColor=Color.White;
            BorderStyle=BorderStyle.None;

            // 标题
            lblTitle = new Label { Text="报活动", ForeColor=Ink,
                Font=new Font("Microsoft YaHei",10.5f,FontStyle.Bold), AutoSize=true, Location=new Point(14,10) };
            Controls.Add(lblTitle);
            // 当前店铺名（标题旁）
            lblShop = new Label { Text="", ForeColor=Color.FromArgb(40,40,40),
                Font=new Font("Microsoft YaHei",10.5f,FontStyle.Bold), AutoSize=true, Location=new Point(74,10) };
            Controls.Add(lblShop);
            lblPage = new Label { Text="", ForeColor=Muted,
                Font=new Font("Microsoft YaHei",8.5f), AutoSize=false, TextAlign=ContentAlignment.TopRight,
                Size=new Size(120,20), Location=new Point(this.Width-134,13) };
            Controls.Add(lblPage);

            // 统计
            string[] caps={"勾选","改价","失败"}; int[] cx={14,96,178};
            // The x offsets {14,96,178} are repeated in LayoutStat and OnPaint and must stay in
            // step. Each digit sits at cx+14, leaving room for the 9px circle painted at cx.
            for(int i=0;i<3;i++)
            {
                numLbl[i]=new Label{Text="0",ForeColor=GoldText,
                    Font=new Font("Microsoft YaHei",10f,FontStyle.Bold),AutoSize=true,Location=new Point(cx[i]+14,44)};
                Controls.Add(numLbl[i]);
                // This Left is only provisional; LayoutStat, called at the end of the constructor,
                // moves each caption to follow its digit.
                capLbl[i]=new Label{Text=caps[i],ForeColor=Muted,Font=new Font("Microsoft YaHei",9f),AutoSize=true,Location=new Point(cx[i]+14,46)};
                Controls.Add(capLbl[i]);
            }
            lblHint = new Label { Text="",ForeColor=Muted,
                Font=new Font("Microsoft YaHei",8.5f),AutoSize=false,TextAlign=ContentAlignment.TopRight,
                Size=new Size(130,20),Location=new Point(this.Width-144,48)};
            Controls.Add(lblHint);

            // 日志
            log=new RichTextBox(); log.SetBounds(14,84,this.Width-28,318);
            log.BackColor=Color.FromArgb(12,12,12); log.ForeColor=Color.FromArgb(220,220,220);
            log.BorderStyle=BorderStyle.None;
            log.Font=new Font("Consolas",8.5f); log.ReadOnly=true;
            log.ScrollBars=RichTextBoxScrollBars.Vertical; log.DetectUrls=false;
            Controls.Add(log);

            // 店铺截图预览区（同位盖在日志上，有截图才显示；点图放大）
            shot=new PictureBox(); shot.SetBounds(log.Left,log.Top,log.Width,log.Height);
            shot.SizeMode=PictureBoxSizeMode.Zoom; shot.BackColor=Color.FromArgb(12,12,12);
            shot.BorderStyle=BorderStyle.FixedSingle; shot.Cursor=Cursors.Hand; shot.Visible=false;
            // Opens the stored file with the shell's default handler; a missing file or a launch
            // failure is silently ignored.
            shot.Click+=delegate{ try{ if(shotPath.Length>0 && File.Exists(shotPath)) Process.Start(shotPath);}catch{} };
            Controls.Add(shot);
            // The caption strip overlays the bottom 24px of the picture.
            lblShotHint = new Label(); lblShotHint.SetBounds(log.Left,log.Bottom-24,log.Width,24);
            lblShotHint.BackColor=Color.FromArgb(20,20,20); lblShotHint.ForeColor=Color.FromArgb(240,200,120);
            lblShotHint.Font=new Font("Microsoft YaHei",8f); lblShotHint.TextAlign=ContentAlignment.MiddleCenter;
            lblShotHint.Visible=false; Controls.Add(lblShotHint);

            // 按钮行（暂停/停止在上，跳过/结束在下）
            btnPause=MakeButton("暂停",14,416);
            // Only the flag and the label change here; the run pauses only where the flow checks
            // Paused.
            btnPause.Click+=delegate{ Paused=!Paused; btnPause.Text=Paused?"继续":"暂停"; Append(Paused?"已暂停":"已继续",1); };
            Controls.Add(btnPause);
            btnStop=MakeButton("停止",171,416);
            // One button toggles both ways. The first click sets StopRequested and raises OnStop,
            // and the second clears it, hides the screenshot and raises OnResume. Both events fire
            // on the UI thread.
            btnStop.Click+=delegate{
                if(!StopRequested)
                {
                    StopRequested=true; btnStop.Text="继续";
                    Append("已请求停止（点继续可恢复）",1);
                    if(OnStop!=null) OnStop();
                }
                else
                {
                    StopRequested=false; btnStop.Text="停止";
                    HideShot();                           // 收掉截图
                    Append("已恢复继续",1);
                    if(OnResume!=null) OnResume();
                }
            };
            Controls.Add(btnStop);
            btnNext=MakeButton("跳过",14,468);
            // This handler never clears SkipRequested; EnterRetry, ExitRetry or ResetRun do.
            btnNext.Click+=delegate{ SkipRequested=true; HideShot(); Append("跳过这家",1); };
            Controls.Add(btnNext);
            btnEnd=MakeButton("结束",171,468);
            // The button stays Enabled before Finish, so this canEnd check is what blocks it.
            btnEnd.Click+=delegate{ if(!canEnd) return; CloseHost(); };   // 报完前不能结束
            Controls.Add(btnEnd);
            // It sits in the same spot as 结束 and only one of the two is visible, swapped by
            // EnterRetry and ExitRetry.
            btnRetry=MakeButton("重来",171,468); btnRetry.Visible=false;   // 与「结束」位置相同，人工接管时替换
            btnRetry.Click+=delegate{ RetryRequested=true; HideShot(); Append("重来",1); };
            Controls.Add(btnRetry);

            // 报完前结束键不可用，先呈灰调
            btnEnd.BackColor=Color.FromArgb(240,238,233);
            btnEnd.ForeColor=Color.FromArgb(176,176,176);

            LayoutStat();
        }

        /// <summary>
        /// Builds a 145x44 flat gold button whose hover colour changes only while it is Enabled.
        /// </summary>
        Button MakeButton(string text,int x,int y)
        {
            var b=new Button{Text=text,Size=new Size(145,44),Location=new Point(x,y),
                FlatStyle=FlatStyle.Flat};
            b.FlatAppearance.BorderSize=0; b.BackColor=Gold; b.ForeColor=Ink;
            b.Font=new Font("Microsoft YaHei",9.5f,FontStyle.Bold); b.Cursor=Cursors.Hand;
            b.MouseEnter+=delegate{ if(b.Enabled) b.BackColor=GoldHover; };
            b.MouseLeave+=delegate{ if(b.Enabled) b.BackColor=Gold; };
            return b;
        }

        // --- 统计说明文字紧跟在数字右侧 ---
        void LayoutStat()
        {
            int[] cx={14,96,178};
            for(int i=0;i<3;i++)
            {
                numLbl[i].Left=cx[i]+14;
                // The caption follows the digit's auto-sized right edge plus 3px, so a longer
                // number pushes its caption right. For example, a digit at x=28 that is 20px wide
                // puts the caption at 51.
                capLbl[i].Left=numLbl[i].Right+3;
            }
        }

        // --- 关闭宿主窗口，否则隐藏自身 ---
        void CloseHost()
        {
            // The host window is closed only when it is a PromoTerminal; any other host just gets
            // the panel hidden.
            Form f=this.FindForm();
            if(f!=null && f is PromoTerminal) { try{f.Close();}catch{} }
            else this.Visible=false;
        }

        // ---------------- 流程 → 窗口 ----------------
        /// <summary>右上角提示文字</summary>
        public void Hint(string text) { Safe(()=>lblHint.Text=text??""); }

        public bool CanEnd { get { return canEnd; } }

        /// <summary>报完：日志写入总结，结束键变为可点</summary>
        public void Finish(string summary)
        {
            Safe(()=>{
                Append("— "+summary+" —",1);
                // canEnd and the gold colours are set in the same UI-thread step, so the button
                // looks live exactly when a click is accepted.
                canEnd=true;
                btnEnd.BackColor=Gold; btnEnd.ForeColor=Ink;
            });
        }

        /// <summary>解析标题串：抽出"第 k / N 家"作页码；"·"前为标题，后为店铺名</summary>
        public void SetTitle(string t)
        {
            Safe(()=>{
                string s=t??"";
                // 抽出"第 k / N 家"设页码标签；标题区只留纯店铺名
                try
                {
                    // Trace for "报活动·第2/5家·店A": the match gives the page text "第 2 / 5 家".
                    // Removing it leaves "报活动··店A", which collapses to "报活动·店A", giving the title
                    // 报活动 and the shop 店A.
                    Match m=Regex.Match(s,@"第\s*(\d+)\s*/\s*(\d+)\s*家");
                    if(m.Success) { lblPage.Text="第 "+m.Groups[1].Value+" / "+m.Groups[2].Value+" 家";
                        s=s.Replace(m.Value,"").Replace("··","·").Trim(' ','·'); }
                    else lblPage.Text="";
                    // The split is at the first '·'; a '·' at index 0 counts as no separator, and
                    // the whole string becomes the title.
                    int bar=s.IndexOf('·');
                    if(bar>0) { lblTitle.Text=s.Substring(0,bar).Trim(); lblShop.Text=s.Substring(bar+1).Trim(' ','·'); }
                    else { lblTitle.Text=s; lblShop.Text=""; }
                    if(lblTitle.Text.Length==0) lblTitle.Text="报活动";
                    // Runs after the title text changes, so the auto-sized title width is already
                    // updated.
                    lblShop.Left=lblTitle.Right+8;        // 店名紧贴标题旁
                }
                catch{}
            });
        }

        /// <summary>把截图盖在日志区上显示，附说明</summary>
        public void ShowShot(string path,string caption)
        {
            Safe(()=>{
                try
                {
                    // A missing file leaves the current overlay and path unchanged.
                    if(String.IsNullOrEmpty(path) || !File.Exists(path)) return;
                    shotPath=path;
                    // Copy into a new Bitmap and dispose the source so the screenshot file is not
                    // left locked by Image.FromFile.
                    // The previous screenshot's copy is disposed once replaced.
                    Image old=shot.Image;
                    using(Image src=Image.FromFile(path)) shot.Image=new Bitmap(src);
                    if(old!=null) old.Dispose();
                    // Order matters: the picture is raised above the log first, then the caption
                    // above the picture.
                    shot.Visible=true; shot.BringToFront();
                    // A null caption leaves only the click-to-enlarge suffix.
                    lblShotHint.Text=(caption==null?"":caption)+"　（点图看大图）";
                    lblShotHint.Visible=true; lblShotHint.BringToFront();
                }
                catch{}
            });
        }
        /// <summary>收掉截图层</summary>
        public void HideShot()
        {
            Safe(()=>{ try{ shot.Visible=false; lblShotHint.Visible=false;
                // The image is disposed and detached; ShowShot later checks for a null Image
                // before disposing the old one.
                if(shot.Image!=null) { shot.Image.Dispose(); shot.Image=null; } }catch{} });
        }

        /// <summary>0系统 1提示(金) 2失败(红) 3正常(绿)</summary>
        public void Append(string text,int cls)
        {
            Safe(()=>{
                // The caret moves to the end with no selection, so SelectionColor tints only the
                // text appended next.
                log.SelectionStart=log.TextLength; log.SelectionLength=0;
                // Any cls other than 1, 2 or 3 falls through to the light grey used for 0.
                Color c = cls==1 ? Color.FromArgb(232,186,98) :
                          cls==2 ? Color.FromArgb(255,150,130) :
                          cls==3 ? Color.FromArgb(132,206,158) :
                                   Color.FromArgb(226,226,226);
                log.SelectionColor=c;
                // Each entry is stamped with local time, e.g. "14:03:07  已暂停", followed by a
                // newline.
                log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+text+Environment.NewLine);
                log.ScrollToCaret();
            });
        }

        public void Stat(int chk,int price,int fail,int retry,string now)
        {
            Safe(()=>{
                numLbl[0].Text=chk.ToString();
                numLbl[1].Text=price.ToString();
                numLbl[2].Text=fail.ToString();
                LayoutStat();
                // With an empty hint and retry=3 this shows "重试 3"; retry=0 leaves it empty.
                if(String.IsNullOrEmpty(lblHint.Text)) lblHint.Text = retry>0 ? ("重试 "+retry) : "";
            });
        }

        /// <summary>
        /// 人工接管：显示「重来」替换「结束」，等用户处理好后点「重来」或「跳过」。
        /// 最后一家 isLast=true 时追加说明。
        /// </summary>
        public void EnterRetry(string store,bool isLast)
        {
            Safe(()=>{
                // Clearing both flags on entry means only clicks made during this wait are seen by
                // the flow.
                waitingUser=true; RetryRequested=false; SkipRequested=false;
                btnRetry.Visible=true; btnEnd.Visible=false;
                Append("人工处理中："+store+(isLast?"（最后一家）":"")+"，处理好后点「重来」或「跳过」",2);
            });
        }

        public void ExitRetry()
        {
            Safe(()=>{
                waitingUser=false; RetryRequested=false; SkipRequested=false;
                // The pause label is rebuilt from Paused in case it fell out of step during the
                // hand-off.
                btnPause.Text=Paused?"继续":"暂停";
                btnRetry.Visible=false; btnEnd.Visible=true;
            });
        }

        public bool IsWaitingUser { get { return waitingUser; } }

        /// <summary>换新批前调用：复位全部状态、按钮、统计与截图</summary>
        public void ResetRun()
        {
            Safe(()=>{
                // From a worker thread this runs later through BeginInvoke, so flags read right
                // after calling ResetRun may still hold the old values.
                Paused=false; StopRequested=false; SkipRequested=false; RetryRequested=false; waitingUser=false;
                canEnd=false;
                btnPause.Text="暂停"; btnStop.Text="停止";
                btnRetry.Visible=false; btnEnd.Visible=true;
                // These are the same grey tones the constructor gives 结束 before Finish.
                btnEnd.BackColor=Color.FromArgb(240,238,233); btnEnd.ForeColor=Color.FromArgb(176,176,176);
                lblHint.Text="";
                numLbl[0].Text="0"; numLbl[1].Text="0"; numLbl[2].Text="0";
                LayoutStat();
                HideShot();                                 // 上一批的店铺截图移除
            });
        }

        /// <summary>宿主兼容：不做折叠。</summary>
        public void ToggleFold() { }

        // 分隔线与统计圆点
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using(var pen=new Pen(Line,1f))
            {
                // The separator at y=76 divides the counters from the log, which starts at y=84.
                e.Graphics.DrawLine(pen,0,76,this.Width,76);
            }
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            using(var gp=new Pen(GoldText,1.4f))
            {
                int[] cx={14,96,178};
                // Each 9px ring sits at cx, y=50, to the left of its digit at cx+14.
                for(int i=0;i<3;i++) e.Graphics.DrawEllipse(gp,cx[i],50,9,9);
            }
        }

        void Safe(Action a)
        {
            // Calls after disposal are dropped. Off-thread calls are queued with BeginInvoke and
            // return before they run, and any exception, including one from the action itself, is
            // swallowed.
            try { if(this.IsDisposed) return; if(this.InvokeRequired) BeginInvoke(a); else a(); } catch {}
        }
    }
}
