using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    // 报活动（--promorun）：勾选没进活动的行、改成最高价，失败行重试两次，提交；没登录的店等人工「重来」/「跳过」
    public class PromoRunTests : IDisposable
    {
        public PromoRunTests() { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); }

        public void Dispose()
        {
            Program.promoRunStore = "";
            foreach (var x in Application.OpenForms.Cast<Form>().ToList()) x.Dispose();
        }

        [Fact]
        public void TicksAtTheHighestPriceRetriesFailedRowsSubmitsAndWaitsOnSignedOutStores()
        {
            using (var site = SellerStand.Start(BuySyncTests.Data))
            {
                AppSession.User = "promo";
                var f = BuySyncTests.Shell();
                var t = f.AddTab("店A", Program.Oz("/signin"), false);
                Assert.True(Pump(() => t.IsCompleted) && SellerStand.SignIn(t.Result, "店A", "a1"));
                Program.promoRunStore = "店A,店B,店C";
                f.Show();
                PromoTerminal term = null;
                Assert.True(Pump(() => (term = Application.OpenForms.OfType<PromoTerminal>().FirstOrDefault()) != null && term.Promo.IsWaitingUser, 90000));
                // 小窗的「停止」「暂停」和面板自己的一样：面板按钮变「继续」、面板日志记一行，点它接着跑
                var hud = Application.OpenForms.OfType<PromoHud>().Single();
                Btn(hud, "停止").PerformClick();
                Assert.True(term.Promo.StopRequested);
                Btn(term, "继续").PerformClick();
                Assert.False(term.Promo.StopRequested);
                Btn(hud, "暂停").PerformClick();
                Assert.True(term.Promo.Paused && All<RichTextBox>(term)[0].Text.Contains("已暂停"));
                Btn(term, "继续").PerformClick();
                Assert.False(term.Promo.Paused);
                // 店B 没登录：人在它的标签里登录后点「重来」，这家重跑
                Assert.True(SellerStand.SignIn(f.FindTab("店B"), "店B", "b1"));
                Btn(term, "重来").PerformClick();
                Assert.True(Pump(() => !term.Promo.IsWaitingUser) && Pump(() => term.Promo.IsWaitingUser, 60000));
                // 店C 没登录：点「跳过」
                Btn(term, "跳过").PerformClick();
                Assert.True(Pump(() => term.Promo.CanEnd, 60000));

                var a = site.Promos("店A");
                Assert.Equal(new object[] { true, 990, null }, new[] { a[0]["in"], a[0]["promo"], a[2].ContainsKey("in") ? a[2]["in"] : null });
                Assert.Equal(450, site.Promos("店B")[0]["promo"]);
                Assert.Contains(All<Label>(hud), l => l.Text == "勾选 2   改价 2   失败 1   重试 2");
                Assert.Contains("共 3 家：报完 2，跳过 1；勾选 2，改价 2，失败 1，重试 2", All<RichTextBox>(term)[0].Text);
            }
        }
    }
}
