using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CalraDex {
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
    /// <summary>
    /// The workspace proposed for a chosen folder: its 客户资料 subfolder, unless the folder already
    /// is a workspace (so a reinstall pointed at the old one does not nest a new one inside it).
    /// </summary>
    internal static string ProposedWorkspace(string parent) {
      string full = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      return Path.GetFileName(full) == WorkspaceName || File.Exists(Path.Combine(full, Guide)) ? full : Path.Combine(full, WorkspaceName);
    }
    const string WorkspaceName = "客户资料", Guide = "01-开始实操.html", SkillName = "galsalia-foreign-trade";
    static string ReceiptPath { get { return Path.Combine(DataDir, "skill-receipt.json"); } }

    /// <summary>WorkBuddy installs per user; its skills live under the user profile, whether or not the program is there.</summary>
    internal static Detection Detect() {
      string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WorkBuddy", "WorkBuddy.exe");
      string skills = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".workbuddy", "skills");
      if (!File.Exists(exe)) return new Detection { Skills = skills, Detail = "未找到 WorkBuddy。可先安装 Galsalia，装好 WorkBuddy 后从应用内继续部署工作台。" };
      string version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
      return new Detection { CanInstall = true, Exe = exe, Version = version, Skills = skills, Source = "用户程序目录", Detail = "已找到 WorkBuddy " + version + "\r\n" + exe + "\r\n技能将部署到 " + Path.Combine(skills, SkillName) };
    }

    /// <summary>
    /// The bundled skill against the one deployed, file by file (SHA-256). Replacing it needs the
    /// user's consent when it is newer, or when it is not exactly what our receipt says we wrote
    /// (changed by hand, or another skill of the same name).
    /// </summary>
    internal static SkillAssessment InspectSkill(Detection detection) {
      string target = Path.Combine(detection.Skills, SkillName);
      Dictionary<string, string> bundle = Bundle("Skill").ToDictionary(x => x.Key, x => Hash(x.Value)), deployed = Deployed(target);
      var result = new SkillAssessment { Target = target, Files = deployed, Exists = deployed.Count > 0 };
      string manifest = Path.Combine(target, "SKILL.md");
      if (File.Exists(manifest)) { Match version = Regex.Match(File.ReadAllText(manifest, Utf8), @"^version:\s*[""']?([^""'\r\n]+)", RegexOptions.Multiline); if (version.Success) result.CurrentVersion = version.Groups[1].Value.Trim(); }
      result.ChangedFiles = bundle.Count(x => deployed.ContainsKey(x.Key) && deployed[x.Key] != x.Value);
      result.AddedFiles = bundle.Keys.Count(x => !deployed.ContainsKey(x));
      result.ExtraFiles = deployed.Keys.Count(x => !bundle.ContainsKey(x));
      result.SameContent = result.Exists && result.ChangedFiles + result.AddedFiles + result.ExtraFiles == 0;
      Version current; result.Downgrade = Version.TryParse(result.CurrentVersion, out current) && current > new Version(SkillVersion);
      SkillReceipt receipt = File.Exists(ReceiptPath) ? Json.Deserialize<SkillReceipt>(File.ReadAllText(ReceiptPath, Utf8)) : null;
      bool ours = receipt != null && SamePath(receipt.Target, target) && receipt.Files.Count == deployed.Count && !receipt.Files.Except(deployed).Any();
      result.RequiresConsent = result.Exists && !result.SameContent && (result.Downgrade || !ours);
      return result;
    }

    /// <summary>
    /// The one install of the skill and workspace: backs a differing skill up outside the skills
    /// folder, writes the bundle and its receipt, adds the starter files the workspace lacks and
    /// saves the state. Throws when the skill needs consent that was not given.
    /// </summary>
    internal static LocalState Install(string workspace, Detection detection, LocalState old, SkillAssessment approved, Action<string> progress) {
      PlainPath(workspace);
      if (!detection.CanInstall) throw new InvalidOperationException("未找到 WorkBuddy，暂时无法部署工作台。");
      SkillAssessment current = InspectSkill(detection);
      if (current.RequiresConsent && approved == null) throw new InvalidOperationException(current.Downgrade ? "现有技能版本更新，请先确认备份并回退。" : "已有同名技能，请先确认完整备份原技能。");
      LocalState state = old ?? new LocalState();
      if (current.Exists && !current.SameContent) {
        progress("正在备份原技能…");
        // Outside the skills folder, or the assistant would load the backup as a second skill.
        state.LastSkillBackupPath = Path.Combine(DataDir, "skill-backups", SkillName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        CopyFolder(current.Target, state.LastSkillBackupPath);
        Directory.Delete(current.Target, true);
      }
      progress("正在写入外贸标准技能 V" + SkillVersion + "…");
      var receipt = new SkillReceipt { Target = current.Target, Version = SkillVersion, InstalledAt = DateTime.Now.ToString("s") };
      foreach (KeyValuePair<string, byte[]> file in Bundle("Skill")) { Write(current.Target, file.Key, file.Value); receipt.Files[file.Key] = Hash(file.Value); }
      Directory.CreateDirectory(DataDir);
      File.WriteAllText(ReceiptPath, Json.Serialize(receipt), Utf8);
      progress("正在准备客户资料工作区…");
      // Starter files only fill gaps: the user's own guide edits and reminders stay.
      foreach (KeyValuePair<string, byte[]> file in Bundle("Starter")) if (!File.Exists(Path.Combine(workspace, file.Key))) Write(workspace, file.Key, file.Value);
      state.AppVersion = AppVersion; state.ProductVersion = SkillVersion; state.Workspace = workspace; state.AssistantExe = detection.Exe; state.AssistantVersion = detection.Version;
      state.SkillPath = current.Target; state.SkillFilesInstalled = true; state.InstallationComplete = true; state.InstalledAt = receipt.InstalledAt;
      SaveState(state);
      return state;
    }

    /// <summary>The installer's full install: the program, then the skill into the workspace the state already records (else the chosen one).</summary>
    internal static Detection Prepare(string workspace, IProgress<InstallProgress> progress, bool confirmReplacement) {
      PrepareApplication(progress);
      Detection detection = Detect();
      LocalState old = LoadState();
      int percent = 40;
      Install(old != null && !string.IsNullOrEmpty(old.Workspace) ? old.Workspace : workspace, detection, old, confirmReplacement ? InspectSkill(detection) : null,
        delegate(string detail) { progress.Report(new InstallProgress { Percent = percent += 15, Detail = detail }); });
      return detection;
    }

    /// <summary>Copies the running program's own files into AppDir, unless it already runs from there.</summary>
    internal static void PrepareApplication(IProgress<InstallProgress> progress) {
      string running = Path.GetDirectoryName(typeof(Engine).Assembly.Location);
      if (!SamePath(running, AppDir)) {
        progress.Report(new InstallProgress { Percent = 5, Detail = "正在复制应用文件…" });
        // A Program Files root is written by the elevated worker; any other folder by this process.
        if (ProgramFilesAccess.IsRoot(AppDir)) ProgramFilesDeployment.Deploy(AppDir); else CopyProgram(running, AppDir);
      }
      progress.Report(new InstallProgress { Percent = 40, Detail = "应用文件已就绪。" });
    }

    /// <summary>The app's install of the skill: its callers have already asked for any consent the skill needs.</summary>
    internal static LocalState InstallSkill(string workspace) {
      Detection detection = Detect();
      return Install(workspace, detection, LoadState(), InspectSkill(detection), delegate { });
    }

    internal static List<string> InstallDesktop(Action<string> progress) {
      var reporter = new DetailReporter(progress);
      PrepareApplication(reporter);
      return WindowsIntegration.EnsureWindows(reporter);
    }
    sealed class DetailReporter : IProgress<InstallProgress> {
      readonly Action<string> say;
      internal DetailReporter(Action<string> say) { this.say = say; }
      public void Report(InstallProgress value) { say(value.Detail); }
    }

    /// <summary>The opening instruction the user pastes into a new assistant session.</summary>
    internal static string Prompt(LocalState state, bool real) {
      string start = "请使用外贸客户开发工作台（技能 V" + SkillVersion + "）。工作区：" + state.Workspace + "\r\n";
      return start + (real
        ? "我要开发一位真实客户：【公司名称或官网】。请先建档并完成背调，再给出开发策略、首封开发信和独立评分。资料保存在工作区里这位客户的文件夹，跟进事项写入 跟进提醒.json。"
        : "先用一位示例客户带我练习一遍：建档、背调、开发策略、首封开发信和独立评分。资料保存在工作区的“示例客户”文件夹。");
    }
    internal static string GuidePath(LocalState state) { return Path.Combine(state.Workspace, Guide); }

    internal static void Open(string target) {
      ProcessStartInfo start = new ProcessStartInfo(target) { UseShellExecute = true };
      // Mono's shell open is broken (mono/mono#19836): a program is started directly, anything
      // else goes to the desktop's opener.
      if (Type.GetType("Mono.Runtime") != null)
        start = target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? new ProcessStartInfo(target) { UseShellExecute = false } : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false };
      using (Process.Start(start)) { }
    }

    /// <summary>Throws unless the path is absolute on a local disk and already in its plain form (no relative parts, network share or device prefix).</summary>
    internal static void PlainPath(string path) {
      string full = null;
      try { if (!string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) && !path.StartsWith(@"\\") && !path.StartsWith("//")) full = Path.GetFullPath(path); } catch (Exception) { }
      if (full == null || Trim(full) != Trim(path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar))) throw new ArgumentException("“" + path + "”不是本机磁盘上的普通文件夹路径，请选择本机文件夹。");
    }
    internal static bool SamePath(string a, string b) {
      if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
      return string.Equals(Trim(Path.GetFullPath(a)), Trim(Path.GetFullPath(b)), Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
    static string Trim(string path) { return path.TrimEnd(Path.DirectorySeparatorChar); }

    /// <summary>Files embedded under a resource folder (Skill, Starter), by their path inside it with '/' separators.</summary>
    static Dictionary<string, byte[]> Bundle(string folder) {
      var files = new Dictionary<string, byte[]>();
      Assembly assembly = typeof(Engine).Assembly;
      foreach (string name in assembly.GetManifestResourceNames()) {
        string relative = name.Replace('\\', '/');
        if (!relative.StartsWith(folder + "/")) continue;
        using (Stream stream = assembly.GetManifestResourceStream(name)) using (var copy = new MemoryStream()) { stream.CopyTo(copy); files[relative.Substring(folder.Length + 1)] = copy.ToArray(); }
      }
      return files;
    }
    static Dictionary<string, string> Deployed(string target) {
      var files = new Dictionary<string, string>();
      if (Directory.Exists(target))
        foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories)) files[file.Substring(target.Length + 1).Replace(Path.DirectorySeparatorChar, '/')] = Hash(File.ReadAllBytes(file));
      return files;
    }
    internal static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    static void Write(string root, string relative, byte[] data) {
      string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, data);
    }
    internal static void CopyFolder(string from, string to) {
      Directory.CreateDirectory(to);
      foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
      foreach (string dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
    /// <summary>Copies the program file, the files named after it (its .config) and the user32 stand-in beside it; nothing else of the folder it runs from.</summary>
    internal static void CopyProgram(string from, string to) {
      Directory.CreateDirectory(to);
      foreach (string file in Directory.GetFiles(from)) {
        string name = Path.GetFileName(file);
        if (name.StartsWith(WindowsIntegration.ExeName, StringComparison.OrdinalIgnoreCase) || name == "libuser32.so") File.Copy(file, Path.Combine(to, name), true);
      }
    }
  }
  internal sealed class InstallProgress { public int Percent; public string Detail = ""; }
  internal static class GalsaliaAi {
    internal const string Support = "support@galsalia.example";
    /// <summary>Base address of the website's services; GALSALIA_SERVICE_URL points it elsewhere.</summary>
    internal static string Service { get { string url = Environment.GetEnvironmentVariable("GALSALIA_SERVICE_URL"); return (string.IsNullOrEmpty(url) ? "https://galsalia.example" : url).TrimEnd('/'); } }
  }
}
