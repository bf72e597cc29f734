// PLACEHOLDER (delete when AppSession.cs / BuyEnv.cs exist)
using System.Collections.Generic;
namespace GarviVo {
public static class AppSession { public static string User="",Name="",Role="",Team="",TeamName="",Email="",KefuTeam="",KefuTeamName="",KefuRole="",bootTag=""; public static int KefuMembers,KefuOnline; public static bool MustChangePass,OzonAuto,KefuAuto,ServerV2,LoggedIn;
 public static string[] Perms(){return new string[0];} public static void FillFrom(Dictionary<string,object> d){} public static void Load(){} public static void Save(){} public static void Clear(){}
 public static string AcctTag(){return "";} public static string AcctDir(string n){return "";} public static string DataDir(){return "";} public static void MigrateAcctDirs(){} public static void MarkBoot(){} public static void LoadPrefs(){} public static void SavePrefs(){} }
public static class BuyEnv { public static string POSTINGS_URL=""; public static string UserDataFolder(){return "";} public static string ProfileOf(string s){return s;} public static string DataDir(){return "";} }
}
