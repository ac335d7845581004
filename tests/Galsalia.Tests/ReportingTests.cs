using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests {
  public class ReportingTests {
    /// <summary>What the service stand-in holds from this home's install id (none before the id is made).</summary>
    static List<Dictionary<string, object>> Sent() {
      string idFile = Path.Combine(Engine.DataDir, "install-id");
      // Until the install id file exists nothing has been sent from this home, so an empty list is
      // returned without calling the service.
      if (!File.Exists(idFile)) return new List<Dictionary<string, object>>();
      string id = File.ReadAllText(idFile);
      using (var web = new WebClient { Encoding = Engine.Utf8 })
        return Engine.Json.Deserialize<List<Dictionary<string, object>>>(web.DownloadString(GalsaliaAi.Service + "/api/desktop/telemetry")).Where(r => Equals(r["installId"], id)).ToList();
    }
    /// <summary>产品中心 → 应用设置, as a user goes there; returns the statistics box.</summary>
    static CheckBox ReportingBox(MainWindow window) {
      Ui.Click(window, "产品中心");
      Ui.WaitFor(() => Ui.Find<Button>(window, "应用设置") != null, "the product page");
      Ui.Click(window, "应用设置");
      return Ui.Run(() => Ui.Find<CheckBox>(window, "允许基础安装与在线统计"));
    }
    static void Tick(MainWindow window) {
      var timer = Ui.Field<System.Windows.Forms.Timer>(window, "reportingTimer");
      // The interval is asserted first, which pins the two-minute period. The non-public OnTick is
      // then invoked to fire one tick at once.
      Assert.Equal(120000, timer.Interval);
      Ui.Run(() => typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty }));
    }

    [Fact]
    public void ReportsOnlyTheBasicFieldsUntilTurnedOffAndTheChoiceOutlivesARestart() {
      TestHome.Clean();
      // A saved state with assistant version 2.6.1 gives each report a known value to compare. The
      // workspace path is also saved so the test can check it is not sent.
      Engine.SaveState(new LocalState { AssistantVersion = "2.6.1", Workspace = Path.Combine(TestHome.Path, "客户资料") });
      MainWindow window = Ui.Open(true);
      // On by default: the start reports, then each two-minute tick.
      Ui.WaitFor(() => Sent().Count >= 1, "the report sent at start");
      Tick(window);
      Ui.WaitFor(() => Sent().Count >= 2, "the report of the timer");
      foreach (var report in Sent()) {
        // Sorting the keys ordinally makes this an exact match on the field set, so any extra
        // field, such as the workspace, fails the test.
        Assert.Equal(new[] { "appVersion", "assistantVersion", "installId", "online", "os" }, report.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(Engine.AppVersion, report["appVersion"]); Assert.Equal("2.6.1", report["assistantVersion"]); Assert.Equal(true, report["online"]);
        Assert.Equal(Environment.OSVersion.Platform.ToString(), report["os"]);
      }
      CheckBox box = ReportingBox(window);
      Assert.True(Ui.Run(() => box.Checked));
      Ui.Run(() => box.Checked = false);
      Ui.Close(window);

      // The count is taken after the first window closed; the restarted window must add nothing to
      // it.
      int before = Sent().Count;
      window = Ui.Open(true);
      box = ReportingBox(window);
      Assert.False(Ui.Run(() => box.Checked));
      // Neither the start of the restarted window nor its timer sends anything now.
      Tick(window);
      Thread.Sleep(2500);
      Assert.Equal(before, Sent().Count);
      Ui.Close(window);
    }

    [Fact]
    public void AChoiceThatCannotBeSavedIsRefusedAndTheBoxTurnsBack() {
      TestHome.Clean();
      // A folder where the settings file goes makes every save fail.
      Directory.CreateDirectory(Path.Combine(Engine.DataDir, "settings.json"));
      MainWindow window = Ui.Open(true);
      CheckBox box = ReportingBox(window);
      // Posted so the UI thread is free to show the modal message raised when the save fails.
      Ui.Run(() => window.BeginInvoke(new Action(() => box.Checked = false)));
      Func<Form> message = () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainWindow) && f.Visible);
      Ui.WaitFor(() => message() != null, "the message that the choice was not saved");
      Ui.Run(() => message().Close());
      Ui.WaitFor(() => box.Checked, "the box turned back");
      // The setting still reads as enabled after the refused change.
      Assert.True(OperationalReporting.Enabled);
      Ui.Close(window);
    }
  }
}
