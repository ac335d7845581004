/*
 * Checks the desktop integration as it runs under Mono. This covers the shortcut repair and its
 * message, opening the program folder, exit and uninstall, and the entries EnsureWindows writes,
 * including the per-user uninstall key and the record. The uninstall test first places an
 * assistant executable and a user skill, so it can check that removal keeps the user's guide, the
 * skill and its backup. Settings reaches the settings page that holds the repair and uninstall
 * buttons through the product center.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CalraDex.Tests {
  public class WindowsTests {
    /// <summary>
    /// Per-user uninstall key under HKEY_CURRENT_USER, which install writes and uninstall must
    /// remove.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Galsalia";
    static string Desktop { get { return Path.Combine(TestHome.Path, "Desktop", "Galsalia.lnk"); } }

    static MainWindow Settings() {
      MainWindow w = Ui.Open(true);
      Ui.Click(w, "产品中心");
      Ui.WaitFor(() => Ui.Find<Button>(w, "应用设置") != null, "the product center");
      Ui.Click(w, "应用设置");
      Ui.WaitFor(() => Ui.Shows(w, "修复桌面入口"), "the settings page");
      return w;
    }

    [Fact] public void RepairBringsBackTheDesktopShortcutAndOpensTheProgramFolder() {
      TestHome.Clean();
      // An empty delegate is passed as the progress callback.
      Engine.InstallDesktop(delegate { });
      MainWindow w = Settings();
      File.Delete(Desktop);
      // Posted so the modal message can open while the test thread waits for it.
      Ui.Run(() => w.BeginInvoke((Action)(() => Ui.Find<Button>(w, "修复桌面入口").PerformClick())));
      Form box = null;
      Ui.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainWindow) && f.Visible && f.Text == "Galsalia")) != null, "the repair message");
      // The message text is gathered by joining every non-public string field of the box, so no
      // field name is needed.
      string said = Ui.Run(() => string.Join("|", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(x => x.GetValue(box) as string)));
      Ui.Run(() => box.Close());
      Assert.True(File.Exists(Desktop));
      // Mono has no Start-menu folder: that shortcut is listed, the desktop one is not.
      Assert.Contains("未能创建开始菜单入口", said);
      Assert.DoesNotContain("桌面入口：", said);
      Ui.Click(w, "打开程序位置");
      // The test's desktop opener logs each target, so the program folder must appear in that log.
      Ui.WaitFor(() => TestHome.Opened().Contains(Engine.AppDir), "the program folder to open");
      Ui.Close(w);
    }

    [Fact] public void ExitAndUninstallRemovesTheProgramAndKeepsTheUsersFiles() {
      TestHome.Clean();
      string assistant = Path.Combine(TestHome.Path, ".local", "share", "Programs", "WorkBuddy", "WorkBuddy.exe"), skill = Path.Combine(TestHome.Path, ".workbuddy", "skills", "galsalia-foreign-trade");
      Directory.CreateDirectory(Path.GetDirectoryName(assistant)); File.Copy(Environment.GetEnvironmentVariable("GALSALIA_WORKBUDDY"), assistant);
      // A user skill at 0.4.1 with its own content. Installing over it makes a backup, which must
      // survive the uninstall.
      Directory.CreateDirectory(skill); File.WriteAllText(Path.Combine(skill, "SKILL.md"), "---\nname: galsalia-foreign-trade\nversion: 0.4.1\n---\nmine\n");
      Engine.InstallDesktop(delegate { });
      LocalState state = Engine.InstallSkill(Path.Combine(TestHome.Path, "Galsalia", "客户资料"));
      MainWindow w = Settings();
      Ui.Click(w, "退出并卸载");
      Ui.WaitFor(() => w.IsDisposed, "the app to exit");
      // The started uninstaller waits for this (test) process, so it is stopped; the removal is run as the uninstall entry runs it.
      Assistant.Stop(WindowsIntegration.Uninstaller);
      // The uninstaller is run directly, without the shell, and given a minute to finish.
      using (Process uninstall = Process.Start(new ProcessStartInfo(WindowsIntegration.Uninstaller) { UseShellExecute = false })) Assert.True(uninstall.WaitForExit(60000));
      Assert.False(Directory.Exists(Engine.AppDir) || File.Exists(Desktop) || File.Exists(WindowsIntegration.Uninstaller));
      Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
      Assert.Null(WindowsIntegration.ReadRecord());
      Assert.True(File.Exists(Engine.GuidePath(state)) && File.Exists(Path.Combine(skill, "SKILL.md")) && File.Exists(Path.Combine(state.LastSkillBackupPath, "SKILL.md")));
    }

    [Fact] public void EntriesRecordAndWorkerRules() {
      TestHome.Clean();
      Assert.False(WindowsIntegration.Installed());
      // An entry that cannot be made is a warning line; the rest are still made.
      File.WriteAllText(Path.Combine(TestHome.Path, "Desktop"), "");
      var warnings = WindowsIntegration.EnsureWindows(new Progress<InstallProgress>());
      // Two warnings come back, and the desktop one comes first.
      Assert.Equal(2, warnings.Count);
      Assert.StartsWith("未能创建桌面入口", warnings[0]);
      Assert.Equal(Engine.AppDir, WindowsIntegration.ReadRecord().AppRoot);
      // Installed still reads false even though the record, the key and the uninstaller were
      // written.
      Assert.False(WindowsIntegration.Installed());
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) Assert.Equal("\"" + WindowsIntegration.Uninstaller + "\"", key.GetValue("UninstallString"));
      Assert.True(File.Exists(WindowsIntegration.Uninstaller));
      // The shortcut starts the app (--app), not the installer, at AppExe.
      File.Delete(Path.Combine(TestHome.Path, "Desktop"));
      Assert.DoesNotContain(WindowsIntegration.RepairShortcuts(), x => x.Contains("桌面"));
      byte[] link = File.ReadAllBytes(Desktop);
      // The bytes are decoded as UTF-16 from both an odd and an even offset, so a path is found
      // whichever byte boundary it starts on.
      string wide = Encoding.Unicode.GetString(link, 1, link.Length - 1) + Encoding.Unicode.GetString(link);
      Assert.True(link[0] == 0x4C && wide.Contains(WindowsIntegration.AppExe) && wide.Contains("--app"));
      // The worker answers only its own invocation, and writes only into a Program Files root.
      Assert.False(ProgramFilesDeployment.HandleWorker(new string[0]) || ProgramFilesDeployment.HandleWorker(new[] { "--app" }) || ProgramFilesDeployment.HandleWorker(new[] { "--wait-for-pid", "1" }));
      string elsewhere = Path.Combine(TestHome.Path, "elsewhere");
      // For its own switch it reports the call as handled, yet it creates nothing at a target
      // outside a Program Files root.
      Assert.True(ProgramFilesDeployment.HandleWorker(new[] { "--program-files-worker", elsewhere }));
      Assert.False(Directory.Exists(elsewhere));
    }
  }
}
