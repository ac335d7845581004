using System.Net;

// SKELETON: to be written.
static class Updates {
  internal static void Start() { }
  internal static bool Handle(HttpListenerContext context) { return false; }
}
