// PLACEHOLDER (delete when Ui.cs, Icons.cs, TextBoxExt.cs, NavButton.cs and the AccountCenter widgets exist)
using System.Drawing; using System.Windows.Forms;
namespace GarviVo {
public static class Ui { public static Color Bg, Deep, Cream, Gray, Red, Green;
 public static Label Lab(string t,int x,int y,int w,int h){return new Label();} public static TextBox Txt(int x,int y,int w,int h,bool p=false){return new TextBox();}
 public static Button Btn(string t,int x,int y,int w,int h,bool p=false){return new Button();} public static PictureBox Eye(TextBox t){return new PictureBox();} public static void Fit(Form f){} }
public static class Icons { public static Icon App(){return null;} }
public static class TextBoxExt { public static void PlaceholderTextSafe(TextBox t,string s){} }
public class NavButton : Button { public bool LightMode, PillMode, DotStyle, Selected; public static float PillY=-9999; public static int PillH=36; }
public class RoundPanel : Panel { public Color Fill, Line; public int Radius; }
public class RoundAvatar : Control { public string Text1=""; public Image Img; }
public class MsgRow : Control { public string Kind="", Title="", TimeText=""; public bool IsNotice, Unread; }
public class BufPanel : Panel {}
}
