using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static GarviVo.Tests.FormDrive;

namespace GarviVo.Tests
{
    // 利润表窗口：经浏览器控件打开 ui 页（虚拟主机），页面里填两行，读回每行利润、合计和存下的行数
    public class BrowserTests
    {
        const string FILL = @"(function(){
  function put(r,k,v){var i=document.querySelectorAll('#rows tr')[r].querySelector('input[name='+k+']');i.value=v;i.dispatchEvent(new Event('input'));}
  put(0,'name','保温杯');put(0,'price','100');put(0,'cost','30');put(0,'fee','5');
  document.getElementById('add').click();
  put(1,'price','10');put(1,'cost','20');put(1,'fee','1');
  var p=[].map.call(document.querySelectorAll('#rows .p'),function(c){return c.textContent;});
  return p.concat(document.getElementById('total').textContent, JSON.parse(localStorage.getItem('profit.rows')).length).join('|');
})()";

        [Fact]
        public void ProfitFormShowsTheUiTableAndComputesProfit()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string dir = Path.Combine(Path.GetTempPath(), "profit_" + Guid.NewGuid().ToString("N"));
            using (var f = new ProfitForm(CoreWebView2Environment.CreateAsync(null, dir, null).Result))
            {
                f.Show();
                // 页面加载完才淡入
                Assert.True(Pump(() => f.Opacity == 1, 60000));
                var wv = All<WebView2>(f)[0];
                Assert.Equal("利润表", wv.CoreWebView2.DocumentTitle);
                var r = wv.CoreWebView2.ExecuteScriptAsync(FILL);
                Assert.True(Pump(() => r.IsCompleted));
                Assert.Equal("\"65.00|-11.00|54.00|2\"", r.Result);
            }
        }
    }
}
