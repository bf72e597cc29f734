using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    // 采买同步：登录了的店「等待备货」的货件进团队待办，一单一条；没登录的店记日志跳过
    public class BuySyncTests : IDisposable
    {
        public const string Data = @"{
 ""店A"":{""password"":""a1"",""postings"":[
  {""posting"":""0112-0001-1"",""product"":""餐具5件套"",""qty"":2,""image"":""https://img.example/1.jpg"",""deadline"":""2025-06-01 18:00"",""status"":""awaiting_packaging""},
  {""posting"":""0112-0002-1"",""product"":""折叠伞"",""qty"":1,""image"":""https://img.example/2.jpg"",""deadline"":""2025-06-02 12:00"",""status"":""awaiting_packaging""},
  {""posting"":""0112-0003-1"",""product"":""数据线"",""qty"":3,""image"":""https://img.example/3.jpg"",""deadline"":""2025-05-30 10:00"",""status"":""awaiting_deliver""}],
  ""promos"":[{""id"":""101"",""product"":""保温杯"",""price"":1200,""max"":990},{""id"":""102"",""product"":""折叠伞"",""price"":800,""max"":700,""in"":true,""promo"":650},
   {""id"":""103"",""product"":""数据线"",""price"":300}]},
 ""店B"":{""password"":""b1"",""postings"":[{""posting"":""0220-0001-1"",""product"":""收纳盒"",""qty"":4,""image"":"""",""deadline"":""2025-06-03 09:00"",""status"":""awaiting_packaging""}],
  ""promos"":[{""id"":""201"",""product"":""收纳盒"",""price"":500,""max"":450}]},
 ""店C"":{""password"":""c1"",""postings"":[],""promos"":[]}}";

        public BuySyncTests() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }

        public void Dispose() { foreach (var x in Application.OpenForms.Cast<Form>().ToList()) x.Dispose(); }

        /// <summary>新开一个工作台，用干净的浏览器数据（谁都没登录）。</summary>
        public static ShellForm Shell()
        {
            try { Directory.Delete(AppSession.AcctDir("browser"), true); } catch { }
            return new ShellForm();
        }

        static List<Dictionary<string, object>> Todo()
        {
            var o = new List<Dictionary<string, object>>();
            foreach (object x in (System.Collections.IEnumerable)SlApi.TodoGet()["list"]) o.Add((Dictionary<string, object>)x);
            return o;
        }

        [Fact]
        public void AwaitingPostingsOfSignedInStoresGoIntoTheTodoListOnce()
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            using (var api = SlApiStand.Start("--user", "u:Passw0rd1:团队A"))
            using (var site = SellerStand.Start(Data))
            {
                SlApi.LoginV2("u", "Passw0rd1");
                var f = Shell();
                var t = f.AddTab("店A", Program.Oz("/signin"), false);
                Assert.True(Pump(() => t.IsCompleted) && SellerStand.SignIn(t.Result, "店A", "a1"));
                f.Show();
                for (int run = 0; run < 2; run++)
                {
                    f.BuySyncStart("店A,店B");
                    Assert.True(Pump(() => !f.buyRunning, 120000));
                    var todo = Todo();
                    Assert.Equal(new[] { "0112-0001-1", "0112-0002-1" }, todo.Select(x => (string)x["posting"]));
                    var one = todo[0];
                    Assert.Equal(new object[] { "店A", "餐具5件套", 2, "https://img.example/1.jpg", "2025-06-01 18:00", false },
                        new[] { one["store"], one["product"], one["qty"], one["image"], one["deadline"], one["done"] });
                }
                Assert.Equal("2025-06-02 12:00", Program.DeadlineByPosting["0112-0002-1"]);
                string log;
                using (var s = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { s.Position = logStart; log = new StreamReader(s).ReadToEnd(); }
                Assert.Contains("[采买同步] 店A 等待备货 2 单，待办新加 2 条", log);
                Assert.Contains("[采买同步] 店A 等待备货 2 单，待办新加 0 条", log);
                Assert.Contains("[采买同步] 店B 未登录卖家后台，跳过", log);
            }
        }
    }
}
