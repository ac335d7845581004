/*
 * Runs the installer's startup and its skill installation. Main can first wait for an earlier
 * process to exit, hands off to the worker or uninstaller modes, and lets only one interactive
 * instance through a named mutex. It then runs either the update progress window or the main
 * window. The main window reads the product inventory on a worker thread, asks before replacing an
 * existing skill, installs into the saved or a proposed workspace, and restores its controls
 * afterwards, while a shared busy flag keeps installs from overlapping. A location checker turns
 * path and write problems into user messages, and plain classes carry the recorded install state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalraDex {
  internal sealed partial class MainWindow : Form {
    /// <summary>
    /// Automatic runs never show a dialog. A read failure, an assistant that can't be installed or
    /// a skill that needs consent all just return, and the run also stops unless automatic updates
    /// are enabled and the inventory allows them. Manual runs instead show the read error, open
    /// setup, or ask before replacing the skill.
    /// </summary>
    private async Task InstallStandardSkillCore(bool automatic) {
      if (busy || IsDisposed) return;
      ProductInventory inventory;
      try { inventory = await Task.Run(() => ProductCenterService.Read()); } catch (Exception x) { if (!automatic) MessageBox.Show(this, x.Message, "Galsalia"); return; }
      if (IsDisposed) return;
      if (automatic && (!ProductCenterService.AutomaticSkillUpdates || !ProductCenterService.CanAutomaticallyUpdate(inventory))) return;
      if (!inventory.Assistant.CanInstall) { if (!automatic) Setup(); return; }
      if (inventory.Assessment.RequiresConsent) {
        if (automatic) return;
        string message = inventory.Assessment.Downgrade ? "当前技能比本安装包更新。继续将完整备份，并安装本包 V" + Engine.SkillVersion + "；客户资料保留。是否继续？" : "已有同名技能需要确认。将完整备份后安装新版，客户资料保留。是否继续？";
        if (MessageBox.Show(this, message, "Galsalia", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
      }
      // Checked again because the awaited read and the modal consent dialog both let other UI code
      // run. busy is set only after the last await that comes before the install.
      if (busy) return;
      busy = true;
      productMessage = "正在安装技能，请稍等…";
      // Keeps the earlier footer text so the finally block can put it back, but only if the footer
      // still shows the installing message.
      string installing = productMessage, hint = footerHint != null ? footerHint.Text : "";
      if (productProgress != null && !productProgress.IsDisposed) productProgress.Text = productMessage;
      if (footerHint != null) footerHint.Text = productMessage;
      if (primary != null) primary.Enabled = false;
      try {
        // Reuses the workspace already recorded in the inventory state. Otherwise the engine
        // proposes a location based on a folder under the user's documents folder.
        string target = inventory.State != null && !string.IsNullOrEmpty(inventory.State.Workspace) ? inventory.State.Workspace : Engine.ProposedWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Galsalia"));
        // The window's state is replaced only when the install returns normally. On failure the
        // exception text becomes the product message instead.
        state = await Task.Run(() => Engine.InstallSkill(target));
        productMessage = "外贸标准技能 V" + Engine.SkillVersion + " 已部署。可以开始使用。";
      } catch (Exception x) {
        productMessage = "本次安装尚未完成：" + x.Message;
        if (!automatic && !IsDisposed) MessageBox.Show(this, productMessage, "Galsalia", MessageBoxButtons.OK, MessageBoxIcon.Information);
      } finally { busy = false; if (!IsDisposed) { if (primary != null && !primary.IsDisposed) primary.Enabled = true; if (footerHint != null && footerHint.Text == installing) footerHint.Text = hint; if (productPage) ProductCenter(); } }
    }

    /// <summary>
    /// Any exception, including one thrown by the install itself, is swallowed. When the program
    /// root is a program-files location, the update also waits until those deployed files report
    /// ready.
    /// </summary>
    private async Task TryAutomaticSkillUpdate() {
      if (!ProductCenterService.AutomaticSkillUpdates || busy) return;
      try {
        ProductInventory inventory = await Task.Run(() => ProductCenterService.Read());
        if (ProductCenterService.CanAutomaticallyUpdate(inventory)
            && (!ProgramFilesAccess.IsRoot(Engine.ProgramRoot) || ProgramFilesDeployment.FilesReady()))
          await InstallStandardSkill(true);
      } catch { }
    }

    /// <summary>
    /// Installs only when there is no state, the files aren't marked installed, or SKILL.md is
    /// missing from the skill path. It then reloads state from disk and starts the task only if all
    /// three checks now pass, so a cancelled or failed install starts nothing.
    /// </summary>
    private async Task BeginUsing() {
      state = Engine.LoadState();
      if (state == null || !state.SkillFilesInstalled || !File.Exists(Path.Combine(state.SkillPath, "SKILL.md")))
        await InstallStandardSkill(false);
      state = Engine.LoadState();
      if (state != null && state.SkillFilesInstalled && File.Exists(Path.Combine(state.SkillPath, "SKILL.md"))) StartTask(true);
    }

    /// <summary>
    /// async void, so an exception from BeginUsing is raised on the UI synchronization context
    /// instead of being returned to the caller.
    /// </summary>
    private async void RetryInstalledCheck() {
      await BeginUsing();
    }

    private async void RetryWorkspaceCheck() {
      await BeginUsing();
    }

    private async void RefreshWorkspaceView() {
      // workspaceReading stops overlapping scans and is cleared in finally, even when the scan
      // throws.
      if (workspaceReading || string.IsNullOrEmpty(workspaceRoot)) return;
      workspaceReading = true;
      // The root is captured so that a scan result for a root the user has since left is dropped
      // by the check after the await.
      string selectedRoot = workspaceRoot;
      try {
        WorkspaceSnapshot next = await Task.Run(() => WorkspaceFiles.Scan(selectedRoot));
        if (IsDisposed || !workspacePageActive || selectedRoot != workspaceRoot) return;
        workspaceSnapshot = next;
        workspaceFilling = true;
        // The earlier selection is restored by its text. If that customer is gone, the index is -1
        // and the next check selects the all-customers entry at index 0.
        string old = workspaceCustomer.SelectedItem as string;
        workspaceCustomer.Items.Clear();
        workspaceCustomer.Items.Add("全部客户 / 文件");
        // Each customer appears once, in sorted order, after the fixed first entry.
        foreach (string item in workspaceSnapshot.Files.Select(x => x.Customer).Distinct().OrderBy(x => x)) workspaceCustomer.Items.Add(item);
        workspaceCustomer.SelectedItem = old ?? "全部客户 / 文件";
        if (workspaceCustomer.SelectedIndex < 0) workspaceCustomer.SelectedIndex = 0;
        workspaceFilling = false;
        FillWorkspaceFiles();
        UpdateWorkspaceSummary();
      } catch (Exception x) {
        if (workspaceSummary != null && !workspaceSummary.IsDisposed)
          workspaceSummary.Text = "资料读取未完成：" + x.Message;
      } finally { workspaceReading = false; }
    }
  }

  internal static class Program {
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, int message, IntPtr w, IntPtr l);
    [STAThread] private static void Main(string[] args) {
      RuntimeSupport.EnableModernPaths();
      if (ProgramFilesDeployment.HandleWorker(args)) return;
      // For --wait-for-pid N, the process is polled every 100 ms for at most 150 rounds, about 15
      // seconds. If it is still running, this program exits. An id with no running process throws
      // ArgumentException, which is ignored so that startup continues.
      int wait = Array.IndexOf(args, "--wait-for-pid");
      int waitPid;
      if (wait >= 0 && wait + 1 < args.Length && int.TryParse(args[wait + 1], out waitPid)) {
        try {
          // Polled, as Mono's WaitForExit returns at once for a process this one did not start.
          using (Process old = Process.GetProcessById(waitPid)) { for (int i = 0; i < 150 && !old.HasExited; i++) Thread.Sleep(100); if (!old.HasExited) return; }
        } catch (ArgumentException) { }
      }
      if (WindowsIntegration.ActAsUninstaller()) return;
      string launch = "";
      bool updateMode = Array.IndexOf(args, "--apply-update") >= 0;
      bool created;
      // A local named mutex allows a single instance. A second launch posts a message to the
      // existing window found by its title, or shows a notice if no such window exists, and then
      // exits.
      using (Mutex once = new Mutex(true, @"Local\CalraDex-0", out created)) {
        if (!created) {
          IntPtr existing = FindWindow(null, "Galsalia");
          if (existing != IntPtr.Zero) PostMessage(existing, 0x8041, IntPtr.Zero, IntPtr.Zero);
          else MessageBox.Show("Galsalia 安装程序已经打开，请查看任务栏。", "Galsalia");
          return;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { MessageBox.Show(e.Exception.Message, "Galsalia", MessageBoxButtons.OK, MessageBoxIcon.Information); };
        // A recorded installation points the engine at its program root before any window opens.
        InstallationRecord existingRecord = WindowsIntegration.ReadRecord();
        if (existingRecord != null) Engine.SelectProgramRoot(existingRecord.AppRoot);
        if (updateMode) {
          int appIndex = Array.IndexOf(args, "--apply-update");
          // --apply-update with no following argument exits without showing anything.
          if (appIndex + 1 >= args.Length) return;
          using (UpdateProgressWindow progress = new UpdateProgressWindow(args[appIndex + 1])) {
            Application.Run(progress); launch = progress.LaunchPath;
          }
        } else if (Array.IndexOf(args, "--app") >= 0) Application.Run(new MainWindow(true));
        else Application.Run(new MainWindow(false));
      }
      // Runs after the mutex handle is disposed, using the launch path that the progress window
      // reported.
      if (updateMode) UpdateProgressWindow.StartAndMonitor(launch);
    }
  }

  /// <summary>Owner-painted left list that does not depend on native Button rendering.</summary>
  internal sealed class SidebarButton : Button {
    internal bool Selected;
    internal bool Workspace;
    internal float ScaleFactor = 1f;
    private bool hover;
    /// <summary>
    /// User painting with double buffering replaces the flat button's own drawing.
    /// </summary>
    internal SidebarButton() { SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0; BackColor=Brand.Ink; ForeColor=Color.White; AutoSize=false; TextAlign=ContentAlignment.MiddleLeft; AccessibleRole=AccessibleRole.PushButton; }
    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover=false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
      e.Graphics.Clear(Brand.Ink); e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
      // The fill is teal when selected, a dark shade while hovered, and otherwise the same ink
      // colour the background was cleared to.
      Color fill = Selected ? Brand.Teal : hover ? Color.FromArgb(29,66,74) : Brand.Ink;
      using (GraphicsPath path=Brand.Round(new RectangleF(1,1,Width-2,Height-2),8f*ScaleFactor))
      using (SolidBrush brush=new SolidBrush(fill)) e.Graphics.FillPath(brush,path);
      // The text box starts 16 px in and leaves 10 px on the right, both scaled. At ScaleFactor
      // 1.5 it starts at 24 px and is Width-39 wide.
      Rectangle text = new Rectangle((int)(16*ScaleFactor),0,Width-(int)(26*ScaleFactor),Height);
      // Selected and workspace buttons use white text, and the others use a muted tint.
      TextRenderer.DrawText(e.Graphics,Text,Font,text, Selected || Workspace ? Color.White : Color.FromArgb(188,210,204), TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
      if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle,-6,-6));
    }
  }

  /// <summary>
  /// Application records whether the failing location was the program location rather than the
  /// customer data location.
  /// </summary>
  internal sealed class LocationWriteException : Exception { internal readonly bool Application; internal LocationWriteException(bool application,string message):base(message){ Application=application; } }
  internal static class InstallationLocation {
    internal static string Check(string target, bool application) { return Check(target, application, null); }
    /// <summary>
    /// Returns an empty string when the location is usable and a user-facing message otherwise.
    /// Exceptions are mapped to messages for access errors, I/O errors and everything else.
    /// </summary>
    internal static string Check(string target, bool application, Action<string> probeOverride) {
      string noun = application ? "程序位置" : "客户资料位置";
      try {
        Engine.PlainPath(target);
        if (File.Exists(target)) return noun+"是一个文件，请更换文件夹。";
        // Walks up from the full path to the nearest existing directory, because the target may
        // not exist yet. A file on the way, or running out of parents, ends with a message. For a
        // new folder two levels below an existing one, the existing folder is the one checked.
        string parent = Path.GetFullPath(target); while (!Directory.Exists(parent)) { if (File.Exists(parent)) return noun+"的上层是一个文件，请更换文件夹。"; parent=Path.GetDirectoryName(parent); if (string.IsNullOrEmpty(parent)) return noun+"所在磁盘不可用，请更换位置。"; }
        // Program-files paths get no write probe. AssertProtected runs on the existing parent
        // instead, and any exception it throws maps to the messages below.
        if (application && probeOverride == null && ProgramFilesAccess.IsApplicationPath(target)) { ProgramFilesAccess.AssertProtected(parent); return ""; }
        // A supplied probe replaces the write test for both kinds of location.
        if (probeOverride != null) { probeOverride(parent); return ""; }
        // A uniquely named one-byte file created with CreateNew proves write access and cannot
        // overwrite an existing file. It is deleted whether or not the write succeeded.
        string probe=Path.Combine(parent,".galsalia-write-"+Guid.NewGuid().ToString("N"));
        try { using (FileStream write=new FileStream(probe,FileMode.CreateNew,FileAccess.Write,FileShare.None)) write.WriteByte(0); }
        finally { if(File.Exists(probe)) File.Delete(probe); }
        return "";
      } catch (UnauthorizedAccessException) { return application ? "此位置需要写入权限。可选择“免管理员安装”或更换位置。" : "此位置无法写入，请选择你有权限的客户资料文件夹。"; }
      catch (IOException) { return noun+"暂时无法写入，请检查磁盘或更换位置。"; }
      catch (Exception) { return noun+"不可用，请选择普通的本机文件夹。"; }
    }
  }

  /// <summary>
  /// The two version fields take the running engine's versions when the object is constructed, and
  /// both check fields start as not_run.
  /// </summary>
  internal sealed class LocalState { public string AppVersion=Engine.AppVersion; public string ProductVersion=Engine.SkillVersion; public string Workspace=""; public string AssistantExe=""; public string AssistantVersion=""; public string SkillPath=""; public bool SkillFilesInstalled; public bool InstallationComplete; public string LastSkillBackupPath=""; public string AssistantSessionCheck="not_run"; public string ModelAcceptance="not_run"; public string InstalledAt=""; }
  internal sealed class Detection { public bool CanInstall; public bool IsRunning; public string Exe=""; public string Version=""; public string Skills=""; public string Detail=""; public string Source=""; }
  internal sealed class SkillReceipt { public string Owner="Galsalia"; public string Target=""; public string Version=""; public string InstalledAt=""; public Dictionary<string,string> Files=new Dictionary<string,string>(); }
  /// <summary>
  /// Describes how an existing skill compares with the package, with counts of changed, added and
  /// extra files. CurrentVersion starts as a placeholder meaning unlabelled.
  /// </summary>
  internal sealed class SkillAssessment { public bool Exists; public bool RequiresConsent; public bool SameContent; public bool Downgrade; public int ChangedFiles; public int AddedFiles; public int ExtraFiles; public string Target=""; public string CurrentVersion="未标注"; public Dictionary<string,string> Files=new Dictionary<string,string>(); }
}
