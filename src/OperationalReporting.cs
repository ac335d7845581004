using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CalraDex {
  /// <summary>
  /// Basic run statistics (应用设置 → 允许基础安装与在线统计): a random install id, the app and
  /// assistant versions, the OS type and the online state, and nothing else.
  /// </summary>
  internal static class OperationalReporting {
    const string SettingName = "operationalReporting";
    // On until the user turns it off: the window reports from its first Shown, before settings can
    // be visited, and the card describes the statistics as running until the tray exit.
    internal static bool Enabled { get { return Engine.Setting(SettingName, true); } }
    internal static void SetEnabled(bool enabled) { Engine.SaveSetting(SettingName, enabled); }
    /// <summary>
    /// Called on the UI thread (Shown and the two-minute timer), so the post runs in the background
    /// where a slow network cannot stall the window; any failure is dropped.
    /// </summary>
    internal static void TrySync(bool online) {
      Task.Run(delegate {
        try {
          if (!Enabled) return;
          LocalState state = Engine.LoadState();
          string report = Engine.Json.Serialize(new { installId = InstallId(), appVersion = Engine.AppVersion, assistantVersion = state == null ? "" : state.AssistantVersion, os = Environment.OSVersion.Platform.ToString(), online });
          using (var client = new WebClient { Encoding = Engine.Utf8 }) {
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            client.UploadString(GalsaliaAi.Service + "/api/desktop/telemetry", report);
          }
        } catch { }
      });
    }
    /// <summary>Made once at random and kept, so reports count installs without naming the computer.</summary>
    static string InstallId() {
      string path = Path.Combine(Engine.DataDir, "install-id");
      if (File.Exists(path)) return File.ReadAllText(path, Engine.Utf8).Trim();
      string id = Guid.NewGuid().ToString("N");
      Directory.CreateDirectory(Engine.DataDir);
      File.WriteAllText(path, id, Engine.Utf8);
      return id;
    }
  }
}
