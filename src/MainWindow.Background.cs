/*
 * Runs the window's long-running work without blocking the UI: linking a desktop account by
 * polling for a grant, installing, and starting tray and update services. The Task-returning flows
 * push blocking calls onto Task.Run and resume on the window to rebuild pages and controls. The
 * async void wrappers let event handlers start those flows. Shared fields such as the link
 * cancellation source, the busy flag and the primary button stop flows from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow : Form {
async System.Threading.Tasks.Task StartAccountLogin() {
  // Starting a new link cancels any earlier one still polling, so only the newest loop runs; the
  // old one ends through the swallowed OperationCanceledException.
  if (accountLinkCancellation != null) accountLinkCancellation.Cancel();
  accountLinkCancellation = new System.Threading.CancellationTokenSource();
  var cancellation = accountLinkCancellation.Token;
  // The button stays disabled for the whole attempt; finally re-enables it only if the window and
  // button still exist.
  primary.Enabled = false;
  try {
    var verifier = DesktopAccount.Verifier();
    var link = await System.Threading.Tasks.Task.Run(() => DesktopAccount.Start(verifier));
    // Before the code is shown or the page is opened, the link must be https on galsalia.example
    // at /account, and the user code must be exactly eight uppercase hex characters. A null code
    // is matched as empty, so it fails.
    var verification = new Uri(link.verificationUrl);
    if (verification.Scheme != "https" || verification.Host != "galsalia.example" || verification.AbsolutePath != "/account" ||
        !System.Text.RegularExpressions.Regex.IsMatch(link.userCode ?? "", "^[A-F0-9]{8}$"))
      throw new Exception("账号连接地址不正确。");
    Page("CONNECT YOUR ACCOUNT", "在官网确认这台电脑。", "完成邮箱登录后，核对连接码，再点击“连接这台电脑”。此请求10分钟内有效。", false, 0);
    accountPage = true;
    Card("连接码", link.userCode);
    Card("正在等待官网确认", "请在刚打开的浏览器页面中操作。你可以继续使用终端；不会读取业务资料或助手会话。");
    Actions("再次打开确认页  →", delegate { Open(link.verificationUrl); }, "取消连接", delegate {
      if (accountLinkCancellation != null) accountLinkCancellation.Cancel();
    });
    Open(link.verificationUrl);
    // The wait is capped at 600 seconds: expiresIn 900 gives a 600-second deadline, while
    // expiresIn 300 gives 300.
    var deadline = DateTime.UtcNow.AddSeconds(Math.Min(600, link.expiresIn));
    while (DateTime.UtcNow < deadline) {
      // Polls every 3 seconds, so at most about 200 checks. A cancel during the delay throws at
      // once and leaves the loop.
      await System.Threading.Tasks.Task.Delay(3000, cancellation);
      DesktopGrant grant = await System.Threading.Tasks.Task.Run(() => DesktopAccount.CheckGrant(link));
      // Checked again after the off-thread call, so a grant that arrives after a cancel is
      // discarded.
      cancellation.ThrowIfCancellationRequested();
      // Any status other than "pending" ends polling, but without a token it counts as a failure.
      if (grant.status != "pending") {
        if (string.IsNullOrEmpty(grant.token)) throw new Exception("连接未完成，请重试。");
        DesktopProfile profile = await System.Threading.Tasks.Task.Run(() => {
          var account = DesktopAccount.WhoAmI(grant.token);
          return new DesktopProfile { user = account.user, organization = account.organization, membership = account.membership };
        });
        cancellation.ThrowIfCancellationRequested();
        desktopSession = new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = profile.user };
        // The session is stored only after the profile lookup succeeds, so a failing WhoAmI leaves
        // nothing saved.
        DesktopAccount.Save(desktopSession);
        desktopAccountOffline = false;
        UpdateAccountFooter();
        return;
      }
    }
    // Reached only when the deadline passes while every poll was still pending.
    throw new Exception("连接请求已过期，请重新发起。");
  } catch (OperationCanceledException) {
  } catch (Exception exception) {
    // The await may resume after the window closed, so the message is skipped on a disposed form.
    if (!IsDisposed) MessageBox.Show(this, exception.Message, "Galsalia", MessageBoxButtons.OK, MessageBoxIcon.Information);
  } finally { if (!IsDisposed && primary != null && !primary.IsDisposed) primary.Enabled = true; }
}

async void RunAutomaticSkillUpdate() {
  await TryAutomaticSkillUpdate();
}

async void RunInstallNow() {
  await InstallNow();
}

async System.Threading.Tasks.Task StartInstall() {
  // Returns early while another install runs or the button is disabled, so repeated clicks start
  // nothing.
  if (busy || !primary.Enabled) return;
  var product = deployProduct.Checked;
  // Consent is passed on only when product deployment is chosen and the assessment requires it;
  // otherwise null.
  var approved = product && assessment.RequiresConsent ? assessment : null;
  // Fields are copied before the background work, so the worker uses the values fixed at start.
  var old = state;
  var selected = workspace;
  var detected = detection;
  busy = true;
  Page("INSTALLING", "正在为你准备工作入口。", "安装完成后，桌面、开始菜单和系统应用列表都能找到 Galsalia。", true, 1);
  progressLabel = LabelOf("正在校验安装文件…", 11, Brand.Teal, true);
  content.Controls.Add(progressLabel);
  content.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Width = U(700), Height = U(8), Margin = new Padding(0, 0, 0, U(22)) });
  Showcase();
  Actions("正在安装…", null, "", null, "请稍等，资料保存完成后即可开始", false);
  primary.Enabled = false;
  var warnings = new List<string>();
  string deploymentError = null;
  try {
    await System.Threading.Tasks.Task.Run(() => {
      Action<string> setProgress = delegate(string message) {
        // Progress is marshalled to the UI thread and dropped if the handle is not yet created or
        // the label was disposed.
        if (IsHandleCreated) BeginInvoke(new Action(delegate { if (progressLabel != null && !progressLabel.IsDisposed) progressLabel.Text = message; }));
      };
      // Desktop install errors reach the outer catch. Product deployment errors are only recorded,
      // so the desktop part still completes.
      warnings = Engine.InstallDesktop(setProgress);
      if (product) {
        try {
          state = Engine.Install(selected, detected, old, approved, setProgress);
        } catch (Exception exception) {
          deploymentError = exception.Message;
        }
      }
    });
    busy = false;
    // Success is reported only when the product was chosen and its deployment raised no error.
    Complete(product && deploymentError == null, deploymentError, warnings);
    NotifyInstalled();
  } catch (Exception exception) {
    busy = false;
    Page("INSTALLATION", "这一步尚未完成。", exception.Message, true, 1);
    if (WindowsIntegration.Installed()) Card("Galsalia 程序已保存", Engine.AppDir + "\r\n可从系统已安装的应用中找到卸载入口。");
    Actions("返回检查  →", delegate { Setup(); }, "关闭", delegate { Close(); });
  }
}

async void CheckUpdatesManually() {
  await CheckUpdates(true);
}

async void RefreshAccountAndUpdates() {
  await RestoreDesktopAccount();
  // Application updates are checked only with automatic downloads enabled; the skill update is
  // always attempted.
  if (ApplicationUpdates.AutomaticDownloads) await CheckUpdates(false);
  await TryAutomaticSkillUpdate();
}

async void StartBackgroundServices() {
  trayMenu = new ContextMenuStrip();
  trayMenu.Items.Add("打开 Galsalia", null, ShowFromTray);
  trayUpdate = new ToolStripMenuItem("版本与更新", null, UpdatesFromTray);
  trayMenu.Items.Add(trayUpdate);
  trayMenu.Items.Add(new ToolStripSeparator());
  trayMenu.Items.Add("退出 Galsalia", null, ExitFromTray);
  trayIcon = new NotifyIcon { Icon = Icon, Text = "Galsalia", ContextMenuStrip = trayMenu, Visible = true };
  trayIcon.DoubleClick += TrayIconDoubleClick;
  trayIcon.MouseClick += TrayIconMouseClick;
  var confirmation = ApplicationUpdates.ConfirmStartup();
  // An empty confirmation leaves the current update message unchanged.
  if (confirmation.Length > 0) updateMessage = confirmation;
  updateTimer.Start();
  await RestoreDesktopAccount();
  if (ApplicationUpdates.AutomaticDownloads) await CheckUpdates(false);
}
    }
}
