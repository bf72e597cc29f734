using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using GarviVo;

namespace GarviVo.Tests
{
    /// <summary>起一个卖家站替身（stubs/ozon-seller/server.py）：空闲端口、测试写的数据文件，ozon-host.txt 与 Program.OzonHost 指向它。</summary>
    public sealed class SellerStand : IDisposable
    {
        public string DataFile;
        Process proc;

        public static SellerStand Start(string json)
        {
            var s = new SellerStand();
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            s.DataFile = Path.Combine(Path.GetTempPath(), "ozon-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(s.DataFile, json);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "ozon-seller", "server.py"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            s.proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "ozon-seller", "server.py") + "\" --port " + port
                + " --data \"" + s.DataFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string line = s.proc.StandardOutput.ReadLine();
            if (line == null || !line.Contains("listening")) throw new Exception("ozon-seller 没起来");
            Program.OzonHost = "127.0.0.1:" + port;
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ozon-host.txt"), Program.OzonHost);
            return s;
        }

        /// <summary>数据文件里某店的活动行（提交后替身写回的）。</summary>
        public List<Dictionary<string, object>> Promos(string store)
        {
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(DataFile));
            var o = new List<Dictionary<string, object>>();
            foreach (object r in (System.Collections.IEnumerable)d[store]["promos"]) o.Add((Dictionary<string, object>)r);
            return o;
        }

        public static string Js(Tab t, string js)
        {
            var k = t.View.CoreWebView2.ExecuteScriptAsync(js);
            FormDrive.Pump(() => k.IsCompleted);
            return k.Result;
        }

        /// <summary>像人一样登录：页面上的登录表单填店名和密码，提交，等它跳走。</summary>
        public static bool SignIn(Tab t, string store, string pass)
        {
            if (!FormDrive.Pump(() => Js(t, "!!document.querySelector('#signin')") == "true", 30000)) return false;
            Js(t, "document.querySelector('[name=store]').value='" + store + "';document.querySelector('[name=password]').value='" + pass
                + "';document.querySelector('#signin').submit()");
            return FormDrive.Pump(() => Js(t, "!!document.querySelector('#signin')") == "false", 30000);
        }

        public void Dispose()
        {
            try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(3000); } catch { }
            try { File.Delete(DataFile); } catch { }
        }
    }
}
