using System.Net;

// SKELETON: to be written.
static class Reporting {
  internal static bool Handle(HttpListenerContext context) { return false; }
}
