using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalraDex {
  /// <summary>What makes the installed program a Windows application: its shortcuts, its entry among the installed apps, and the record of where it lives.</summary>
  internal static class WindowsIntegration {
    // The name the program runs under is the one Engine.PrepareApplication copies into the program folder.
    internal static string ExeName { get { return Path.GetFileName(typeof(WindowsIntegration).Assembly.Location); } }
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Galsalia";
    internal static string AppExe { get { return Path.Combine(Engine.AppDir, ExeName); } }
    /// <summary>A copy of the program kept outside the program folder, so it can delete that folder.</summary>
    internal static string Uninstaller { get { return Path.Combine(Engine.DataDir, "uninstall", "Galsalia.exe"); } }
    static string RecordPath { get { return Path.Combine(Engine.DataDir, "installation.json"); } }

    /// <summary>Records the installation, then makes its entries; an entry that cannot be made is a warning line, not a failure.</summary>
    internal static List<string> EnsureWindows(IProgress<InstallProgress> progress) {
      Report(progress, 90, "正在登记 Galsalia…");
      // The record is not an entry: without it the next start would not find the program root, so its failure stops the install.
      Directory.CreateDirectory(Engine.DataDir);
      File.WriteAllText(RecordPath, Engine.Json.Serialize(new InstallationRecord { AppRoot = Engine.AppDir }), Engine.Utf8);
      var warnings = new List<string>();
      Make(warnings, "卸载入口", delegate {
        Directory.CreateDirectory(Path.GetDirectoryName(Uninstaller));
        File.Copy(typeof(WindowsIntegration).Assembly.Location, Uninstaller, true);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
          key.SetValue("DisplayName", "Galsalia"); key.SetValue("DisplayVersion", Engine.AppVersion); key.SetValue("Publisher", "Galsalia");
          key.SetValue("DisplayIcon", AppExe); key.SetValue("InstallLocation", Engine.AppDir); key.SetValue("UninstallString", "\"" + Uninstaller + "\"");
          key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
      });
      Report(progress, 95, "正在创建桌面与开始菜单入口…");
      warnings.AddRange(RepairShortcuts());
      Report(progress, 100, "桌面入口已准备好。");
      return warnings;
    }

    /// <summary>Makes the desktop and Start-menu shortcuts again; returns one line per shortcut it could not make.</summary>
    internal static List<string> RepairShortcuts() {
      var warnings = new List<string>();
      Make(warnings, "桌面入口", delegate { Shortcut(Environment.SpecialFolder.DesktopDirectory, true); });
      Make(warnings, "开始菜单入口", delegate { Shortcut(Environment.SpecialFolder.Programs, true); });
      return warnings;
    }

    internal static bool Installed() { return ReadRecord() != null && File.Exists(AppExe); }
    internal static InstallationRecord ReadRecord() { return File.Exists(RecordPath) ? Engine.Json.Deserialize<InstallationRecord>(File.ReadAllText(RecordPath, Engine.Utf8)) : null; }

    /// <summary>
    /// True when this process is the uninstaller copy; it has then removed the program folder, the
    /// shortcuts, the uninstall entry and the record. Program.Main asks once any --wait-for-pid
    /// wait is over. The workspace, the assistant's skill, the backups and the program's data stay.
    /// </summary>
    internal static bool ActAsUninstaller() {
      if (!Engine.SamePath(typeof(WindowsIntegration).Assembly.Location, Uninstaller)) return false;
      InstallationRecord record = ReadRecord();
      try {
        // The program folder goes first: it is what fails while the app still runs, and then
        // everything else stays for a retry.
        string root = record != null ? record.AppRoot : Engine.AppDir;
        if (Directory.Exists(root)) Directory.Delete(root, true);
        foreach (string link in new[] { Shortcut(Environment.SpecialFolder.DesktopDirectory, false), Shortcut(Environment.SpecialFolder.Programs, false) })
          if (link != null) File.Delete(link);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        File.Delete(RecordPath);
      } catch (Exception x) { MessageBox.Show("Galsalia 未能完全卸载：" + x.Message + "\r\n请退出 Galsalia 后重试。", "Galsalia"); return true; }
      string own = Path.GetDirectoryName(Uninstaller);
      // Windows keeps a running program's file locked, so there its folder goes just after this process ends.
      try { Directory.Delete(own, true); }
      catch (Exception) { Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"Start-Sleep 2; Remove-Item -Recurse -Force -LiteralPath '" + own.Replace("'", "''") + "'\"") { UseShellExecute = false, CreateNoWindow = true }); }
      return true;
    }

    static void Report(IProgress<InstallProgress> progress, int percent, string detail) { progress.Report(new InstallProgress { Percent = percent, Detail = detail }); }
    static void Make(List<string> warnings, string entry, Action make) {
      try { make(); } catch (Exception x) { warnings.Add("未能创建" + entry + "：" + x.Message); }
    }

    /// <summary>The Galsalia shortcut's path in a shell folder, written to AppExe --app when asked; null when the system has no such folder.</summary>
    static string Shortcut(Environment.SpecialFolder folder, bool write) {
      string dir = Environment.GetFolderPath(folder);
      if (dir == "") { if (write) throw new DirectoryNotFoundException("此系统没有这个文件夹。"); return null; }
      string link = Path.Combine(dir, "Galsalia.lnk");
      if (write) { Directory.CreateDirectory(dir); File.WriteAllBytes(link, ShellLink(AppExe, Engine.AppDir, "--app")); }
      return link;
    }

    /// <summary>
    /// The Shell Link format's minimal form (no COM here): the header, LinkInfo with the local base
    /// path, then the working folder and arguments, since without --app the program is the installer.
    /// </summary>
    static byte[] ShellLink(string target, string folder, string arguments) {
      using (var data = new MemoryStream())
      using (var w = new BinaryWriter(data)) {
        // Header: size, the shell link class id, flags HasLinkInfo|HasWorkingDir|HasArguments|IsUnicode,
        // zero attributes, times, size and icon, SW_SHOWNORMAL, no hotkey.
        w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); w.Write(0x02 | 0x10 | 0x20 | 0x80);
        w.Write(new byte[36]); w.Write(1); w.Write(new byte[12]);
        // LinkInfo: a 0x24 header (it carries the Unicode offsets, for paths outside the ANSI code
        // page), a VolumeID of a fixed drive with an empty label, then the base path and an empty
        // suffix, in ANSI and in Unicode.
        byte[] ansi = Encoding.Default.GetBytes(target + "\0"), wide = Encoding.Unicode.GetBytes(target + "\0");
        int path = 0x24 + 17, suffix = path + ansi.Length, widePath = suffix + 1, wideSuffix = widePath + wide.Length;
        w.Write(wideSuffix + 2); w.Write(0x24); w.Write(1);
        w.Write(0x24); w.Write(path); w.Write(0); w.Write(suffix); w.Write(widePath); w.Write(wideSuffix);
        w.Write(17); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
        w.Write(ansi); w.Write((byte)0); w.Write(wide); w.Write((short)0);
        // StringData, counted UTF-16, then the terminal block.
        foreach (string text in new[] { folder, arguments }) { w.Write((ushort)text.Length); w.Write(Encoding.Unicode.GetBytes(text)); }
        w.Write(0);
        return data.ToArray();
      }
    }
  }

  internal sealed class InstallationRecord { public string AppRoot = ""; }

  internal static class RuntimeSupport {
    /// <summary>Lets .NET Framework 4.8 take paths past 260 characters, as customer folders can be deep.</summary>
    internal static void EnableModernPaths() {
      AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
      AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    }
  }

  /// <summary>Program Files (and its 32-bit twin) is writable only by an elevated process. Under Mono neither maps to a folder.</summary>
  internal static class ProgramFilesAccess {
    static IEnumerable<string> Roots() { return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }.Select(Environment.GetFolderPath).Where(x => x != ""); }
    /// <summary>A program's own root directly inside Program Files, such as Program Files\Galsalia.</summary>
    internal static bool IsRoot(string path) { string parent = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar)); return parent != null && Roots().Any(r => Engine.SamePath(parent, r)); }
    internal static bool IsApplicationPath(string path) {
      string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      return Roots().Any(r => full.StartsWith(Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>Throws unless this process runs elevated, checked without writing anything there.</summary>
    internal static void AssertProtected(string path) {
      using (WindowsIdentity user = WindowsIdentity.GetCurrent())
        if (!new WindowsPrincipal(user).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("写入 " + path + " 需要管理员权限。");
    }
  }

  /// <summary>
  /// Puts the program into a Program Files root through an elevated copy of itself (the worker),
  /// so the user's own process never needs to write there.
  /// </summary>
  internal static class ProgramFilesDeployment {
    const string Worker = "--program-files-worker";
    // Present while the worker copies, so a half-written root is never taken as ready.
    const string Pending = ".deploying";

    /// <summary>Starts the worker elevated for a Program Files root and waits; throws when it is refused or leaves the root unready.</summary>
    internal static void Deploy(string root) {
      using (Process worker = Process.Start(new ProcessStartInfo(typeof(ProgramFilesDeployment).Assembly.Location, Worker + " \"" + root + "\"") { UseShellExecute = true, Verb = "runas" })) {
        worker.WaitForExit();
        if (worker.ExitCode != 0 || !Ready(root)) throw new UnauthorizedAccessException("未能把 Galsalia 写入 " + root + "。");
      }
    }

    /// <summary>Handles "--program-files-worker ROOT": copies this program's files into ROOT when it is a Program Files root.</summary>
    internal static bool HandleWorker(string[] args) {
      if (args.Length != 2 || args[0] != Worker) return false;
      if (!ProgramFilesAccess.IsRoot(args[1])) return true;
      string mark = Path.Combine(args[1], Pending);
      Directory.CreateDirectory(args[1]); File.WriteAllText(mark, Engine.AppVersion);
      Engine.CopyProgram(Path.GetDirectoryName(typeof(ProgramFilesDeployment).Assembly.Location), args[1]);
      File.Delete(mark);
      return true;
    }

    internal static bool FilesReady() { return Ready(Engine.ProgramRoot); }
    static bool Ready(string root) { return File.Exists(Path.Combine(root, WindowsIntegration.ExeName)) && !File.Exists(Path.Combine(root, Pending)); }
  }
}
