/*
 * Shows a dialog of up to MaxCount image thumbnails, whose paths are stored relative to baseDir,
 * with a delete badge on each thumbnail and a paste tile at the end. Deleting or pasting replaces
 * the Files array with a new one, raises OnChanged and rebuilds every tile, so a handler reads the
 * current list from Files. Pasted clipboard images are shrunk to at most 900 px wide and saved as
 * JPEG in a shots subfolder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GarviVo
{
    /// <summary>照片墙（最多 10 张），滚动条。粘贴图片(Ctrl+V) / 缩略图 / 点 × 删除。</summary>
    public class ImageWall : Form
    {
        /// <summary>
        /// Paths relative to baseDir; pasted entries use forward slashes. This class replaces the
        /// array as a whole rather than editing it in place.
        /// </summary>
        public string[] Files;
        public event Action OnChanged;
        /// <summary>
        /// Read when the title is built, when deciding whether to show the paste tile, and when
        /// pasting; changing it after construction does not update the title.
        /// </summary>
        public int MaxCount = 10;
        private FlowLayoutPanel flow;
        private string baseDir;

        /// <param name="baseDir">图片所在目录</param>
        public ImageWall(string baseDir, string[] files)
        {
            this.baseDir = baseDir;
            // A null list becomes an empty one, so the code below can read Length and loop without
            // checks.
            Files = files ?? new string[0];
            Text = "实拍图（最多 " + MaxCount + " 张）";
            Width = 720;
            Height = 520;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9f);

            flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.AutoScroll = true;
            flow.Padding = new Padding(10);
            flow.BackColor = Color.White;
            Controls.Add(flow);
            BuildTiles();
        }

        private void BuildTiles()
        {
            // Discards all tiles and recreates them from Files, so the view matches the current
            // array.
            flow.Controls.Clear();
            foreach (var f in Files)
            {
                // Captured by this tile's delete handler, so each badge removes its own file name.
                var fileName = f;
                Panel tile = new Panel();
                tile.Width = 150;
                tile.Height = 150;
                tile.Margin = new Padding(6);
                tile.BackColor = Color.FromArgb(248, 246, 240);
                tile.BorderStyle = BorderStyle.FixedSingle;
                PictureBox pb = new PictureBox();
                pb.Size = new Size(148, 148);
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                try { pb.ImageLocation = Path.Combine(baseDir, fileName); } catch { }
                tile.Controls.Add(pb);
                Label x = new Label();
                x.Text = "×";
                x.BackColor = Color.FromArgb(200, 60, 60);
                x.ForeColor = Color.White;
                x.Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold);
                x.Size = new Size(22, 22);
                x.TextAlign = ContentAlignment.MiddleCenter;
                // Places the 22 px badge in the top-right corner, 126 px from the left edge of the
                // 150 px tile.
                x.Location = new Point(tile.Width - 24, 0);
                x.Cursor = Cursors.Hand;
                x.Click += delegate
                {
                    var arr = new List<string>(Files);
                    // Removes only the first entry equal to this name, so a duplicated path loses
                    // one copy per click.
                    arr.Remove(fileName);
                    Files = arr.ToArray();
                    if (OnChanged != null) OnChanged();
                    BuildTiles();
                };
                tile.Controls.Add(x);
                // Raises the badge above the picture box added earlier, which would otherwise
                // cover it.
                x.BringToFront();
                flow.Controls.Add(tile);
            }
            // “+ 粘贴图片” 占位块
            if (Files.Length < MaxCount)
            {
                var add = new Label();
                add.Text = "＋\n粘贴图片\n(Ctrl+V)";
                add.TextAlign = ContentAlignment.MiddleCenter;
                add.Font = new Font("Microsoft YaHei", 9f);
                add.ForeColor = Color.FromArgb(120, 130, 122);
                add.BackColor = Color.White;
                add.BorderStyle = BorderStyle.FixedSingle;
                add.Size = new Size(150, 150);
                add.Margin = new Padding(6);
                add.Cursor = Cursors.Hand;
                add.Click += delegate { PasteFromClipboard(); };
                flow.Controls.Add(add);
            }
        }

        /// <summary>把剪贴板里的图片存成文件并加入照片墙。</summary>
        public void PasteFromClipboard()
        {
            try
            {
                // Returns silently when the clipboard holds no image.
                if (!Clipboard.ContainsImage())
                {
                    return;
                }
                if (Files.Length >= MaxCount)
                {
                    MessageBox.Show("最多 " + MaxCount + " 张");
                    return;
                }
                var img = Clipboard.GetImage();
                var dir = Path.Combine(baseDir, "shots");
                Directory.CreateDirectory(dir);
                // The file name uses local time down to milliseconds.
                var name = "shots/" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".jpg";
                var dst = Path.Combine(baseDir, name);
                // Width is capped at 900 px and the height scales with it: 1800×1200 becomes
                // 900×600, while 600×400 keeps its size. The clipboard image, its copy and the
                // resized bitmap are all disposed after the JPEG is written.
                using (img)
                using (Bitmap bmp = new Bitmap(img))
                using (Bitmap thumb = new Bitmap(bmp, new Size(Math.Min(900, bmp.Width), bmp.Width > 900 ? (int)(bmp.Height * (900.0 / bmp.Width)) : bmp.Height)))
                {
                    thumb.Save(dst, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                var list = new List<string>(Files);
                list.Add(name.Replace('\\', '/'));
                Files = list.ToArray();
                if (OnChanged != null) OnChanged();
                BuildTiles();
            }
            catch (Exception ex)
            {
                MessageBox.Show("粘贴失败: " + ex.Message);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+V pastes and Esc closes wherever focus is in the form, because this runs before
            // the child controls get the keys.
            if (keyData == (Keys.Control | Keys.V)) { PasteFromClipboard(); return true; }
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
