using System;
using System.Text;

namespace GarviVo
{
    /// <summary>采买用到的浏览器环境：postings 页地址、账号自己的浏览器数据目录、每个店一个画像。</summary>
    internal static class BuyEnv
    {
        /// <summary>跟着 ozon-host.txt 走，所以每次现拼。</summary>
        public static string POSTINGS_URL { get { return Program.Oz("/app/postings/fbs"); } }

        public static string UserDataFolder() { return AppSession.AcctDir("browser"); }

        /// <summary>店名多是中文，浏览器画像名只能用 ASCII：取店名 MD5 的前 16 位。</summary>
        public static string ProfileOf(string store)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes((store ?? "").Trim()));
                var sb = new StringBuilder("store");
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string DataDir() { return AppSession.DataDir(); }
    }
}
