// PLACEHOLDER: the purchase-sync / promotion-run helper replaces this file
namespace GarviVo {
public partial class ShellForm { public bool buyRunning; public void BuySyncStart(string s) {} void PromoStartIfAsked() {} }
public class PromoTerminal : System.Windows.Forms.Form {}
}
