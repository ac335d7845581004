using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalraDex {
  // SKELETON: to be written for real.
  internal static class DesktopAccount {
    internal static DesktopSession Load() { return default(DesktopSession); }
    internal static void Save(DesktopSession session) { }
    internal static void Clear() { }
    internal static T Request<T>(string path, object body, string token) { return default(T); }
    internal static string Verifier() { return default(string); }
    internal static DesktopLink Start(string verifier) { return default(DesktopLink); }
    internal static DesktopGrant CheckGrant(DesktopLink link) { return default(DesktopGrant); }
    internal static DesktopProfile WhoAmI(string token) { return default(DesktopProfile); }
  }
  internal static class AccountClient {
    internal static string CreateClientNonce() { return default(string); }
    internal static DesktopLink Start(string nonce, CancellationToken cancellation) { return default(DesktopLink); }
    internal static (bool, string) Poll(DesktopLink ticket, string nonce, CancellationToken cancellation) { throw new NotImplementedException(); }
    internal static DesktopSession Load() { return default(DesktopSession); }
    internal static Task<(bool, string)> RestoreAsync(DesktopSession session, LocalState state, CancellationToken cancellation) { throw new NotImplementedException(); }
    internal static Task SignOutAsync(DesktopSession session) { return default(Task); }
  }
  internal sealed class DesktopLink { public string verificationUrl = ""; public string userCode = ""; public int expiresIn; public string deviceCode = ""; public string verifier = ""; internal string UserCode { get { return userCode; } } internal string VerificationUrl { get { return verificationUrl; } } }
  internal sealed class DesktopUser { public string maskedEmail = ""; public long registeredAt; }
  internal sealed class DesktopSession { public string token = ""; public long expiresAt; public DesktopUser user; }
  internal sealed class DesktopProfile { public DesktopUser user; public long expiresAt; public object organization; public object membership; }
  internal sealed class DesktopGrant { public string status = ""; public string token = ""; public long expiresAt; }
  internal sealed class DesktopApiException : Exception { internal readonly int Status; internal DesktopApiException(int status, string message) : base(message) { Status = status; } }
  internal sealed class StartConnection { internal readonly string ClientNonce; internal readonly DesktopLink StartedConnect; internal StartConnection(string nonce, DesktopLink ticket) { ClientNonce = nonce; StartedConnect = ticket; } }
}
