/*
 * Drives the product center through a real window on the shared UI thread, then checks the
 * inventory rules directly on the service. The window tests cover install, update, repair,
 * automatic updates and the links to app updates and settings. Each test empties the home, calls
 * Assistant.Place and may deploy a skill of a chosen version before opening the page, so what the
 * page offers follows from that prepared state. Products brings a window to the page, Answer posts
 * a click and replies to the message box it raises, and Deployed spots the finished state by its
 * label. Each window test disposes its window in a finally block, so a failed assertion does not
 * leave it open for the next test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests {
  public class ProductCenterTests {
    /// <summary>
    /// Folder under the test home that the repair and inventory tests install the skill into. It is
    /// recomputed on each read, so it follows HOME.
    /// </summary>
    static string Workspace { get { return Path.Combine(TestHome.Path, "ws"); } }
    /// <summary>
    /// Opens a new app-mode window when none is given, otherwise reuses w, then clicks the product
    /// center and waits for its "更多产品" text. Returning the window lets a test call it again after a
    /// change to refresh what the page shows.
    /// </summary>
    static MainWindow Products(MainWindow w = null) {
      w = w ?? Ui.Open(true);
      Ui.Click(w, "产品中心");
      Ui.WaitFor(() => Ui.Shows(w, "更多产品"), "the product center");
      return w;
    }
    /// <summary>Clicks, then answers the message box the click shows after checking what it asks (the click is posted: the box may open before it returns).</summary>
    static void Answer(MainWindow w, string click, string question, string button) {
      // BeginInvoke queues the click and returns at once. A plain PerformClick inside Ui.Run would
      // keep Invoke from returning until the modal box closed, so the wait below could never run.
      Ui.Run(() => w.BeginInvoke(new Action(() => Ui.Find<Button>(w, click).PerformClick())));
      Form box = null;
      // The box is taken as the first visible open form that is not a MainWindow. It is assigned
      // inside the condition, so it holds that form once the wait ends.
      Ui.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainWindow) && f.Visible)) != null, "the question");
      // The message is read on the UI thread from the box's non-public msgbox_text field through
      // reflection. Contains lets the expected question be a fragment of the full text.
      Assert.Contains(question, Ui.Run(() => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box)));
      Ui.Click(box, button);
    }
    /// <summary>
    /// The page counts as deployed once a visible control shows exactly the V0.4.3 label, the
    /// version the other tests use as the package's own.
    /// </summary>
    static bool Deployed(MainWindow w) { return Ui.All(w).Any(c => c.Visible && c.Text == "V0.4.3 · 已部署"); }

    [Fact]
    public void OneClickInstallDeploysTheSkill() {
      // With no skill yet, the page must offer the one-click install. Afterwards the detected
      // skill must match the packaged content, not just show the label.
      TestHome.Clean(); Assistant.Place();
      MainWindow w = Products();
      try {
        Assert.True(Ui.Shows(w, "尚未部署技能"));
        Ui.Click(w, "一键安装");
        Ui.WaitFor(() => Deployed(w), "the deployed skill");
        Assert.True(Engine.InspectSkill(Engine.Detect()).SameContent);
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void AnOlderSkillIsUpdated() {
      // A deployed 0.4.2 is older than the packaged 0.4.3, so the page offers an update rather
      // than an install or a repair.
      TestHome.Clean(); Assistant.Place(); Assistant.Deploy("0.4.2", true);
      MainWindow w = Products();
      try {
        Assert.True(Ui.Shows(w, "有更新：V0.4.3"));
        Ui.Click(w, "更新到 V0.4.3");
        Ui.WaitFor(() => Deployed(w), "the update");
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void AChangedSkillIsRepairedAfterConsentAndANewerOneIsKeptUnlessConfirmed() {
      // Appending to the installed manifest changes the content but keeps the version, and the
      // page reports that as needing a check.
      TestHome.Clean(); Assistant.Place(); Engine.InstallSkill(Workspace); File.AppendAllText(Assistant.Manifest, "mine");
      MainWindow w = Products();
      try {
        Assert.True(Ui.Shows(w, "本机文件需要检查"));
        Answer(w, "检查并修复", "已有同名技能需要确认", "OK");
        Ui.WaitFor(() => Deployed(w), "the repair");
        // The repair keeps the user's edit: the SKILL.md in the backup recorded in the state still
        // ends with the appended text.
        Assert.EndsWith("mine", File.ReadAllText(Path.Combine(Engine.LoadState().LastSkillBackupPath, "SKILL.md")));
        // A newer 0.5.0 then replaces it, and Products(w) makes the page read the new state.
        // Cancelling the downgrade question must leave 0.5.0 in place.
        Assistant.Deploy("0.5.0", true);
        Products(w);
        Assert.True(Ui.Shows(w, "当前技能比本安装包更新，已继续保留"));
        Answer(w, "检查并修复", "当前技能比本安装包更新", "Cancel");
        Assert.Contains("version: 0.5.0", File.ReadAllText(Assistant.Manifest));
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void AutomaticUpdatesAreSavedAndNeverReplaceASkillThatNeedsConsent() {
      TestHome.Clean(); Assistant.Place(); Assistant.Deploy("0.4.2", true);
      MainWindow w = Products();
      try {
        // Checking the box saves the setting and also updates the older skill straight away.
        Ui.Run(() => Ui.Find<CheckBox>(w, "有技能更新时自动安装").Checked = true);
        Ui.WaitFor(() => Deployed(w), "the update on switching it on");
        Assert.True(ProductCenterService.AutomaticSkillUpdates);
      } finally { Ui.Close(w); }
      // Second phase: with 0.4.2 deployed again, the saved setting alone makes a new window update
      // the skill at start.
      Assistant.Deploy("0.4.2", true);
      w = Ui.Open(true);
      // Read while the update may be rewriting the folder.
      try { Ui.WaitFor(() => { try { return Engine.InspectSkill(Engine.Detect()).SameContent; } catch (IOException) { return false; } }, "the update at start"); } finally { Ui.Close(w); }
      // Third phase: a skill deployed with false, which the inventory test shows cannot be updated
      // automatically. The private update method is invoked directly, and once its task completes
      // the manifest must still say 0.4.2.
      Assistant.Deploy("0.4.2", false);
      w = Ui.Open(true);
      try {
        // The Task returned through reflection is kept so the wait below can poll its completion.
        Task run = Ui.Run(() => (Task)typeof(MainWindow).GetMethod("TryAutomaticSkillUpdate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null));
        Ui.WaitFor(() => run.IsCompleted, "the automatic update");
        Assert.Contains("version: 0.4.2", File.ReadAllText(Assistant.Manifest));
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void AppManagementOpensUpdatesAndSettings() {
      TestHome.Clean();
      MainWindow w = Products();
      try {
        Ui.Click(w, "版本与更新");
        Assert.True(Ui.Shows(w, "APPLICATION UPDATES"));
        Products(w);
        Ui.Click(w, "应用设置");
        Assert.True(Ui.Shows(w, "应用设置。"));
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void TheDesktopPreviewDrawsEachPageAtTheGivenScale() {
      TestHome.Clean();
      MainWindow w = Ui.Open(true);
      try {
        var area = new Rectangle(0, 0, 1280, 680);
        // Each entry is the page name passed to RenderDesktopPreview and, after the bar, a text
        // that page must show.
        foreach (string page in new[] { "products-new|尚未部署技能", "products-update|有更新：V0.4.3", "products-modified|本机文件需要检查", "settings|应用设置。", "updates|APPLICATION UPDATES", "about|ABOUT GALSALIA", "account|YOUR ACCOUNT", "home|YOUR WORKSPACE" }) {
          string[] p = page.Split('|');
          Ui.Run(() => w.RenderDesktopPreview(144, area, p[0]));
          Assert.True(Ui.Shows(w, p[1]), p[0]);
          // 144 dpi scales text up, and the window keeps within the work area's width (under Mono the
          // missing window manager's borders are counted into the minimum height).
          Assert.True(Ui.Run(() => w.Font.Size > 13.4f && w.Width <= area.Width - 24), p[0]);
        }
      } finally { Ui.Close(w); }
    }

    [Fact]
    public void TheInventoryRules() {
      // The delegates keep the checks below short; each read() takes a fresh inventory of what is
      // on disk now.
      Func<ProductInventory> read = ProductCenterService.Read;
      Func<ProductInventory, bool> auto = ProductCenterService.CanAutomaticallyUpdate;
      TestHome.Clean(); Assistant.Place();
      ProductInventory none = read();
      // With the assistant placed but no skill, nothing counts as installed, updatable or
      // repairable, and automatic update is refused.
      Assert.False(none.Installed || none.UpdateAvailable || none.RepairNeeded || auto(none));
      Engine.InstallSkill(Workspace);
      ProductInventory same = read();
      Assert.True(same.Installed && !same.UpdateAvailable && !same.RepairNeeded && same.Version == "0.4.3");
      Assistant.Deploy("0.4.2", true);
      ProductInventory older = read();
      Assert.True(older.UpdateAvailable && !older.RepairNeeded && auto(older));
      Assistant.Deploy("0.4.2", false);
      ProductInventory touched = read();
      // A 0.4.2 deployed with false still offers an update, but not an automatic one.
      Assert.True(touched.UpdateAvailable && !auto(touched));
      Assistant.Deploy("0.4.3", true); File.AppendAllText(Assistant.Manifest, "mine");
      ProductInventory changed = read();
      // Same version with changed content needs repair, and is neither an update nor a downgrade.
      Assert.True(changed.RepairNeeded && !changed.UpdateAvailable && !changed.Assessment.Downgrade);
      Assistant.Deploy("0.5.0", true);
      ProductInventory newer = read();
      // A local skill newer than the package needs repair, counts as a downgrade and is not
      // updated automatically.
      Assert.True(newer.RepairNeeded && newer.Assessment.Downgrade && !newer.UpdateAvailable && !auto(newer));
      // With the assistant's executable deleted, an update is still offered, but not
      // automatically.
      Assistant.Deploy("0.4.2", true); File.Delete(Assistant.Exe);
      ProductInventory gone = read();
      Assert.True(gone.UpdateAvailable && !auto(gone));
      // The choice cannot be saved: the setter says so and the old value stays.
      Directory.CreateDirectory(Path.Combine(Engine.DataDir, "settings.json"));
      Assert.ThrowsAny<Exception>(() => ProductCenterService.AutomaticSkillUpdates = true);
      Assert.False(ProductCenterService.AutomaticSkillUpdates);
    }
  }
}
