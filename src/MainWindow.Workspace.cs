/*
 * The partial main window builds the workspace page's list and link controls, watches one root
 * folder, and keeps a file snapshot, a change feed and follow-up reminders in step with the
 * screen. EnsureWorkspaceMonitor resets all per-root state and starts a 900 ms timer.
 * WorkspaceTick drains monitor events into a deduplicated, capped change list. While the page is
 * active, it also redraws that list and starts a background rescan whose result replaces the
 * snapshot. The rest restores, verifies or unlinks the desktop account session and wires small
 * handlers for the tray, timers, closing and navigation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CalraDex
{
    internal sealed partial class MainWindow : Form
    {
        private ListView WorkspaceList(params string[] titles)
        {
            ListView list = new ListView { Dock=DockStyle.Fill, View=View.Details, FullRowSelect=true, HideSelection=false, MultiSelect=false, BorderStyle=BorderStyle.None, Font=DesktopFont(9F,false), ForeColor=Brand.Ink, BackColor=Color.White, HeaderStyle=ColumnHeaderStyle.Nonclickable };
            foreach (string title in titles) list.Columns.Add(title);
            // Only a three-column list is resized: the usable width (client width minus a scroll
            // bar, never below U(200)) is split 45/26/29 percent, so a 700 px client with a 17 px
            // bar gives 683 and columns of 307, 177 and 198.
            list.Resize += delegate { if (list.Columns.Count == 3) { int width=Math.Max(U(200),list.ClientSize.Width-SystemInformation.VerticalScrollBarWidth); list.Columns[0].Width=(int)(width*.45); list.Columns[1].Width=(int)(width*.26); list.Columns[2].Width=(int)(width*.29); } };
            return list;
        }
        private LinkLabel WorkspaceLink(string title, Action action)
        {
            LinkLabel label = new LinkLabel { Text=title, AutoSize=true, Font=DesktopFont(8F,false), LinkColor=Brand.Teal, Margin=new Padding(0,0,U(12),0) };
            // The supplied action runs on every click, with no check on which link area was hit.
            label.LinkClicked+=delegate { action(); };
            return label;
        }

        private void EnsureWorkspaceMonitor(string root)
        {
            // Calling again for the root already watched does nothing, so the change history and
            // reminders survive repeated page visits.
            if (workspaceMonitor!=null && Engine.SamePath(workspaceRoot, root)) return;
            if (workspaceMonitor!=null) workspaceMonitor.Dispose();
            // Everything tied to the previous root is discarded here, so nothing from an old
            // folder can leak into the new one's lists.
            workspaceRoot=root; workspaceChanges.Clear(); workspaceReminders=new List<WorkspaceReminder>(); workspaceSnapshot=new WorkspaceSnapshot();
            // The timer is reused across roots, so the handler is removed before it is added;
            // otherwise each root switch would add another WorkspaceTick call per tick.
            workspaceMonitor=new WorkspaceMonitor(root); workspaceTimer.Stop(); workspaceTimer.Interval=900; workspaceTimer.Tick-=WorkspaceTick; workspaceTimer.Tick+=WorkspaceTick; workspaceTimer.Start();
        }
        private void WorkspaceTick(object sender, EventArgs args)
        {
            // Acts as a debounce: nothing happens until the monitor has pending events and the
            // newest of them is at least 650 ms old, so a burst of writes is handled once it
            // settles.
            if (workspaceMonitor==null || !workspaceMonitor.Dirty || DateTime.Now-workspaceMonitor.LastEvent<TimeSpan.FromMilliseconds(650)) return;
            List<WorkspaceChange> changes=workspaceMonitor.Drain();
            foreach (WorkspaceChange change in changes)
                if (!workspaceChanges.Any(x=>x.Kind==change.Kind && x.Relative==change.Relative && (change.At-x.At).TotalSeconds<2)) workspaceChanges.Insert(0,change);
            // Only the 100 newest entries, which are at the front, are kept.
            if (workspaceChanges.Count>100) workspaceChanges.RemoveRange(100,workspaceChanges.Count-100);
            // When the page is hidden, changes still collect but the lists are not redrawn and no
            // rescan starts.
            if (workspacePageActive) { FillWorkspaceChanges(); RefreshWorkspaceAsync(); }
        }
        private async void RefreshWorkspaceAsync()
        {
            // The flag stops a second scan from starting while one is running; that tick's refresh
            // is simply skipped.
            if (workspaceMonitor==null || workspaceRefreshing) return;
            workspaceRefreshing=true;
            // The scan runs off the UI thread. Its result is applied only if a monitor still
            // exists for the root it read when it finishes, and Dirty is cleared only after the
            // snapshot has been swapped in.
            string root=workspaceRoot;
            // The code after the await runs on the window's UI context, so it can touch the
            // controls directly.
            try{ WorkspaceSnapshot snapshot=await Task.Run(()=>WorkspaceFiles.Scan(root)); if (workspaceMonitor!=null && root==workspaceRoot) { workspaceSnapshot=snapshot; workspaceMonitor.Dirty=false; FillWorkspaceFiles(); UpdateWorkspaceSummary(); PreviewWorkspaceSelection(); } }
            catch (Exception error) { if (root==workspaceRoot && workspaceSummary!=null && !workspaceSummary.IsDisposed) workspaceSummary.Text="无法读取 "+root+"："+error.Message; }
            finally { workspaceRefreshing=false; }
        }
        private void UpdateWorkspaceSummary()
        {
            if (workspaceSummary==null || workspaceSummary.IsDisposed) return;
            // Counts distinct customer names among the files, leaving out the shared "公共资料" group.
            int customers=workspaceSnapshot.Files.Select(x=>x.Customer).Distinct().Where(x=>x!="公共资料").Count();
            // The due count covers reminders not yet done whose Due date string parses to today or
            // earlier; notes are appended when the scan hit its file limit or skipped unreadable
            // folders.
            workspaceSummary.Text=workspaceSnapshot.Files.Count+" 份文件 · "+customers+" 个客户 · "+workspaceReminders.Count(x=>!x.Done && DateTime.Parse(x.Due)<=DateTime.Today)+" 项到期跟进"+(workspaceSnapshot.Limited?" · 文件较多，当前显示前8000份":"")+(workspaceSnapshot.Skipped>0?" · 部分目录暂不可读":"");
        }
        private void FillWorkspaceFiles()
        {
            // workspaceFilling is set while the reminder list is rebuilt, and this refill is
            // skipped during that time.
            if (workspaceFilling || workspaceList==null || workspaceList.IsDisposed) return;
            // The selection is remembered by relative path so that the same file can be selected
            // again after the items are rebuilt.
            string selected = SelectedWorkspaceFile()==null ? "" : SelectedWorkspaceFile().Relative;
            string query=(workspaceSearch.Text??"").Trim();
            // Index 0 of the customer box means no customer filter.
            string customer=workspaceCustomer.SelectedIndex>0 ? workspaceCustomer.SelectedItem as string : null;
            workspaceList.BeginUpdate(); workspaceList.Items.Clear();
            // The customer must match exactly; the search text is a case-insensitive substring
            // match against either the relative path or the customer.
            foreach (WorkspaceFile file in workspaceSnapshot.Files.Where(x=>(customer==null || x.Customer==customer) && (query.Length==0 || x.Relative.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0 || x.Customer.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0)))
            {
                // The file object is kept in Tag, which is how SelectedWorkspaceFile gets it back
                // from a row.
                ListViewItem item=new ListViewItem(new string[]{Path.GetFileName(file.Relative), file.Customer, file.Modified.ToString("MM-dd HH:mm")}); item.Tag=file; item.ToolTipText=file.Relative; workspaceList.Items.Add(item);
                if (file.Relative==selected) item.Selected=true;
            }
            workspaceList.EndUpdate();
        }
        /// <summary>
        /// Returns null when the list is gone or nothing is selected; otherwise the first selected
        /// row, the only one since MultiSelect is off.
        /// </summary>
        private WorkspaceFile SelectedWorkspaceFile() { return workspaceList==null || workspaceList.IsDisposed || workspaceList.SelectedItems.Count==0 ? null : workspaceList.SelectedItems[0].Tag as WorkspaceFile; }
        private void PreviewWorkspaceSelection()
        {
            WorkspaceFile file=SelectedWorkspaceFile(); if (file==null || workspacePreview==null || workspacePreview.IsDisposed) return;
            // A read failure is shown inside the preview box instead of being raised, because the
            // file may be mid-write or moved.
            try { workspacePreviewPath.Text=file.Relative; workspacePreview.Text=WorkspaceFiles.Preview(workspaceRoot,file.Relative); } catch (Exception error) { workspacePreview.Text="文件可能正在写入或已移动。\r\n"+error.Message; }
        }
        private void OpenWorkspaceFile(bool reveal)
        {
            WorkspaceFile file=SelectedWorkspaceFile(); if (file==null) return;
            // A file that no longer exists triggers a rescan instead of an open; reveal mode, or a
            // file CanOpen rejects, is shown selected in Explorer through its /select switch.
            try { string full=WorkspaceFiles.Inside(workspaceRoot,file.Relative); if (!File.Exists(full)) { RefreshWorkspaceAsync(); return; } if (reveal || !WorkspaceFiles.CanOpen(full)) Process.Start("explorer.exe","/select,\""+full+"\""); else Open(full); }
            catch (Exception error) { MessageBox.Show(this,error.Message,"Galsalia"); }
        }
        private void FillWorkspaceChanges()
        {
            if (workspaceChangeList==null || workspaceChangeList.IsDisposed) return;
            workspaceChangeList.BeginUpdate(); workspaceChangeList.Items.Clear();
            // Rows follow workspaceChanges, so the newest change appears first.
            foreach (WorkspaceChange change in workspaceChanges) workspaceChangeList.Items.Add(new ListViewItem(new string[]{change.Relative, change.Kind, change.At.ToString("HH:mm:ss")}));
            workspaceChangeList.EndUpdate();
        }
        private void FillWorkspaceReminders()
        {
            if (workspaceReminderList==null || workspaceReminderList.IsDisposed) return;
            workspaceFilling=true; workspaceReminderList.Items.Clear();
            // Open reminders come before done ones, then by the Due string, which sorts in date
            // order because it is stored as yyyy-MM-dd.
            foreach (WorkspaceReminder reminder in workspaceReminders.OrderBy(x=>x.Done).ThenBy(x=>x.Due))
            { ListViewItem item=new ListViewItem(new string[]{reminder.Title, reminder.Customer, reminder.Due}); item.Tag=reminder.Id; item.Checked=reminder.Done; if (!reminder.Done && DateTime.Parse(reminder.Due)<DateTime.Today) item.ForeColor=Color.FromArgb(159,80,45); workspaceReminderList.Items.Add(item); }
            // The flag is cleared before the summaries are refreshed, so later fills are not
            // blocked.
            workspaceFilling=false; RefreshReminderSummary();
        }
        /// <summary>
        /// Refreshing the reminder count also refreshes the overall summary, which depends on the
        /// same reminder list.
        /// </summary>
        private void RefreshReminderSummary() { if (workspaceReminderSummary!=null && !workspaceReminderSummary.IsDisposed) workspaceReminderSummary.Text="勾选完成 · "+workspaceReminders.Count(x=>!x.Done)+" 项待跟进"; UpdateWorkspaceSummary(); }
        private void AddWorkspaceReminder()
        {
            using (Form dialog = new Form { Text="新增跟进", StartPosition=FormStartPosition.CenterParent, ClientSize=new Size(U(430),U(270)), FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, Font=DesktopFont(10F,false), BackColor=Brand.Canvas })
            {
                TextBox title=new TextBox { Location=new Point(U(24),U(50)), Size=new Size(U(380),U(30)), MaxLength=160 };
                // The customer field starts with the selected file's customer, if any.
                TextBox customer=new TextBox { Location=new Point(U(24),U(118)), Size=new Size(U(235),U(30)), MaxLength=240, Text=SelectedWorkspaceFile()==null?"":SelectedWorkspaceFile().Customer };
                // The date defaults to tomorrow and is written back as yyyy-MM-dd.
                DateTimePicker due=new DateTimePicker { Location=new Point(U(273),U(118)), Size=new Size(U(132),U(30)), Format=DateTimePickerFormat.Custom, CustomFormat="yyyy-MM-dd", Value=DateTime.Today.AddDays(1) };
                dialog.Controls.Add(new Label { Text="下一步要做什么？", Location=new Point(U(24),U(20)), AutoSize=true }); dialog.Controls.Add(new Label { Text="客户 / 项目", Location=new Point(U(24),U(91)), AutoSize=true }); dialog.Controls.Add(new Label { Text="跟进日期", Location=new Point(U(273),U(91)), AutoSize=true }); dialog.Controls.Add(title); dialog.Controls.Add(customer); dialog.Controls.Add(due);
                BrandButton save=ButtonOf("保存跟进",delegate(object s,EventArgs e)
                {
                    // An empty or blank title keeps the dialog open and returns focus to the title
                    // box.
                    if (string.IsNullOrWhiteSpace(title.Text)) { title.Focus(); return; }
                    // Reminders are read fresh from disk, appended to, saved, and only then
                    // adopted as the in-memory list; a failed save leaves the dialog open and the
                    // old list in place.
                    try { List<WorkspaceReminder> all=WorkspaceFiles.ReadReminders(workspaceRoot); all.Add(new WorkspaceReminder {Id=Guid.NewGuid().ToString(), Title=title.Text.Trim(), Customer=customer.Text.Trim(), Due=due.Value.ToString("yyyy-MM-dd")}); WorkspaceFiles.SaveReminders(workspaceRoot,all); workspaceReminders=all; dialog.DialogResult=DialogResult.OK; }
                    catch (Exception error) { MessageBox.Show(dialog,error.Message,"Galsalia"); }
                },true); save.Location=new Point(U(270),U(202)); dialog.Controls.Add(save); dialog.AcceptButton=save;
                // The reminder list is rebuilt only after a successful save.
                if (dialog.ShowDialog(this)==DialogResult.OK) FillWorkspaceReminders();
            }
        }

        private async Task RestoreDesktopAccount()
        {
            desktopSession=DesktopAccount.Load();
            UpdateAccountFooter();
            // expiresAt is compared with the current UTC time in Unix seconds; an expired stored
            // session is erased before any network call.
            if (desktopSession!=null && desktopSession.expiresAt<=(long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds)
            {
                DesktopAccount.Clear();
                desktopSession=null;
                UpdateAccountFooter();
            }
            if (desktopSession!=null)
            {
                try
                {
                    // The session is checked with the server off the UI thread; the returned user
                    // and expiry replace the stored values and are saved.
                    DesktopProfile profile=await Task.Run(()=>DesktopAccount.Request<DesktopProfile>("/api/desktop/session",null,desktopSession.token));
                    desktopSession.user=profile.user;
                    desktopSession.expiresAt=profile.expiresAt;
                    DesktopAccount.Save(desktopSession);
                    desktopAccountOffline=false;
                }
                catch (DesktopApiException error)
                {
                    // Only a 401 erases the session; any other failure keeps it and marks the
                    // account as offline.
                    if (error.Status==401) { DesktopAccount.Clear(); desktopSession=null; }
                    else desktopAccountOffline=true;
                }
                catch
                {
                    desktopAccountOffline=true;
                }
                UpdateAccountFooter();
            }
        }
        /// <summary>
        /// The pending link request is cancelled before the account page is shown again.
        /// </summary>
        void CancelAccountLink(object sender,EventArgs e) { accountLinkCancellation.Cancel(); DesktopAccountPage(); }
        void KeepRunningWhileBusy(object sender,FormClosingEventArgs e)
        {
            // While busy, a user close hides the window instead of closing it.
            if (busy && e.CloseReason==CloseReason.UserClosing) { e.Cancel=true; Hide(); }
        }
        void ReleaseWindowResources(object sender,FormClosedEventArgs e) { rotation.Dispose(); reportingTimer.Dispose(); if (installNotice!=null) installNotice.Dispose(); if (noticeTimer!=null) noticeTimer.Dispose(); DisposeUpdates(); }
        static void ReportingTick(object sender,EventArgs e) { OperationalReporting.TrySync(true); }
        void StartReporting(object sender,EventArgs e) { OperationalReporting.TrySync(true); reportingTimer.Start(); }
        void FitOnResize(object sender,EventArgs e) { Fit(); }
        void ReleaseDesktopResources(object sender,EventArgs e) { DisposeWorkspace(); if (desktopHelpMenu!=null) desktopHelpMenu.Dispose(); foreach (Font font in desktopFonts.Values) font.Dispose(); }
        /// <summary>
        /// Cycles through the culture texts, wrapping to the first after the last, and advances the
        /// showcase slide if the showcase still exists.
        /// </summary>
        void RotateCulture(object sender,EventArgs e) { cultureIndex=(cultureIndex+1)%culture.Count; cultureLabel.Text=culture[cultureIndex]; if (showcase!=null && !showcase.IsDisposed) showcase.SetSlide(showcase.Slide+1); }
        void MoreFunctions(object sender,EventArgs e) { Setup(); }
        void CloseWindow(object sender,EventArgs e) { Close(); }
        void TrayIconDoubleClick(object sender,EventArgs e) { RestoreWindow(); }
        void UpdatesFromTray(object sender,EventArgs e) { RestoreWindow(); Updates(); }
        /// <summary>
        /// Exit from the tray is ignored while busy; allowExit is set just before Close.
        /// </summary>
        void ExitFromTray(object sender,EventArgs e) { if (busy) return; allowExit=true; Close(); }
        void ShowFromTray(object sender,EventArgs e) { RestoreWindow(); }
        void TrayIconMouseClick(object sender,MouseEventArgs e) { if (e.Button==MouseButtons.Left) RestoreWindow(); }
        static string ReadUpdateManifest() { return ApplicationUpdates.ReadManifest(); }
        void HomeClick(object sender,EventArgs e) { Home(); }
        static ProductInventory ReadProductInventory() { return ProductCenterService.Read(); }
        void ProductCenterClick(object sender,EventArgs e) { ProductCenter(); }
        void BackHome(object sender,EventArgs e) { Home(); }
        static ProductInventory RefreshProductInventory() { return ProductCenterService.Read(); }
        static string CustomerOf(WorkspaceFile x) { return x.Customer; }
        static string SameText(string x) { return x; }
        async void UnlinkDesktopAccount()
        {
            // The session is cleared locally first, so the machine is signed out even if the
            // server call then fails.
            DesktopSession old=desktopSession;
            desktopSession=null;
            DesktopAccount.Clear();
            desktopAccountOffline=false;
            UpdateAccountFooter();
            // Revocation uses the token saved before clearing; if it fails, the message tells the
            // user the device can still be revoked from the website's account page.
            try { await Task.Run(()=>DesktopAccount.Request<DesktopGrant>("/api/desktop/logout",new{},old.token)); }
            catch { MessageBox.Show(this,"本机已退出。联网撤销未完成时，可在官网“我的”中的已连接设备撤销登录。","Galsalia"); }
        }
    }
}
