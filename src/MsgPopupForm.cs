using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarviVo
{
    // 消息列表：公告 + 通知，打开即把显示出来的未读标成已读
    public class MsgPopupForm : Form
    {
        Panel list;
        Label lblStat;
        int y = 8;

        public MsgPopupForm()
        {
            this.Text = "renletor · 消息";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 520);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            var h = Ui.Lab("消息", 24, 16, 200, 26);
            h.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            h.ForeColor = Color.FromArgb(18, 84, 60);
            Controls.Add(h);
            lblStat = Ui.Lab("正在加载…", 24, 46, 472, 20);
            lblStat.ForeColor = Ui.Gray;
            Controls.Add(lblStat);
            list = new Panel { Location = new Point(24, 72), Size = new Size(472, 380), AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(list);
            var close = Ui.Btn("关闭", 376, 466, 120, 38, true);
            close.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(close);
            this.AcceptButton = close; this.CancelButton = close;
            Load += (s, e) => LoadAll();
        }

        static string T(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k]) : ""; }

        // 一条：标题行（类型 / 未读点 / 时间）+ 正文
        void AddItem(string kind, bool notice, string title, string body, string at, bool unread)
        {
            long ms = 0; long.TryParse(at, out ms);
            string tm = ms <= 0 ? "" : new DateTime(1970, 1, 1).AddMilliseconds(ms).ToLocalTime().ToString("MM-dd HH:mm");
            var row = new MsgRow { Kind = kind, IsNotice = notice, Title = title, TimeText = tm, Unread = unread, Location = new Point(8, y), Size = new Size(440, 30) };
            list.Controls.Add(row);
            var b = new Label { Text = body, Location = new Point(16, y + 32), AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Ui.Gray };
            list.Controls.Add(b);
            y = b.Bottom + 14;
        }

        void LoadAll()
        {
            string me = AppSession.User;
            Task.Factory.StartNew(() =>
            {
                var a = SlApi.AnnList();
                var m = SlApi.MsgList();
                this.BeginInvoke(new Action(() =>
                {
                    int n = 0, unread = 0;
                    var annIds = new List<string>();
                    bool msgUnread = false;
                    var anns = a.ContainsKey("anns") ? (a["anns"] as System.Collections.IEnumerable) : null;
                    if (anns != null)
                        foreach (object o in anns)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            bool seen = false;
                            if (d.ContainsKey("readBy") && d["readBy"] is System.Collections.IEnumerable)
                                foreach (object rd in (System.Collections.IEnumerable)d["readBy"])
                                    if (Convert.ToString(rd) == me) seen = true;
                            if (!seen) { unread++; annIds.Add(T(d, "id")); }
                            AddItem("公告", false, T(d, "title"), T(d, "body"), T(d, "at"), !seen); n++;
                        }
                    var msgs = m.ContainsKey("msgs") ? (m["msgs"] as System.Collections.IEnumerable) : null;
                    if (msgs != null)
                        foreach (object o in msgs)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null) continue;
                            bool read = d.ContainsKey("read") && Convert.ToBoolean(d["read"]);
                            if (!read) { unread++; msgUnread = true; }
                            AddItem("通知", true, T(d, "title"), T(d, "text"), T(d, "at"), !read); n++;
                        }
                    if (n == 0 && !(a.ContainsKey("ok") && Convert.ToBoolean(a["ok"]))) { lblStat.ForeColor = Ui.Red; lblStat.Text = "加载失败：" + T(a, "error"); return; }
                    lblStat.Text = n == 0 ? "暂时没有消息" : ("共 " + n + " 条，未读 " + unread + " 条");
                    // 显示过的未读，后台标成已读
                    Task.Factory.StartNew(() =>
                    {
                        foreach (string id in annIds) SlApi.AnnRead(id);
                        if (msgUnread) SlApi.MsgRead(null);
                    });
                }));
            });
        }
    }
}
