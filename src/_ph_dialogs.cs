// PLACEHOLDER (delete when the dialog classes and ExtensionsForm exist)
using System.Windows.Forms;
namespace GarviVo {
public class ConfirmDialog : Form { public ConfirmDialog(string t, string x, bool ask) {} public static bool Ask(IWin32Window o, string t, string x, bool ask) { return false; } }
public class InputDialog : Form { public string Value = ""; public InputDialog(string t, string v) {} }
public class CreateTeamDialog : Form { public CreateTeamDialog() {} public CreateTeamDialog(string app) {} }
public class JoinTeamDialog : Form {}
public class ResetForm : Form {}
public class MsgPopupForm : Form {}
public class ExtensionsForm : Form {}
}
