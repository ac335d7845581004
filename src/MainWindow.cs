/*
 * Runs as either the installer or the desktop app, depending on the constructor flag, and draws
 * every screen into one shared content area. The installer path goes Welcome, then Setup and
 * SetupPage, then InstallNow and a ready or failure page. The app path opens Home, restores the
 * saved account, and starts update, reporting and background work. The busy flag is shared by all
 * these steps: it blocks navigation and turns a user close into a hide while an install runs. The
 * desktopSession and desktopAccountOffline pair drive both the account footer and the account
 * page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalraDex
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Saved account session; null, or a session whose user is null, is shown everywhere as
        /// signed out.
        /// </summary>
        DesktopSession desktopSession;
        /// <summary>
        /// True when a saved session is kept but could not be checked online; the footer and
        /// account page then show an offline note.
        /// </summary>
        bool desktopAccountOffline;
        /// <summary>
        /// Set when the account or linking page is drawn, so UpdateAccountFooter also redraws that
        /// page after the session changes.
        /// </summary>
        bool accountPage;
        /// <summary>
        /// Non-null only while a linking attempt runs, which also makes it the guard against a
        /// second attempt starting at the same time.
        /// </summary>
        System.Threading.CancellationTokenSource accountLinkCancellation;
        /// <summary>
        /// Fixed at construction; it selects the installer or app behaviour for titles, rotation,
        /// updates and finishing.
        /// </summary>
        readonly bool appMode;
        FlowLayoutPanel content;
        FlowLayoutPanel sideMenu;
        FlowLayoutPanel skillOptions;
        Panel footer, agreementRow, actionRow;
        Label footerHint, cultureLabel, progressLabel, workspaceLabel;
        BrandButton primary, back;
        CheckBox agree;
        /// <summary>
        /// Created only when the skill assessment asks for consent to replace an existing skill;
        /// null otherwise, and the checks below treat null as not approved.
        /// </summary>
        CheckBox approveReplacement, deployProduct;
        Detection detection;
        SkillAssessment assessment;
        LocalState state;
        string workspace;
        /// <summary>
        /// True only during InstallNow; Setup, SetupPage and Home return early while it is set, and
        /// a user close hides the window instead.
        /// </summary>
        bool busy;
        /// <summary>
        /// rotation cycles the culture line and showcase slide every 6.5 seconds; reportingTimer
        /// syncs reporting every two minutes in app mode.
        /// </summary>
        readonly Timer rotation = new Timer(), reportingTimer = new Timer();
        FeatureShowcase showcase;
        /// <summary>
        /// Lines for the rotating caption; the constructor guarantees at least one, so the modulo
        /// in the rotation tick never divides by zero.
        /// </summary>
        List<string> culture = new List<string>();
        int cultureIndex;
        NotifyIcon installNotice;
        Timer noticeTimer;
        /// <summary>
        /// Current primary-button click handler, kept so it can be detached before a new one is
        /// attached and clicks don't stack handlers.
        /// </summary>
        EventHandler primaryAction;
        EventHandler backAction;
        LinkLabel rotationToggle;
        bool reportingSettingsPending;
        /// <summary>
        /// Measured screen DPI and a compact factor; together they form the showcase scale, e.g.
        /// 144 DPI with factor 1.0 gives 144 / 96 × 1.0 = 1.5.
        /// </summary>
        float desktopDpi = 96, desktopCompact = 1f;
        /// <summary>
        /// Fonts created for the desktop layout; all are disposed when the form is disposed.
        /// </summary>
        readonly Dictionary<string, Font> desktopFonts = new Dictionary<string, Font>();
        Panel desktopHeader, desktopSide, desktopBody, desktopAccountPanel;
        PictureBox desktopLogo;
        Label desktopBrand, desktopTagline;
        Button desktopHelp;
        ContextMenuStrip desktopHelpMenu;
        string desktopSection = "home";
        bool fittingDesktop;
        readonly System.Threading.CancellationTokenSource updateCancellation = new System.Threading.CancellationTokenSource();
        readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        NotifyIcon trayIcon;
        ContextMenuStrip trayMenu;
        ToolStripMenuItem trayUpdate;
        Icon updateBadgeIcon;
        bool allowExit, checkingUpdate, updateReady, updatesPage;
        ApplicationRelease pendingRelease;
        string updateMessage = "打开终端时自动检查更新。";
        Label updateStatusLabel, accountFooterIdentity;
        LinkLabel accountFooterAction;
        bool productPage, skillOperation;
        int productRequest;
        string productMessage = "";
        Label productProgress;
        bool workspacePageActive, workspaceReading, workspaceFilling;
        bool workspaceRefreshing;
        string workspaceRoot = "";
        WorkspaceSnapshot workspaceSnapshot = new WorkspaceSnapshot();
        WorkspaceMonitor workspaceMonitor;
        readonly System.Windows.Forms.Timer workspaceTimer = new System.Windows.Forms.Timer();
        readonly List<WorkspaceChange> workspaceChanges = new List<WorkspaceChange>();
        List<WorkspaceReminder> workspaceReminders = new List<WorkspaceReminder>();
        Label workspaceSummary, workspacePreviewPath, workspaceReminderSummary;
        ListView workspaceList, workspaceChangeList, workspaceReminderList;
        TextBox workspaceSearch, workspacePreview;
        ComboBox workspaceCustomer;

        /// <summary>
        /// Win32 query of a system setting, used by the constructor to honour the client-area
        /// animation preference.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SystemParametersInfo(uint action, uint parameter, out int value, uint flags);

        /// <summary>
        /// Win32 call that releases an icon handle created from unmanaged code.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Restores the saved login on a worker thread, then sorts the result into three outcomes:
        /// restored online, signed out, or kept offline.
        /// </summary>
        async System.Threading.Tasks.Task RestoreSavedAccount()
        {
            // With no session or an empty token there is nothing to restore, and the account state
            // is left untouched.
            if (desktopSession == null || string.IsNullOrEmpty(desktopSession.token)) return;
            (bool restored, string message) = await System.Threading.Tasks.Task.Run(delegate { return AccountClient.RestoreAsync(desktopSession, state, System.Threading.CancellationToken.None); });
            // A refused token has cleared the saved session, so this computer is signed out; any
            // other failure keeps the session and marks the account as offline.
            if (restored) desktopAccountOffline = false; else if (AccountClient.Load() == null) desktopSession = null; else desktopAccountOffline = true;
            // The await may finish after the window is gone, so nothing is redrawn on a disposed
            // form; otherwise the whole account page is redrawn if open, else only the footer.
            if (!IsDisposed) if (accountPage) DesktopAccountPage(); else UpdateAccountFooter();
        }
        void UpdateAccountFooter()
        {
            // The footer labels exist only after the shell is built, so earlier calls do nothing.
            if (accountFooterIdentity == null || accountFooterIdentity.IsDisposed) return;
            // Two-line text, the masked email plus a connection line; the offline flag picks
            // between the pending-verification and connected wording.
            accountFooterIdentity.Text = desktopSession == null || desktopSession.user == null ? "未登录" : desktopSession.user.maskedEmail + (desktopAccountOffline ? "\r\n离线 · 待联网验证" : "\r\n已连接官网账号");
            accountFooterAction.Text = desktopSession == null || desktopSession.user == null ? "注册 / 登录" : "我的账号";
            // DesktopAccountPage does not call back here, so redrawing the open page causes no
            // loop.
            if (accountPage) DesktopAccountPage();
        }
        void DesktopAccountPage()
        {
            // Page clears the content area first, so the cards below make up the whole account
            // screen.
            Page("YOUR ACCOUNT", "你的账号，持续连接。", "通过官网安全验证，登录状态保存在这台电脑。下次打开无需重复登录，过期或主动退出后需重新验证。", false, 0);
            accountPage = true;
            if (desktopSession != null && desktopSession.user != null)
            {
                // registeredAt is read as Unix seconds, e.g. 86400 gives 1970-01-02 in UTC, which
                // is then shown in local time.
                Card(desktopSession.user.maskedEmail, (desktopAccountOffline ? "当前离线，尚未重新验证登录状态。" : "已连接 Galsalia 官网账号。") + "\r\n注册日期：" + new DateTime(1970, 1, 1).AddSeconds(desktopSession.user.registeredAt).ToLocalTime().ToString("yyyy-MM-dd"));
                Card("账号与权益", "产品获取记录、资讯订阅及已连接设备可在官网“我的”中查看。付费产品与在线交付以正式发布状态为准。");
                // Signing out awaits the remote sign-out, then clears the session and offline flag
                // locally and redraws both the footer and this page.
                Actions("打开官网个人空间  →", delegate { Open("https://galsalia.example/account?lang=zh"); }, "退出账号", async delegate { await AccountClient.SignOutAsync(desktopSession); desktopSession = null; desktopAccountOffline = false; UpdateAccountFooter(); DesktopAccountPage(); });
            }
            else
            {
                Card("注册或登录", "点击下方按钮，在官网完成邮箱验证并确认连接这台电脑。请核对网页和终端显示的连接码；不要批准他人发起的请求。");
                // Signed-out view; the primary action starts the browser-based device linking
                // flow.
                Actions("注册 / 登录  →", async delegate { await LinkDesktopAccount(); }, "返回工作台", delegate { Home(); }, "免费基础工作台无需登录即可使用", false);
            }
        }
        /// <summary>
        /// Links this computer in three steps: create a nonce and start a connection, show the user
        /// code and open the verification page, then poll until approval, refusal or cancel.
        /// </summary>
        async System.Threading.Tasks.Task LinkDesktopAccount()
        {
            // A second call while an attempt runs returns at once; the finally block clears the
            // field so a later retry can start.
            if (accountLinkCancellation != null) return; accountLinkCancellation = new System.Threading.CancellationTokenSource();
            Page("YOUR ACCOUNT", "连接官网账号。", "在官网完成安全验证并确认连接码后，这台电脑会获得有效期内的安全访问令牌。这里不保存邮箱验证码。", false, 0);
            // Cancel signals the token and draws the account page again; back signals it and goes
            // home. The pending awaits still finish, and each checks the token before touching the page.
            accountPage = true; var stop = new EventHandler(delegate { if (accountLinkCancellation != null) accountLinkCancellation.Cancel(); });
            Actions("取消连接", CancelAccountLink, "返回工作台", delegate { stop(null, EventArgs.Empty); Home(); });
            try
            {
                // The nonce is kept together with the start ticket so that polling later uses the
                // same nonce that began the connection.
                StartConnection started = await System.Threading.Tasks.Task.Run(delegate { string nonce = AccountClient.CreateClientNonce(); return new StartConnection(nonce, AccountClient.Start(nonce, System.Threading.CancellationToken.None)); });
                // Cancel or back may have been pressed during the start request; if so, the page
                // now belongs to someone else and is left alone.
                if (accountLinkCancellation.Token.IsCancellationRequested) return;
                var ticket = started.Ticket;
                Card("确认连接码", "请确认终端连接码与网页显示一致：" + ticket.UserCode + "\r\n\r\n如不是你的操作或内容不一致，请取消。");
                CodeCard("请确认以下连接码", ticket.UserCode);
                // Opens the ticket's verification address in the browser, where the user compares
                // the code shown in both places.
                Open(ticket.VerificationUrl);
                footerHint.Text = "请在浏览器中确认连接码；官网不会索取完整密码或电子邮箱验证码。";
                (bool approved, string message) = await System.Threading.Tasks.Task.Run(delegate { return AccountClient.Poll(ticket, started.ClientNonce, accountLinkCancellation.Token); });
                // The window may also have closed during the long poll, so the handle and disposal
                // state are checked as well as the token.
                if (accountLinkCancellation.Token.IsCancellationRequested || !IsHandleCreated || IsDisposed) return;
                // On approval the session is reloaded from the saved store; UpdateAccountFooter
                // then redraws the account page because accountPage is still true.
                if (approved) { desktopSession = AccountClient.Load(); desktopAccountOffline = false; UpdateAccountFooter(); return; }
                Card("未完成连接", message);
                Actions("重新连接  →", async delegate { await LinkDesktopAccount(); }, "返回工作台", delegate { Home(); }, "", false);
            }
            catch (Exception failure)
            {
                // A failure caused by cancelling, such as the poll being aborted, is dropped
                // silently, because the page has already moved on.
                if (!accountLinkCancellation.Token.IsCancellationRequested)
                {
                    Card("未完成连接", failure.Message);
                    Actions("重新连接  →", async delegate { await LinkDesktopAccount(); }, "返回工作台", delegate { Home(); }, "", false);
                }
            }
            finally
            {
                // Disposes the source and clears the field so the retry buttons on this page can
                // start a fresh attempt.
                if (accountLinkCancellation != null) { accountLinkCancellation.Dispose(); accountLinkCancellation = null; }
            }
        }

        /// <summary>
        /// Builds the window, loads saved state and caption lines, wires close and timer handlers,
        /// and then opens the first page for the chosen mode.
        /// </summary>
        internal MainWindow(bool asApp)
        {
            appMode = asApp;
            Text = appMode ? "Galsalia" : "安装 Galsalia";
            ForeColor = Brand.Ink;
            BackColor = Brand.Canvas;
            // Automatic scaling is off because sizes are scaled by hand from the measured DPI
            // through DesktopMetrics and U.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1080, 720);
            StartPosition = FormStartPosition.CenterScreen;
            using (Graphics measurement = CreateGraphics())
            {
                // DPI and the working area are measured before Compose, so the controls it builds
                // use the right scale.
                DesktopMetrics(measurement.DpiX, Screen.FromControl(this).WorkingArea);
            }
            // If the executable's icon can't be read, the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            state = Engine.LoadState();
            // The proposed folder is derived from a subfolder of the user's documents folder;
            // SetupPage shows it unless a saved workspace exists.
            workspace = Engine.ProposedWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Galsalia"));
            try
            {
                // Caption lines come from an embedded resource; any read or parse failure is
                // ignored and the fallback below applies.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("culture.json"))
                using (var reader = new StreamReader(stream, Engine.Utf8))
                    culture = Engine.Json.Deserialize<List<string>>(reader.ReadToEnd());
            }
            catch { }
            if (culture.Count == 0) culture.Add("让 AI 应用走进每个人的真实工作。");
            // Compose builds the shell controls used by every page, so it must run before Home,
            // Welcome or any field such as footerHint is used.
            Compose();
            // While an install is running, a user close only hides the window so the work can
            // finish; in installer mode the close then goes ahead once the install has ended.
            // Closes for other reasons, or a Close() from code, go ahead.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            // Frees the timers, the install notice and the update resources once the window has
            // closed.
            FormClosed += delegate { rotation.Dispose(); reportingTimer.Dispose(); if (installNotice != null) installNotice.Dispose(); if (noticeTimer != null) noticeTimer.Dispose(); DisposeUpdates(); };
            if (appMode)
            {
                InitializeUpdates();
                reportingTimer.Interval = 120000;
                reportingTimer.Tick += delegate { OperationalReporting.TrySync(true); };
                // Reporting syncs once when the window first shows and then on each timer tick.
                Shown += delegate { OperationalReporting.TrySync(true); reportingTimer.Start(); };
                Shown += delegate { StartBackgroundServices(); RunAutomaticSkillUpdate(); };
            }
            // Layout is fitted after the first show, when real sizes are known.
            Shown += delegate { Fit(); };
            Disposed += delegate { DisposeWorkspace(); if (desktopHelpMenu != null) desktopHelpMenu.Dispose(); foreach (Font font in desktopFonts.Values) font.Dispose(); };
            rotation.Interval = 6500;
            rotation.Tick += delegate
            {
                // Wraps the index, e.g. with 3 lines, index 2 goes to 0.
                cultureIndex = (cultureIndex + 1) % culture.Count;
                cultureLabel.Text = culture[cultureIndex];
                if (showcase != null && !showcase.IsDisposed) showcase.SetSlide(showcase.Slide + 1);
            };
            // Rotation follows the client-area animation setting (0x1042).
            // Rotation counts as enabled if the system query fails or returns a nonzero value.
            // Only a successful query that reports zero turns it off.
            int animations; bool enabled = !SystemParametersInfo(0x1042, 0, out animations, 0) || animations != 0;
            // Rotation runs only in installer mode, and only when the animation setting allows it.
            rotation.Enabled = enabled && !appMode;
            // The toggle may not exist in this layout, so its text is set only when it does.
            if (rotationToggle != null) rotationToggle.Text = enabled ? "暂停轮播" : "继续轮播";
            if (appMode) { Home(); Shown += async delegate { await RestoreDesktopAccount(); }; } else Welcome();
        }

        void Showcase()
        {
            // The showcase is scaled by the same DPI and compact factor as the rest of the layout.
            showcase = new FeatureShowcase { Margin = new Padding(0, U(6), 0, U(18)), Font = Font, LayoutScale = (desktopDpi / 96f) * desktopCompact, Height = U(270) };
            content.Controls.Add(showcase);
            FlowLayoutPanel row = Row();
            string[] labels = { "建档", "策略", "写信", "续用" };
            for (int i = 0; i < 4; i++)
            {
                // Copies the loop index so each button's handler keeps its own slide number (0 to
                // 3) rather than the final loop value.
                int slide = i;
                BrandButton button = ButtonOf(labels[i], delegate { if (showcase != null) showcase.SetSlide(slide); }, false);
                button.MinimumSize = new Size(U(80), U(38));
                row.Controls.Add(button);
            }
            content.Controls.Add(row);
        }

        void Welcome()
        {
            Page("WELCOME TO GALSALIA", "把 AI 用进真实业务。", "让 AI 应用走进每个人的真实工作。", true, 0);
            // Welcome has no back action; the only way forward is Setup.
            Actions("下一步  →", delegate { Setup(); }, "", null, "约几分钟完成", false);
        }

        void Setup()
        {
            if (busy) return;
            // Rotation is stopped so the caption and slides stay still on the install pages.
            rotation.Stop();
            // The install page is drawn in place; SetupPage reloads state itself.
            SetupPage();
        }

        void SetupPage()
        {
            if (busy) return;
            state = Engine.LoadState();
            // Clears the previous assessment and consent box and resets the licence tick, so a
            // redetect starts from a clean form.
            assessment = null; approveReplacement = null; agree.Checked = false; agree.Enabled = true;
            Page("INSTALLATION / 02", "准备好，开始安装。", "先安装桌面应用，再把技能和完整工作区准备到位。", true, 1);
            Card("应用安装位置", Engine.AppDir + "\r\n安装后可删除下载的安装包。从桌面或开始菜单打开 Galsalia。");
            // Card returns its panel with the detail label as the second control, which is then
            // updated with the detection result.
            FlowLayoutPanel assistant = Card("助手与工作台", "正在检测 WorkBuddy…");
            Label assistantDetail = (Label)assistant.Controls[1];
            try
            {
                detection = Engine.Detect();
                assistantDetail.Text = detection.Detail;
                // Skill inspection only runs when the assistant was found installable; otherwise
                // assessment stays null and product deployment is disabled.
                if (detection.CanInstall) assessment = Engine.InspectSkill(detection);
            }
            catch (Exception bootstrapFailure)
            {
                // A failed detection is replaced by a Detection that carries only the error text,
                // so the checks below still have an object to read.
                detection = new Detection { Detail = bootstrapFailure.Message };
                assistantDetail.Text = bootstrapFailure.Message;
            }
            // Product deployment is offered, and ticked by default, only when detection allows
            // installing and an assessment exists.
            deployProduct = new CheckBox
            {
                Text = "同时部署外贸客户开发工作台（推荐）",
                AutoSize = true,
                Checked = detection.CanInstall && assessment != null,
                Enabled = detection.CanInstall && assessment != null,
                Margin = new Padding(0, 0, 0, 10)
            };
            assistant.Controls.Add(deployProduct);
            assistant.Controls.Add(ButtonOf("重新检测", delegate { Setup(); }, false));
            if (!detection.CanInstall || assessment == null)
            {
                assistant.Controls.Add(LabelOf("可先完成 Galsalia 安装，之后从桌面打开应用继续部署。", 10, Brand.Muted, false));
            }
            skillOptions = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Color.White,
                Padding = new Padding(22, 16, 22, 8),
                Margin = new Padding(0, 0, 0, 18),
                MinimumSize = new Size(720, 0),
                MaximumSize = new Size(740, 0)
            };
            content.Controls.Add(skillOptions);
            // Consent is needed when a same-named skill already exists; the wording changes when
            // installing this package would roll back to an older version.
            if (assessment != null && assessment.RequiresConsent)
            {
                skillOptions.Controls.Add(LabelOf(assessment.Downgrade ? "已有技能版本更新，请确认回退" : "已有同名技能，先备份再升级", 12, Brand.Ink, true));
                skillOptions.Controls.Add(LabelOf("现有：" + assessment.CurrentVersion + "    本包：V" + Engine.SkillVersion + "\r\n原技能将完整保存到技能仓库之外，客户档案和日志继续保留。", 10, Brand.Muted, false));
                approveReplacement = new CheckBox
                {
                    Text = assessment.Downgrade ? "我确认备份现有技能，并回退安装本包版本。" : "我同意完整备份原技能后，安装本包技能。",
                    AutoSize = false,
                    Width = 660,
                    Height = 48
                };
                approveReplacement.CheckedChanged += delegate { UpdateInstallButton(); };
                skillOptions.Controls.Add(approveReplacement);
            }
            // The consent panel is shown only when the product is chosen and the assessment needs
            // consent; the handler below keeps this in step.
            skillOptions.Visible = deployProduct.Checked && assessment != null && assessment.RequiresConsent;
            // A saved workspace takes priority over the proposed one, and the change button is
            // then disabled, so an existing data location is not moved here.
            FlowLayoutPanel card = Card("客户资料保存位置", state != null && !string.IsNullOrEmpty(state.Workspace) ? state.Workspace : workspace);
            workspaceLabel = (Label)card.Controls[1];
            BrandButton change = ButtonOf("更换保存位置", delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择资料保存的上级文件夹" })
                {
                    // The chosen folder is treated as a parent; the actual workspace path is
                    // proposed from it.
                    if (dialog.ShowDialog(this) == DialogResult.OK) { workspace = Engine.ProposedWorkspace(dialog.SelectedPath); workspaceLabel.Text = workspace; }
                }
            }, false);
            change.Enabled = state == null || string.IsNullOrEmpty(state.Workspace);
            card.Controls.Add(change);
            deployProduct.CheckedChanged += delegate
            {
                skillOptions.Visible = deployProduct.Checked && assessment != null && assessment.RequiresConsent;
                UpdateInstallButton();
            };
            Actions("安装 Galsalia  →", async delegate { await InstallNow(); }, "上一步", delegate { Welcome(); }, "", true);
            UpdateInstallButton();
            Fit();
        }

        void UpdateInstallButton()
        {
            // Does nothing until the agreement row is visible, i.e. outside the setup page.
            if (primary == null || !agreementRow.Visible) return;
            bool wantsProduct = deployProduct != null && deployProduct.Checked;
            bool needsConsent = wantsProduct && assessment != null && assessment.RequiresConsent;
            primary.Text = needsConsent ? "备份并安装  →" : "安装 Galsalia  →";
            // Install needs the licence tick; if the product is wanted it also needs installable
            // detection, an assessment and, when consent applies, the approval tick. Example:
            // product ticked, consent needed, approval unticked means disabled.
            primary.Enabled = agree.Checked && (!wantsProduct || (detection != null && detection.CanInstall && assessment != null && (!needsConsent || (approveReplacement != null && approveReplacement.Checked))));
            // The hint names the first unmet requirement in order: licence, then backup approval,
            // then a ready message for the chosen scope.
            footerHint.Text = !agree.Checked ? "请先阅读并同意使用许可" : (needsConsent && (approveReplacement == null || !approveReplacement.Checked)) ? "请确认原技能的备份方式" : (wantsProduct ? "准备安装应用与工作台" : "准备安装桌面应用");
        }

        async System.Threading.Tasks.Task InstallNow()
        {
            // Choices are read before the controls are disabled and the page is replaced.
            bool wantsProduct = deployProduct != null && deployProduct.Checked;
            bool confirmReplacement = wantsProduct && approveReplacement != null && approveReplacement.Checked;
            // The nested assignment disables both the licence and approval boxes when the approval
            // box exists; busy is set last, and from then on closing only hides the window.
            primary.Enabled = back.Enabled = false; agree.Enabled = approveReplacement != null ? approveReplacement.Enabled = false : false; if (deployProduct != null) deployProduct.Enabled = false; busy = true;
            Page("INSTALLING", wantsProduct ? "正在安装 Galsalia 和工作台。" : "正在安装 Galsalia。", "请保持窗口打开。首次安装可能需要几分钟。", false, 2);
            ProgressBar progress = new ProgressBar { Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100, Width = U(680), Height = U(12), Margin = new Padding(0, U(24), 0, U(14)) };
            progressLabel = LabelOf("正在准备…", 10, Brand.Muted, false);
            content.Controls.Add(progress); content.Controls.Add(progressLabel);
            var reporter = new Progress<InstallProgress>(delegate(InstallProgress item)
            {
                // Clamps the reported percent into 0–100, e.g. 120 shows as 100 and −5 as 0,
                // because the bar rejects out-of-range values.
                progress.Value = Math.Max(0, Math.Min(100, item.Percent));
                progressLabel.Text = item.Detail;
            });
            bool ok = false; string error = ""; List<string> warnings = null; Detection freshDetection = null;
            try
            {
                // Both paths run on a worker, so this page is drawn meanwhile; the reporter posts
                // progress back to this thread.
                if (wantsProduct) freshDetection = await System.Threading.Tasks.Task.Run(delegate { return Engine.Prepare(workspace, reporter, confirmReplacement); });
                else await System.Threading.Tasks.Task.Run(delegate { Engine.PrepareApplication(reporter); });
                // Windows integration runs after either install path and returns warnings rather
                // than throwing for entry-point problems.
                warnings = await System.Threading.Tasks.Task.Run(delegate { return WindowsIntegration.EnsureWindows(reporter); });
                ok = true;
            }
            catch (Exception ex) { error = ex.Message; }
            // busy is cleared before the result page is drawn, so navigation and closing work
            // again; state is reloaded to pick up the new workspace.
            busy = false; if (ok) state = Engine.LoadState();
            Page(ok ? "READY / 03" : "NEEDS ATTENTION", ok ? "Galsalia 已安装。" : "安装还未完成。", ok ? (appMode ? "已安装，正在继续。" : wantsProduct && string.IsNullOrEmpty(error) ? "桌面入口、技能文件和完整工作区已准备好。下一步，在助手中开始使用。" : wantsProduct ? "桌面应用已可用。工作台的完整允许性检查未通过，可稍后从应用内继续部署。" : "桌面应用已准备好，今后从 Galsalia 继续部署和使用产品。") : error, true, 2);
            if (ok)
            {
                Card("从这里继续", "桌面或开始菜单 → Galsalia\r\n系统设置 → 应用 → 已安装的应用 → Galsalia");
                if (wantsProduct && string.IsNullOrEmpty(error)) Card("你已获得的免费基础能力", "客户建档与背调、开发策略、首封开发信和独立评分，以及完整的客户档案、联系人往来、日志与阶段记录。");
                if (!string.IsNullOrEmpty(error)) Card("工作台部署还需要完成", error + "\r\n应用安装已保留，打开后可继续处理。");
                Card("程序安装位置", Engine.AppDir);
                if (state != null && !string.IsNullOrEmpty(state.Workspace)) Card("客户资料位置", state.Workspace);
                if (warnings.Count > 0) Card("入口设置提示", string.Join("\r\n", warnings) + "\r\n应用已登记，可在应用设置中修复快捷方式。");
                content.Controls.Add(LabelOf("安装完成后可删除下载的安装包。应用已经独立保存在电脑中。", 10, Brand.Teal, true));
                if (appMode)
                {
                    Actions("开始使用  →", delegate { FinishOpen(); }, "程序位置", delegate { Open(Engine.AppDir); }, "");
                }
                else
                {
                    content.Controls.Add(ButtonOf("程序位置", delegate { Open(Engine.AppDir); }, false));
                    // In installer mode the footer buttons are rebound directly: each old handler
                    // is detached via its stored delegate before the new one is attached.
                    footer.Visible = true; agreementRow.Visible = false; actionRow.Visible = true;
                    footerHint.Text = "应用已安装。";
                    primary.Click -= primaryAction; primaryAction = delegate { FinishOpen(); }; primary.Click += primaryAction; primary.Text = "完成并打开  →"; primary.Enabled = true; back.Visible = true; back.Enabled = true;
                    // Opens Explorer with the application folder selected.
                    back.Click -= backAction; backAction = delegate { Process.Start("explorer.exe", "/select,\"" + Engine.AppDir + "\""); }; back.Click += backAction; back.Text = "程序位置";
                    NotifyInstalled();
                }
            }
            else
            {
                Actions("重试安装", delegate { Setup(); }, "保留当前页面", delegate { footerHint.Text = "请复制错误信息后联系 " + GalsaliaAi.Support; });
                // If the user closed (hid) the installer during the install and it failed, the
                // window closes now, since there is nothing left to show.
                if (!appMode && !Visible) Close();
            }
        }

        /// <summary>
        /// Draws the ready page from results already known, reloading state so the saved workspace
        /// can be shown.
        /// </summary>
        void Complete(bool productReady, string error, List<string> warnings)
        {
            state = Engine.LoadState();
            Page("READY / 03", "Galsalia 已安装。", productReady ? "桌面入口、技能文件和完整工作区已准备好。下一步，在助手中开始使用。" : "桌面应用已准备好，今后从 Galsalia 继续部署和使用产品。", true, 2);
            Card("从这里继续", "桌面或开始菜单 → Galsalia\r\n系统设置 → 应用 → 已安装的应用 → Galsalia");
            if (productReady) Card("你已获得的免费基础能力", "客户建档与背调、开发策略、首封开发信和独立评分，以及完整的客户档案、联系人往来、日志与阶段记录。");
            if (!string.IsNullOrEmpty(error)) Card("工作台部署还需要完成", error + "\r\n应用安装已保留，打开后可继续处理。");
            Card("程序安装位置", Engine.AppDir);
            if (state != null && !string.IsNullOrEmpty(state.Workspace)) Card("客户资料位置", state.Workspace);
            if (warnings.Count > 0) Card("入口设置提示", string.Join("\r\n", warnings) + "\r\n应用已登记，可在应用设置中修复快捷方式。");
            content.Controls.Add(LabelOf("安装完成后可删除下载的安装包。应用已经独立保存在电脑中。", 10, Brand.Teal, true));
            // The footer hint carries the application version.
            Actions(appMode ? "开始使用  →" : "完成并打开  →", delegate { FinishOpen(); }, "程序位置", delegate { Open(Engine.AppDir); }, "应用 V" + Engine.AppVersion, false);
        }

        /// <summary>
        /// In app mode finishing just returns home; in installer mode it starts the installed app,
        /// passing this process id so the app can wait for the installer to exit.
        /// </summary>
        void FinishOpen()
        {
            if (appMode) { Home(); return; }
            try
            {
                Process.Start(new ProcessStartInfo(WindowsIntegration.AppExe, "--app --wait-for-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                // The installer closes only after the app has been started; if starting fails, the
                // window stays open with a message.
                Close();
            }
            catch (Exception failure) { MessageBox.Show(this, "可从桌面打开 Galsalia。\r\n" + failure.Message, "Galsalia"); }
        }

        void NotifyInstalled()
        {
            // Any failure to show the tray notice is ignored; the install result page is
            // unaffected.
            try
            {
                installNotice = new NotifyIcon { Icon = Icon, Visible = true, Text = "Galsalia", BalloonTipTitle = "Galsalia 已安装", BalloonTipText = "从桌面或开始菜单打开，开始你的第一个客户。", BalloonTipIcon = ToolTipIcon.Info };
                installNotice.ShowBalloonTip(6500);
                noticeTimer = new Timer { Interval = 8500 };
                // The balloon shows for 6.5 seconds and the icon is removed at 8.5 seconds, so the
                // tip is not cut off; an installer closed during the install then closes.
                noticeTimer.Tick += delegate { installNotice.Dispose(); noticeTimer.Stop(); if (!appMode && !Visible) Close(); };
                noticeTimer.Start();
            }
            catch { }
        }

        void Home()
        {
            // Ignored during an install, so the progress page can't be replaced.
            if (busy) return;
            RenderWorkspaceHome();
        }

        void StartTask(bool real)
        {
            Page(real ? "REAL WORK" : "FIRST EXERCISE", "开始使用。", "复制开场指令，打开 WorkBuddy，在新会话里选择工作区并粘贴发送。", false, 0);
            // The prompt text is built from saved state and the real or exercise choice; the box
            // is read-only so the copied text matches what Engine produced.
            TextBox box = new TextBox { Text = Engine.Prompt(state, real), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Width = U(700), Height = U(210), BackColor = Color.White, ForeColor = Brand.Ink, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, U(8), 0, U(20)) };
            content.Controls.Add(box);
            Card("资料保存在", state.Workspace);
            Actions("复制并打开助手  →", delegate
            {
                Clipboard.SetText(box.Text);
                // Detection runs again on click, so an assistant installed after this page was
                // drawn is still found.
                Detection d = Engine.Detect();
                // When no assistant executable is found, the prompt is still on the clipboard and
                // the user is told to open the assistant by hand.
                if (string.IsNullOrEmpty(d.Exe)) { MessageBox.Show(this, "指令已复制，请手动打开 WorkBuddy。", "Galsalia"); return; }
                Open(d.Exe); footerHint.Text = "已复制，在新会话中粘贴。";
            }, "使用指引", delegate { OpenGuide(); }, "");
        }

        void LegacySkills()
        {
            Page("SKILLS", "技能与更新。", "查看当前版本，从这里继续部署和使用。", false, 0);
            Card("外贸客户开发工作台 · 免费基础版", "当前技能内容 V" + Engine.SkillVersion + "。完整交付建档、背调、策略、独立评分、九阶段与持续档案。");
            Card("后续进阶", "高级销售技能、邮箱接入和自动化后续发布，具体范围和获取条件以发布说明为准。");
            content.Controls.Add(ButtonOf("应用版本与更新", delegate { Updates(); }, false));
            content.Controls.Add(LabelOf("应用更新保留客户资料；技能规则升级会另行说明并确认。", 10, Brand.Muted, false));
            // The primary action goes back through Setup, which re-detects and reassesses before
            // any redeploy.
            Actions("部署或修复  →", delegate { Setup(); }, "版本记录", delegate { Open("https://galsalia.example/docs/release-notes?lang=zh"); }, "");
        }

        void Account()
        {
            // The account page decides between the signed-in and signed-out views from
            // desktopSession.
            DesktopAccountPage();
        }
    }
}
