/*
 * Shows the login dialog, manages the list of browser extensions, and draws a toggle switch
 * control. LoginForm checks the input and calls SlApi.LoginV2 on a background task. It marshals
 * the result back to the UI thread and turns server error codes into messages; on success
 * AfterLogin runs the password-change, team-file and team-membership steps before closing with OK.
 * Extensions keeps the extension folders in two text lists, one enabled and one disabled. It
 * imports folders, .zip and .crx packages into the extensions directory and turns the enabled list
 * into browser command-line flags. SwitchBox is a self-painted on/off control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarviVo {
  // 账号登录窗
  public class LoginForm : Form {
    private TextBox tUser;
    private TextBox tPass;
    private Button btnOk;
    private Button btnCancel;
    private Label lblMsg;
    private CheckBox chkRemember;
    /// <summary>
    /// Empty until a login succeeds. It is then set to AppSession.User by the password path, or to
    /// RegisterForm's LoggedUser by the register link.
    /// </summary>
    public string LoggedUser = "";
    public LoginForm() {
      Text = "renletor";
      // If the icon fails to load, the error is ignored and the window keeps the default icon.
      try { this.Icon = Icons.App(); } catch { }
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      MaximizeBox = false; MinimizeBox = false;
      ClientSize = new Size(440, 406);
      BackColor = Ui.Bg;
      Font = new Font("Microsoft YaHei", 9f);
      DoubleBuffered = true;
      // 顶部品牌条：白底，左侧一个深绿方块标志，右边标题和副标题
      Panel head = new Panel();
      head.Dock = DockStyle.Top; head.Height = 76; head.BackColor = Color.White;
      Label mark = new Label();
      mark.Text = "笙"; mark.ForeColor = Ui.Cream;
      mark.BackColor = Ui.Deep;
      mark.Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold);
      mark.TextAlign = ContentAlignment.MiddleCenter; mark.Size = new Size(32, 32);
      mark.Location = new Point(22, 14);
      head.Controls.Add(mark);
      Label ht = new Label(); ht.Text = "renletor Ozon"; ht.ForeColor = Color.FromArgb(27, 43, 34);
      ht.Font = new Font("Microsoft YaHei", 13f, FontStyle.Bold);
      ht.AutoSize = false; ht.BackColor = Color.White; ht.TextAlign = ContentAlignment.MiddleLeft;
      ht.Location = new Point(62, 12); ht.Size = new Size(320, 26);
      Label hs = new Label(); hs.Text = "账号 · 团队 · 工作台"; hs.ForeColor = Ui.Gray;
      hs.Font = new Font("Microsoft YaHei", 8.5f);
      hs.AutoSize = false; hs.BackColor = Color.White; hs.TextAlign = ContentAlignment.MiddleLeft;
      hs.Location = new Point(64, 38); hs.Size = new Size(320, 20);
      head.Controls.Add(ht); head.Controls.Add(hs);
      Controls.Add(head);
      Label l1 = new Label(); l1.Text = "账号"; l1.Location = new Point(28, 107); l1.Size = new Size(56, 22); l1.TextAlign = ContentAlignment.MiddleLeft;
      Controls.Add(l1);
      tUser = new TextBox(); tUser.Location = new Point(96, 104); tUser.Size = new Size(316, 28); tUser.BorderStyle = BorderStyle.FixedSingle;
      Controls.Add(tUser);
      Label l2 = new Label(); l2.Text = "密码"; l2.Location = new Point(28, 151); l2.Size = new Size(56, 22); l2.TextAlign = ContentAlignment.MiddleLeft;
      Controls.Add(l2);
      tPass = new TextBox(); tPass.Location = new Point(96, 148); tPass.Size = new Size(316, 28); tPass.BorderStyle = BorderStyle.FixedSingle;
      tPass.UseSystemPasswordChar = true;
      Controls.Add(tPass);
      chkRemember = new CheckBox(); chkRemember.Text = "记住账号（下次自动填）"; chkRemember.Location = new Point(96, 186); chkRemember.Size = new Size(220, 22); chkRemember.Checked = true; chkRemember.ForeColor = Color.FromArgb(90, 105, 96);
      Controls.Add(chkRemember);
      lblMsg = new Label(); lblMsg.Location = new Point(96, 206); lblMsg.Size = new Size(316, 40); lblMsg.ForeColor = Color.FromArgb(190, 80, 60);
      Controls.Add(lblMsg);
      btnOk = new Button(); btnOk.Text = "登录"; btnOk.Location = new Point(250, 256); btnOk.Size = new Size(166, 44);
      btnOk.FlatStyle = FlatStyle.Flat; btnOk.FlatAppearance.BorderSize = 0;
      btnOk.BackColor = Color.FromArgb(28, 74, 53); btnOk.ForeColor = Color.FromArgb(245, 232, 200);
      btnOk.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold); btnOk.Cursor = Cursors.Hand;
      btnOk.Click += (s, e) => DoLogin();
      Controls.Add(btnOk);
      btnCancel = new Button(); btnCancel.Text = "退出"; btnCancel.Location = new Point(96, 256); btnCancel.Size = new Size(146, 44);
      btnCancel.FlatStyle = FlatStyle.Flat; btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
      btnCancel.BackColor = Color.FromArgb(250, 247, 240); btnCancel.ForeColor = Color.FromArgb(90, 100, 92);
      btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
      Controls.Add(btnCancel);
      LinkLabel ll = new LinkLabel(); ll.Text = "注册新账号"; ll.Location = new Point(120, 336); ll.Size = new Size(110, 22); ll.LinkColor = Color.FromArgb(28, 74, 53); ll.LinkBehavior = LinkBehavior.HoverUnderline;
      ll.Click += (s, e) => {
        using (RegisterForm rf = new RegisterForm()) {
          // Registering counts as logging in only when the dialog returns OK with a non-empty
          // user, and then it goes straight to AfterLogin.
          if (rf.ShowDialog(this) == DialogResult.OK && rf.LoggedUser.Length > 0) { LoggedUser = rf.LoggedUser; AfterLogin(); }
        }
      };
      Controls.Add(ll);
      LinkLabel ll2 = new LinkLabel(); ll2.Text = "忘记密码"; ll2.Location = new Point(240, 336); ll2.Size = new Size(90, 22); ll2.LinkColor = Color.FromArgb(120, 120, 120);
      ll2.Click += (s2, e2) => {
        using (ResetForm rf = new ResetForm()) {
          // A successful reset does not log in; it only shows a green hint and moves focus to the
          // password box.
          if (rf.ShowDialog(this) == DialogResult.OK) { lblMsg.ForeColor = Color.FromArgb(90, 130, 105); lblMsg.Text = "密码已重置，请用新密码登录"; tPass.Focus(); }
        }
      };
      Controls.Add(ll2);
      // 密码框右侧 眼睛切换
      PictureBox ey = Ui.Eye(tPass); ey.Location = new Point(tPass.Right - 24, tPass.Top + 8);
      this.Controls.Add(ey); ey.BringToFront();
      // 错误提示别盖住按钮
      lblMsg.SendToBack(); btnOk.BringToFront(); btnCancel.BringToFront();
      // Enter runs DoLogin through btnOk, and Esc runs the cancel handler that closes the dialog
      // with Cancel.
      AcceptButton = btnOk; CancelButton = btnCancel;
      // 带上次账号 光标直接到密码框
      string last = SlApi.LoadLastUser();
      if (last.Length > 0) tUser.Text = last;
      // Once the window is visible, focus goes to the password box if an account was prefilled,
      // then SlApi.ClearAuth is called.
      Shown += (s, e) => { if (tUser.Text.Length > 0) tPass.Focus(); else tUser.Focus(); SlApi.ClearAuth(); };
    }
    private void DoLogin() {
      // The account is trimmed but the password is used exactly as typed.
      string u = tUser.Text.Trim(), p = tPass.Text;
      if (u.Length == 0) { lblMsg.Text = "请输入账号"; tUser.Focus(); return; }
      if (p.Length == 0) { lblMsg.Text = "请输入密码"; tPass.Focus(); return; }
      // The button stays disabled while the request runs so a second click cannot start another
      // login; the callback re-enables it on every outcome.
      btnOk.Enabled = false; btnOk.Text = "登录中…";
      lblMsg.ForeColor = Color.FromArgb(90, 130, 105); lblMsg.Text = "正在连接服务器…";
      // LoginV2 runs off the UI thread so the dialog stays responsive. All control updates happen
      // inside BeginInvoke, which runs them back on the UI thread.
      Task.Factory.StartNew(() => {
        Dictionary<string, object> r = SlApi.LoginV2(u, p);
        this.BeginInvoke((Action)(() => {
          btnOk.Enabled = true; btnOk.Text = "登录";
          // A reply without an "ok" key counts as a failure.
          bool ok = r.ContainsKey("ok") && Convert.ToBoolean(r["ok"]);
          if (ok) {
            LoggedUser = AppSession.User;
            // Only the password login path remembers the account; unticked, it forgets it. The
            // register path sets LoggedUser without saving it.
            SlApi.SaveLastUser(chkRemember.Checked ? AppSession.User : "");
            AfterLogin();
          } else {
            lblMsg.ForeColor = Color.FromArgb(190, 80, 60);
            // A reply without "error" shows the generic failure text, and unknown codes are shown
            // verbatim. For bad_pass with left=2 the text ends "还可以试 2 次"; a missing or unparsable
            // "left" leaves 0 and gives the plain message. For locked, a missing minutes value
            // falls back to 10.
            string error = r.ContainsKey("error") ? Convert.ToString(r["error"]) : "登录失败";
            if (error == "no_user") error = "账号不存在，点左下角「注册新账号」";
            else if (error == "bad_pass") { int left = 0; try { if (r.ContainsKey("left")) left = Convert.ToInt32(r["left"]); } catch { } error = left > 0 ? "密码不对，还可以试 " + left + " 次" : "密码不对"; }
            else if (error == "locked") { int minutes = 10; try { if (r.ContainsKey("minutes")) minutes = Convert.ToInt32(r["minutes"]); } catch { } error = "密码错误次数过多，请 " + minutes + " 分钟后再试"; }
            else if (error == "bad_user") error = "账号格式不对";
            else if (error == "disabled") error = "账号已被停用，请联系团队管理员";
            else if (error == "device_limit") error = "该账号已在 " + (r.ContainsKey("limit") ? Convert.ToString(r["limit"]) : "?") + " 台电脑登录，请让管理员解绑后再试";
            else if (error == "unverified") {
              // 注册时邮箱没验证：先验证，验证通过再登录一次
              string em = r.ContainsKey("email") ? Convert.ToString(r["email"]) : "";
              using (VerifyCodeForm vf = new VerifyCodeForm(em, "验证邮箱", "这个账号的邮箱 " + em + " 还没验证。\n填注册时收到的验证码，没收到就点「重新发送」。")) {
                // After the code is verified, DoLogin starts over with the same fields and a new
                // request, and return skips the message below.
                if (vf.ShowDialog(this) == DialogResult.OK) { DoLogin(); return; }
              }
              error = "邮箱还没验证，验证后才能登录";
            }
            // The password is cleared and refocused unless the message is the connection text or
            // mentions "网络". For example, bad_pass clears it, while a network error keeps it for a
            // retry.
            lblMsg.Text = error; if (error != "连不上服务器" && error.IndexOf("网络") < 0) { tPass.Text = ""; tPass.Focus(); }
          }
        }));
      });
    }
    private void AfterLogin() {
      // 新登录：上一次「退出登录」留下的正在退出标记作废，不然新账号窗口关闭时不再询问
      Program.exiting = false;
      // The dialog result is ignored, so login continues whether or not the password was changed.
      if (AppSession.MustChangePass) {
        using (ChangePassForm cp = new ChangePassForm()) { cp.ShowDialog(this); }
      }
      // The team name goes to team.txt beside the executable, encoded as UTF-8 without a BOM;
      // write failures are ignored.
      try { if (AppSession.TeamName.Length > 0) File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "team.txt"), AppSession.TeamName, new System.Text.UTF8Encoding(false)); } catch { }
      // On a V2 server an account with no team must finish the account center with OK. Otherwise
      // the login dialog stays open with an error and does not return OK.
      if (AppSession.ServerV2 && AppSession.Team.Length == 0) {
        using (AccountCenterForm ac = new AccountCenterForm()) {
          if (ac.ShowDialog(this) != DialogResult.OK) { lblMsg.ForeColor = Color.FromArgb(190, 80, 60); lblMsg.Text = "还没有加入团队，无法进入工作台"; return; }
        }
      }
      DialogResult = DialogResult.OK; this.Close();
    }
  }

  // 扩展安装管理：按清单文件记录启用/停用的扩展目录，启动时拼成加载参数
  public class ExtInfo {
    public string Path = "";      // 扩展所在目录
    public string Name = "";      // manifest 里的 name
    public string Version = "";
    public string Desc = "";
    public string IconFile = "";  // 最大尺寸图标的文件路径
    public string Id = "";        // 由路径算出的稳定标识
    public bool Enabled = true;
    public int PermCount = 0;     // 声明的权限数
    public string ManifestText = "";
  }

  public static class Extensions {
    /// <summary>
    /// All three paths are relative to the application base directory, not the working directory.
    /// </summary>
    public static string Dir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extensions"); } }
    public static string ListFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extensions.txt"); } }
    public static string DisabledFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extensions-disabled.txt"); } }
    /// <summary>
    /// Blank lines and lines starting with # are skipped, and relative entries are resolved against
    /// the base directory. Folders that no longer exist are dropped, so the next save rewrites the
    /// file without them. A read failure yields an empty list.
    /// </summary>
    private static List<string> ReadList(string file) {
      List<string> o = new List<string>();
      try {
        if (!File.Exists(file)) return o;
        string[] ls = File.ReadAllLines(file, System.Text.Encoding.UTF8);
        for (int i = 0; i < ls.Length; i++) {
          string t = ls[i].Trim();
          if (t.Length == 0 || t.StartsWith("#")) continue;
          string full = Path.IsPathRooted(t) ? t : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t);
          if (Directory.Exists(full)) o.Add(full);
        }
      } catch { }
      return o;
    }
    private static void WriteList(string file, List<string> list) {
      try {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // The header starts with #, so ReadList skips it when the file is read back.
        sb.AppendLine("# 一行一个目录，重启程序生效");
        foreach (string p in list) sb.AppendLine(p);
        File.WriteAllText(file, sb.ToString(), new System.Text.UTF8Encoding(false));
      } catch { }
    }
    public static List<string> LoadEnabled() { return ReadList(ListFile); }
    public static List<string> LoadDisabled() { return ReadList(DisabledFile); }
    public static void SaveEnabled(List<string> l) { WriteList(ListFile, l); }
    public static void SaveDisabled(List<string> l) { WriteList(DisabledFile, l); }
    // 兼容老调用
    public static List<string> Load() { return LoadEnabled(); }
    public static void Save(List<string> l) { SaveEnabled(l); }
    /// <summary>
    /// Returns "" when nothing is enabled, so no flags are added. With C:\a and C:\b it returns a
    /// leading space, then --load-extension="C:\a","C:\b", then --disable-extensions-except with
    /// the same list.
    /// </summary>
    public static string BuildArgs() {
      List<string> paths = LoadEnabled();
      if (paths.Count == 0) return "";
      try {
        // --load-extension 加载清单里的扩展，--disable-extensions-except 只留这些
        string joined = string.Join(",", paths.Select(p => "\"" + p + "\"").ToArray());
        return " --load-extension=" + joined + " --disable-extensions-except=" + joined;
      } catch { return ""; }
    }
    // 路径做 MD5，作稳定 id
    public static string IdOf(string path) {
      try {
        using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) {
          byte[] h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
          System.Text.StringBuilder sb = new System.Text.StringBuilder();
          foreach (byte b in h) sb.Append((char)('a' + (b >> 4))).Append((char)('a' + (b % 16)));
          return sb.ToString(0, 32);
        }
      } catch { return ""; }
    }
    public static ExtInfo Parse(string path, bool enabled) {
      ExtInfo info = new ExtInfo();
      info.Path = path; info.Enabled = enabled; info.Id = IdOf(path);
      // The folder name is the fallback display name; trimming the backslash keeps a trailing
      // slash from producing an empty name.
      info.Name = Path.GetFileName(path.TrimEnd('\\'));
      try {
        string mf = Path.Combine(path, "manifest.json");
        if (File.Exists(mf)) {
          string json = File.ReadAllText(mf, System.Text.Encoding.UTF8);
          info.ManifestText = json;
          // Raises the serializer's length limit to 8 MB so large manifests still parse.
          var ser = new JavaScriptSerializer() { MaxJsonLength = 8 * 1024 * 1024 };
          Dictionary<string, object> m = ser.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
          object v;
          if (m.TryGetValue("name", out v) && v != null) info.Name = Localize(v.ToString());
          if (m.TryGetValue("version", out v) && v != null) info.Version = v.ToString();
          if (m.TryGetValue("description", out v) && v != null) info.Desc = Localize(v.ToString());
          // icons：挑尺寸最大的那个，图标不是必须的，没有就空
          Dictionary<string, object> icons;
          if (m.TryGetValue("icons", out v) && v is Dictionary<string, object>) {
            icons = (Dictionary<string, object>)v;
            int best = 0; string bestPath = "";
            foreach (var kv in icons) {
              // Keys that are not numbers are skipped. For {"16":"a.png","128":"b.png"} the 128
              // entry wins; on equal sizes the first one is kept.
              int size; if (int.TryParse(kv.Key, out size) && size > best && kv.Value != null) { best = size; bestPath = kv.Value.ToString(); }
            }
            if (bestPath.Length > 0) {
              // Manifest paths use forward slashes and are converted to Windows separators; the
              // icon is kept only if the file exists.
              string full = Path.Combine(path, bestPath.Replace('/', '\\'));
              if (File.Exists(full)) info.IconFile = full;
            }
          }
          // permissions 是数组，长度就是权限数
          object pv;
          if (m.TryGetValue("permissions", out pv) && pv is System.Collections.ICollection) info.PermCount = ((System.Collections.ICollection)pv).Count;
          object hv;
          // PermCount is the count of permissions plus the count of host_permissions.
          if (m.TryGetValue("host_permissions", out hv) && hv is System.Collections.ICollection) info.PermCount += ((System.Collections.ICollection)hv).Count;
        }
      } catch { }
      return info;
    }
    private static string Localize(string s) {
      // __MSG_appName__ 这种占位，把前后缀剥掉当兜底
      if (s == null) return "";
      // For example "__MSG_appName__" becomes "appName"; the message catalogs are not read.
      if (s.IndexOf("__MSG_") >= 0) return s.Replace("__MSG_", "").Replace("__", "");
      return s;
    }
    /// <summary>
    /// Invalid filename characters become '_'. An empty result becomes "ext", and names are cut to
    /// 40 characters.
    /// </summary>
    private static string SafeName(string s) {
      foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
      s = s.Trim();
      if (s.Length == 0) s = "ext";
      if (s.Length > 40) s = s.Substring(0, 40);
      return s;
    }
    private static string UniqueDir(string name) {
      Directory.CreateDirectory(Dir);
      string p = Path.Combine(Dir, SafeName(name));
      int n = 2;
      // Tries "name", then "name_2", "name_3" and so on until the folder does not yet exist.
      while (Directory.Exists(p)) { p = Path.Combine(Dir, SafeName(name) + "_" + n); n++; }
      return p;
    }
    // 扩展包解压后可能是：根目录直接有 manifest.json ；或里面套一层目录
    private static string FindManifestDir(string root) {
      try {
        // Looks only one level deep and returns the first subfolder with a manifest, in the order
        // GetDirectories lists them. It returns null if there is none or on any error.
        if (File.Exists(Path.Combine(root, "manifest.json"))) return root;
        foreach (string d in Directory.GetDirectories(root)) {
          if (File.Exists(Path.Combine(d, "manifest.json"))) return d;
        }
      } catch { }
      return null;
    }
    private static void CopyDir(string from, string to) {
      Directory.CreateDirectory(to);
      // Copies recursively and overwrites existing files.
      foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
      foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }
    // .crx 是带头部的 zip：4 字节"Cr24" + 版本 + 头部 + 真正的 zip
    private static bool CrxToZip(string crxPath, string zipOut) {
      try {
        byte[] all = File.ReadAllBytes(crxPath);
        if (all.Length < 16) return false;
        if (all[0] != (byte)'C' || all[1] != (byte)'r' || all[2] != (byte)'2' || all[3] != (byte)'4') return false;
        // 版本 3：头长度 + 头；版本 2：公钥长度 + 签名长度 + 公钥 + 签名
        int ver = System.BitConverter.ToInt32(all, 4), hlen = System.BitConverter.ToInt32(all, 8);
        int pos = ver == 2 ? 16 + hlen + System.BitConverter.ToInt32(all, 12) : 12 + hlen;
        // If the computed start is past the end of the file, the file is rejected.
        if (pos >= all.Length) return false;
        using (FileStream fs = new FileStream(zipOut, FileMode.Create, FileAccess.Write)) fs.Write(all, pos, all.Length - pos);
        return true;
      } catch { return false; }
    }
    // 导入扩展：支持 文件夹 / .zip / .crx
    // 返回 null=失败；否则返回复制好的扩展目录
    public static string Import(string path, out string err) {
      err = "";
      try {
        // A folder is copied from the level that holds manifest.json and named after that folder.
        if (Directory.Exists(path)) {
          string from = FindManifestDir(path);
          if (from == null) { err = "这个文件夹里没有 manifest.json"; return null; }
          string name = Path.GetFileName(from.TrimEnd('\\'));
          string to = UniqueDir(name);
          CopyDir(from, to);
          return AddToEnabled(to);
        }
        if (!File.Exists(path)) { err = "找不到这个文件"; return null; }
        string ext = Path.GetExtension(path).ToLowerInvariant();
        string zipPath = path; string tmpZip = null;
        if (ext == ".crx") {
          // The zip part of a .crx is written to a uniquely named temp file and then handled like
          // a .zip.
          tmpZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
          if (!CrxToZip(path, tmpZip)) { err = "这个 crx 读不出来"; return null; }
          zipPath = tmpZip;
        } else if (ext != ".zip") { err = "只支持 文件夹 / .zip / .crx"; return null; }
        // 解到临时目录再找 manifest
        string tmp = Path.Combine(Path.GetTempPath(), "sl_ext_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tmp);
        string from2 = FindManifestDir(tmp);
        if (from2 == null) {
          err = "压缩包里没有 manifest.json";
          try { if (tmpZip != null) File.Delete(tmpZip); } catch { }
          try { Directory.Delete(tmp, true); } catch { }
          return null;
        }
        // The target folder is named after the package file, so "my-ext.crx" becomes "my-ext",
        // even if the manifest sits in a nested folder.
        string name2 = Path.GetFileNameWithoutExtension(path);
        string to2 = UniqueDir(name2);
        CopyDir(from2, to2);
        try { if (tmpZip != null) File.Delete(tmpZip); } catch { }
        try { Directory.Delete(tmp, true); } catch { }
        return AddToEnabled(to2);
      } catch (Exception ex) { err = ex.Message; return null; }
    }
    // 加到"启用"里，已经在就不动；返回那个目录
    public static string AddToEnabled(string dir) {
      List<string> l = LoadEnabled();
      // The comparison is exact, so the same folder written with different case would be added
      // twice.
      if (!l.Contains(dir)) l.Add(dir);
      SaveEnabled(l);
      return dir;
    }
    // 开关一个扩展：在两份清单间搬运，不碰文件夹本身
    public static void SetEnabled(ExtInfo e, bool on) {
      List<string> le = LoadEnabled(), ld = LoadDisabled();
      // The path is removed from both lists first so it ends up in exactly one list, even if it
      // was in both or neither.
      le.Remove(e.Path); ld.Remove(e.Path);
      if (on) le.Add(e.Path); else ld.Add(e.Path);
      SaveEnabled(le); SaveDisabled(ld);
      e.Enabled = on;
    }
    public static void Remove(ExtInfo e) {
      List<string> le = LoadEnabled(), ld = LoadDisabled();
      le.Remove(e.Path); ld.Remove(e.Path);
      SaveEnabled(le); SaveDisabled(ld);
      // The folder is deleted only when it lies under the extensions directory; folders listed
      // from elsewhere are only removed from the lists.
      try { if (Directory.Exists(e.Path) && e.Path.StartsWith(Dir, StringComparison.OrdinalIgnoreCase)) Directory.Delete(e.Path, true); } catch { }
    }
    /// <summary>
    /// Enabled entries come first, then disabled ones, each parsed fresh from its manifest.
    /// </summary>
    public static List<ExtInfo> All() {
      List<ExtInfo> o = new List<ExtInfo>();
      foreach (string p in LoadEnabled()) o.Add(Parse(p, true));
      foreach (string p in LoadDisabled()) o.Add(Parse(p, false));
      return o;
    }
  }

  // 开关控件：两色底 + 白色圆珠
  public class SwitchBox : Control {
    private bool on = false;
    public event EventHandler CheckedChanged;
    public bool Checked {
      get { return on; }
      // Setting the same value does nothing and raises no event. Clicks and code both raise
      // CheckedChanged.
      set { if (on == value) return; on = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
    }
    public SwitchBox() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
      Size = new Size(42, 22); Cursor = Cursors.Hand; BackColor = Color.Transparent;
    }
    /// <summary>
    /// The state flips before base.OnClick, so Click handlers already see the new value.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
      // At the default 42×22 size this track is 41×19. A radius equal to its height gives fully
      // round ends.
      Rectangle r = new Rectangle(0, 1, Width - 1, Height - 3);
      int rad = r.Height;
      using (GraphicsPath gp = Round(r, rad)) {
        using (SolidBrush b = new SolidBrush(on ? Color.FromArgb(23, 59, 44) : Color.FromArgb(190, 194, 196))) { g.FillPath(b, gp); }
      }
      int dia = r.Height - 4;
      // The knob diameter is 15, so it sits at x=3 when off and at 41−15−3=23 when on.
      int x = on ? (r.Right - dia - 3) : (r.Left + 3);
      using (SolidBrush knob = new SolidBrush(Color.White)) { g.FillEllipse(knob, x, r.Top + 2, dia, dia); }
    }
    private static GraphicsPath Round(Rectangle r, int rad) {
      GraphicsPath gp = new GraphicsPath(); int d = rad;
      // Two 180° arcs form the left and right ends, and CloseFigure joins them with the straight
      // top and bottom edges.
      gp.AddArc(r.X, r.Y, d, d, 90, 180);
      gp.AddArc(r.Right - d, r.Y, d, d, 270, 180);
      gp.CloseFigure(); return gp;
    }
  }
}
