using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests {
  public class AccountTests {
    const string Email = "bu***@example.com";
    static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd"); } }
    /// <summary>The footer's account link, followed as a click would.</summary>
    static void Footer(MainWindow window) {
      Ui.ClickLink(Ui.Run(() => Ui.Field<LinkLabel>(window, "accountFooterAction")));
    }
    static void WaitConnected(MainWindow window) { Ui.WaitFor(() => Ui.Shows(window, Email + "\r\n已连接官网账号"), "the connected footer"); }
    /// <summary>Connects this computer without the window: the code approved as the browser would.</summary>
    static DesktopSession Connect() {
      string nonce = AccountClient.CreateClientNonce();
      DesktopLink ticket = AccountClient.Start(nonce, CancellationToken.None);
      using (var web = new WebClient()) web.DownloadString(ticket.VerificationUrl);
      Assert.True(AccountClient.Poll(ticket, nonce, CancellationToken.None).Item1);
      return DesktopAccount.Load();
    }

    [Fact]
    public void SignInConnectsThisComputer() {
      TestHome.Clean();
      MainWindow window = Ui.Open(true);
      try {
        Footer(window);
        Ui.Click(window, "注册 / 登录");
        Ui.WaitFor(() => Ui.Shows(window, "请确认以下连接码"), "the code card");
        string code = Ui.Run(() => Ui.All(window).OfType<FlowLayoutPanel>().First(c => c.Controls.Count > 1 && c.Controls[0].Text == "请确认以下连接码").Controls[1].Text);
        Assert.Matches("^[A-F0-9]{8}$", code);
        Assert.Contains(TestHome.Opened(), o => o.StartsWith(Environment.GetEnvironmentVariable("GALSALIA_SERVICE_URL")) && o.EndsWith(code));
        WaitConnected(window);
        Assert.True(Ui.Run(() => Ui.Shows(window, "注册日期：" + Today)));
        DesktopSession saved = DesktopAccount.Load();
        Assert.Equal(Email, saved.user.maskedEmail);
        // The session loads back with its token, yet the token's text must not appear in
        // account.json.
        Assert.DoesNotContain(saved.token, File.ReadAllText(Path.Combine(Engine.DataDir, "account.json")));
      } finally { Ui.Close(window); }
    }

    [Fact]
    public void CancelOrBackStopsTheAttempt() {
      TestHome.Clean();
      MainWindow window = Ui.Open(true);
      try {
        foreach (string stop in new[] { "取消连接", "返回工作台" }) {
          Footer(window);
          Ui.Click(window, "注册 / 登录");
          Ui.WaitFor(() => Ui.Shows(window, "请确认以下连接码"), "the code card");
          Ui.Click(window, stop);
          // The code is approved by now; a poll still running would collect and save it.
          Thread.Sleep(3000);
          Assert.Null(DesktopAccount.Load());
          Assert.False(Ui.Run(() => Ui.Shows(window, "未完成连接") || Ui.Shows(window, "已连接官网账号")));
          // Cancel stays on the account page with the sign-in button; going back to the workspace
          // leaves that page, so the button is gone.
          Assert.Equal(stop == "取消连接", Ui.Run(() => Ui.Find<Button>(window, "注册 / 登录") != null));
        }
        // A fresh attempt after both stops still connects, since each start makes a new link with
        // its own code.
        Footer(window);
        Ui.Click(window, "注册 / 登录");
        WaitConnected(window);
      } finally { Ui.Close(window); }
    }

    [Fact]
    public void NextStartRestoresAndRefreshesTheSession() {
      TestHome.Clean();
      DesktopSession session = Connect();
      // Worked case: if the service's expiry is T, the saved copy holds T - 60 and the masked
      // email "stale". After the restore's refresh it must hold T and the service's masked email
      // again.
      session.user.maskedEmail = "stale"; session.expiresAt -= 60;
      DesktopAccount.Save(session);
      MainWindow window = Ui.Open(true);
      try {
        WaitConnected(window);
        DesktopSession saved = DesktopAccount.Load();
        Assert.Equal(Email, saved.user.maskedEmail);
        Assert.Equal(session.expiresAt + 60, saved.expiresAt);
      } finally { Ui.Close(window); }
    }

    [Fact]
    public void SignOutEndsTheSessionHereAndAtTheService() {
      TestHome.Clean();
      // Connected from the window, so no restore of a saved session is in flight when it signs out.
      MainWindow window = Ui.Open(true);
      try {
        Footer(window);
        Ui.Click(window, "注册 / 登录");
        WaitConnected(window);
        string token = DesktopAccount.Load().token;
        Ui.Click(window, "退出账号");
        Ui.WaitFor(() => Ui.Shows(window, "未登录") && Ui.Find<Button>(window, "注册 / 登录") != null, "the signed-out page");
        Assert.Null(DesktopAccount.Load());
        Assert.Equal(401, Assert.Throws<DesktopApiException>(() => DesktopAccount.WhoAmI(token)).Status);
      } finally { Ui.Close(window); }
    }

    /// <summary>Restore at start: offline keeps the session, a 401 or an expired session signs out.</summary>
    [Fact]
    public void RestoreOfflineRejectedAndExpired() {
      TestHome.Clean();
      DesktopSession session = Connect();
      string service = Environment.GetEnvironmentVariable("GALSALIA_SERVICE_URL");
      Environment.SetEnvironmentVariable("GALSALIA_SERVICE_URL", "http://127.0.0.1:9");
      MainWindow window = Ui.Open(true);
      try { Ui.WaitFor(() => Ui.Shows(window, Email + "\r\n离线 · 待联网验证"), "the offline footer"); }
      finally { Ui.Close(window); Environment.SetEnvironmentVariable("GALSALIA_SERVICE_URL", service); }
      Assert.NotNull(DesktopAccount.Load());

      foreach (DesktopSession bad in new[] {
        new DesktopSession { token = "unknown", expiresAt = session.expiresAt, user = session.user },
        new DesktopSession { token = session.token, expiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1, user = session.user } }) {
        DesktopAccount.Save(bad);
        window = Ui.Open(true);
        try { Ui.WaitFor(() => DesktopAccount.Load() == null && Ui.Shows(window, "未登录"), "the sign-out of " + bad.token); }
        finally { Ui.Close(window); }
      }
    }
  }
}
