using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests {
  /// <summary>Application updates against the service stand-in, which the tests ask to publish a release folder.</summary>
  public class UpdateTests : IDisposable {
    static string Release { get { return Path.Combine(TestHome.Path, "release"); } }
    /// <summary>
    /// Current Unix time in whole seconds, used as the clock passed to VerifyEnvelope.
    /// </summary>
    static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }

    /// <summary>Publishes a copy of the program with a marker file as the given build.</summary>
    static void Publish(int build, string spoil = "") {
      Directory.CreateDirectory(Release);
      // The program file is this run's own assembly, copied under the name ProgramIn gives for the
      // release folder.
      File.Copy(typeof(MainWindow).Assembly.Location, ApplicationUpdates.ProgramIn(Release), true);
      File.WriteAllText(Path.Combine(Release, "marker.txt"), "build " + build);
      Post("publish", new { folder = Release, version = "0.1.0-preview." + build, build, notes = new[] { "工作台打开更快" }, spoil });
    }
    static void Post(string what, object body) {
      using (var client = new WebClient { Encoding = Encoding.UTF8 })
        client.UploadString(Environment.GetEnvironmentVariable("GALSALIA_SERVICE_URL") + "/api/desktop/updates/" + what, Engine.Json.Serialize(body));
    }
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so every test ends
    /// with the release unpublished.
    /// </summary>
    public void Dispose() { Post("unpublish", new { }); }

    static void HelpMenu(MainWindow window, string item) {
      // The help menu is a non-public ContextMenuStrip field, so the item is found by its exact
      // text and clicked on the UI thread.
      Ui.Run(delegate { Ui.Field<ContextMenuStrip>(window, "desktopHelpMenu").Items.OfType<ToolStripMenuItem>().First(x => x.Text == item).PerformClick(); });
    }
    /// <summary>The tray's 版本与更新 item: the Updates page without starting a check.</summary>
    static void TrayUpdates(MainWindow window) {
      // The tray item is created after the window shows, so the test waits for it before clicking.
      Ui.WaitFor(() => Ui.Field<ToolStripMenuItem>(window, "trayUpdate") != null, "the tray menu");
      Ui.Run(delegate { Ui.Field<ToolStripMenuItem>(window, "trayUpdate").PerformClick(); });
    }
    /// <summary>
    /// Automatic downloads are turned off before opening, so only the test's own clicks start a
    /// check.
    /// </summary>
    static MainWindow OpenWithoutAutomaticChecks() { ApplicationUpdates.AutomaticDownloads = false; return Ui.Open(true); }

    [Fact]
    public void CheckingFromTheHelpMenuPreparesTheNewerBuild() {
      TestHome.Clean();
      MainWindow window = OpenWithoutAutomaticChecks();
      try {
        HelpMenu(window, "检查更新");
        // Before anything is published, a check reports that the update service is not open yet.
        Ui.WaitFor(() => Ui.Shows(window, "更新服务尚未开放。当前版本可以继续使用。"), "no release");
        Publish(21);
        Ui.Click(window, "检查更新");
        Ui.WaitFor(() => Ui.Shows(window, "新版 0.1.0-preview.21 已准备好"), "the prepared release");
        Ui.Run(delegate {
          Assert.NotNull(Ui.Find<Button>(window, "产品中心 · 新"));
          Assert.NotNull(Ui.Find<Button>(window, "重启并更新"));
          Assert.True(Ui.Shows(window, "工作台打开更快"));
        });
        // Preparation left the build-21 files in the pending folder.
        Assert.Equal("build 21", File.ReadAllText(Path.Combine(ApplicationUpdates.PendingDir, "marker.txt")));
      } finally { Ui.Close(window); }
    }

    [Fact]
    public void RestartHandsOverToThePendingCopyWhichAppliesTheUpdate() {
      TestHome.Clean();
      Publish(21);
      MainWindow window = OpenWithoutAutomaticChecks();
      try {
        HelpMenu(window, "检查更新");
        Ui.WaitFor(() => Ui.Find<Button>(window, "重启并更新") != null, "the restart button");
        Ui.Click(window, "重启并更新");
        Ui.WaitFor(() => window.IsDisposed, "the app to exit");
      } finally { Ui.Close(window); }
      // The pending copy waits for this process; it is stopped here and its work done in-process.
      string[] args = null; int pid = 0;
      // Finds the pending copy by scanning /proc for a command line that contains --apply-update.
      // A process that ends between listing and reading raises IOException and is skipped.
      Ui.WaitFor(delegate {
        foreach (string proc in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0]))) {
          string[] cmd; try { cmd = File.ReadAllText(Path.Combine(proc, "cmdline")).Split('\0'); } catch (IOException) { continue; }
          if (cmd.Contains("--apply-update")) { args = cmd; pid = int.Parse(Path.GetFileName(proc)); }
        }
        return args != null;
      }, "the pending copy");
      // The process is killed so the copy is done instead by UpdateProgressWindow inside this
      // process, where its result can be checked.
      Process.GetProcessById(pid).Kill();
      Assert.Contains(ApplicationUpdates.ProgramIn(ApplicationUpdates.PendingDir), args);
      // The pending copy was told to wait for this process, the one that hosted the closed window.
      Assert.Equal(Process.GetCurrentProcess().Id.ToString(), args[Array.IndexOf(args, "--wait-for-pid") + 1]);
      Assert.Equal(ApplicationUpdates.PendingDir, args[Array.IndexOf(args, "--apply-update") + 1]);

      // UpdateProgressWindow does the copy the killed process would have done. The wait relies on
      // it disposing itself when finished.
      UpdateProgressWindow progress = Ui.Run(delegate { var w = new UpdateProgressWindow(ApplicationUpdates.PendingDir); w.Show(); return w; });
      Ui.WaitFor(() => progress.IsDisposed, "the copy", 30000);
      Assert.Equal("build 21", File.ReadAllText(Path.Combine(Engine.ProgramRoot, "marker.txt")));
      // LaunchPath names the program in the program root, the copy that would be started after the
      // update.
      Assert.Equal(ApplicationUpdates.ProgramIn(Engine.ProgramRoot), progress.LaunchPath);

      window = Ui.Open(true);
      try {
        TrayUpdates(window);
        Ui.Run(delegate {
          Assert.True(Ui.Shows(window, "已更新到 0.1.0-preview.21"));
          Assert.True(Ui.Shows(window, "当前版本更新内容"));
          Assert.True(Ui.Shows(window, "工作台打开更快"));
        });
        // Once the updated build's window has opened, ConfirmStartup returns an empty string.
        Assert.Equal("", ApplicationUpdates.ConfirmStartup());
      } finally { Ui.Close(window); }
    }

    [Fact]
    public void AutomaticDownloadsPrepareAtStartUntilSwitchedOff() {
      TestHome.Clean();
      Publish(21);
      MainWindow window = Ui.Open(true);
      try {
        // With automatic downloads at their default, the check at start marks the product center
        // button as new.
        Ui.WaitFor(() => Ui.Find<Button>(window, "产品中心 · 新") != null, "the background check");
        // The background check does not switch pages; the Updates page appears only after the tray
        // item is clicked.
        Assert.False(Ui.Run(() => Ui.Shows(window, "APPLICATION UPDATES")));
        TrayUpdates(window);
        Ui.Run(delegate {
          Assert.True(Ui.Shows(window, "APPLICATION UPDATES"));
          Assert.NotNull(Ui.Find<Button>(window, "重启并更新"));
          CheckBox automatic = Ui.Find<CheckBox>(window, "运行期间自动检查");
          Assert.True(automatic.Checked);
          // Unchecking the box must persist, as the static setting read after closing shows.
          automatic.Checked = false;
        });
      } finally { Ui.Close(window); }
      Assert.False(ApplicationUpdates.AutomaticDownloads);
      // Removing the pending folder lets the next start show whether a check still runs: three
      // seconds later nothing has been prepared.
      Directory.Delete(ApplicationUpdates.PendingDir, true);
      window = Ui.Open(true);
      try {
        System.Threading.Thread.Sleep(3000);
        Assert.False(Directory.Exists(ApplicationUpdates.PendingDir));
        TrayUpdates(window);
        Ui.Run(delegate { Assert.False(Ui.Find<CheckBox>(window, "运行期间自动检查").Checked); });
      } finally { Ui.Close(window); }
    }

    [Fact]
    public void EnvelopeNeedsTheSignatureANewerBuildAndAnUnexpiredDate() {
      TestHome.Clean();
      Publish(21);
      string document = ApplicationUpdates.ReadManifest();
      // VerifyEnvelope takes the running build and a time. Build 20 accepts release 21, builds 21
      // and 22 give null because it is not newer, and a time equal to ExpiresAt throws as expired.
      ApplicationRelease release = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 20, Now);
      Assert.Equal("0.1.0-preview.21", release.Version);
      Assert.Null(ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 21, Now));
      Assert.Null(ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 22, Now));
      Assert.Throws<InvalidDataException>(() => ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 20, release.ExpiresAt));
      // Republishing with a spoiled signature makes verification throw a CryptographicException.
      Publish(21, "signature");
      Assert.Throws<CryptographicException>(() => ApplicationUpdates.VerifyEnvelope(ApplicationUpdates.ReadManifest(), ApplicationUpdates.PublicKey, 20, Now));
    }

    [Fact]
    public void PackageWithAnotherHashLeavesNothingPrepared() {
      TestHome.Clean();
      Publish(21);
      // A valid build 21 is prepared first, so a pending folder exists before the spoiled build 22
      // arrives.
      ApplicationUpdates.Prepare(ApplicationUpdates.VerifyEnvelope(ApplicationUpdates.ReadManifest(), ApplicationUpdates.PublicKey, 20, Now), null);
      Publish(22, "package");
      ApplicationRelease spoiled = ApplicationUpdates.VerifyEnvelope(ApplicationUpdates.ReadManifest(), ApplicationUpdates.PublicKey, 20, Now);
      // A package whose hash does not match throws, and the earlier pending folder is gone as
      // well, so Launch has no program to start.
      Assert.Throws<InvalidDataException>(() => ApplicationUpdates.Prepare(spoiled, null));
      Assert.False(Directory.Exists(ApplicationUpdates.PendingDir));
      Assert.Throws<FileNotFoundException>(() => ApplicationUpdates.Launch(spoiled));
    }
  }
}
