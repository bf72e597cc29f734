// PLACEHOLDER: the workbench helper replaces this file
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
namespace GarviVo {
public partial class ShellForm : System.Windows.Forms.Form {
  public Task<CoreWebView2Environment> GetEnv() { return Task.FromResult<CoreWebView2Environment>(null); }
  public Task<Tab> AddTab(string store, string url, bool show) { return Task.FromResult<Tab>(null); }
  public Tab FindTab(string store) { return null; }
}
}
