using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    // 工作台：按 accounts.txt 开店铺标签、--js、--table、--cdptest、实拍图、心跳挤下线
    public class ShellFormTests : IDisposable
    {
        static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
        readonly long logStart;
        ShellForm f;

        public ShellFormTests()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Program.OzonHost = "127.0.0.1:1";   // 连不上：页面是错误页，照样加载完
            logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        public void Dispose()
        {
            Program.runJs = ""; Program.cdpStore = ""; Program.openTable = false; Program.exiting = false; Program.accountForm = null;
            if (f != null && !f.IsDisposed) f.Close();
            foreach (var x in Application.OpenForms.Cast<Form>().ToList()) x.Dispose();
        }

        // 同一个账号：各店的 chromium 在测试之间复用
        ShellForm Open(string accounts)
        {
            AppSession.User = "shelltest";
            string list = Path.Combine(AppSession.DataDir(), "accounts.txt");
            if (accounts == null) File.Delete(list); else File.WriteAllText(list, accounts);
            f = new ShellForm();
            f.Show();
            return f;
        }

        string Log()
        {
            if (!File.Exists(LogFile)) return "";
            using (var s = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            { s.Position = logStart; return new StreamReader(s).ReadToEnd(); }
        }

        // 失败时说明页面停在哪：控件记下的地址、页面自己的地址、日志
        string Where(Tab t)
        {
            if (!Ready(t)) return "no tab | " + Log();
            var href = t.View.CoreWebView2.ExecuteScriptAsync("location.href");
            Pump(() => href.IsCompleted, 5000);
            return t.View.CoreWebView2.Source + " | " + (href.IsCompleted ? href.Result : "no answer") + " | " + Log();
        }

        static bool Ready(Tab t) { return t != null && t.View.CoreWebView2 != null; }

        [Fact]
        public void OneTabPerStoreEachOnItsOwnProfile()
        {
            Open("店A\t1\tk1\n\n店B\t2\tk2\n");
            bool ok = Pump(() => Ready(f.FindTab("店B")) && f.FindTab("店B").View.CoreWebView2.Source.StartsWith(Program.OzBase));
            Assert.True(ok, ok ? "" : Where(f.FindTab("店B")));
            Assert.Equal(new[] { "店A", "店B" }, All<Button>(f).Where(b => b.Text.StartsWith("店")).Select(b => b.Text));
            Assert.True(f.FindTab("店A").View.Visible);
            Btn(f, "店B").PerformClick();
            Assert.True(f.FindTab("店B").View.Visible);
            Assert.False(f.FindTab("店A").View.Visible);
            Assert.True(Directory.Exists(Path.Combine(BuyEnv.UserDataFolder(), BuyEnv.ProfileOf("店B"))));
            Assert.Null(f.FindTab("店C"));
        }

        [Fact]
        public void NoStoreListStillOpensTheSellerSite()
        {
            Open(null);
            bool ok = Pump(() => Ready(f.FindTab("")) && f.FindTab("").View.CoreWebView2.Source.StartsWith(Program.OzBase));
            Assert.True(ok, ok ? "" : Where(f.FindTab("")));
        }

        [Fact]
        public void JsRunsOnceInTheFirstTabAndIsLogged()
        {
            Program.runJs = "6*7";
            Open("店A\t1\tk1\n店B\t2\tk2\n");
            Assert.True(Pump(() => Log().Contains("[js] 店A → 42")), Log());
            Pump(() => false, 2000);
            Assert.DoesNotContain("[js] 店B", Log());
        }

        [Fact]
        public void TableFlagOpensTheProfitWindow()
        {
            Program.openTable = true;
            Open("店A\t1\tk1\n");
            Assert.True(Pump(() => Application.OpenForms.OfType<ProfitForm>().Any()), Log());
            Assert.False(Program.openTable);
        }

        [Fact]
        public void PhotoWallReadsAndSavesTheCurrentStoresList()
        {
            // Mono 的剪贴板取不出图片，这里改由墙上的 × 触发 OnChanged
            Open("店A\t1\tk1\n店B\t2\tk2\n");
            Assert.True(Pump(() => Ready(f.FindTab("店B"))), Log());
            string dir = AppSession.DataDir(), list = Path.Combine(dir, "shots_店A.txt");
            Directory.CreateDirectory(Path.Combine(dir, "shots"));
            using (var b = new Bitmap(30, 20)) { b.Save(Path.Combine(dir, "shots/a.jpg")); b.Save(Path.Combine(dir, "shots/b.jpg")); }
            File.WriteAllLines(list, new[] { "shots/a.jpg", "shots/b.jpg" });
            File.Delete(Path.Combine(dir, "shots_店B.txt"));
            Btn(f, "实拍图").PerformClick();
            var w = Application.OpenForms.OfType<ImageWall>().Single();
            Assert.Equal(2, w.Files.Length);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(All<Label>(w).First(l => l.Text == "×"), new object[] { EventArgs.Empty });
            Assert.Equal(new[] { "shots/b.jpg" }, File.ReadAllLines(list));
            w.Close();
            Btn(f, "店B").PerformClick();
            Btn(f, "实拍图").PerformClick();
            Assert.Empty(Application.OpenForms.OfType<ImageWall>().Single(x => x != w).Files);
        }

        [Fact]
        public void CdpTestSavesAScreenshotOfThePostingsPage()
        {
            // EdgeCdp 只认 Windows 路径：工作目录里同名的文件过 File.Exists，Mono 启动时找 /Program Files/...
            string edge = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/edge/msedge"));
            foreach (var l in new[] { @"C:\Program Files\Microsoft\Edge\Application\msedge.exe", "/Program Files/Microsoft/Edge/Application/msedge.exe" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(l)));
                Process.Start("ln", "-sf \"" + edge + "\" \"" + l + "\"").WaitForExit();
            }
            Program.cdpStore = "店A";
            Open("店A\t1\tk1\n");
            string png = Path.Combine(AppSession.DataDir(), "_cdp_店A.png");
            File.Delete(png);
            try
            {
                Assert.True(Pump(() => Log().Contains("[CDP] 截图")), Log());   // 已存 / 失败：文件写完才记
                Assert.Contains("[CDP] 启动 Edge → ok", Log());
                Assert.Contains("[CDP] Eval → 127.0.0.1", Log());
                using (var img = Image.FromFile(png)) Assert.Equal(1280, img.Width);
                // 永不落定的 promise：过了时限就放弃，不把调用的线程一直挂住
                using (var c = new CdpSession())
                {
                    Assert.True(c.Open(EdgeCdp.FindTarget(Program.OzonHost)));
                    var never = System.Threading.Tasks.Task.Run(() => c.Eval("new Promise(function () {})", 1000));
                    Assert.True(never.Wait(30000) && never.Result == "");
                }
            }
            finally
            {
                // 关掉测试起的 Edge 替身
                try
                {
                    string v = new System.Net.WebClient().DownloadString("http://127.0.0.1:9222/json/version");
                    using (var c = new CdpSession()) if (c.Open(System.Text.RegularExpressions.Regex.Match(v, "ws://[^\"]+").Value)) c.Send("Browser.close", null);
                }
                catch { }
            }
        }

        [Fact]
        public void TopBarShowsTeamMembersAndWhoIsOnline()
        {
            using (SlApiStand.Start("--user", "u:Passw0rd1:团队A", "--user", "v:Passw0rd1:团队A"))
            {
                Assert.True(Convert.ToBoolean(SlApi.LoginV2("u", "Passw0rd1")["ok"]));
                f = new ShellForm(); f.Show();
                Assert.True(Pump(() => All<Label>(f).Any(l => l.Text == "成员 2 · 在线 1    ● u  ○ v"), 20000), string.Join("|", All<Label>(f).Select(l => l.Text)));
            }
        }

        [Fact]
        public void LoginOnAnotherMachineClosesTheWorkbenchAndShowsTheKick()
        {
            using (SlApiStand.Start("--user", "u:Passw0rd1:团队A"))
            {
                Assert.True(Convert.ToBoolean(SlApi.LoginV2("u", "Passw0rd1")["ok"]));
                Assert.True(Convert.ToBoolean(SlApi.PostJson("/login", new System.Collections.Generic.Dictionary<string, object> { { "user", "u" }, { "pass", "Passw0rd1" }, { "machineId", "other-pc" } })["ok"]));
                var acct = Program.accountForm = new AccountCenterForm(); acct.Show();
                f = new ShellForm(); f.Show();
                Assert.True(Pump(() => f.IsDisposed, 20000));
                Assert.True(Program.exiting);
                Assert.Equal("", SlApi.Token);
                Assert.Contains(All<Label>(acct), l => l.Visible && l.Text == "你的账号已在另一台电脑登录，本机已退出");
            }
        }
    }
}
