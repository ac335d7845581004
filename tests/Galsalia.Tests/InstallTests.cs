using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests {
  /// <summary>The WorkBuddy stand-in and the skill as the tests put them in place.</summary>
  internal static class Assistant {
    internal static string Exe { get { return Path.Combine(TestHome.Path, ".local", "share", "Programs", "WorkBuddy", "WorkBuddy.exe"); } }
    internal static string Skill { get { return Path.Combine(TestHome.Path, ".workbuddy", "skills", "galsalia-foreign-trade"); } }
    internal static string Manifest { get { return Path.Combine(Skill, "SKILL.md"); } }
    internal static void Place() { Directory.CreateDirectory(Path.GetDirectoryName(Exe)); File.Copy(Environment.GetEnvironmentVariable("GALSALIA_WORKBUDDY"), Exe, true); }
    /// <summary>Our V0.4.3 deployed, then its SKILL.md relabelled; with the receipt updated it is an untouched skill of ours at that version.</summary>
    internal static void Deploy(string version, bool receipt) {
      // Installs our skill, whose SKILL.md says version 0.4.3, for a workspace under the test
      // home, then rewrites only that version line.
      Engine.InstallSkill(Path.Combine(TestHome.Path, "ws"));
      File.WriteAllText(Manifest, File.ReadAllText(Manifest).Replace("version: 0.4.3", "version: " + version));
      if (!receipt) return;
      string path = Path.Combine(Engine.DataDir, "skill-receipt.json");
      var saved = Engine.Json.Deserialize<SkillReceipt>(File.ReadAllText(path));
      // Replaces the receipt's hash for SKILL.md with the SHA-256 of the relabelled file, in
      // lowercase hex without dashes.
      using (SHA256 sha = SHA256.Create()) saved.Files["SKILL.md"] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Manifest))).Replace("-", "").ToLowerInvariant();
      File.WriteAllText(path, Engine.Json.Serialize(saved));
    }
    /// <summary>Processes whose command line names the marker (programs the test made the app start); they are ended.</summary>
    internal static int Stop(string marker) {
      // Each all-digit folder in /proc is a process id whose command line is matched as text. The
      // count returned is of processes found, whether or not the kill below succeeds.
      int[] found = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit) && Command(p).Contains(marker)).Select(int.Parse).ToArray();
      foreach (int pid in found) try { using (Process p = Process.GetProcessById(pid)) p.Kill(); } catch (Exception) { }
      return found.Length;
    }
    /// <summary>
    /// /proc cmdline separates arguments with NUL bytes; they become spaces so a marker spanning
    /// several arguments can match. An unreadable entry gives "" and never matches.
    /// </summary>
    static string Command(string pid) { try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' '); } catch (Exception) { return ""; } }
    /// <summary>
    /// The licence box must already be enabled before it is ticked.
    /// </summary>
    internal static void Agree(Form w) { Ui.Run(() => { CheckBox box = Ui.Find<CheckBox>(w, "我已阅读并同意使用许可"); Assert.True(box.Enabled); box.Checked = true; }); }
  }

  public class InstallTests {
    [Fact]
    public void InstallerBacksUpTheSameNamedSkillInstallsEverythingAndOpensTheApp() {
      TestHome.Clean(); Assistant.Place();
      // This is a same-named skill that is not ours; its last line, "someone else's", is what the
      // backup is checked for.
      Directory.CreateDirectory(Assistant.Skill); File.WriteAllText(Assistant.Manifest, "---\nname: galsalia-foreign-trade\n---\nsomeone else's");
      MainWindow w = Ui.Open(false);
      Ui.Click(w, "下一步");
      // With the assistant found, deploying the skill is ticked by default and the same-named
      // skill is flagged for backup.
      Assert.True(Ui.Shows(w, "已找到 WorkBuddy") && Ui.Shows(w, "已有同名技能，先备份再升级") && Ui.Run(() => Ui.Find<CheckBox>(w, "同时部署").Checked));
      Assistant.Agree(w);
      // Agreeing to the licence alone leaves the install button disabled until the full-backup
      // consent is ticked.
      Assert.False(Ui.Run(() => Ui.Find<Button>(w, "备份并安装").Enabled));
      Ui.Run(() => Ui.Find<CheckBox>(w, "我同意完整备份").Checked = true);
      // 16 << 20 bytes is 16 MiB of zeros in the skill folder, which the backup must copy.
      File.WriteAllBytes(Path.Combine(Assistant.Skill, "large.bin"), new byte[16 << 20]);
      Ui.Click(w, "备份并安装");
      // The install runs on a worker: the click returns while it still reads the large file.
      Assert.True(Engine.LoadState() == null && Ui.Shows(w, "INSTALLING"));
      Ui.WaitFor(() => Ui.Shows(w, "READY / 03"), "the ready page", 60000);
      LocalState state = Engine.LoadState();
      Assert.True(Ui.Shows(w, state.Workspace) && Ui.Shows(w, Engine.AppDir));
      Assert.True(File.Exists(WindowsIntegration.AppExe) && File.Exists(Path.Combine(state.Workspace, "01-开始实操.html")) && File.ReadAllText(Assistant.Manifest).Contains("version: 0.4.3"));
      Assert.Equal("someone else's", File.ReadAllText(Path.Combine(state.LastSkillBackupPath, "SKILL.md")).Split('\n').Last());
      Ui.Click(w, "完成并打开");
      Ui.WaitFor(() => w.IsDisposed, "the installer to close");
      // The started app waits on this test process's id; Stop finds it by that command line and
      // ends it.
      Ui.WaitFor(() => Assistant.Stop(WindowsIntegration.AppExe + " --app --wait-for-pid " + Process.GetCurrentProcess().Id) > 0, "the app to start");
    }

    [Fact]
    public void WithoutTheAssistantTheAppAloneInstalls() {
      TestHome.Clean();
      MainWindow w = Ui.Open(false);
      try {
        Ui.Click(w, "下一步");
        // With no assistant, the skill option is both unticked and disabled.
        Assert.True(Ui.Shows(w, "未找到 WorkBuddy") && Ui.Run(() => { CheckBox box = Ui.Find<CheckBox>(w, "同时部署"); return !box.Checked && !box.Enabled; }));
        // A file where the program folder goes fails the install; the retry starts over.
        Directory.CreateDirectory(Path.GetDirectoryName(Engine.AppDir)); File.WriteAllText(Engine.AppDir, "");
        Assistant.Agree(w);
        Ui.Click(w, "安装 Galsalia");
        Ui.WaitFor(() => Ui.Shows(w, "NEEDS ATTENTION"), "the failure", 60000);
        File.Delete(Engine.AppDir);
        Ui.Click(w, "重试安装");
        Assistant.Agree(w);
        // A user close during the install only hides the window; the installer closes once the install has ended and its notice shown.
        Ui.Run(delegate { Ui.Find<Button>(w, "安装 Galsalia").PerformClick(); w.Close(); Assert.False(w.Visible); });
        Ui.WaitFor(() => w.IsDisposed, "the installer to close", 60000);
        Assert.True(File.Exists(WindowsIntegration.AppExe) && Engine.LoadState() == null && !Directory.Exists(Assistant.Skill));
        // Only the program's own files, not the rest of the folder it ran from.
        Assert.Empty(Directory.GetFileSystemEntries(Engine.AppDir).Select(Path.GetFileName).Except(new[] { WindowsIntegration.ExeName, WindowsIntegration.ExeName + ".config", "libuser32.so" }));
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void InTheAppTheInstallPageDrawsInPlaceAndReturnsToTheWorkspace() {
      TestHome.Clean();
      MainWindow w = Ui.Open(true);
      try {
        Ui.Click(w, "开始使用");
        // Starting inside the app draws the install page in the same window, and it first reports
        // no assistant.
        Ui.WaitFor(() => Ui.Shows(w, "INSTALLATION / 02") && Ui.Shows(w, "未找到 WorkBuddy"), "the install page");
        Assistant.Place();
        Ui.Click(w, "重新检测");
        Assert.True(Ui.Shows(w, "已找到 WorkBuddy") && Ui.Run(() => Ui.Find<CheckBox>(w, "同时部署").Checked));
        Assistant.Agree(w);
        Ui.Click(w, "安装 Galsalia");
        Ui.WaitFor(() => Ui.Shows(w, "已安装，正在继续。"), "the ready page", 60000);
        Ui.Click(w, "开始使用");
        Assert.True(Ui.Shows(w, "YOUR WORKSPACE") && !Ui.Shows(w, "先准备你的工作区") && File.Exists(Assistant.Manifest));
        Assert.True(Ui.Run(() => Ui.Find<Button>(w, "打开工作区").Enabled));
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void BeginUsingInstallsTheSkillThenHandsThePromptToTheAssistant() {
      TestHome.Clean(); Assistant.Place();
      MainWindow w = Ui.Open(true);
      try {
        Ui.Click(w, "开始使用");
        Ui.WaitFor(() => Ui.Shows(w, "REAL WORK"), "the opening prompt");
        LocalState state = Engine.LoadState();
        string prompt = Ui.Run(() => Ui.All(w).OfType<TextBox>().First(t => t.Visible).Text);
        Assert.Contains(state.Workspace, prompt);
        Ui.Click(w, "复制并打开助手");
        Assert.Equal(prompt, Ui.Run(() => Clipboard.GetText()));
        Ui.WaitFor(() => Assistant.Stop(Assistant.Exe) > 0, "the assistant to start");
        Ui.Click(w, "使用指引");
        Ui.WaitFor(() => TestHome.Opened().Contains(Path.Combine(state.Workspace, "01-开始实操.html")), "the guide to open");
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void TheAssessmentAsksConsentOnlyForWhatIsNotOursAndTheBackupKeepsIt() {
      TestHome.Clean(); Assistant.Place();
      Detection d = Engine.Detect();
      Assert.False(Engine.InspectSkill(d).Exists);
      Func<Action, SkillAssessment> after = change => { TestHome.Clean(); Assistant.Place(); Engine.InstallSkill(Path.Combine(TestHome.Path, "ws")); change(); return Engine.InspectSkill(d); };
      SkillAssessment same = after(delegate { });
      Assert.True(same.SameContent && !same.RequiresConsent && same.CurrentVersion == "0.4.3");
      SkillAssessment changed = after(delegate { File.AppendAllText(Assistant.Manifest, "mine"); });
      // Appending to SKILL.md makes one changed file needing consent; it is no downgrade, as the
      // version line still reads 0.4.3.
      Assert.True(changed.ChangedFiles == 1 && changed.RequiresConsent && !changed.Downgrade);
      SkillAssessment added = after(delegate { File.WriteAllText(Path.Combine(Assistant.Skill, "notes.md"), "mine"); });
      // A file that is not ours counts as extra, not as changed, and also needs consent.
      Assert.True(added.ExtraFiles == 1 && added.ChangedFiles == 0 && added.RequiresConsent);
      SkillAssessment missing = after(delegate { File.Delete(Path.Combine(Assistant.Skill, "references", "stages.md")); });
      Assert.Equal(1, missing.AddedFiles);
      SkillAssessment older = after(() => Assistant.Deploy("0.4.2", true));
      // Relabelled 0.4.2 with a matching receipt, SKILL.md differs from the shipped one and counts
      // as one changed file, yet no consent is asked.
      Assert.True(older.ChangedFiles == 1 && !older.RequiresConsent && older.CurrentVersion == "0.4.2");
      SkillAssessment newer = after(() => Assistant.Deploy("0.5.0", true));
      // A 0.5.0 label is newer than the shipped 0.4.3, so installing would be a downgrade and asks
      // consent.
      Assert.True(newer.Downgrade && newer.RequiresConsent);
      // Consent not given: nothing moves. Given: the old skill is kept whole outside the skills folder.
      Assert.Throws<InvalidOperationException>(() => Engine.Install(Path.Combine(TestHome.Path, "ws"), d, null, null, delegate { }));
      // The 0.5.0 skill from the last case is still installed; passing its assessment as consent
      // lets the install proceed where null threw.
      LocalState state = Engine.Install(Path.Combine(TestHome.Path, "ws"), d, null, newer, delegate { });
      Assert.Contains("version: 0.5.0", File.ReadAllText(Path.Combine(state.LastSkillBackupPath, "SKILL.md")));
      Assert.True(File.Exists(Path.Combine(state.LastSkillBackupPath, "references", "stages.md")) && !state.LastSkillBackupPath.StartsWith(d.Skills));
      Assert.True(Engine.InspectSkill(d).SameContent);
    }

    [Fact]
    public void TheProposedWorkspaceAndPlainPaths() {
      string parent = Path.Combine(TestHome.Path, "资料");
      // A parent without a workspace gets 客户资料 appended; a path already ending in 客户资料 is kept.
      Assert.Equal(Path.Combine(parent, "客户资料"), Engine.ProposedWorkspace(parent));
      Assert.Equal(Path.Combine(parent, "客户资料"), Engine.ProposedWorkspace(Path.Combine(parent, "客户资料")));
      Directory.CreateDirectory(parent); File.WriteAllText(Path.Combine(parent, "01-开始实操.html"), "");
      // A folder already holding the guide file is proposed as it stands, with its trailing slash
      // dropped.
      Assert.Equal(parent, Engine.ProposedWorkspace(parent + "/"));
      Engine.PlainPath(parent);
      // Rejected inputs are null, empty, a relative name, a path with "..", and a path beginning
      // with two slashes.
      foreach (string bad in new[] { null, "", "客户资料", parent + "/../资料", "//server/share/客户资料" })
        Assert.Throws<ArgumentException>(() => Engine.PlainPath(bad));
    }
  }
}
