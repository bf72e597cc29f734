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
                // 本机版本（version.txt → Program.AppVersion）和服务端一样：已是最新
                string mine = Program.AppVersion;
                Program.AppVersion = "9.9.9";
                try
                {
                    using (var f = new AccountCenterForm())
                    {
                        f.Show();
                        var ver = All<Label>(f).Single(l => l.Name == "lblVer");
                        Assert.True(Pump(() => ver.Text == "版本 9.9.9 · 已是最新"), ver.Text);
                    }
                }
                finally { Program.AppVersion = mine; }
            }
        }

        // 团队管理员在「Ozon团队」页点「加入申请」同意：申请人进团队，成员数变 2，申请人的团队角色是成员
        [Fact]
        public void AdminApprovesAJoinRequestOnTheTeamPage()
        {
            using (SlApiStand.Start("--user", "a:Passw0rd1:团队A", "--user", "b:Passw0rd1"))
            {
                SlApi.LoginV2("a", "Passw0rd1");
                string code = Convert.ToString(SlApi.TeamInvite()["code"]);
                SlApi.LoginV2("b", "Passw0rd1");
                Assert.True(Convert.ToBoolean(SlApi.TeamJoin(code)["ok"]));
                SlApi.LoginV2("a", "Passw0rd1");
                using (var f = new AccountCenterForm())
                using (OnDialog<Form>(m => Btn(m, "Yes").PerformClick(), m => m.GetType().Name == "MessageBoxForm"))
                {
                    f.Show();
                    Btn(f, "Ozon团队").PerformClick();
                    Btn(f, "加入申请").PerformClick();
                    Assert.True(Pump(() => All<Label>(f).Any(l => l.Text == "成员 2 人")));
                }
                SlApi.LoginV2("b", "Passw0rd1");
                using (var f = new AccountCenterForm()) Assert.Contains(All<Label>(f), l => l.Text == "成员");
            }
        }
    }
}
