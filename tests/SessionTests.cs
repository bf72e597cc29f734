using System;
using System.IO;
using System.Text.RegularExpressions;
using GarviVo;
using Xunit;

namespace GarviVo.Tests
{
    public class SessionTests
    {
        [Fact]
        public void LegacyDataMovesIntoTheFirstAccountOnly()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string legacy = Path.Combine(baseDir, "data");
            try { Directory.Delete(Path.Combine(baseDir, "accounts"), true); } catch { }
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "accounts.txt"), "店A\t1\tk");
            AppSession.User = "张三 / a:b";
            AppSession.MigrateAcctDirs();
            Assert.False(Directory.Exists(legacy));
            Assert.True(File.Exists(Path.Combine(AppSession.DataDir(), "accounts.txt")));
            Assert.DoesNotContain("/", AppSession.AcctTag());
            AppSession.User = "li4";
            AppSession.MigrateAcctDirs();
            Assert.False(File.Exists(Path.Combine(AppSession.DataDir(), "accounts.txt")));
        }

        [Fact]
        public void StoreProfilesAreStableAsciiNames()
        {
            Assert.Matches(new Regex("^[A-Za-z0-9]+$"), BuyEnv.ProfileOf("店铺一号"));
            Assert.Equal(BuyEnv.ProfileOf("店A"), BuyEnv.ProfileOf(" 店A "));
            Assert.NotEqual(BuyEnv.ProfileOf("店A"), BuyEnv.ProfileOf("店B"));
        }
    }
}
