/*
 * Opens the main window in both modes and checks what each shows: the installer on its welcome
 * page, and the app on the workspace with a tray icon. Closing the app window only hides it, and
 * the tray menu's open item brings it back.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests {
  public class WindowTests {

    [Fact]
    public void InstallerOpensOnItsWelcomePage() {
      TestHome.Clean();
      MainWindow window = Ui.Open(false);
      try {
        Ui.Run(delegate {
          Assert.Equal("安装 Galsalia", window.Text);
          Assert.True(Ui.Shows(window, "WELCOME TO GALSALIA"));
          Assert.NotNull(Ui.Find<Button>(window, "下一步"));
          // Single also requires the welcome page to hold exactly one picture box.
          Assert.NotNull(Ui.All(window).OfType<PictureBox>().Single().Image);
          Assert.NotNull(Ui.Find<Button>(window, "我的工作台"));
        });
      } finally { Ui.Close(window); }
    }

    [Fact]
    public void AppOpensOnTheWorkspaceAndHidesToTheTray() {
      TestHome.Clean();
      MainWindow window = Ui.Open(true);
      try {
        // The tray icon field is filled after the window shows, so the test waits for it first.
        Ui.WaitFor(() => Ui.Field<NotifyIcon>(window, "trayIcon") != null, "the tray icon");
        Ui.Run(delegate {
          Assert.Equal("Galsalia", window.Text);
          Assert.True(Ui.Shows(window, "我的工作台。"));
          Assert.NotNull(Ui.Find<Button>(window, "产品中心"));
          Assert.NotNull(Ui.Find<Button>(window, "帮助与支持"));
          Assert.True(Ui.Shows(window, "未登录"));
          Assert.NotNull(Ui.Find<LinkLabel>(window, "注册 / 登录"));
          Assert.True(Ui.Field<NotifyIcon>(window, "trayIcon").Visible);
          window.Close();
        });
        Ui.WaitFor(() => !window.Visible, "the window to hide");
        // Close only hid the window: it is not disposed and can still be shown from the tray menu.
        Assert.False(Ui.Run(() => window.IsDisposed));
        Ui.Run(delegate { Ui.Field<ContextMenuStrip>(window, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "打开 Galsalia").PerformClick(); });
        Ui.WaitFor(() => window.Visible, "the window to come back");
      } finally { Ui.Close(window); }
    }
  }
}
