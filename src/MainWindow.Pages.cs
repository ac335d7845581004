/*
 * Builds several pages of the main window: application updates, product center and workspace home,
 * plus the account footer and the tray update badge. Each page starts with Page(...), sets its own
 * page flag, adds cards and an Actions row, and reads shared fields such as updateReady,
 * pendingRelease, updateMessage, productMessage and busy. Update state reaches the screen through
 * SetUpdateBadge, which covers the side menu, tray item, tooltip and icon, and through
 * UpdateStatus, which rewrites the status label kept by Updates. The workspace page stores its
 * lists, search box, filter and preview in fields so the fill and refresh methods can update them
 * after the page is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Image=System.Drawing.Image;
using Bitmap=System.Drawing.Bitmap;
using Graphics=System.Drawing.Graphics;
using SolidBrush=System.Drawing.SolidBrush;
using Brush=System.Drawing.Brush;
using TextureBrush=System.Drawing.TextureBrush;
using Font=System.Drawing.Font;
using Icon=System.Drawing.Icon;
using ContentAlignment=System.Drawing.ContentAlignment;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalraDex {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Matches the side menu button by its text prefix, so the button is found whether or not
        /// it already carries the badge suffix, and repeated calls give the same result.
        /// </summary>
        void SetUpdateBadge() {
            foreach (Control c in sideMenu.Controls) if (c is Button && c.Text.StartsWith("产品中心")) c.Text = updateReady ? "产品中心 · 新" : "产品中心";
            if (trayUpdate != null) trayUpdate.Text = updateReady ? "新版已准备好 · 重启更新" : "版本与更新";
            // Without a tray icon the method stops here, but the side menu button and tray menu
            // item have already been updated.
            if (trayIcon == null) return; trayIcon.Text = updateReady ? "Galsalia · 有可用更新" : "Galsalia";
            // When no update is ready, the plain window icon is restored and no badge is drawn.
            if (!updateReady) { trayIcon.Icon = this.Icon; return; }
            // The badged icon is built once and cached in updateBadgeIcon, so later calls reuse it
            // instead of drawing again.
            if (updateBadgeIcon == null) using (Bitmap bitmap = this.Icon.ToBitmap())
                    using (Graphics graphics = Graphics.FromImage(bitmap)) {
                // The 10×10 dot sits 11 pixels in from the right and bottom edges. On a 32×32
                // bitmap it covers 21 to 31, leaving a one-pixel margin.
                using (SolidBrush dot = new SolidBrush(Brand.Teal)) graphics.FillEllipse(dot, bitmap.Width-11, bitmap.Height-11, 10, 10);
                // The handle from GetHicon is released with DestroyIcon right after the clone is
                // taken; the clone is what gets cached.
                IntPtr h = bitmap.GetHicon(); updateBadgeIcon = (Icon)Icon.FromHandle(h).Clone(); DestroyIcon(h);
            }
            trayIcon.Icon = updateBadgeIcon;
        }
        /// <summary>
        /// The label belongs to the updates page and can be disposed once another page replaces it,
        /// so the text is written only while the label is still alive.
        /// </summary>
        void UpdateStatus() { if (updateStatusLabel != null && !updateStatusLabel.IsDisposed) updateStatusLabel.Text = updateMessage; }
        void Updates() {
            // While busy, the call does nothing and the current page stays on screen.
            if (busy) return; Page("APPLICATION UPDATES", "每一次更新，继续向前。", "后台准备，方便时重启。客户资料、工作区及已有助手技能继续保留。"); updatesPage = true;
            FlowLayoutPanel card = Card("Galsalia · " + Engine.AppVersion, updateMessage);
            // Takes the card's second child as the status label so UpdateStatus can rewrite the
            // message in place. This depends on the child order Card produces.
            updateStatusLabel = (Label)card.Controls[1];
            // A downloaded release that is waiting shows its own notes. Otherwise the notes of the
            // last release are shown, and no card appears when that list is empty.
            if (pendingRelease != null) Card("本次更新 · " + pendingRelease.Version, "• " + string.Join("\r\n• ", pendingRelease.Notes));
            else { string[] notes = ApplicationUpdates.LastReleaseNotes(); if (notes.Length > 0) Card("当前版本更新内容", "• " + string.Join("\r\n• ", notes)); }
            FlowLayoutPanel automatic = Card("按你的节奏更新", "关闭窗口或最小化时保留在右下角，不弹出推广通知；右键选择“退出 Galsalia”后停止后台检查。不会自动重启或中断工作。");
            CheckBox download = new CheckBox { Text="运行期间自动检查并在后台准备更新", Checked=ApplicationUpdates.AutomaticDownloads, AutoSize=true, Margin=new Padding(0,0,0,U(12)) };
            // A setting that could not be saved puts the box back, so it shows what is stored;
            // reverting stops that reset from saving again.
            bool reverting = false;
            download.CheckedChanged += delegate { if (reverting) return; try { ApplicationUpdates.AutomaticDownloads = download.Checked; } catch (Exception error) { reverting = true; download.Checked = !download.Checked; reverting = false; MessageBox.Show(this, error.Message, "Galsalia"); } };
            automatic.Controls.Add(download);
            // The primary button restarts into the update only when updateReady is set and
            // pendingRelease is not null. In every other case it runs a manual check with the
            // argument true.
            Actions(updateReady ? "重启并更新  →" : "检查更新  →", async delegate { if (updateReady && pendingRelease != null) UpdateAction(); else await CheckUpdates(true); }, "返回工作台", delegate { Home(); }, "仅安装官网签名校验通过的更新");
            // While a check is already running, the primary button starts disabled.
            if (checkingUpdate) primary.Enabled = false;
        }

        /// <summary>
        /// Rebuilds the footer from scratch: the identity label is docked at the top and the login
        /// link at the bottom. Both are kept in fields so other code can change their text later.
        /// </summary>
        void AddAccountFooter(Panel panel) {
            panel.Controls.Clear();
            panel.Height = U(114);
            accountFooterIdentity = new Label {
                Text = "未登录", Dock = DockStyle.Top, Height = U(46),
                ForeColor = Color.FromArgb(185,212,198), Font = DesktopFont(9f, false), AutoEllipsis = true
            };
            accountFooterAction = new LinkLabel {
                Text = "注册 / 登录", Dock = DockStyle.Bottom, Height = U(28),
                LinkColor = Color.White, ActiveLinkColor = Color.FromArgb(185,212,198),
                Font = DesktopFont(10f, false)
            };
            // The link opens the Account page.
            accountFooterAction.LinkClicked += delegate { Account(); };
            panel.Controls.Add(accountFooterIdentity);
            panel.Controls.Add(accountFooterAction);
        }

        /// <summary>
        /// Renders entirely from the given ProductInventory and never reads the installation
        /// itself, which is why RenderProductPreview can feed it a made-up inventory.
        /// </summary>
        void ProductCenterView(ProductInventory inventory) {
            Page("PRODUCT CENTER", "产品中心。", "查看已部署技能、获取更新，发现更多适合工作的产品。"); productPage = true;
            // An empty label is still added when there is no message, so productProgress always
            // points at a label on the current page.
            if (productMessage.Length > 0) productProgress = LabelOf(productMessage, 10, Brand.Teal, true);
            else productProgress = LabelOf("", 10, Brand.Teal, false);
            content.Controls.Add(productProgress);

            content.Controls.Add(LabelOf("已部署技能", 14, Brand.Ink, true));
            if (inventory.Installed) {
                // A version that parses, such as "0.4.3", shows as "V0.4.3". Text that does not
                // parse shows a to-be-checked note instead.
                Version local; string summary = (Version.TryParse(inventory.Version, out local) ? "V"+inventory.Version : "版本待核对") + " · 已部署";
                // Only one extra line is added. An available update wins over a downgrade, and a
                // downgrade wins over a needed repair.
                if (inventory.UpdateAvailable) summary += "\r\n有更新：V" + Engine.SkillVersion;
                else if (inventory.Assessment != null && inventory.Assessment.Downgrade) summary += "\r\n当前技能比本安装包更新，已继续保留。";
                else if (inventory.RepairNeeded) summary += "\r\n本机文件需要检查，可备份后修复。";
                FlowLayoutPanel card = Card("外贸标准技能", summary);
                FlowLayoutPanel row = Row();
                row.Controls.Add(ButtonOf("开始使用", async delegate { await BeginUsing(); }, true));
                // The second button appears only for an update or a repair; both cases run
                // InstallStandardSkill(false).
                if (inventory.UpdateAvailable || inventory.RepairNeeded) row.Controls.Add(ButtonOf(inventory.UpdateAvailable ? "更新到 V" + Engine.SkillVersion : "检查并修复", async delegate { await InstallStandardSkill(false); }, false));
                // The open-folder button appears only when the saved state has a workspace path.
                if (inventory.State!=null && !string.IsNullOrEmpty(inventory.State.Workspace)) row.Controls.Add(ButtonOf("打开资料", delegate { Open(inventory.State.Workspace); }, false));
                card.Controls.Add(row);
            } else Card("尚未部署技能", "可在下方安装外贸标准技能，已有客户资料会保留。");

            CheckBox auto = new CheckBox { Text="有技能更新时自动安装", AutoSize=true, Font=DesktopFont(10f,false), Checked=ProductCenterService.AutomaticSkillUpdates, Margin=new Padding(0,0,0,U(18)) };
            bool reverting=false;
            // This handler differs from the one in Updates. It flips the box back first and sets
            // the new value only after the save succeeds, so a failed save leaves the box
            // unchanged with no later revert.
            auto.CheckedChanged += async delegate {
                if (reverting) return;
                bool enabling = auto.Checked;
                // reverting makes the programmatic change return at once from the nested
                // CheckedChanged it raises.
                reverting = true; auto.Checked = !enabling; reverting = false;
                try { ProductCenterService.AutomaticSkillUpdates = enabling; } catch (Exception error) { MessageBox.Show(this, error.Message, "Galsalia"); return; }
                reverting = true; auto.Checked = enabling; reverting = false;
                productMessage = enabling ? "已开启自动安装。" : "已保留当前技能手动更新。";
                // Turning the option on tries an automatic skill update right away. The page is
                // drawn again only after that attempt finishes.
                if (enabling) await TryAutomaticSkillUpdate();
                ProductCenter();
            };
            content.Controls.Add(auto);

            content.Controls.Add(LabelOf("更多产品", 14, Brand.Ink, true));
            // The install card is offered only when no skill is deployed; otherwise the deployed
            // card above already covers it.
            if (!inventory.Installed) {
                FlowLayoutPanel install = Card("外贸标准技能", "V" + Engine.SkillVersion + " · 免费\r\n客户建档与背调、开发策略、开发信与独立评分，持续保存客户资料。");
                install.Controls.Add(ButtonOf("一键安装", async delegate { await InstallStandardSkill(false); }, true));
            }
            // Both upcoming-product cards only open web pages and install nothing.
            FlowLayoutPanel advanced = Card("高级销售技能", "即将推出\r\n后续产品、适用范围和获取方式以正式发布为准。");
            advanced.Controls.Add(ButtonOf("了解进阶产品", delegate { Open("https://vendor.example/library?lang=zh#advanced"); }, false));
            FlowLayoutPanel mailbox = Card("邮箱接入与自动化", "即将推出\r\n更多产品将在这里展示，按发布说明获取和安装。");
            mailbox.Controls.Add(ButtonOf("获取发布信息", delegate { Open("https://vendor.example/account?lang=zh"); }, false));

            FlowLayoutPanel management = Card("应用管理", "Galsalia "+Engine.AppVersion+"\r\n"+Engine.AppDir);
            FlowLayoutPanel managementRow = Row();
            managementRow.Controls.Add(ButtonOf(updateReady?"新版已准备好":"版本与更新", delegate { Updates(); }, false));
            managementRow.Controls.Add(ButtonOf("应用设置", delegate { AppSettings(); }, false));
            management.Controls.Add(managementRow);
            // The primary action follows the install state of this inventory snapshot: begin using
            // when installed, install when not.
            Actions(inventory.Installed ? "开始使用  →" : "安装基础技能  →", async delegate { if (inventory.Installed) await BeginUsing(); else await InstallStandardSkill(false); }, "返回工作台", delegate { Home(); }, "");
            // The primary button is disabled while another operation is busy. Fit runs after all
            // controls are added.
            primary.Enabled = !busy; Fit();
        }

        /// <summary>
        /// Each mode builds a matching inventory. "new" gives not installed; "update" gives
        /// installed at 0.4.2 with an update; "modified" gives a repair needed with consent
        /// required; any other value gives installed 0.4.3 with the same content.
        /// </summary>
        void RenderProductPreview(string mode = "current") {
            ProductCenterView(new ProductInventory {
                Installed=mode!="new", UpdateAvailable=mode=="update", RepairNeeded=mode=="modified", Version=mode=="update"?"0.4.2":"0.4.3",
                State=new LocalState {Workspace=@"D:\Galsalia\客户资料"},
                Assistant=new Detection {CanInstall=true}, Assessment=new SkillAssessment {SameContent=mode!="modified",RequiresConsent=mode=="modified"}
            });
        }

        /// <summary>
        /// The timer is always disposed; the monitor is disposed only if one was created.
        /// </summary>
        void DisposeWorkspace() { workspaceTimer.Dispose(); if (workspaceMonitor != null) workspaceMonitor.Dispose(); }
        void RenderWorkspaceHome() {
            // State is loaded again on every render; a null state is treated as an empty folder.
            state = Engine.LoadState(); Page("YOUR WORKSPACE", "我的工作台。", ""); workspacePageActive = true; string folder = state == null ? "" : state.Workspace;
            // A missing folder path or a folder that no longer exists shows the setup card and
            // stops before any browser controls are built.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) {
                Card("先准备你的工作区", "安装随应用交付的外贸标准技能 V" + Engine.SkillVersion + "，把客户档案和工作成果保存在自己的电脑。完成后，这里显示文件、变化和跟进事项。");
                Actions("开始使用  →", async delegate { await BeginUsing(); }, "产品中心", delegate { ProductCenter(); }, ""); return;
            }
            // The result of PlainPath is not used. The page relies on it or the monitor setup
            // throwing, and any exception shows the check-workspace card instead.
            try { Engine.PlainPath(folder); EnsureWorkspaceMonitor(folder); } catch (Exception error) { Card("工作区需要检查", error.Message); Actions("检查工作区  →", delegate { Setup(); }, "产品中心", delegate { ProductCenter(); }, ""); return; }
            // Placeholder text, shown until the refresh fills the summary.
            workspaceSummary = LabelOf("正在读取本地资料…", 9, Brand.Teal, false);
            content.Controls.Add(workspaceSummary);
            Panel browser = new Panel { Tag="workspace-browser", Width=U(720), Height=U(430), Margin=new Padding(0, 0, 0, U(12)), BackColor=Color.White };
            content.Controls.Add(browser);
            TabControl tabs = new TabControl { Dock=DockStyle.Fill, Font=DesktopFont(10f, false), Padding=new Point(U(16), U(9)) };
            browser.Controls.Add(tabs);
            TabPage filesPage = new TabPage("客户与文件") { BackColor=Color.White, Padding=new Padding(U(12)) };
            TabPage reminderPage = new TabPage("跟进提醒") { BackColor=Color.White, Padding=new Padding(U(12)) };
            TabPage changesPage = new TabPage("近期变化") { BackColor=Color.White, Padding=new Padding(U(12)) };
            tabs.TabPages.AddRange(new[] { filesPage, reminderPage, changesPage });
            // The three columns are split 50, 38 and 12 percent. The third style is added further
            // down, before the refresh button is placed in column 2.
            TableLayoutPanel fileBar = new TableLayoutPanel { Dock=DockStyle.Top, Height=U(36), ColumnCount=3, RowCount=1, Margin=Padding.Empty };
            fileBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); fileBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            workspaceSearch = new TextBox { Dock=DockStyle.Fill, Font=DesktopFont(10f, false), AccessibleName="搜索文件或客户", Margin=new Padding(0,U(3),U(10),U(3)) };
            workspaceCustomer = new ComboBox { Dock=DockStyle.Fill, DropDownStyle=ComboBoxStyle.DropDownList, Font=DesktopFont(10f, false), AccessibleName="按客户筛选", Margin=new Padding(0,U(3),0,U(3)) };
            workspaceCustomer.Items.Add("全部客户 / 文件"); workspaceCustomer.SelectedIndex = 0;
            fileBar.Controls.Add(workspaceSearch, 0, 0); fileBar.Controls.Add(workspaceCustomer, 1, 0);
            fileBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12F));
            Button refresh = new Button { Text="刷新", Dock=DockStyle.Fill, FlatStyle=FlatStyle.Flat, Font=DesktopFont(8f, false), Margin=new Padding(U(5), U(2), 0, U(2)), ForeColor=Brand.Teal };
            refresh.FlatAppearance.BorderSize=0; refresh.Click += delegate { RefreshWorkspaceAsync(); }; fileBar.Controls.Add(refresh, 2, 0);
            Label fileSummary = new Label { Text="搜索文件或客户 · 按修改时间排列", Dock=DockStyle.Top, Height=U(23), Font=DesktopFont(8f, false), ForeColor=Brand.Muted };
            SplitContainer split = new SplitContainer { Dock=DockStyle.Fill, Width=U(700), Height=U(280), SplitterWidth=U(8), BackColor=Brand.Canvas, Panel1MinSize=U(120), Panel2MinSize=U(120) };
            split.SplitterDistance = U(350);
            // Keeps the splitter near 54% of the width, clamped between Panel1MinSize and width
            // minus Panel2MinSize and SplitterWidth. With width 700, min sizes 120 and splitter 8
            // this gives min(572, 378) = 378. Widths up to U(260) are left alone.
            split.Resize += delegate { if (split.Width > U(260)) split.SplitterDistance=Math.Max(split.Panel1MinSize, Math.Min(split.Width-split.Panel2MinSize-split.SplitterWidth, (int)(split.Width*0.54))); };
            workspaceList = WorkspaceList(new[] {"文件", "客户", "修改时间"});
            // Selecting a file previews it; double-clicking opens it.
            split.Panel1.Controls.Add(workspaceList); workspaceList.SelectedIndexChanged += delegate { PreviewWorkspaceSelection(); }; workspaceList.DoubleClick += delegate { OpenWorkspaceFile(false); };
            workspacePreview = new TextBox { Dock=DockStyle.Fill, Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, BorderStyle=BorderStyle.None, BackColor=Color.White, ForeColor=Brand.Ink, Font=DesktopFont(9f, false), Text="选择一个文件，核对原文与来源。\r\n\r\n文本在这里只读预览；完整文件保留在你的工作区。" };
            workspacePreviewPath = new Label { Dock=DockStyle.Top, Height=U(42), AutoEllipsis=true, Font=DesktopFont(9f, true), ForeColor=Brand.Teal, Text="核对原文与来源", Padding=new Padding(U(8), U(6), U(8), 0) };
            FlowLayoutPanel links = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=U(38), WrapContents=false, Padding=new Padding(U(8), U(7), 0, 0) };
            links.Controls.Add(WorkspaceLink("打开文件", delegate { OpenWorkspaceFile(false); }));
            links.Controls.Add(WorkspaceLink("所在位置", delegate { OpenWorkspaceFile(true); }));
            // The full path is built from workspaceRoot and the item's relative path. With no
            // selection nothing happens, and clipboard errors are shown in a message box.
            links.Controls.Add(WorkspaceLink("复制路径", delegate { WorkspaceFile item=SelectedWorkspaceFile(); if(item!=null)try{ Clipboard.SetText(WorkspaceFiles.Inside(workspaceRoot,item.Relative)); }catch(Exception error){ MessageBox.Show(this,error.Message,"Galsalia"); } }));
            // The Fill preview is added before the Top and Bottom controls, so docking gives those
            // their strips first and the preview takes the rest.
            split.Panel2.Controls.Add(workspacePreview); split.Panel2.Controls.Add(workspacePreviewPath); split.Panel2.Controls.Add(links);
            filesPage.Controls.Add(split);
            filesPage.Controls.Add(fileBar); filesPage.Controls.Add(fileSummary);
            // The search box and the customer filter both refill the file list. The filter starts
            // on its "all" entry at index 0.
            workspaceSearch.TextChanged += delegate { FillWorkspaceFiles(); }; workspaceCustomer.SelectedIndexChanged += delegate { FillWorkspaceFiles(); };
            workspaceReminderList = WorkspaceList(new[] {"跟进事项", "客户 / 项目", "日期"}); workspaceReminderList.CheckBoxes = true;
            workspaceReminderList.ItemChecked += delegate(object sender, ItemCheckedEventArgs e) {
                // Events raised while workspaceFilling is set, or for items without a reminder Id
                // in Tag, are ignored.
                if (workspaceFilling || e.Item.Tag == null) return;
                // The file is read again before the tick is saved, as adding does, so follow-ups
                // written there meanwhile stay. If reading or saving fails, the checkbox goes back;
                // workspaceFilling stops the reset from running this handler again and saving a second time.
                bool done = e.Item.Checked; try { List<WorkspaceReminder> all = WorkspaceFiles.ReadReminders(workspaceRoot); WorkspaceReminder item = all.FirstOrDefault(delegate(WorkspaceReminder x) { return x.Id == (string)e.Item.Tag; }); if (item != null) { item.Done = done; WorkspaceFiles.SaveReminders(workspaceRoot, all); } workspaceReminders = all; FillWorkspaceReminders(); } catch (Exception error) { workspaceFilling = true; e.Item.Checked = !done; workspaceFilling = false; MessageBox.Show(this, error.Message, "Galsalia"); }
            };
            Panel reminderBar = new Panel { Dock=DockStyle.Top, Height=U(44) };
            // A fixed-size add button docked on the left.
            BrandButton add = ButtonOf("新增跟进", delegate { AddWorkspaceReminder(); }, false); add.MinimumSize=new Size(U(115), U(34)); add.Size=new Size(U(115), U(34)); add.Dock=DockStyle.Left; reminderBar.Controls.Add(add);
            workspaceReminderSummary=new Label { Dock=DockStyle.Fill, Font=DesktopFont(8f,false), ForeColor=Brand.Muted, TextAlign=ContentAlignment.MiddleLeft, Padding=new Padding(U(12),0,0,0) };
            // BringToFront makes the Fill summary lay out after the left-docked button, so it
            // takes only the remaining width.
            reminderBar.Controls.Add(workspaceReminderSummary); workspaceReminderSummary.BringToFront();
            reminderPage.Controls.Add(workspaceReminderList); reminderPage.Controls.Add(reminderBar);
            workspaceChangeList = WorkspaceList(new[] {"文件 / 目录", "变化", "时间"});
            Label changeSummary = new Label { Dock=DockStyle.Top, Height=U(40), Text="本次运行捕获的文件变化，自动刷新；只观察你选择的本地工作区。", Font=DesktopFont(8f,false), ForeColor=Brand.Muted, AutoEllipsis=true };
            changesPage.Controls.Add(workspaceChangeList); changesPage.Controls.Add(changeSummary);
            // A failed read does not abort the page: the reminder list starts empty and the error
            // text shows in the summary.
            try { workspaceReminders = WorkspaceFiles.ReadReminders(folder); FillWorkspaceReminders(); } catch (Exception error) { workspaceReminders=new List<WorkspaceReminder>(); workspaceReminderSummary.Text=error.Message; }
            FillWorkspaceChanges();
            Actions("开始使用  →", async delegate { await BeginUsing(); }, "打开工作区", delegate { Open(workspaceRoot); }, "文件与提醒保存在本机");
            // Layout is fitted before RefreshWorkspaceView, so the page appears with its
            // placeholders before the refresh call.
            Fit(); RefreshWorkspaceView();
        }
    }
}
