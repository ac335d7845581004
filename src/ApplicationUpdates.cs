using System;
using System.Windows.Forms;

namespace CalraDex {
  // SKELETON: to be written for real.
  internal static class ApplicationUpdates {
    internal const string PublicKey = "";
    internal static string ReadManifest() { return default(string); }
    internal static ApplicationRelease VerifyEnvelope(string document, string publicKey, int currentBuild, long nowUnixSeconds) { return default(ApplicationRelease); }
    internal static string Prepare(ApplicationRelease release, Action<int> progress) { return default(string); }
    internal static void Launch(ApplicationRelease release) { }
    internal static string[] LastReleaseNotes() { return default(string[]); }
    internal static bool AutomaticDownloads { get; set; }
    internal static string ConfirmStartup() { return default(string); }
  }
  internal sealed class ApplicationRelease { public string Version = ""; public int Build; public string[] Notes = new string[0]; public string Package = ""; public string Sha256 = ""; public long ExpiresAt; }
  internal sealed class UpdateProgressWindow : Form {
    internal string LaunchPath = "";
    internal UpdateProgressWindow(string pending) { }
    internal static void StartAndMonitor(string launchPath) { }
  }
}
