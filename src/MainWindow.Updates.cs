/*
 * Runs the window's update check and install flow, the product center page, and the skill install
 * entry points. CheckUpdates reads a manifest off the UI thread, verifies it and prepares the
 * release in the background, then stores it in pendingRelease and sets updateReady. UpdateAction
 * then either launches that prepared release and closes the window, or starts a manual check.
 * ProductCenter loads the inventory in the background and uses productRequest so that only the
 * latest request draws its result.
 */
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
      // A running check, other busy work or a disposed form makes the call return before any
      // status changes.
      if (checkingUpdate || busy || IsDisposed) return;
      checkingUpdate = true;
      updateMessage = "正在检查新版…";
      UpdateStatus();
      try {
        string document = await Task.Run(() => ApplicationUpdates.ReadManifest());
        if (document == null) { updateMessage = "更新服务尚未开放。当前版本可以继续使用。"; return; }
        // The last argument is the current Unix time in seconds, counted from the 1970 epoch in
        // UTC. A null result means no newer release.
        ApplicationRelease release = ApplicationUpdates.VerifyEnvelope(document, ApplicationUpdates.PublicKey, 20, (long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds);
        if (release == null) { updateMessage = "当前已是最新可用版本。"; return; }
        pendingRelease = release;
        // updateReady is cleared before Prepare runs, so UpdateAction cannot launch a release that
        // is still being prepared.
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
        // allowExit is set only after Launch succeeds, so a failed launch leaves the window open
        // and shows the error.
        try { ApplicationUpdates.Launch(pendingRelease); allowExit = true; Close(); } catch (Exception failure) { updateMessage = failure.Message; UpdateStatus(); }
        return;
      }
      await CheckUpdates(true);
    }

    private async Task ProductCenter() {
      // Each call takes a new number, and a slower earlier call that finishes later fails the
      // check below and draws nothing.
      int request = ++productRequest;
      Page("PRODUCT CENTER", "产品中心。", "查看已部署技能、获取更新，发现更多适合工作的产品。", false);
      productPage = true;
      Card("正在读取本机状态", "正在核对技能、版本与助手位置…");
      Actions("返回工作台", delegate { Home(); }, "", null, "");
      try {
        ProductInventory inventory = await Task.Run(ProductCenterService.Inspect);
        // Results are also dropped if the user has left the product page in the meantime.
        if (IsDisposed || request != productRequest || !productPage) return;
        ProductCenterView(inventory);
      } catch (Exception failure) {
        if (IsDisposed || request != productRequest || !productPage) return;
        Page("PRODUCT CENTER", "产品中心。", "", false);
        productPage = true;
        Card("暂时无法读取", failure.Message);
        Actions("重新读取", async delegate { await ProductCenter(); }, "返回工作台", delegate { Home(); }, "");
      }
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
      if (busy || skillOperation || IsDisposed) return;
      skillOperation = true;
      // skillOperation is reset in finally, so a failed install does not block later ones.
      try { await InstallStandardSkillCore(automatic); } finally { skillOperation = false; }
    }
  }
}
