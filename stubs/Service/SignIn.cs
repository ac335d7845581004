// Stand-in for the website's desktop sign-in. The program starts a link with the hash of a secret
// verifier and opens the verification page; on the real site the user signs in with their email
// and confirms the code there, here fetching the page approves it for the stand-in's one account
// (--email, registered at its first approval). The program then collects a token with the
// verifier, reads its session with it and logs out, which revokes it.
//   POST /api/desktop/start {challenge}            -> {deviceCode, userCode, verificationUrl, expiresIn}
//   GET  /account?code=USERCODE                    -> approves the code (HTML page)
//   POST /api/desktop/grant {deviceCode, verifier} -> {status: pending | approved | expired, token, expiresAt}
//   GET  /api/desktop/session (Bearer)             -> {user {maskedEmail, registeredAt}, expiresAt}, 401 unless valid
//   POST /api/desktop/logout (Bearer)              -> revokes the token
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

static class SignIn {
  sealed class User { internal string Email; internal long RegisteredAt; }
  sealed class Link { internal string DeviceCode, UserCode, Challenge; internal long ExpiresAt; internal User Approved; }
  sealed class Token { internal User User; internal long ExpiresAt; }
  const int LinkSeconds = 600, TokenSeconds = 30 * 86400;
  static readonly Dictionary<string, User> users = new Dictionary<string, User>();
  static readonly Dictionary<string, Link> links = new Dictionary<string, Link>();
  static readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();

  internal static bool Handle(HttpListenerContext context) {
    switch (context.Request.Url.AbsolutePath) {
      case "/api/desktop/start": StartLink(context); return true;
      case "/account": Approve(context); return true;
      case "/api/desktop/grant": Grant(context); return true;
      case "/api/desktop/session": Session(context); return true;
      case "/api/desktop/logout": Logout(context); return true;
      default: return false;
    }
  }
  static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
  static string Random(int bytes) { byte[] data = new byte[bytes]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(data); return Hex(data); }
  static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }

  static void StartLink(HttpListenerContext context) {
    var link = new Link { DeviceCode = Random(24), UserCode = Random(4).ToUpperInvariant(), Challenge = (string)Service.Body(context)["challenge"], ExpiresAt = Now() + LinkSeconds };
    links[link.DeviceCode] = link;
    Service.Send(context, 200, new { deviceCode = link.DeviceCode, userCode = link.UserCode, verificationUrl = Service.Base + "/account?code=" + link.UserCode, expiresIn = LinkSeconds });
  }
  static void Approve(HttpListenerContext context) {
    Link link = links.Values.FirstOrDefault(l => l.UserCode == context.Request.QueryString["code"] && l.ExpiresAt > Now());
    string email = Service.Options.ContainsKey("email") ? Service.Options["email"] : "buyer@example.com";
    if (link != null) {
      if (!users.ContainsKey(email)) users[email] = new User { Email = email, RegisteredAt = Now() };
      link.Approved = users[email];
    }
    string page = link == null ? "连接码无效或已过期。" : "已确认连接码 " + link.UserCode + "：这台电脑已连接到 " + email + "。";
    Service.SendBytes(context, link == null ? 404 : 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Galsalia</title><p>" + page));
  }
  static void Grant(HttpListenerContext context) {
    Dictionary<string, object> body = Service.Body(context);
    Link link;
    if (!links.TryGetValue((string)body["deviceCode"], out link) || link.ExpiresAt <= Now()) { Service.Send(context, 200, new { status = "expired" }); return; }
    string proof;
    using (var sha = SHA256.Create()) proof = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes((string)body["verifier"])));
    if (proof != link.Challenge) { Service.Send(context, 400, new { error = "bad_verifier" }); return; }
    if (link.Approved == null) { Service.Send(context, 200, new { status = "pending" }); return; }
    // A link yields one token only.
    links.Remove(link.DeviceCode);
    string token = Random(32);
    tokens[token] = new Token { User = link.Approved, ExpiresAt = Now() + TokenSeconds };
    Service.Send(context, 200, new { status = "approved", token, expiresAt = tokens[token].ExpiresAt });
  }
  /// <summary>The token's record when it is known and not expired; otherwise answers 401 and gives null.</summary>
  static Token Valid(HttpListenerContext context) {
    Token token;
    if (tokens.TryGetValue(Service.Bearer(context), out token) && token.ExpiresAt > Now()) return token;
    Service.Send(context, 401, new { error = "unauthorized" });
    return null;
  }
  static void Session(HttpListenerContext context) {
    Token token = Valid(context);
    if (token == null) return;
    string email = token.User.Email; int at = email.IndexOf('@');
    Service.Send(context, 200, new { user = new { maskedEmail = email.Substring(0, Math.Min(2, at)) + "***" + email.Substring(at), registeredAt = token.User.RegisteredAt }, expiresAt = token.ExpiresAt });
  }
  static void Logout(HttpListenerContext context) {
    if (Valid(context) == null) return;
    tokens.Remove(Service.Bearer(context));
    Service.Send(context, 200, new { status = "signed_out" });
  }
}
