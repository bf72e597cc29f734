namespace Microsoft.Web.WebView2.WinForms { public class WebView2 : System.Windows.Forms.Control { public Microsoft.Web.WebView2.Core.CoreWebView2 CoreWebView2; public System.Threading.Tasks.Task EnsureCoreWebView2Async(Microsoft.Web.WebView2.Core.CoreWebView2Environment e, Microsoft.Web.WebView2.Core.CoreWebView2ControllerOptions o = null){return null;} } }
namespace Microsoft.Web.WebView2.Core {
public class CoreWebView2Environment { public static System.Threading.Tasks.Task<CoreWebView2Environment> CreateAsync(string a, string b, CoreWebView2EnvironmentOptions o=null){return null;} public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions(){return null;} }
public class CoreWebView2EnvironmentOptions { public string AdditionalBrowserArguments; }
public class CoreWebView2ControllerOptions { public string ProfileName; public bool IsInPrivateModeEnabled; }
public class CoreWebView2Settings { public bool IsStatusBarEnabled, AreDefaultContextMenusEnabled; }
public enum CoreWebView2HostResourceAccessKind { Allow }
public class CoreWebView2NavigationStartingEventArgs : System.EventArgs { public string Uri; public bool Cancel; }
public class CoreWebView2NavigationCompletedEventArgs : System.EventArgs { public bool IsSuccess; }
public class CoreWebView2 { public CoreWebView2Settings Settings; public void Navigate(string u){} public System.Threading.Tasks.Task<string> ExecuteScriptAsync(string s){return null;} public void SetVirtualHostNameToFolderMapping(string a,string b,CoreWebView2HostResourceAccessKind k){} public event System.EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting; public event System.EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted; }
}
