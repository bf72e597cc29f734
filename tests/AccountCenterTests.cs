using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    public class AccountCenterTests
    {
        // 服务端报更新的版本：侧栏左下角的版本号变成红色提示
        [Fact]
        public void NewerServerVersionShowsInTheNav()
        {
            using (SlApiStand.Start("--version", "9.9.9", "--user", "u:Passw0rd1:团队A"))
            {
                Assert.True(Convert.ToBoolean(SlApi.LoginV2("u", "Passw0rd1")["ok"]));
                using (var f = new AccountCenterForm())
                {
                    f.Show();
                    var ver = All<Label>(f).Single(l => l.Name == "lblVer");
                    Assert.True(Pump(() => ver.Text.StartsWith("有新版本 9.9.9")), ver.Text);
                    Assert.Equal(Ui.Red, ver.ForeColor);
                }
            }
        }
    }
}
