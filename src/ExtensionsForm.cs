using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GarviVo
{
    // 扩展管理（--extensions）：列出已导入的扩展，开关 / 移除 / 导入，改动重启后生效
    public class ExtensionsForm : Form
    {
        Panel list;
        Label msg;

        public ExtensionsForm()
        {
            this.Text = "renletor · 扩展管理";
            try { Icon = Icons.App(); } catch { }
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(640, 560);
            BackColor = Ui.Bg;
            Font = new Font("Microsoft YaHei", 9f);
            var h = Ui.Lab("扩展管理", 24, 16, 300, 26);
            h.Font = new Font("Microsoft YaHei", 12.5f, FontStyle.Bold);
            h.ForeColor = Color.FromArgb(18, 84, 60);
            Controls.Add(h);
            var note = Ui.Lab("改动在重启程序后生效（启用的扩展由工作台的浏览器加载）", 24, 46, 400, 20);
            note.ForeColor = Ui.Gray;
            Controls.Add(note);
            var bDir = Ui.Btn("导入文件夹", 368, 14, 120, 32);
            bDir.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { Description = "选择扩展所在的文件夹（里面有 manifest.json）" })
                    if (d.ShowDialog(this) == DialogResult.OK) ImportPath(d.SelectedPath);
            };
            Controls.Add(bDir);
            var bFile = Ui.Btn("导入 .zip / .crx", 496, 14, 120, 32, true);
            bFile.Click += (s, e) =>
            {
                using (var d = new OpenFileDialog { Title = "选择扩展包", Filter = "扩展包 (*.zip;*.crx)|*.zip;*.crx" })
                    if (d.ShowDialog(this) == DialogResult.OK) ImportPath(d.FileName);
            };
            Controls.Add(bFile);
            msg = Ui.Lab("", 24, 70, 592, 22);
            msg.ForeColor = Ui.Red;
            Controls.Add(msg);
            list = new Panel { Location = new Point(24, 96), Size = new Size(592, 444), AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(list);
            Rebuild();
        }

        internal void ImportPath(string p)
        {
            string err;
            string dir = Extensions.Import(p, out err);
            Program.Log("[扩展] 导入 " + p + (dir == null ? " 失败: " + err : " → " + dir));
            msg.ForeColor = dir == null ? Ui.Red : Ui.Green;
            msg.Text = dir == null ? "导入失败：" + err : "已导入「" + Path.GetFileName(dir) + "」，重启程序后生效";
            Rebuild();
        }

        // 按两份清单重建列表，每个扩展一行：图标 / 名称 版本 / 描述 / 权限数 / 开关 / 移除
        void Rebuild()
        {
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            var all = Extensions.All();
            if (all.Count == 0) { var empty = Ui.Lab("还没有扩展，点右上角的按钮导入", 16, 16, 400, 22); empty.ForeColor = Ui.Gray; list.Controls.Add(empty); }
            int y = 0;
            foreach (ExtInfo x in all)
            {
                ExtInfo e = x;
                var row = new Panel { Location = new Point(0, y), Size = new Size(570, 76), BackColor = Color.White };
                var pic = new PictureBox { Location = new Point(14, 16), Size = new Size(40, 40), SizeMode = PictureBoxSizeMode.Zoom };
                // 读成内存图，不锁住文件（移除时要删目录）
                try { if (e.IconFile.Length > 0) pic.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(e.IconFile))); } catch { }
                row.Controls.Add(pic);
                var n = Ui.Lab(e.Name + (e.Version.Length > 0 ? "  v" + e.Version : ""), 66, 8, 360, 22);
                n.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
                n.ForeColor = e.Enabled ? Color.FromArgb(27, 43, 34) : Ui.Gray;
                row.Controls.Add(n);
                var d = Ui.Lab(e.Desc, 66, 30, 360, 20); d.ForeColor = Ui.Gray; row.Controls.Add(d);
                var pc = Ui.Lab("权限 " + e.PermCount + " 项 · " + (e.Enabled ? "已启用" : "已停用"), 66, 50, 360, 20); pc.ForeColor = Ui.Gray; row.Controls.Add(pc);
                var sw = new SwitchBox { Location = new Point(440, 27), Checked = e.Enabled };
                sw.CheckedChanged += (s, ev) => { Extensions.SetEnabled(e, sw.Checked); BeginInvoke((Action)Rebuild); };
                row.Controls.Add(sw);
                var rm = Ui.Btn("移除", 496, 22, 60, 30);
                rm.Click += (s, ev) =>
                {
                    if (!ConfirmDialog.Ask(this, "移除扩展", "确定移除「" + e.Name + "」？\n导入到程序目录的副本会一起删掉。", true)) return;
                    Extensions.Remove(e);
                    msg.ForeColor = Ui.Green; msg.Text = "已移除「" + e.Name + "」，重启程序后生效";
                    BeginInvoke((Action)Rebuild);
                };
                row.Controls.Add(rm);
                row.Paint += (s, pe) => { using (var p = new Pen(Color.FromArgb(228, 233, 229))) pe.Graphics.DrawLine(p, 0, row.Height - 1, row.Width, row.Height - 1); };
                list.Controls.Add(row);
                y += 76;
            }
        }
    }
}
