using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarviVo;
using Xunit;

namespace GarviVo.Tests
{
    /// <summary>SlApi 的每件事都走 SlApi 本身，对着 stubs/sl-api 的替身跑。</summary>
    public class SlApiTests
    {
        static bool Ok(Dictionary<string, object> d) { return d.ContainsKey("ok") && Convert.ToBoolean(d["ok"]); }
        static string Err(Dictionary<string, object> d) { return Convert.ToString(d["error"]); }
        static string S(Dictionary<string, object> d, string k) { return Convert.ToString(d[k]); }
        static List<Dictionary<string, object>> L(Dictionary<string, object> d, string k) { return ((IEnumerable)d[k]).Cast<Dictionary<string, object>>().ToList(); }
        static void As(string user, string pass) { var r = SlApi.LoginV2(user, pass); Assert.True(Ok(r), "登录 " + user + " " + Err(r)); }
        static List<string> Strs(object o) { return ((IEnumerable)o).Cast<object>().Select(Convert.ToString).ToList(); }
        static Dictionary<string, object> Post(string path, params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return SlApi.PostJson(path, d);
        }
        // 平台创始人把发信设置存上（带授权码），之后邮件落到 outbox
        static void MailOn()
        {
            As("owner", "Owner1234");
            Assert.True(Ok(Post("/admin/mail/save", "host", "smtp.example", "port", "465", "user", "bot@example.com", "fromName", "renletor", "pass", "auth")));
        }
        // 平台创始人开通 user 的那条申请
        static void OwnerApproves(string user)
        {
            As("owner", "Owner1234");
            var p = L(SlApi.AdminTeams(), "pending").Single(x => S(x, "user") == user);
            Assert.True(Ok(SlApi.AdminDecideTeam(S(p, "id"), true)));
        }

        [Fact]
        public void LoginHeartbeatAndMeCarryTheSession()
        {
            using (SlApiStand.Start("--user", "alice:Passw0rd1:团队A"))
            {
                As("alice", "Passw0rd1");
                Assert.Equal("团队A", AppSession.TeamName);
                Assert.Equal("admin", AppSession.Role);
                Assert.True(Ok(SlApi.Heartbeat()));
                var me = SlApi.Me();
                Assert.Equal("团队A", S(L(me, "teams")[0], "name"));
                Assert.Equal("online", S(L(SlApi.TeamPulse(), "members")[0], "online"));
            }
        }

        [Fact]
        public void SignupIsConfirmedWithTheMailedCode()
        {
            using (var s = SlApiStand.Start())
            {
                MailOn();
                var r = SlApi.Signup2("小王", "abc12345", "wang@example.com");
                string user = S(r, "user");
                Assert.True(Ok(r) && user.Length > 0 && !r.ContainsKey("mailError"));
                var l = SlApi.LoginV2(user, "abc12345");
                Assert.Equal("unverified", Err(l));
                Assert.Equal("wang@example.com", S(l, "email"));
                Assert.True(Ok(SlApi.VerifyEmail("wang@example.com", s.LastCode("wang@example.com"))));
                As(user, "abc12345");
                Assert.Equal("小王", AppSession.Name);
            }
        }

        [Fact]
        public void PasswordsChangeByResetMailOldPasswordAndMailCode()
        {
            using (var s = SlApiStand.Start())
            {
                MailOn();
                string li = S(SlApi.Signup2("li4", "abc12345", "li@example.com"), "user");
                string zh = S(SlApi.Signup2("zhao", "abc12345", "zhao@example.com"), "user");
                Assert.True(Ok(SlApi.VerifyEmail("li@example.com", s.LastCode("li@example.com"))));
                Assert.True(Ok(SlApi.VerifyEmail("zhao@example.com", s.LastCode("zhao@example.com"))));
                Assert.True(Ok(SlApi.ResetRequest("li@example.com")));
                Assert.True(Ok(SlApi.ResetConfirm("li@example.com", s.LastCode("li@example.com"), "newpass11")));
                As(li, "newpass11");
                As(zh, "abc12345");
                Assert.Equal("bad_old", Err(SlApi.ChangePass("abc", "second22")));
                Assert.True(Ok(SlApi.ChangePass("abc12345", "second22")));
                Assert.Equal("need_old", Err(Post("/passwd", "pass", "third333")));
                Assert.True(Ok(SlApi.ResetRequest("zhao@example.com")));
                Assert.True(Ok(SlApi.ChangePassByCode(s.LastCode("zhao@example.com"), "third333")));
                As(zh, "third333");
            }
        }

