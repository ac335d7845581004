using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace CalraDex {
  // SKELETON: to be written for real.
  internal static class Engine {
    internal const string AppVersion = "0.1.0-preview.20";
    internal const string SkillVersion = "0.4.3";
    internal static readonly Encoding Utf8 = new UTF8Encoding(false);
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static string programRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Galsalia");
    /// <summary>Where the desktop app is installed: the per-user programs folder, or the root an earlier installation recorded.</summary>
    internal static string AppDir { get { return programRoot; } }
    internal static string ProgramRoot { get { return programRoot; } }
    internal static void SelectProgramRoot(string root) { if (!string.IsNullOrEmpty(root)) programRoot = Path.GetFullPath(root); }
    /// <summary>The program's own data (state, settings, receipts), kept apart from the program files.</summary>
    internal static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galsalia"); } }
    static string StatePath { get { return Path.Combine(DataDir, "state.json"); } }
    internal static LocalState LoadState() { return File.Exists(StatePath) ? Json.Deserialize<LocalState>(File.ReadAllText(StatePath, Utf8)) : null; }
    static string SettingsPath { get { return Path.Combine(DataDir, "settings.json"); } }
    /// <summary>A saved yes/no choice of the user's (settings.json in DataDir), or the fallback when never saved.</summary>
    internal static bool Setting(string name, bool fallback) { object value; return ReadSettings().TryGetValue(name, out value) && value is bool ? (bool)value : fallback; }
    /// <summary>Saves one choice; throws when the settings file cannot be written, so callers can keep the old value.</summary>
    internal static void SaveSetting(string name, bool value) { Dictionary<string, object> all = ReadSettings(); all[name] = value; Directory.CreateDirectory(DataDir); File.WriteAllText(SettingsPath, Json.Serialize(all), Utf8); }
    static Dictionary<string, object> ReadSettings() { return File.Exists(SettingsPath) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath, Utf8)) : new Dictionary<string, object>(); }
    internal static void SaveState(LocalState state) { Directory.CreateDirectory(DataDir); File.WriteAllText(StatePath, Json.Serialize(state), Utf8); }
    /// <summary>The workspace proposed inside a chosen parent folder: its 客户资料 subfolder.</summary>
    internal static string ProposedWorkspace(string parent) { return Path.Combine(Path.GetFullPath(parent), "客户资料"); }
    internal static Detection Detect() { return default(Detection); }
    internal static SkillAssessment InspectSkill(Detection detection) { return default(SkillAssessment); }
    internal static LocalState Install(string workspace, Detection detection, LocalState old, SkillAssessment approved, Action<string> progress) { return default(LocalState); }
    internal static Detection Prepare(string workspace, IProgress<InstallProgress> progress, bool confirmReplacement) { return default(Detection); }
    internal static void PrepareApplication(IProgress<InstallProgress> progress) { }
    internal static LocalState InstallSkill(string workspace) { return default(LocalState); }
    internal static List<string> InstallDesktop(Action<string> progress) { return default(List<string>); }
    internal static string Prompt(LocalState state, bool real) { return default(string); }
    internal static string GuidePath(LocalState state) { return default(string); }
    internal static void Open(string target) { }
    internal static void PlainPath(string path) { }
    internal static bool SamePath(string a, string b) { return false; }
  }
  internal sealed class InstallProgress { public int Percent; public string Detail = ""; }
  internal static class GalsaliaAi {
    internal const string Support = "support@galsalia.example";
    /// <summary>Base address of the website's services; GALSALIA_SERVICE_URL points it elsewhere.</summary>
    internal static string Service { get { string url = Environment.GetEnvironmentVariable("GALSALIA_SERVICE_URL"); return (string.IsNullOrEmpty(url) ? "https://galsalia.example" : url).TrimEnd('/'); } }
  }
}
