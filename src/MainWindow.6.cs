using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalraDex {
  internal sealed partial class MainWindow : Form {
    private async Task CheckUpdates(bool manual) {
      // Re-entry is refused while a check or other busy work runs, and after the form is gone.
      if (checkingUpdate || busy || IsDisposed) return;
      checkingUpdate = true;
      updateMessage = "正在检查新版…";
      UpdateStatus();
      try {
        string document = await Task.Run(() => ApplicationUpdates.ReadManifest());
        if (document == null) { updateMessage = "更新服务尚未开放。当前版本可以继续使用。"; return; }
        // The envelope is checked against the embedded public key at the current Unix time in
        // seconds; the 20 is passed through as given. A null result means nothing newer is
        // available.
        ApplicationRelease release = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 20, (long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds);
        if (release == null) { updateMessage = "当前已是最新可用版本。"; return; }
        pendingRelease = release;
        // The ready flag is cleared before preparing, so a failed or cancelled Prepare never
        // leaves the restart button launching a half-prepared release.
        updateReady = false;
        await Task.Run(() => ApplicationUpdates.Prepare(release, null));
        updateReady = true;
        updateMessage = "新版 " + release.Version + " 已准备好，方便时重启即可。";
        SetUpdateBadge();
      } catch (OperationCanceledException) { }
      catch (Exception failure) { updateMessage = failure.Message; }
      finally { checkingUpdate = false; UpdateStatus(); if (!IsDisposed && (manual || updatesPage)) Updates(); }
    }

    private async void UpdateAction() {
      if (updateReady) {
        // Exit is allowed only after Launch returns; if Launch throws, the window stays open and
        // shows the message.
        try { ApplicationUpdates.Launch(pendingRelease); allowExit = true; Close(); } catch (Exception failure) { updateMessage = failure.Message; UpdateStatus(); }
        return;
      }
      await CheckUpdates(true);
    }

    private async Task ProductCenter() {
      // Each call takes a new request number so that a slower earlier read cannot overwrite the
      // view of a later one.
      int request = ++productRequest;
      Page("PRODUCT CENTER", "产品中心。", "查看已部署技能、获取更新，发现更多适合工作的产品。", false);
      productPage = true;
      Card("正在读取本机状态", "正在核对技能、版本与助手位置…");
      Actions("返回工作台", delegate { Workspace(); }, "", null, "");
      try {
        ProductInventory inventory = await Task.Run(ProductCenterService.Inspect);
        // Inspect runs off the UI thread; by the time it returns the user may have navigated away
        // or reopened the page, so only the newest request on a still-open product page may draw.
        if (IsDisposed || request != productRequest || !productPage) return;
        ProductCenterView(inventory);
      } catch (Exception failure) {
        if (IsDisposed || request != productRequest || !productPage) return;
        Page("PRODUCT CENTER", "产品中心。", "", false);
        productPage = true;
        Card("暂时无法读取", failure.Message);
        Actions("重新读取", async delegate { await ProductCenter(); }, "返回工作台", delegate { Workspace(); }, "");
      }
    }


    private void ProductCenterView(ProductInventory inventory) {
      if (inventory == null) return;
      Page("PRODUCT CENTER", "产品中心。", string.IsNullOrWhiteSpace(inventory.Sync.Message)?"":(string.IsNullOrWhiteSpace(inventory.Sync.Detail)?inventory.Sync.Message:inventory.Sync.Message + " " + inventory.Sync.Detail), false);
      productPage = true;
      bool reverting = false;
      CheckBox automatic = new CheckBox { AutoSize = true, Text = "自动更新技能", Checked = ProductCenterService.AutomaticSkillUpdates };
      automatic.CheckedChanged += async delegate {
        // Setting Checked back after a failure raises CheckedChanged again; the flag stops that
        // revert from persisting or updating a second time.
        if (reverting) return;
        try { ProductCenterService.AutomaticSkillUpdates = automatic.Checked; if (automatic.Checked) await TryAutomaticSkillUpdate(); }
        catch (Exception failure) { reverting = true; automatic.Checked = !automatic.Checked; reverting = false; MessageBox.Show(this, failure.Message, "Galsalia"); }
      };
      Card("企业技能", Product("get-galsalia-edition", "企业技能", "准备、精修、交付", inventory), delegate { Open(inventory.State.Workspace); }, inventory.Installed?"进入工作台":"获取", async delegate { if (inventory.Installed) await BeginUsing(); else await InstallStandardSkill(false); }, "");
      Card("More Skills", "Galsalia 会继续整理更多适合工作的技能。", delegate { Workspace(); }, "敬请期待", delegate { }, "");
      if (inventory.FutureSkills != null) for (int index = 0; index < inventory.FutureSkills.Count; index++) { ProductDefinition item = inventory.FutureSkills[index]; Card(item.Name, item.Detail, delegate { Workspace(); }, "敬请期待", delegate { }, ""); }
      productActions.Add(automatic);
      productActions.Add(ActionButton("返回工作台", delegate { Workspace(); }));
      productActions.Add(ActionButton("重新读取", async delegate { await ProductCenter(); }));
    }

    private async void RetryProductUpdate() {
      await InstallStandardSkill(false);
    }
    private async void InstallFromProduct() {
      await BeginUsing();
    }
    private async void InstallAfterRepair() {
      await InstallStandardSkill(false);
    }

    private async Task InstallStandardSkill(bool automatic) {
      // skillOperation serialises installs, so an automatic update and a click on the card cannot
      // run Engine.Install together.
      if (busy || skillOperation || IsDisposed) return;
      skillOperation = true;
      try { await InstallStandardSkillCore(automatic); } finally { skillOperation = false; }
    }
    private async Task InstallStandardSkillCore(bool automatic) {
      if (!IsDisposed) Progress(automatic?"正在自动更新技能…":"正在准备技能…");
      try {
        ProductInventory inventory = await Task.Run(ProductCenterService.Inspect);
        if (inventory.Assistant == AssistantKind.None) throw new InvalidDataException("安装 Galsalia 之前，请先安装 Codex 或 Claude。");
        // Only the "system" scope selects the system root; any other value, including none,
        // installs under the Codex root.
        string target = inventory.State.PreferredInstallScope == "system" ? ProductCenterService.SystemSkillRoot : ProductCenterService.CodexSkillRoot;
        // The progress callback arrives on a worker thread and is marshalled with BeginInvoke; the
        // labels are checked because the page may have been rebuilt meanwhile.
        LocalState state = await Task.Run(() => Engine.Install(target, inventory.Assistant, inventory.State, inventory.Assessment.RequiresConsent ? inventory.Assessment : null, message => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { if (productProgress != null && !productProgress.IsDisposed) productProgress.Text = message; if (footerHint != null && !footerHint.IsDisposed) footerHint.Text = message; })); }));
        ProductCenterService.UpdateRegistryState(state);
        ProductCenterService.SkillUpdatePrompted = false;
        if (!IsDisposed) { inventory = await Task.Run(ProductCenterService.Inspect); ProductCenterView(inventory); }
      } catch (Exception failure) {
        // On failure the page is reloaded and the prompt flag reset; automatic runs fail silently
        // without a dialog.
        if (!IsDisposed) { ProductCenterService.SkillUpdatePrompted = false; await ProductCenter(); }
        if (!automatic && !IsDisposed) MessageBox.Show(this, failure.Message, "Galsalia");
      }
    }
  }
}