        [Fact]
        public void TeamOpensOnlyByOwnerThenInviteJoinAndAdminDecides()
        {
            using (SlApiStand.Start("--user", "bob:Passw0rd1", "--user", "carol:Passw0rd1"))
            {
                As("bob", "Passw0rd1");
                Assert.True(Ok(SlApi.TeamCreate("新团队")));
                Assert.Equal("already_pending", Err(SlApi.TeamCreate("新团队")));
                Assert.Equal("no_team", Err(SlApi.TeamInvite()));   // 还没开通
                OwnerApproves("bob");
                As("bob", "Passw0rd1");
                Assert.Equal("admin", AppSession.Role);
                string code = S(SlApi.TeamInvite(), "code");
                As("carol", "Passw0rd1");
                Assert.True(Ok(SlApi.TeamJoin(code)));
                Assert.Equal(1, L(SlApi.Me(), "pending").Count);
                Assert.Equal("", AppSession.Team);
                As("bob", "Passw0rd1");
                var req = L(SlApi.TeamRequests(), "requests").Single();
                Assert.True(Ok(SlApi.TeamDecide(S(req, "id"), true)));
                Assert.Equal("同意加入", S(L(SlApi.TeamAudit(), "audit")[0], "action"));
                As("carol", "Passw0rd1");
                Assert.Equal("新团队", AppSession.TeamName);
                Assert.Equal(2, L(SlApi.TeamMembers(), "members").Count);
                var msgs = L(SlApi.MsgList(), "msgs");
                Assert.False(Convert.ToBoolean(msgs.Single()["read"]));
                Assert.True(Ok(SlApi.MsgRead(null)));
                Assert.True(Convert.ToBoolean(L(SlApi.MsgList(), "msgs").Single()["read"]));
                Assert.Equal("already_in_team", Err(SlApi.TeamJoin(code)));
                Assert.True(Ok(SlApi.TeamLeave()));
                Assert.Equal("code_used", Err(SlApi.TeamJoin(code)));
            }
        }

        [Fact]
        public void TeamAdminRulesAndTenSeats()
        {
            var args = new List<string> { "--user", "boss:Passw0rd1:满员队" };
            for (int i = 1; i <= 10; i++) { args.Add("--user"); args.Add("m" + i + ":Passw0rd1"); }
            using (SlApiStand.Start(args.ToArray()))
            {
                for (int i = 1; i <= 10; i++)
                {
                    As("boss", "Passw0rd1");
                    string code = S(SlApi.TeamInvite(), "code");
                    As("m" + i, "Passw0rd1");
                    var r = SlApi.TeamJoin(code);
                    if (i == 10) { Assert.Equal("team_full", Err(r)); break; }
                    As("boss", "Passw0rd1");
                    Assert.True(Ok(SlApi.TeamDecide(S(L(SlApi.TeamRequests(), "requests").Single(), "id"), true)));
                }
                As("boss", "Passw0rd1");
                string temp = S(SlApi.TeamResetPass("m1"), "pass");   // 管理员重置后，成员用临时密码登录必须改密
                As("m1", temp);
                Assert.True(AppSession.MustChangePass);
                Assert.True(Ok(Post("/passwd", "pass", "mine1234")));
                Assert.Equal("not_admin", Err(SlApi.TeamInvite()));
                Assert.Equal("only_owner", Err(SlApi.TeamDissolve()));
                As("boss", "Passw0rd1");
                Assert.Equal("owner_cannot_leave", Err(SlApi.TeamLeave()));
                Assert.True(Ok(SlApi.TeamDissolve()));
                As("m1", "mine1234");
                Assert.Equal("", AppSession.Team);
            }
        }

        [Fact]
        public void KefuTeamIsSeparateAndJoinedDirectlyByCode()
        {
            using (SlApiStand.Start("--user", "bob:Passw0rd1:Ozon队", "--user", "carol:Passw0rd1"))
            {
                As("bob", "Passw0rd1");
                string ozonCode = S(SlApi.TeamInvite(), "code");
                Assert.True(Ok(SlApi.KefuTeamRequest("客服队")));
                Assert.Equal("", S(SlApi.KefuTeam(), "team"));
                OwnerApproves("bob");
                As("bob", "Passw0rd1");
                Assert.Equal("Ozon队", AppSession.TeamName);
                string code = S(SlApi.KefuInvite(), "code");
                As("carol", "Passw0rd1");
                Assert.Equal("wrong_app", Err(SlApi.KefuJoin(ozonCode)));
                Assert.Equal("wrong_app", Err(SlApi.TeamJoin(code)));
                Assert.Equal("", Err(SlApi.KefuJoin(code)));
                var k = SlApi.KefuTeam();
                Assert.Equal("客服队", S(k, "name"));
                Assert.Equal(2, Convert.ToInt32(k["members"]));
                Assert.Equal("", S(SlApi.Me(), "team"));   // Ozon 团队不受影响
                Assert.True(S(SlApi.TokenForApp("kefu"), "token").Length > 0);
                As("bob", "Passw0rd1");
                Assert.Equal("owner_must_dissolve", Err(SlApi.KefuLeave()));
            }
        }

