using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    public class KefuLaunchTests
    {
        // 快手团队开通后，账号窗口的「进入笙林快手」按 kefu-exe.txt 拉起客服程序，带快手 token 和本进程 pid
        [Fact]
        public void EnterStartsTheCompanionWithItsOwnToken()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kefu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "kefu", "kefu.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            File.Copy(Path.Combine(root, "stubs", "kefu", "kefu.py"), Path.Combine(dir, "kefu.py"));
            Process.Start("chmod", "+x \"" + Path.Combine(dir, "kefu.py") + "\"").WaitForExit();
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kefu-exe.txt"), Path.Combine(dir, "kefu.py"));
            using (SlApiStand.Start("--user", "k:Passw0rd1:团队K"))
            {
                Assert.True(Convert.ToBoolean(SlApi.LoginV2("k", "Passw0rd1")["ok"]));
                Assert.True(Convert.ToBoolean(SlApi.KefuTeamRequest("客服K")["ok"]));
                SlApi.LoginV2("owner", "Owner1234");
                var req = ((IEnumerable)SlApi.AdminTeams()["pending"]).Cast<Dictionary<string, object>>().First(p => Convert.ToString(p["app"]) == "kefu");
                Assert.True(Convert.ToBoolean(SlApi.AdminDecideTeam(Convert.ToString(req["id"]), true)["ok"]));
                SlApi.LoginV2("k", "Passw0rd1");
                string mainToken = SlApi.Token;
                var f = new AccountCenterForm();
                f.Show();
                Btn(f, "快手团队").PerformClick();
                Assert.True(Pump(() => Btn(f, "进入笙林快手").Enabled));
                Btn(f, "进入笙林快手").PerformClick();
                string rec = Path.Combine(dir, "kefu-started.json");
                Assert.True(Pump(() => File.Exists(rec) && new FileInfo(rec).Length > 0));
                var got = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(rec));
                try
                {
                    Assert.Equal("kefu", got["app"]);
                    Assert.Equal(Process.GetCurrentProcess().Id.ToString(), got["launcher-pid"]);
                    Assert.NotEqual("", Convert.ToString(got["token"]));
                    Assert.NotEqual(mainToken, Convert.ToString(got["token"]));
                }
                finally { try { Process.GetProcessById(Convert.ToInt32(got["pid"])).Kill(); } catch { } f.Dispose(); }
            }
        }
    }
}
