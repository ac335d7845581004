using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CalraDex {
  /// <summary>
  /// The one HTTP client of the website's account service, and the session it leaves on this computer.
  /// Connecting works like a device sign-in: the program sends a hash of a secret verifier, the user
  /// approves the code on the web page, and only the holder of the verifier can collect the token.
  /// </summary>
  internal static class DesktopAccount {
    static string SessionPath { get { return Path.Combine(Engine.DataDir, "account.json"); } }
    /// <summary>The saved session, or null when this computer is not connected.</summary>
    internal static DesktopSession Load() {
      if (!File.Exists(SessionPath)) return null;
      DesktopSession session = Engine.Json.Deserialize<DesktopSession>(File.ReadAllText(SessionPath, Engine.Utf8));
      session.token = Engine.Utf8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(session.token), null, DataProtectionScope.CurrentUser));
      return session;
    }
    /// <summary>Saves the session; the token is kept encrypted for this user (DPAPI), so a copied file is of no use.</summary>
    internal static void Save(DesktopSession session) {
      string token = Convert.ToBase64String(ProtectedData.Protect(Engine.Utf8.GetBytes(session.token), null, DataProtectionScope.CurrentUser));
      Directory.CreateDirectory(Engine.DataDir);
      File.WriteAllText(SessionPath, Engine.Json.Serialize(new DesktopSession { token = token, expiresAt = session.expiresAt, user = session.user }), Engine.Utf8);
    }
    internal static void Clear() { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
    /// <summary>GET when body is null, else POST of the body as JSON. An error status throws DesktopApiException; other failures throw as they are.</summary>
    internal static T Request<T>(string path, object body, string token) {
      var request = (HttpWebRequest)WebRequest.Create(GalsaliaAi.Service + path);
      request.Method = body == null ? "GET" : "POST";
      request.Accept = "application/json";
      if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
      if (body != null) {
        byte[] data = Engine.Utf8.GetBytes(Engine.Json.Serialize(body));
        request.ContentType = "application/json; charset=utf-8";
        using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
      }
      try {
        using (WebResponse response = request.GetResponse()) return Engine.Json.Deserialize<T>(Read(response));
      } catch (WebException failure) when (failure.Response is HttpWebResponse) {
        using (var response = (HttpWebResponse)failure.Response) throw new DesktopApiException((int)response.StatusCode, "账号服务未能完成请求（HTTP " + (int)response.StatusCode + "）。");
      }
    }
    static string Read(WebResponse response) { using (var reader = new StreamReader(response.GetResponseStream(), Engine.Utf8)) return reader.ReadToEnd(); }
    /// <summary>A fresh secret for one connection attempt; it never leaves this computer until the token is collected.</summary>
    internal static string Verifier() {
      byte[] random = new byte[32];
      using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
      return BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
    }
    internal static DesktopLink Start(string verifier) {
      DesktopLink link = Request<DesktopLink>("/api/desktop/start", new { challenge = Engine.Hash(Engine.Utf8.GetBytes(verifier)) }, null);
      link.verifier = verifier;
      return link;
    }
    internal static DesktopGrant CheckGrant(DesktopLink link) { return Request<DesktopGrant>("/api/desktop/grant", new { link.deviceCode, link.verifier }, null); }
    internal static DesktopProfile WhoAmI(string token) { return Request<DesktopProfile>("/api/desktop/session", null, token); }
  }

  /// <summary>The account page's steps, on top of DesktopAccount.</summary>
  internal static class AccountClient {
    internal static string CreateClientNonce() { return DesktopAccount.Verifier(); }
    internal static DesktopLink Start(string nonce, CancellationToken cancellation) { cancellation.ThrowIfCancellationRequested(); return DesktopAccount.Start(nonce); }
    /// <summary>
    /// Waits for the code to be approved until the link expires, then saves the session. A cancelled
    /// attempt throws OperationCanceledException before it can save anything, so a computer the user
    /// stopped connecting never ends up connected.
    /// </summary>
    internal static (bool, string) Poll(DesktopLink ticket, string nonce, CancellationToken cancellation) {
      // The nonce is the verifier whose hash Start sent: only it collects the token.
      ticket.verifier = nonce;
      DateTime deadline = DateTime.UtcNow.AddSeconds(ticket.expiresIn);
      while (DateTime.UtcNow < deadline) {
        cancellation.WaitHandle.WaitOne(TimeSpan.FromSeconds(2));
        cancellation.ThrowIfCancellationRequested();
        DesktopGrant grant = DesktopAccount.CheckGrant(ticket);
        if (grant.status == "pending") continue;
        if (grant.status != "approved") break;
        DesktopProfile profile = DesktopAccount.WhoAmI(grant.token);
        cancellation.ThrowIfCancellationRequested();
        DesktopAccount.Save(new DesktopSession { token = grant.token, expiresAt = grant.expiresAt, user = profile.user });
        return (true, "");
      }
      return (false, "连接码已过期，请重新连接。");
    }
    internal static DesktopSession Load() { return DesktopAccount.Load(); }
    /// <summary>Refreshes the saved session from the service; a 401 signs this computer out, any other failure leaves it as it was.</summary>
    internal static Task<(bool, string)> RestoreAsync(DesktopSession session, LocalState state, CancellationToken cancellation) {
      return Task.Run(delegate {
        try {
          DesktopProfile profile = DesktopAccount.WhoAmI(session.token);
          session.user = profile.user; session.expiresAt = profile.expiresAt;
          DesktopAccount.Save(session);
          return (true, "");
        } catch (DesktopApiException error) when (error.Status == 401) {
          DesktopAccount.Clear();
          return (false, "登录已失效，请重新登录。");
        } catch (Exception error) { return (false, error.Message); }
      }, cancellation);
    }
    /// <summary>
    /// Signs out here first, so it never depends on the network, then revokes the token at the
    /// service. Offline, the token stays valid there until it expires or is revoked on the website.
    /// </summary>
    internal static async Task SignOutAsync(DesktopSession session) {
      DesktopAccount.Clear();
      try { await Task.Run(() => DesktopAccount.Request<DesktopGrant>("/api/desktop/logout", new { }, session.token)); } catch (Exception) { }
    }
  }
  internal sealed class DesktopLink { public string verificationUrl = ""; public string userCode = ""; public int expiresIn; public string deviceCode = ""; public string verifier = ""; internal string UserCode { get { return userCode; } } internal string VerificationUrl { get { return verificationUrl; } } }
  internal sealed class DesktopUser { public string maskedEmail = ""; public long registeredAt; }
  internal sealed class DesktopSession { public string token = ""; public long expiresAt; public DesktopUser user; }
  internal sealed class DesktopProfile { public DesktopUser user; public long expiresAt; public object organization; public object membership; }
  internal sealed class DesktopGrant { public string status = ""; public string token = ""; public long expiresAt; }
  internal sealed class DesktopApiException : Exception { internal readonly int Status; internal DesktopApiException(int status, string message) : base(message) { Status = status; } }
  internal sealed class StartConnection { internal readonly string ClientNonce; internal readonly DesktopLink Ticket; internal StartConnection(string nonce, DesktopLink ticket) { ClientNonce = nonce; Ticket = ticket; } }
}