        [Fact]
        public void AnnouncementsReachEveryoneAndAreReadPerUser()
        {
            using (SlApiStand.Start("--user", "alice:Passw0rd1", "--user", "bob:Passw0rd1"))
            {
                As("owner", "Owner1234");
                Assert.True(Ok(SlApi.AdminAnnSave("", "停机通知", "今晚维护", "all")));
                Assert.Single(L(SlApi.AdminAnnList(), "anns"));
                As("alice", "Passw0rd1");
                var a = L(SlApi.AnnList(), "anns").Single();
                Assert.Empty(Strs(a["readBy"]));
                Assert.True(Ok(SlApi.AnnRead(S(a, "id"))));
                Assert.Contains("alice", Strs(L(SlApi.AnnList(), "anns")[0]["readBy"]));
                As("bob", "Passw0rd1");
                Assert.DoesNotContain("bob", Strs(L(SlApi.AnnList(), "anns")[0]["readBy"]));
                Assert.Equal("not_owner", Err(SlApi.AdminAnnDelete(S(a, "id"))));
            }
        }

        [Fact]
        public void TasksTodosStoresAndStateAreKeptPerTeam()
        {
            using (SlApiStand.Start("--user", "alice:Passw0rd1:团队A", "--user", "amy:Passw0rd1:团队A"))
            {
                As("alice", "Passw0rd1");
                string id = S(SlApi.TaskSave(null, "早上报活动", "09:30", "promo", "店A", null, null, true, true), "id");
                Assert.True(Ok(SlApi.TaskResult(id, false, "超时")));
                var t = L(SlApi.TaskList(), "tasks").Single();
                Assert.Equal("超时", S((Dictionary<string, object>)t["last"], "msg"));
                Assert.True(Ok(SlApi.TaskDelete(id)));
                Assert.Empty(L(SlApi.TaskList(), "tasks"));

                long v0 = Convert.ToInt64(SlApi.TodoWatch()["version"]);
                Assert.True(Ok(SlApi.TodoSave("[{\"posting\":\"P-1\",\"done\":false}]")));
                Assert.Equal(v0 + 1, Convert.ToInt64(SlApi.TodoWatch()["version"]));

                SlApi.Version = 0;
                Assert.Equal(1L, SlApi.PushState("{\"a\":{\"x\":1}}"));
                Assert.Equal(2L, SlApi.PushState("{\"a\":{\"y\":2},\"b\":3}"));

                var acc = new Dictionary<string, object> { { "login", "k1" } };
                var acc2 = new Dictionary<string, object> { { "login", "k2" } };
                Assert.True(Ok(SlApi.TeamStoresSave(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "name", "店A" } } },
                    new List<Dictionary<string, object>> { acc, acc2 })));

