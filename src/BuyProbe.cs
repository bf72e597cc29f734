/*
 * Runs a hidden WinForms window that, for each store in a comma-separated list, opens a WebView2
 * session under that store's browser profile, loads the postings page and records two JSON
 * snapshots of it. Run creates the invisible form, and its Load handler awaits Probe for one store
 * at a time, so only one WebView2 exists at any moment; the application exits after the last
 * store. Probe waits, runs PROBE_JS, clicks the waiting tab with CLICK_WAITING_JS, waits again,
 * runs PROBE_JS a second time, and writes both results into one file per store. The folders,
 * profile names and URL come from BuyEnv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GarviVo
{
    /// <summary>
    /// 采买探测：对逗号分隔列出的每个店，用该店的画像开独立会话、打到 postings 页，
    /// 先等 7 秒读一次页面（表头、前几行、data-widget 属性、行里的图片/背景线索、标签角标），
    /// 然后点「等待备货」标签，再等 6 秒读第二次。结果写到数据目录下的 _probe_店名.json。
    ///
    /// ★ 只读：不改店家任何状态（切换到「等待备货」只是点标签，那是查看）。★
    /// </summary>
    internal static class BuyProbe
    {
        /// <summary>
        /// Returns a JSON string built with JSON.stringify. It holds the URL and title, the first
        /// table's header cells, and up to five body rows, since rows with index above 4 map to
        /// null and are filtered out. For the first row only, it records image and background
        /// clues, data-widget values and three selected cells. It also records tab buttons with
        /// their badges, at most 12 leaf elements whose text is a bare or parenthesised number,
        /// pagination text and the first 2600 characters of body text. Every string is truncated,
        /// so the output size stays bounded.
        /// </summary>
        const string PROBE_JS = @"
(function(){
  function vis(e){return !!(e&&(e.offsetWidth||e.offsetHeight||e.getClientRects().length));}
  function tx(e){return ((e.innerText||e.textContent||'')+'').replace(/\s+/g,' ').trim();}
  var o={};
  o.u=(location.href||'').slice(0,160);
  o.t=(document.title||'').slice(0,80);
  var tbl=document.querySelector('table');
  o.tblCount=document.querySelectorAll('table').length;
  if(tbl){
    o.th=[].map.call(tbl.querySelectorAll('thead th'),tx);
    o.trCount=tbl.querySelectorAll('tbody tr').length;
    o.trs=[].map.call(tbl.querySelectorAll('tbody tr'),function(r,i){
      if(i>4) return null;
      return [].map.call(r.children,function(c){
        var im=c.querySelector('img');
        return {t:tx(c).slice(0,70),img:im?((im.getAttribute('src')||'')+'').slice(0,110):''};
      });
    }).filter(Boolean);
    var fr=tbl.querySelector('tbody tr');
    o.rowHtml=fr?(fr.outerHTML||'').slice(0,7000):'';
    // 图片线索：img / picture / srcset / 背景图 / 带图的对象
    o.imgInfo=[];
    if(fr){
      [].forEach.call(fr.querySelectorAll('img'),function(e){
        o.imgInfo.push({t:'img',src:(e.getAttribute('src')||'').slice(0,140),ss:(e.getAttribute('srcset')||'').slice(0,140),ds:(e.getAttribute('data-src')||'').slice(0,140),cls:(''+(e.className||'')).slice(0,40)});
      });
      [].forEach.call(fr.querySelectorAll('picture,figure,svg,canvas'),function(e){
        o.imgInfo.push({t:e.tagName.toLowerCase(),cls:(''+(e.className||'')).slice(0,40)});
      });
      [].forEach.call(fr.querySelectorAll('*'),function(e){
        var bg='';
        try{ bg=window.getComputedStyle(e).backgroundImage||''; }catch(x){}
        if(bg&&bg!=='none') o.imgInfo.push({t:'bg',bg:bg.slice(0,140),cls:(''+(e.className||'')).slice(0,40)});
      });
    }
    o.widgets=[];
    if(fr){
      Array.prototype.forEach.call(fr.children,function(c){
        o.widgets.push({w:c.getAttribute('data-widget')||''});
      });
    }
    // 照片列 / 发货截止列到底有没有内容
    var photo=null, attn=null, ship=null;
    if(fr){
      Array.prototype.forEach.call(fr.children,function(c){
        var w=c.getAttribute('data-widget')||'';
        if(w.indexOf('orderDetails')>=0) photo=(c.outerHTML||'').slice(0,900);
        if(w.indexOf('attentionHint')>=0) attn=(c.outerHTML||'').slice(0,400);
        if(w.indexOf('shipmentDateLogistic')>=0) ship=(c.outerHTML||'').slice(0,400);
      });
    }
    o.photoCell=photo; o.attnCell=attn; o.shipCell=ship;
    o.imgs=[].map.call(tbl.querySelectorAll('img'),function(i){return ((i.getAttribute('src')||i.getAttribute('data-src')||'')+'').slice(0,110);}).slice(0,6);
    o.bgs=[].map.call(tbl.querySelectorAll('[style*=""background-image""]'),function(e){return (''+(e.getAttribute('style')||'')).slice(0,120);}).slice(0,4);
  }
  // 「等待备货」标签本身和它周围有没有数字角标
  o.tabs2=[];
  [].forEach.call(document.querySelectorAll('button[data-postings-onboarding-id]'),function(e){
    var badge=e.querySelector('.tc3134-a,.c5t134-a7');
    o.tabs2.push({id:e.getAttribute('data-postings-onboarding-id')||'',act:e.getAttribute('data-active')||'',text:((e.innerText||'')+'').replace(/\s+/g,' ').trim().slice(0,20),badge:badge?((badge.innerText||'')+'').replace(/\s+/g,' ').trim().slice(0,12):'',badgeHtml:badge?(badge.outerHTML||'').slice(0,160):''});
  });
  o.tabHtml=''; o.numBadges=[];
  [].forEach.call(document.querySelectorAll('button,a,span,div'),function(e){
    var t=((e.innerText||'')+'').replace(/\s+/g,' ').trim();
    if(t==='等待备货'){
      if(!o.tabHtml) o.tabHtml=(e.outerHTML||'').slice(0,400);
      var par=e.parentElement;
      if(par) o.tabHtml+='||PARENT||'+((par.outerHTML||'').slice(0,500));
    }
  });
  [].forEach.call(document.querySelectorAll('*'),function(e){
    if(o.numBadges.length>=12) return;
    if(e.children.length>0) return;
    var t=((e.innerText||'')+'').replace(/\s+/g,' ').trim();
    if(/^\(\d+\)$/.test(t)||/^\d{1,4}$/.test(t)) o.numBadges.push({t:t,cls:(''+(e.className||'')).slice(0,40)});
  });
  o.pg=([].map.call(document.querySelectorAll('[class*=""pagination""],[class*=""pager""],[class*=""page-""]'),tx).join(' | ')).slice(0,200);
  o.b=((document.body&&document.body.innerText)||'').replace(/\s+/g,' ').slice(0,2600);
  return JSON.stringify(o);
})()";

        /// <summary>
        /// Walks the matching elements in document order and clicks the first one whose
        /// whitespace-collapsed text exactly equals one of the labels. Elements with more than one
        /// child or text longer than 14 characters are skipped, so wrappers that hold the label
        /// plus other content do not match. A click that throws moves on to the next candidate.
        /// Returns "clicked:" followed by the text, or "notfound".
        /// </summary>
        internal const string CLICK_WAITING_JS = @"
(function(){
  var want=['等待备货','Ожидают сборки','Ожидает сборки'];
  var all=document.querySelectorAll('[role=""tab""],button,a,span,div');
  for(var i=0;i<all.length;i++){
    var e=all[i];
    if(e.children.length>1) continue;
    var t=((e.innerText||'')+'').replace(/\s+/g,' ').trim();
    if(!t||t.length>14) continue;
    for(var k=0;k<want.length;k++){ if(t===want[k]){ try{ e.click(); return 'clicked:'+t; }catch(err){} } }
  }
  return 'notfound';
})()";

        public static void Run(string storesCsv)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form f = new Form();
            f.Text = "采买探测";
            f.Size = new System.Drawing.Size(900, 700);
            f.ShowInTaskbar = false;
            // The form is still run, so Load fires and the WebView2 has a parent, but it is fully
            // transparent and kept off the taskbar.
            f.Opacity = 0;
            f.Load += async delegate
            {
                // Entries are trimmed, so input like "a, ,b," probes only a and b, strictly one
                // after another.
                foreach (string s in storesCsv.Split(','))
                {
                    string store = s.Trim();
                    if (store.Length == 0) continue;
                    await Probe(f, store);
                }
                // Ends the message loop, which lets Application.Run below return.
                Application.Exit();
            };
            Application.Run(f);
        }

        private static async Task Probe(Form host, string store)
        {
            WebView2 view = null;
            try
            {
                Program.Log("[采买探测] 开始 " + store + " 画像=" + BuyEnv.ProfileOf(store));
                view = new WebView2();
                view.Dock = DockStyle.Fill;
                view.Visible = false;
                host.Controls.Add(view);
                // Every store shares one user data folder; the stores are separated by
                // ProfileName. With private mode off, each profile's cookies and storage persist
                // between runs.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                    null, BuyEnv.UserDataFolder(), null);
                CoreWebView2ControllerOptions opts = env.CreateCoreWebView2ControllerOptions();
                opts.ProfileName = BuyEnv.ProfileOf(store);
                opts.IsInPrivateModeEnabled = false;
                await view.EnsureCoreWebView2Async(env, opts);
                CoreWebView2 web = view.CoreWebView2;
                web.Settings.IsStatusBarEnabled = false;
                // Navigate returns without waiting for the load, so the fixed delays below are the
                // only wait for the page.
                web.Navigate(BuyEnv.POSTINGS_URL);

                StringBuilder sb = new StringBuilder();
                // The output shape is
                // {"store","at","shots":[{"step":1,"d":...},{"step":2,"d":...}]}, assembled by
                // hand with each snapshot spliced in as raw JSON.
                sb.Append("{\"store\":\"" + store + "\",\"at\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"shots\":[");
                int[] waits = new int[] { 7000, 6000 };
                for (int i = 0; i < waits.Length; i++)
                {
                    await Task.Delay(waits[i]);
                    string one = "";
                    try
                    {
                        // ExecuteScriptAsync returns the script result JSON-encoded, so the
                        // stringified object arrives as a quoted string literal.
                        // Deserialize<string> unwraps it back to the object text.
                        string raw = await web.ExecuteScriptAsync(PROBE_JS);
                        one = new JavaScriptSerializer().Deserialize<string>(raw);
                    }
                    catch (Exception ex) { one = "{\"err\":\"" + ex.Message.Replace("\"", "'") + "\"}"; }
                    if (i > 0) sb.Append(",");
                    // An empty or null result, for example when the script yields null, is written
                    // as JSON null.
                    sb.Append("{\"step\":" + (i + 1) + ",\"d\":" + (string.IsNullOrEmpty(one) ? "null" : one) + "}");
                    // The click happens only after the first snapshot. Step 1 therefore shows the
                    // default tab, and step 2 shows the page 6 seconds after the click. The
                    // click's return value is not recorded.
                    if (i == 0) await web.ExecuteScriptAsync(CLICK_WAITING_JS);
                }
                sb.Append("]}");
                string outPath = Path.Combine(BuyEnv.DataDir(), "_probe_" + store + ".json");
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(true));
                Program.Log("[采买探测] 已写出 " + outPath);
            }
            catch (Exception ex)
            {
                // The exception is caught here, so one failing store is logged and the loop in Run
                // continues with the next store.
                Program.Log("[采买探测] 失败: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Removing and disposing the view releases the browser before the next store's
                    // view is created. Any error during cleanup is swallowed so that it cannot
                    // interrupt the loop.
                    if (view != null)
                    {
                        host.Controls.Remove(view);
                        view.Dispose();
                    }
                }
                catch { }
            }
        }
    }
}
