using System.Net;

// SKELETON: to be written.
static class SignIn {
  internal static bool Handle(HttpListenerContext context) { return false; }
}