                As("amy", "Passw0rd1");   // 同团队另一个人看见同一份
                Assert.Equal("P-1", S(L(SlApi.TodoGet(), "list")[0], "posting"));
                long ver;
                Assert.Equal("{\"a\":{\"x\":1,\"y\":2},\"b\":3}", SlApi.PullState(out ver));
                Assert.Equal(2L, ver);
                Assert.Equal(2L, SlApi.GetVersion());
                Assert.Single(L(SlApi.TeamStoresGet(), "stores"));
                var seq = Enumerable.Range(0, 3).Select(i => S((Dictionary<string, object>)SlApi.NextAccount()["account"], "login")).ToArray();
                Assert.Equal(new[] { "k1", "k2", "k1" }, seq);
            }
        }

        [Fact]
        public void StoreKeysArePushedAndTheDashboardCountsThem()
        {
            using (SlApiStand.Start("--user", "alice:Passw0rd1:团队A"))
            {
                As("alice", "Passw0rd1");
                File.WriteAllText(Path.Combine(AppSession.AcctDir("data"), "accounts.txt"), "店A\t101\tkey-a\n店B\t102\tkey-b\n坏行\t\tx\n");
                var r = SlApi.PushStoreKeys(SlApi.BuildStoreKeysJson());
                Assert.Equal(2, Convert.ToInt32(r["count"]));
                Assert.Equal(2, Convert.ToInt32(SlApi.DashRefresh()["stores"]));
            }
        }

        [Fact]
        public void OwnerListsDisablesUsersAndSeesTheAudit()
        {
            using (SlApiStand.Start("--user", "alice:Passw0rd1:团队A"))
            {
                As("alice", "Passw0rd1");
                Assert.Equal("not_owner", Err(SlApi.AdminUsers()));
                As("owner", "Owner1234");
                var alice = L(SlApi.AdminUsers(), "users").Single(u => S(u, "user") == "alice");
                Assert.Equal("团队A", S(alice, "teamName"));
                Assert.Equal("1", S(alice, "devices"));
                Assert.Equal("1", S(L(SlApi.AdminTeams(), "teams").Single(), "members"));
                Assert.True(Ok(SlApi.AdminSetDisabled("alice", true)));
                Assert.Equal("停用账号", S(L(SlApi.AdminAudit(), "audit")[0], "action"));
                var st = SlApi.PostJson("/admin/stats", new Dictionary<string, object>());
                Assert.Equal(2, Convert.ToInt32(st["users"]));
                Assert.Equal("disabled", Err(SlApi.LoginV2("alice", "Passw0rd1")));
            }
        }

        [Fact]
        public void WrongPasswordsCountDownThenLockTheAccount()
        {
            using (SlApiStand.Start("--user", "alice:Passw0rd1"))
            {
                Assert.Equal("no_user", Err(SlApi.LoginV2("nobody", "x")));
                for (int i = 4; i >= 1; i--)
                {
                    var r = SlApi.LoginV2("alice", "wrong");
                    Assert.Equal("bad_pass", Err(r));
                    Assert.Equal(i, Convert.ToInt32(r["left"]));
                }
                var l = SlApi.LoginV2("alice", "wrong");
                Assert.Equal("locked", Err(l));
                Assert.Equal(10, Convert.ToInt32(l["minutes"]));
                Assert.Equal("locked", Err(SlApi.LoginV2("alice", "Passw0rd1")));
            }
        }

        [Fact]
        public void AnotherMachineKicksTheOldSessionAndDevicesAreLimited()
        {
            using (SlApiStand.Start("--user", "alice:Passw0rd1"))
            {
                As("alice", "Passw0rd1");
                Assert.True(Ok(Post("/login", "user", "alice", "pass", "Passw0rd1", "machineId", "pc-2", "token", "")));
                Assert.Equal("kicked", Err(SlApi.Heartbeat()));
                Assert.Equal("bad_token", Err(SlApi.Me()));
                var r = Post("/login", "user", "alice", "pass", "Passw0rd1", "machineId", "pc-3", "token", "");
                Assert.Equal("device_limit", Err(r));
                Assert.Equal(2, Convert.ToInt32(r["limit"]));
                As("alice", "Passw0rd1");   // 已登记的机器照样能登
            }
        }

        [Fact]
        public void MailCodesRefuseWeakPasswordsWrongCodesAndHaste()
        {
            using (var s = SlApiStand.Start())
            {
                var r = SlApi.Signup2("早来", "abc12345", "early@example.com");
                Assert.True(r["mailError"].ToString().Length > 0);
                Assert.Equal("no_code", Err(SlApi.VerifyEmail("early@example.com", "123456")));
                Assert.Equal("mail_not_configured", Err(SlApi.ResetRequest("early@example.com")));
                MailOn();
                Assert.Equal("weak_pass", Err(SlApi.Signup2("甲", "abcdefgh", "a@example.com")));
                Assert.Equal("bad_email", Err(SlApi.Signup2("甲", "abc12345", "a@example")));
                Assert.Equal("name_taken", Err(SlApi.Signup2("早来", "abc12345", "b@example.com")));
                Assert.Equal("email_taken", Err(SlApi.Signup2("乙", "abc12345", "early@example.com")));
                Assert.True(Ok(SlApi.ResendVerify("early@example.com")));
                Assert.Equal("too_fast", Err(SlApi.ResendVerify("early@example.com")));
                string code = s.LastCode("early@example.com");
                string wrong = code == "000000" ? "111111" : "000000";
                for (int i = 0; i < 4; i++) Assert.Equal("bad_code", Err(SlApi.VerifyEmail("early@example.com", wrong)));
                Assert.Equal("too_many_tries", Err(SlApi.VerifyEmail("early@example.com", wrong)));
                Assert.Equal("too_many_tries", Err(SlApi.VerifyEmail("early@example.com", code)));
            }
        }
    }
}
