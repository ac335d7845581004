/*
 * Builds and scales the main window's desktop interface and switches the central content area
 * between pages. Compose creates the fixed frame once: a header with a help menu, a sidebar, a
 * scrolling content panel and a footer with a primary button, a back button and a hint. Each page
 * method calls Page to clear and title the content panel, adds cards through Card, and wires the
 * footer through Actions. Every size passes through U and DesktopFont, which read desktopDpi and
 * desktopCompact, so DesktopMetrics must set those before Compose. Fit re-clamps widths whenever
 * the content panel resizes or gains a control.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CalraDex
{
    sealed partial class MainWindow:Form
    {
        void AppSettings(){
            // Setting the flag first lets the ReportingSettings call below add its card exactly
            // once for this page.
            reportingSettingsPending=true;Page("APPLICATION","应用设置。","应用已保存在电脑中，可独立于下载的安装包运行。",false,0);
            Card("Galsalia · V"+Engine.AppVersion,Engine.AppDir);
            content.Controls.Add(ButtonOf("应用版本与更新",delegate{Updates();},false));
            ReportingSettings();
            var locations=Row();
            locations.Controls.Add(ButtonOf("打开程序位置",delegate{Open(Engine.AppDir);},false));
            locations.Controls.Add(ButtonOf("修复桌面入口",delegate{
                // An empty list from RepairShortcuts is shown as success; otherwise each returned
                // entry is shown on its own line.
                try{var repaired=WindowsIntegration.RepairShortcuts();MessageBox.Show(this,repaired.Count==0?"桌面与开始菜单入口已恢复。":String.Join("\r\n",repaired),"Galsalia");}
                catch(Exception ex){MessageBox.Show(this,ex.Message,"Galsalia");}
            },false));
            content.Controls.Add(locations);
            Card("卸载与资料保留","在 Windows 系统设置的“已安装的应用”中搜索 Galsalia，即可卸载。卸载时保留客户工作区、助手技能和历史备份。");
            Actions("系统应用列表",delegate{Open("ms-settings:appsfeatures");},
                "退出并卸载",delegate{
                    try{
                        // The uninstaller gets this process's id so it can wait for the app to
                        // exit. allowExit is set before Close so the FormClosing handler lets the
                        // window close instead of hiding it.
                        var start=new ProcessStartInfo(WindowsIntegration.Uninstaller,"--wait-for-pid "+Process.GetCurrentProcess().Id){UseShellExecute=false};
                        Process.Start(start);allowExit=true;Close();
                    }catch(Exception ex){MessageBox.Show(this,ex.Message,"Galsalia");}
                },"",false);
        }
        void ReportingSettings(){
            // The flag is consumed here, so a second call without AppSettings re-arming it adds
            // nothing.
            if(!reportingSettingsPending)return;
            reportingSettingsPending=false;
            var settings=Card("基础运行统计","仅回报随机安装标识、应用和助手版本、系统类型及运行时联网状态。从托盘退出后停止；不读取客户文件、邮件、工作区路径或硬件指纹。");
            var enabled=new CheckBox{Text="允许基础安装与在线统计",Checked=OperationalReporting.Enabled,AutoSize=true,Margin=new Padding(0,U(4),0,U(12))};
            // Local to this card, so each rebuilt checkbox has its own guard.
            bool reverting=false;
            enabled.CheckedChanged+=delegate{
                if(reverting)return;
                try{OperationalReporting.SetEnabled(enabled.Checked);}
                catch(Exception ex){
                    // Flipping the box back fires CheckedChanged again. The guard stops that
                    // second event from calling SetEnabled with the value that just failed.
                    reverting=true;enabled.Checked=!enabled.Checked;reverting=false;
                    MessageBox.Show(this,ex.Message,"Galsalia");
                }
            };
            settings.Controls.Add(enabled);
            settings.Controls.Add(ButtonOf("查看隐私说明",delegate{Open("https://galsalia.example/privacy?lang=zh");},false));
        }
        void Help(){
            Page("SUPPORT","把具体问题带回来。","提供应用版本、助手版本、当前步骤和脱敏截图。",false,0);
            Card("当前版本","Galsalia "+Engine.AppVersion+"\r\n免费基础技能 V"+Engine.SkillVersion+"\r\nWindows · 自动识别 WorkBuddy 安装位置与版本。");
            Card("你的文件仍由你管理","客户资料保存在选定工作区。应用不自动发信，不上传客户文件；所选助手处理资料时适用该助手的服务条款。");
            Actions("联系支持  →",delegate{Open("https://galsalia.example/contact?lang=zh");},
                "应用与安装",delegate{AppSettings();},"",false);
        }

        void OpenGuide(){
            if(state==null)return;string guide=Engine.GuidePath(state);
            // When the engine's guide path does not exist, the workspace's own start page is
            // opened instead.
            if(!File.Exists(guide))guide=Path.Combine(state.Workspace,"01-开始实操.html");
            Open(guide);
        }
        /// <summary>
        /// Any failure from Engine.Open is reported in a dialog instead of escaping the click
        /// handler.
        /// </summary>
        void Open(string target){try{Engine.Open(target);}catch(Exception error){MessageBox.Show(this,"未能打开这个入口。\r\n"+error.Message,"Galsalia");}}
        /// <summary>
        /// Converts a 96-dpi design length to pixels. At 120 dpi and compact 1, U(960) = round(960
        /// × 1.25) = 1200. At 144 dpi and compact 0.5, U(960) = 720.
        /// </summary>
        int U(int value){return(int)Math.Round(value*desktopDpi/96f*desktopCompact);}
        Font DesktopFont(float points,bool bold=false){
            // The key includes dpi and the compact factor, so after a rescale new fonts are built
            // rather than old sizes reused.
            var key=points+":"+bold+":"+desktopDpi+":"+desktopCompact;
            Font result;
            if(!desktopFonts.TryGetValue(key,out result)){
                // Points become pixels as points × dpi / 72 × compact. For example, 10 pt at 144
                // dpi and compact 1 gives a 20 px font.
                result=new Font("Microsoft YaHei UI",points*desktopDpi/72f*desktopCompact,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);
                desktopFonts.Add(key,result);
            }
            return result;
        }
        void DesktopMetrics(float dpi,Rectangle area){
            desktopDpi=dpi;
            // These are the frame's border and caption sizes, added back whenever a client size
            // becomes a window size.
            int windowWidth=Width-ClientSize.Width,windowHeight=Height-ClientSize.Height;
            // The compact factor is how much of the 960×620 design fits in the work area, less 24
            // px and the frame, capped at 1. At 144 dpi with a 1366×728 area and a 16×39 frame,
            // width gives 1326/1440 ≈ 0.92 and height gives 665/930 ≈ 0.72, so compact ≈ 0.72.
            desktopCompact=Math.Min(1f,Math.Min((area.Width-24f-windowWidth)/(960f*dpi/96f),(area.Height-24f-windowHeight)/(620f*dpi/96f)));
            // The floor of 0.30 keeps fonts and controls legible on very small work areas, even if
            // the window then overflows.
            desktopCompact=Math.Max(.30f,desktopCompact);
            Font=DesktopFont(10);
            MinimumSize=new Size(U(960)+windowWidth,U(620)+windowHeight);
            // This is below 1 only if the form's MinimumSize reads back smaller than what was
            // assigned. The design is then shrunk by that ratio, and the font and minimum size are
            // recomputed.
            float contentFit=Math.Min(1f,Math.Min((float)(MinimumSize.Width-windowWidth)/U(960),(float)(MinimumSize.Height-windowHeight)/U(620)));
            if(contentFit<1){
                desktopCompact*=contentFit;
                Font=DesktopFont(10);
                MinimumSize=new Size(U(960)+windowWidth,U(620)+windowHeight);
            }
            // The window opens at the 1080×720 design size, reduced to the work area; it is then
            // centred in it.
            ClientSize=new Size(Math.Min(U(1080),area.Width-24-windowWidth),Math.Min(U(720),area.Height-24-windowHeight));
            Location=new Point(area.Left+(area.Width-Width)/2,area.Top+(area.Height-Height)/2);
        }
        Label LabelOf(string text,int size,Color color,bool bold=false){return new Label{Text=text,AutoSize=true,MaximumSize=new Size(U(780),0),Font=DesktopFont(size,bold),ForeColor=color,Margin=new Padding(0,0,0,U(14))};}
        BrandButton ButtonOf(string text,EventHandler click,bool accent=false){var button=new BrandButton{Text=text,Primary=accent,Font=DesktopFont(10,true),Padding=new Padding(U(18),U(8),U(18),U(8)),MinimumSize=new Size(U(120),U(44)),Margin=new Padding(0,0,U(12),U(10))};button.Click+=click;return button;}
        FlowLayoutPanel Row(){return new FlowLayoutPanel{Tag="row",AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Margin=new Padding(0,0,0,U(8)),MaximumSize=new Size(U(780),0)};}
        FlowLayoutPanel Card(string title,string text){
            var card=new FlowLayoutPanel{Tag="card",AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White,Padding=new Padding(U(22),U(18),U(22),U(8)),Margin=new Padding(0,0,0,U(18))};
            card.Controls.Add(LabelOf(title,12,Brand.Ink,true));card.Controls.Add(LabelOf(text,10,Brand.Muted));content.Controls.Add(card);Fit();return card;
        }
        FlowLayoutPanel CodeCard(string title,string code){
            // The second label carries the code, drawn large so it is easy to compare with the web page.
            var card=Card(title,code);var label=(Label)card.Controls[1];label.Font=DesktopFont(24,true);label.ForeColor=Brand.Ink;return card;
        }
        void Compose(){
            SuspendLayout();
            // Width is set by hand so the help button's right-anchored position is computed
            // against the real width before docking runs.
            desktopHeader=new Panel{Dock=DockStyle.Top,Width=ClientSize.Width,Height=U(96),BackColor=Brand.Canvas};
            desktopLogo=new PictureBox{Image=Brand.LoadLogo(),SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(U(28),U(23)),Size=new Size(U(42),U(42))};
            // A PictureBox does not dispose its Image, so the logo is released when the box is
            // disposed.
            var logo=desktopLogo.Image;desktopLogo.Disposed+=delegate{logo.Dispose();};
            desktopBrand=new Label{Text="Galsalia",Location=new Point(U(83),U(17)),Size=new Size(U(260),U(38)),Font=DesktopFont(19,true),TextAlign=ContentAlignment.MiddleLeft,ForeColor=Brand.Ink};
            desktopTagline=new Label{Text="衡川 · PRACTICAL AI",Location=new Point(U(84),U(55)),Size=new Size(U(270),U(22)),Font=DesktopFont(8),ForeColor=Brand.Muted};
            desktopHelp=new Button{Text="帮助与支持  ⌄",FlatStyle=FlatStyle.Flat,BackColor=Brand.Canvas,ForeColor=Brand.Ink,Font=DesktopFont(10),Size=new Size(U(156),U(42)),Anchor=AnchorStyles.Top|AnchorStyles.Right,Location=new Point(ClientSize.Width-U(184),U(26)),Cursor=Cursors.Hand};
            desktopHelp.FlatAppearance.BorderSize=0;BuildHelpMenu();
            desktopHelp.Click+=delegate{desktopHelpMenu.Show(desktopHelp,new Point(0,desktopHelp.Height));};
            desktopHeader.Controls.Add(desktopLogo);desktopHeader.Controls.Add(desktopBrand);desktopHeader.Controls.Add(desktopTagline);desktopHeader.Controls.Add(desktopHelp);
            desktopHeader.Paint+=delegate(object sender,PaintEventArgs e){using(Pen pen=new Pen(Brand.Line))e.Graphics.DrawLine(pen,0,desktopHeader.Height-1,desktopHeader.Width,desktopHeader.Height-1);};
            // The fill panels are added before their edge-docked siblings, so they get only the
            // space the header, sidebar and footer leave.
            desktopBody=new Panel{Dock=DockStyle.Fill};
            desktopSide=new Panel{Dock=DockStyle.Left,Width=U(232),BackColor=Brand.Ink};
            var sideTitle=new Label{Dock=DockStyle.Top,Height=U(66),Padding=new Padding(U(24),U(27),0,0),Text="工作空间",ForeColor=Color.FromArgb(156,190,182),Font=DesktopFont(8)};
            sideMenu=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(U(16),0,U(16),0),AutoScroll=false};
            desktopAccountPanel=new Panel{Dock=DockStyle.Bottom,Height=U(114),Padding=new Padding(U(24),U(12),U(24),U(16))};
            cultureLabel=new Label();rotationToggle=new LinkLabel();AddAccountFooter(desktopAccountPanel);
            desktopSide.Controls.Add(sideMenu);desktopSide.Controls.Add(desktopAccountPanel);desktopSide.Controls.Add(sideTitle);
            var main=new Panel{Dock=DockStyle.Fill};
            content=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(U(32),U(28),U(28),U(22)),Margin=Padding.Empty,BackColor=Brand.Canvas};
            footer=new Panel{Dock=DockStyle.Bottom,Height=U(96),BackColor=Color.White};
            footer.Paint+=delegate(object sender,PaintEventArgs e){using(Pen pen=new Pen(Brand.Line))e.Graphics.DrawLine(pen,0,0,footer.Width,0);};
            agreementRow=new Panel{Dock=DockStyle.Top,Height=U(35),Visible=false};
            agree=new CheckBox{Text="我已阅读并同意使用许可",AutoSize=true,Font=DesktopFont(9),Location=new Point(U(28),U(8))};
            agree.CheckedChanged+=delegate{UpdateInstallButton();};
            agreementRow.Controls.Add(agree);
            var licenceLink=new LinkLabel{Text="阅读说明",AutoSize=true,Font=DesktopFont(9),LinkColor=Brand.Teal,Location=new Point(U(265),U(8))};
            licenceLink.LinkClicked+=delegate{Open("https://galsalia.example/usage?lang=zh");};
            agreementRow.Controls.Add(licenceLink);
            actionRow=new Panel{Dock=DockStyle.Fill};
            // The click handler starts null; Actions attaches each page's handler. AutoSize and
            // padding are cleared because LayoutActions sets the exact bounds.
            primary=ButtonOf("开始使用  →",null,true);
            primary.AutoSize=false;primary.MinimumSize=Size.Empty;primary.Padding=Padding.Empty;
            back=ButtonOf("返回工作台",null,false);
            back.AutoSize=false;back.MinimumSize=Size.Empty;back.Padding=Padding.Empty;
            footerHint=new Label{Font=DesktopFont(9),ForeColor=Brand.Muted,TextAlign=ContentAlignment.MiddleLeft};
            actionRow.Controls.Add(footerHint);actionRow.Controls.Add(back);actionRow.Controls.Add(primary);
            actionRow.Resize+=delegate{LayoutActions();};
            footer.Controls.Add(actionRow);footer.Controls.Add(agreementRow);
            main.Controls.Add(content);main.Controls.Add(footer);
            desktopBody.Controls.Add(main);desktopBody.Controls.Add(desktopSide);
            Controls.Add(desktopBody);Controls.Add(desktopHeader);
            // Both resizing and adding a control re-run Fit, so cards added later are clamped to
            // the current width.
            content.Resize+=delegate{Fit();};
            content.ControlAdded+=delegate{Fit();};
            // LayoutActions runs after the resumed layout so actionRow already has its docked
            // width.
            ResumeLayout(true);LayoutActions();
        }
        void LayoutActions(){
            if(primary==null||actionRow==null)return;
            // The primary button is sized from its text plus 36 units, clamped to 176–280 units,
            // and right-aligned 28 units from the edge. At scale 1, text 100 px wide gives
            // max(176, 136) = 176.
            int width=Math.Max(U(176),TextRenderer.MeasureText(primary.Text,primary.Font).Width+U(36));
            width=Math.Min(U(280),width);primary.SetBounds(actionRow.Width-width-U(28),U(18),width,U(46));
            int left=U(28);
            // The back button is only placed when a back action exists; otherwise the hint starts
            // at the left margin.
            if(backAction!=null){
                int backWidth=Math.Max(U(110),TextRenderer.MeasureText(back.Text,back.Font).Width+U(30));
                back.SetBounds(left,U(18),backWidth,U(46));left=back.Right+U(16);
            }
            // The hint gets whatever space remains before the primary button, less a 20-unit gap,
            // and never a negative width.
            footerHint.SetBounds(left,U(18),Math.Max(0,primary.Left-left-U(20)),U(46));
        }
        void Actions(string text,EventHandler action,string previous,EventHandler prior,string hint="",bool licence=false){
            // The previous page's handlers are detached first, so clicks do not pile up across
            // page switches.
            if(primaryAction!=null)primary.Click-=primaryAction;
            if(backAction!=null)back.Click-=backAction;
            primaryAction=action;backAction=prior;
            if(action!=null)primary.Click+=action;if(prior!=null)back.Click+=prior;
            primary.Text=text;primary.Enabled=back.Enabled=true;back.Text=previous;back.Visible=prior!=null;footerHint.Text=hint;
            // The licence row adds height to the footer (128 instead of 96 units), and Enter
            // presses the primary button.
            agreementRow.Visible=licence;footer.Height=U(licence?128:96);AcceptButton=primary;
            LayoutActions();
        }
        void Side(bool wizard,int step=0){
            while(sideMenu.Controls.Count>0)sideMenu.Controls[0].Dispose();
            AddNavigation("我的工作台","home",delegate{Home();},true);
            AddNavigation(updateReady?"产品中心 · 新":"产品中心","products",delegate{ProductCenter();},false);
        }
        void AddNavigation(string title,string key,Action action,bool workspace){
            // Only the home and products entries are built, so an account or support section
            // leaves neither selected.
            var item=new SidebarButton{Text=title,Selected=desktopSection==key,Workspace=workspace,ScaleFactor=desktopDpi/96f*desktopCompact,Size=new Size(U(200),U(52)),Margin=new Padding(0,0,0,U(10)),Font=DesktopFont(workspace?11:10,true),Cursor=Cursors.Hand};
            item.Click+=delegate{action();};sideMenu.Controls.Add(item);
        }
        void Page(string kicker,string title,string description,bool wizard=false,int step=0){
            // Every page flag is cleared here; a page method that needs one sets it after calling
            // Page.
            updatesPage=false;accountPage=false;productPage=false;workspacePageActive=false;
            // The sidebar highlight comes from kicker text, checked in this order: "ACCOUNT" or
            // "CONNECT" gives account, "APPLICATION" gives products, "ABOUT GALSALIA" gives
            // support, and anything unmatched gives home. Renaming a kicker moves the highlight.
            desktopSection=(kicker.Contains("ACCOUNT")||kicker.Contains("CONNECT"))?"account":(kicker.Contains("PRODUCT")||kicker.Contains("SKILLS")||kicker.Contains("APPLICATION"))?"products":(kicker.Contains("SUPPORT")||kicker.Contains("ABOUT"))?"support":"home";
            // showcase is cleared because its control has just been disposed along with the rest
            // of the content.
            content.SuspendLayout();while(content.Controls.Count>0)content.Controls[0].Dispose();showcase=null;
            content.AutoScrollPosition=Point.Empty;Side(wizard,step);
            content.Controls.Add(LabelOf(kicker,9,Brand.Teal,true));content.Controls.Add(LabelOf(title,24,Brand.Ink,true));
            if(!String.IsNullOrEmpty(description))content.Controls.Add(LabelOf(description,11,Brand.Muted));
            content.ResumeLayout(true);Fit();
        }
        void Fit(){
            // The re-entry flag stops the size changes made below from re-triggering Fit through
            // Resize. Widths under U(200) are skipped, as happens while the panel is still being
            // built.
            if(fittingDesktop||content==null||content.ClientSize.Width<U(200))return;fittingDesktop=true;
            try{
                // The usable width subtracts the panel padding and a vertical scrollbar, with a
                // floor of U(260). A 900 px client with 60 px padding and a 17 px scrollbar gives
                // 823.
                int width=Math.Max(U(260),content.ClientSize.Width-content.Padding.Horizontal-SystemInformation.VerticalScrollBarWidth);
                foreach(Control item in content.Controls)FitContent(item,width);
                LayoutActions();
            }finally{fittingDesktop=false;}
        }
        void FitContent(Control item,int width){
            var label=item as Label;
            if(label!=null){label.MaximumSize=new Size(width,0);return;}
            var flow=item as FlowLayoutPanel;
            if(flow!=null){
                // Cards are pinned to the full width so they line up; other flow panels, such as
                // rows, may be narrower but not wider.
                if(Convert.ToString(flow.Tag)=="card"){
                    flow.MinimumSize=new Size(width,0);
                    flow.MaximumSize=new Size(width,0);
                } else {
                    flow.MinimumSize=Size.Empty;
                    flow.MaximumSize=new Size(width,0);
                }
                // Children get the parent width minus its padding, but no less than U(180). A card
                // with 44 px padding at width 823 gives 779.
                foreach(Control child in flow.Controls)FitContent(child,Math.Max(U(180),width-flow.Padding.Horizontal));return;}
            if(item is CheckBox){item.MaximumSize=new Size(width,0);if(!item.AutoSize)item.Width=width;}
            if(item is TextBox || item is ProgressBar || item is FeatureShowcase)item.Width=width;
            // Controls tagged as a workspace browser also stretch vertically to fill the panel
            // below the page heading, with at least U(270).
            if(Convert.ToString(item.Tag)=="workspace-browser"){item.Width=width;item.Height=Math.Max(U(270),content.ClientSize.Height-U(155));}
        }
        void BuildHelpMenu(){
            // The old menu is disposed before a new one is built, so repeated calls do not leave
            // menus behind.
            if(desktopHelpMenu!=null)desktopHelpMenu.Dispose();
            desktopHelpMenu=new ContextMenuStrip{Font=DesktopFont(10),ShowImageMargin=false,Padding=new Padding(U(4))};
            AddHelpItem("使用文档",delegate{Open("https://galsalia.example/docs/index?lang=zh");});AddHelpItem("常见问题",delegate{Open("https://galsalia.example/library?lang=zh#faq");});
            AddHelpItem("加入共创计划",delegate{Open("https://galsalia.example/community?lang=zh");});AddHelpItem("申请试用",delegate{Open("https://galsalia.example/community?lang=zh#apply");});
            desktopHelpMenu.Items.Add(new ToolStripSeparator());
            AddHelpItem("产品支持与反馈",delegate{Open("https://galsalia.example/contact?lang=zh#product-support");});AddHelpItem("业务咨询",delegate{Open("https://galsalia.example/contact?lang=zh#business-inquiry");});
            AddHelpItem("联系我们",delegate{Open("https://galsalia.example/contact?lang=zh#contact-details");});
            desktopHelpMenu.Items.Add(new ToolStripSeparator());AddHelpItem("关于 Galsalia",delegate{AboutDesktop();});
            // The updates page is shown first so the forced check has somewhere to report.
            AddHelpItem("检查更新",delegate{Updates();CheckUpdatesFromMenu();});
        }
        void AddHelpItem(string title,Action action){
            var item=new ToolStripMenuItem(title){Padding=new Padding(U(12),U(6),U(16),U(6))};
            item.Click+=delegate{action();};
            desktopHelpMenu.Items.Add(item);
        }
        /// <summary>
        /// Lets menu and footer handlers start a forced check without awaiting it themselves.
        /// </summary>
        async void CheckUpdatesFromMenu(){await CheckUpdates(true);}
        void AboutDesktop(){
            Page("ABOUT GALSALIA","Galsalia","把 AI 用进真实业务。",false,0);
            // The preview line is added only when the version text contains "preview".
            Card("版本信息","桌面应用 "+Engine.AppVersion+"\r\n外贸标准技能 V"+Engine.SkillVersion+(Engine.AppVersion.Contains("preview")?"\r\n当前为预览测试版。":""));
            Card("让 AI 应用走进每个人的真实工作。","衡川 · PRACTICAL AI");
            Actions("检查更新  →",delegate{Updates();CheckUpdatesFromMenu();},"访问官网",delegate{Open("https://galsalia.example/about?lang=zh");},"",false);
        }
        internal void RenderDesktopPreview(float dpi,Rectangle area,string pageName){
            while(Controls.Count>0)Controls[0].Dispose();MaximumSize=new Size(area.Width-24,area.Height-24);desktopDpi=dpi;DesktopMetrics(dpi,area);Compose();
            if(pageName.StartsWith("account"))DesktopAccountPage();
            else if(pageName=="updates")Updates();
            else if(pageName=="about")AboutDesktop();
            else if(pageName=="settings")AppSettings();
            else if(pageName.StartsWith("products"))RenderProductPreview(pageName.Contains("-")?pageName.Substring(pageName.IndexOf('-')+1):"current");
            else Home();
            UpdateAccountFooter();
        }
        void InitializeUpdates(){
            // The interval is in milliseconds, so automatic checks run every four hours when
            // automatic downloads are on.
            updateTimer.Interval=14400000;updateTimer.Tick+=async delegate{if(ApplicationUpdates.AutomaticDownloads)await CheckUpdates(false);};
            FormClosing+=delegate(object sender,FormClosingEventArgs e){
                // A close already cancelled elsewhere, or one explicitly allowed, passes through
                // unchanged.
                if(e.Cancel||allowExit)return;
                // Only a user close is turned into hiding. Any other close reason sets allowExit
                // so the window really closes.
                if(e.CloseReason!=CloseReason.UserClosing){allowExit=true;return;}
                e.Cancel=true;Hide();
            };
            // Minimising also hides the window, so it is brought back only through RestoreWindow.
            Resize+=delegate{if(WindowState==FormWindowState.Minimized)Hide();};
            Shown+=async delegate{if(ApplicationUpdates.AutomaticDownloads)await CheckUpdates(false);};
        }
        void RestoreWindow(){
            // Normal state is restored before Activate, so a hidden, minimised window comes back
            // visible and focused.
            Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;
            Activate();
        }
        protected override void WndProc(ref Message m){
            // This message number restores the window instead of reaching the default handler.
            if(m.Msg==32833){RestoreWindow();return;}
            base.WndProc(ref m);
        }
        void DisposeUpdates(){
            // Pending update and account-link work is cancelled before the timer and tray objects
            // are disposed.
            updateCancellation.Cancel();
            if(accountLinkCancellation!=null)accountLinkCancellation.Cancel();
            updateTimer.Dispose();
            if(trayIcon!=null)trayIcon.Dispose();
            if(trayMenu!=null)trayMenu.Dispose();
            if(updateBadgeIcon!=null)updateBadgeIcon.Dispose();
        }
    }
}
