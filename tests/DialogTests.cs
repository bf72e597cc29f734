using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    public class DialogTests
    {
        static bool Ok(Dictionary<string, object> d) { return Convert.ToBoolean(d["ok"]); }
        static List<Dictionary<string, object>> L(Dictionary<string, object> d, string k) { return ((IEnumerable)d[k]).Cast<Dictionary<string, object>>().ToList(); }
        static void As(string user, string pass) { Assert.True(Ok(SlApi.LoginV2(user, pass)), "登录 " + user); }
        static void MailOn()
        {
            As("owner", "Owner1234");
            Assert.True(Ok(SlApi.PostJson("/admin/mail/save", new Dictionary<string, object> { { "host", "smtp.example" }, { "port", "465" }, { "user", "bot@example.com" }, { "fromName", "renletor" }, { "pass", "auth" } })));
        }
        static bool Shows(Control f, string text) { return All<Label>(f).Any(l => l.Text == text); }

        [Fact]
        public void ConfirmAndInputAnswerWithTheClickedButton()
        {
            using (OnDialog<ConfirmDialog>(d => Btn(d, "取消").PerformClick()))
                Assert.False(ConfirmDialog.Ask(null, "退出登录", "确定退出登录？", true));
            bool single = false;
            using (OnDialog<ConfirmDialog>(d => { single = All<Button>(d).Count == 1; Btn(d, "确定").PerformClick(); }))
                Assert.True(ConfirmDialog.Ask(null, "注册成功", "你的登录账号是 u100001", false));
            Assert.True(single);
            using (var f = new InputDialog("加入快手团队（填邀请码）", ""))
            using (OnDialog<InputDialog>(d => { All<TextBox>(d)[0].Text = "ab12cd"; Btn(d, "确定").PerformClick(); }))
            {
                Assert.Equal(DialogResult.OK, f.ShowDialog());
                Assert.Equal("ab12cd", f.Value);
            }
        }

        // 名字太短不发请求；开通申请走 /team/create，快手的走 /kefu/team/request，重复申请给出对应提示
        [Fact]
        public void CreateTeamDialogFilesTheRequestTheOwnerSees()
        {
            using (SlApiStand.Start("--user", "u:Passw0rd1"))
            {
                As("u", "Passw0rd1");
                Func<string, string, CreateTeamDialog> submit = (app, name) =>
                {
                    var f = new CreateTeamDialog(app); f.Show();
                    All<TextBox>(f)[0].Text = name; Btn(f, "我已付款，提交申请").PerformClick();
                    Pump(() => f.DialogResult == DialogResult.OK || All<Label>(f).Any(l => l.ForeColor == Ui.Red && l.Text.Length > 0));
                    return f;
                };
                using (var f = submit("", " 甲 ")) Assert.True(Shows(f, "请填团队名（至少 2 个字）"));
                using (var f = submit("", "团队甲")) Assert.Equal(DialogResult.OK, f.DialogResult);
                using (var f = submit("", "团队乙")) Assert.True(Shows(f, "你已经提交过申请，等待审核"));
                using (var f = submit("kefu", "客服甲")) Assert.Equal(DialogResult.OK, f.DialogResult);
                As("owner", "Owner1234");
                Assert.Equal(new[] { "ozon 团队甲 u", "kefu 客服甲 u" }, L(SlApi.AdminTeams(), "pending").Select(p => p["app"] + " " + p["teamName"] + " " + p["user"]));
            }
        }

        // 没配发信 → 提示；配好后发码，错码被拒，对的码把密码换掉
        [Fact]
        public void ResetFormMailsACodeAndSetsTheNewPassword()
        {
            using (var s = SlApiStand.Start())
            {
                string user = Convert.ToString(SlApi.Signup2("小李", "abc12345", "li@example.com")["user"]);
                using (var f = new ResetForm())
                {
                    f.Show();
                    var t = All<TextBox>(f);
                    t[0].Text = "li@example.com";
                    Btn(f, "发送验证码").PerformClick();
                    Assert.True(Pump(() => Shows(f, "服务器还没配置发信邮箱，请联系管理员")));
                    MailOn();
                    Btn(f, "发送验证码").PerformClick();
                    Assert.True(Pump(() => Shows(f, "验证码已发到邮箱，15 分钟内有效（没收到看垃圾箱）")));
                    string code = s.LastCode("li@example.com");
                    t[1].Text = code == "111111" ? "222222" : "111111"; t[2].Text = t[3].Text = "newpass99";
                    Btn(f, "重置密码").PerformClick();
                    Assert.True(Pump(() => Shows(f, "验证码不对")));
                    t[1].Text = code;
                    Btn(f, "重置密码").PerformClick();
                    Assert.True(Pump(() => f.DialogResult == DialogResult.OK));
                }
                As(user, "newpass99");
            }
        }

        // 发码时账号按当时的密码建好：密码框从此锁住，填对验证码就用它登录
        [Fact]
        public void RegisterLocksThePasswordOnceTheCodeIsSentThenLogsIn()
        {
            using (var s = SlApiStand.Start())
            using (var f = new RegisterForm())
            {
                MailOn();
                f.Show();
                var t = All<TextBox>(f);
                t[0].Text = "小赵"; t[1].Text = t[2].Text = "abc12345"; t[3].Text = "zhao@example.com";
                Btn(f, "获取验证码").PerformClick();
                Assert.True(Pump(() => Shows(f, "验证码已发到邮箱，15 分钟内有效（没收到看垃圾箱）")));
                Assert.True(t[1].ReadOnly && t[2].ReadOnly);
                t[4].Text = s.LastCode("zhao@example.com");
                using (OnDialog<ConfirmDialog>(d => Btn(d, "确定").PerformClick()))
                {
                    Btn(f, "完成注册").PerformClick();
                    Assert.True(Pump(() => f.DialogResult == DialogResult.OK));
                }
                As(f.LoggedUser, "abc12345");
            }
        }

        // 改用邮箱验证码：旧密码的说明藏起来，两行新密码的说明跟着框下移
        [Fact]
        public void PasswordDialogCaptionsFollowTheBoxesInMailMode()
        {
            using (var f = new PasswordDialog())
            {
                f.Show();
                All<RadioButton>(f)[1].Checked = true;
                Func<string, Label> cap = text => All<Label>(f).Single(l => l.Text == text);
                Assert.False(cap("旧密码").Visible);
                Assert.Equal(176, cap("新密码（至少 8 位，含字母和数字）").Top);
                Assert.Equal(236, cap("再输一次新密码").Top);
            }
        }

        // 公告 + 通知都带未读点列出来，看过的在服务端标成已读
        [Fact]
        public void MsgPopupListsUnreadAndMarksThemRead()
        {
            using (SlApiStand.Start("--user", "u:Passw0rd1"))
            {
                As("u", "Passw0rd1"); SlApi.TeamCreate("团队甲");
                As("owner", "Owner1234");
                SlApi.AdminDecideTeam(Convert.ToString(L(SlApi.AdminTeams(), "pending")[0]["id"]), true);
                SlApi.AdminAnnSave("", "今晚维护", "23 点起停机 10 分钟", "all");
                As("u", "Passw0rd1");
                using (var f = new MsgPopupForm())
                {
                    f.Show();
                    Assert.True(Pump(() => All<MsgRow>(f).Count == 2));
                    Assert.Equal(new[] { "公告 今晚维护 True", "通知 开通团队申请已通过 True" }, All<MsgRow>(f).Select(r => r.Kind + " " + r.Title + " " + r.Unread));
                    Assert.Contains(All<Label>(f), l => l.Text == "23 点起停机 10 分钟");
                    Assert.True(Pump(() => ((IEnumerable)L(SlApi.AnnList(), "anns")[0]["readBy"]).Cast<object>().Contains("u")
                        && L(SlApi.MsgList(), "msgs").All(m => Convert.ToBoolean(m["read"]))));
                }
            }
        }

        // 「记住账号」一个人说了算：勾着下次自动填这个账号，不勾就连以前记住的也不填
        [Fact]
        public void RememberBoxAloneDecidesTheAccountFilledNextTime()
        {
            using (SlApiStand.Start("--user", "r:Passw0rd1:团队R"))
            {
                foreach (bool keep in new[] { true, false })
                {
                    using (var f = new LoginForm())
                    {
                        f.Show();
                        var t = All<TextBox>(f);
                        t[0].Text = "r"; t[1].Text = "Passw0rd1";
                        All<CheckBox>(f).First(c => c.Text.StartsWith("记住账号")).Checked = keep;
                        Btn(f, "登录").PerformClick();
                        Assert.True(Pump(() => f.DialogResult == DialogResult.OK));
                    }
                    using (var g = new LoginForm()) Assert.Equal(keep ? "r" : "", All<TextBox>(g)[0].Text);
                }
            }
        }

        // 邮箱没验证的账号登录 → 弹验证码框，验证通过后自动再登录一次
        [Fact]
        public void UnverifiedLoginOpensTheCodeFormThenLogsInAgain()
        {
            using (var s = SlApiStand.Start())
            {
                MailOn();
                string user = Convert.ToString(SlApi.Signup2("小王", "abc12345", "wang@example.com")["user"]);
                string logged = "", again = "";
                int asked = 0;
                Func<bool> shut = () => !Application.OpenForms.OfType<AccountCenterForm>().Any();
                using (var f = new LoginForm())
                {
                    // 没团队：账号窗口是登录窗口的对话框。「退出登录」确认一次就关，回到登录窗口
                    using (OnDialog<VerifyCodeForm>(d => { All<TextBox>(d)[0].Text = s.LastCode("wang@example.com"); Btn(d, "验证").PerformClick(); }))
                    using (OnDialog<AccountCenterForm>(d => { logged = f.LoggedUser; Btn(d, "退出登录").PerformClick(); }))
                    using (OnDialog<ConfirmDialog>(d => Btn(d, "确定").PerformClick()))
                    using (OnDialog<Form>(m => { asked++; Btn(m, "Yes").PerformClick(); }, m => m.GetType().Name == "MessageBoxForm"))
                    {
                        f.Show();
                        var t = All<TextBox>(f);
                        t[0].Text = user; t[1].Text = "abc12345";
                        Btn(f, "登录").PerformClick();
                        Assert.True(Pump(() => logged.Length > 0 && shut()));
                    }
                    Assert.Equal(0, asked);
                    // 同一个登录窗口再登录：新账号窗口关闭时照样问一次
                    using (OnDialog<AccountCenterForm>(d => { again = f.LoggedUser; d.Close(); }))
                    using (OnDialog<Form>(m => { asked++; Btn(m, "Yes").PerformClick(); }, m => m.GetType().Name == "MessageBoxForm"))
                    {
                        Btn(f, "登录").PerformClick();
                        Assert.True(Pump(() => again.Length > 0 && shut(), 20000));
                    }
                }
                Program.exiting = false;
                Assert.Equal(user, logged);
                Assert.Equal(1, asked);
            }
        }
    }
}
