using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace GarviVo
{
    /// <summary>
    /// 当前登录账号的会话信息：服务器回复里的会话字段 + 本机偏好。
    /// 存在程序目录的 session.json；每个账号的数据放 accounts\账号\ 下，互不串。
    /// </summary>
    public static class AppSession
    {
        public static string User = "", Name = "", Role = "", Team = "", TeamName = "", Email = "";
        public static bool MustChangePass = false, ServerV2 = false;
        public static bool OzonAuto = false, KefuAuto = false;     // 登录后自动进工作台 / 自动开快手
        public static string KefuTeam = "", KefuTeamName = "", KefuRole = "";
        public static int KefuMembers = 0, KefuOnline = 0;
        public static string bootTag = "";                          // 本进程第一次落定的账号
        static List<string> perms = new List<string>();

        static string SessionFile { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.json"); } }

        public static bool LoggedIn { get { return User.Length > 0 && SlApi.Token.Length > 0; } }
        public static string[] Perms() { return perms.ToArray(); }

        /// <summary>读服务器回复里的会话字段；带 team 字段的就是新版服务器。</summary>
        public static void FillFrom(Dictionary<string, object> d)
        {
            if (d == null) return;
            object v;
            if (d.TryGetValue("user", out v) && v != null) User = Convert.ToString(v);
            if (d.TryGetValue("name", out v) && v != null) Name = Convert.ToString(v);
            if (d.TryGetValue("role", out v) && v != null) Role = Convert.ToString(v);
            if (d.TryGetValue("teamName", out v) && v != null) TeamName = Convert.ToString(v);
            if (d.TryGetValue("email", out v) && v != null) Email = Convert.ToString(v);
            if (d.TryGetValue("mustChangePass", out v) && v != null) MustChangePass = Convert.ToBoolean(v);
            if (d.TryGetValue("perms", out v) && v is System.Collections.IEnumerable && !(v is string))
            {
                perms = new List<string>();
                foreach (object p in (System.Collections.IEnumerable)v) perms.Add(Convert.ToString(p));
            }
            if (d.TryGetValue("team", out v)) { Team = v == null ? "" : Convert.ToString(v); ServerV2 = true; }
        }

        public static void Save()
        {
            try
            {
                var d = new Dictionary<string, object> {
                    { "user", User }, { "name", Name }, { "role", Role }, { "team", Team }, { "teamName", TeamName },
                    { "email", Email }, { "mustChangePass", MustChangePass }, { "perms", perms }, { "v2", ServerV2 } };
                File.WriteAllText(SessionFile, new JavaScriptSerializer().Serialize(d), Encoding.UTF8);
            }
            catch { }
        }

        public static void Load()
        {
            try
            {
                if (!File.Exists(SessionFile)) return;
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SessionFile, Encoding.UTF8));
                FillFrom(d);
                ServerV2 = d.ContainsKey("v2") && Convert.ToBoolean(d["v2"]);
            }
            catch { }
        }

        public static void Clear()
        {
            User = Name = Role = Team = TeamName = Email = "";
            KefuTeam = KefuTeamName = KefuRole = "";
            KefuMembers = KefuOnline = 0;
            MustChangePass = false; ServerV2 = false;
            perms = new List<string>();
            try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch { }
        }

        /// <summary>账号名转成能当文件夹名的标签：字母数字和 - _ . 保留，其余换成 _。</summary>
        public static string AcctTag()
        {
            var sb = new StringBuilder();
            foreach (char c in User.Trim()) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            string t = sb.ToString().Trim('.');
            return t.Length == 0 ? "_local" : t;
        }

        /// <summary>accounts\账号\name，不存在就建。</summary>
        public static string AcctDir(string name)
        {
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts", AcctTag(), name);
            try { Directory.CreateDirectory(p); } catch { }
            return p;
        }

        public static string DataDir() { return AcctDir("data"); }

        /// <summary>老版本所有账号共用程序目录下的 data：第一次登录时整个搬进这个账号自己的 data。</summary>
        public static void MigrateAcctDirs()
        {
            string legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string mine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts", AcctTag(), "data");
            if (!Directory.Exists(legacy) || Directory.Exists(mine)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(mine));
            Directory.Move(legacy, mine);
            Program.Log("[隔离] 旧 data 目录已搬到 " + mine);
        }

        /// <summary>本进程只记一次：之后换了账号，Program 会重启客户端。</summary>
        public static void MarkBoot()
        {
            if (bootTag.Length == 0 && User.Length > 0) bootTag = AcctTag();
        }

        static string PrefsFile { get { return Path.Combine(AcctDir(""), "prefs.txt"); } }

        public static void LoadPrefs()
        {
            OzonAuto = false; KefuAuto = false;
            try
            {
                if (!File.Exists(PrefsFile)) return;
                foreach (string line in File.ReadAllLines(PrefsFile, Encoding.UTF8))
                {
                    if (line.Trim() == "ozonAuto=1") OzonAuto = true;
                    if (line.Trim() == "kefuAuto=1") KefuAuto = true;
                }
            }
            catch { }
        }

        public static void SavePrefs()
        {
            try { File.WriteAllText(PrefsFile, "ozonAuto=" + (OzonAuto ? 1 : 0) + "\r\nkefuAuto=" + (KefuAuto ? 1 : 0) + "\r\n", Encoding.UTF8); } catch { }
        }
    }
}
