using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using GarviVo;

namespace GarviVo.Tests
{
    /// <summary>起一个 SlApi 替身（stubs/sl-api/server.py）：空白状态文件、空闲端口，slapi.txt 指向它。</summary>
    public sealed class SlApiStand : IDisposable
    {
        public int Port;
        public string Outbox;
        Process proc;
        string dir;

        public static SlApiStand Start(params string[] extraArgs)
        {
            System.Threading.ThreadPool.SetMinThreads(64, 64);   // 前面测试留下的后台请求别把线程池占满
            var s = new SlApiStand();
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            s.Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            s.dir = Path.Combine(Path.GetTempPath(), "slapi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(s.dir);
            s.Outbox = Path.Combine(s.dir, "outbox");
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "sl-api", "server.py"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            var args = "\"" + Path.Combine(root, "stubs", "sl-api", "server.py") + "\" --port " + s.Port + " --state \"" + Path.Combine(s.dir, "state.json")
                + "\" --owner owner:Owner1234" + string.Concat(extraArgs.Select(a => " \"" + a + "\""));
            var psi = new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            s.proc = Process.Start(psi);
            s.proc.ErrorDataReceived += (o, e) => { };
            s.proc.BeginErrorReadLine();
            string line = s.proc.StandardOutput.ReadLine();
            if (line == null || !line.Contains("listening")) throw new Exception("sl-api 没起来");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "slapi.txt"), "http://127.0.0.1:" + s.Port);
            SlApi.Token = ""; SlApi.User = "";
            return s;
        }

        /// <summary>发给这个地址的最新一封信里的 6 位验证码。</summary>
        public string LastCode(string email)
        {
            var f = Directory.GetFiles(Outbox).OrderByDescending(x => x, StringComparer.Ordinal)
                .First(x => File.ReadAllLines(x)[0] == "To: " + email);
            return Regex.Match(File.ReadAllText(f), @"\b\d{6}\b").Value;
        }

        public void Dispose()
        {
            try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(3000); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
