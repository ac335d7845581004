using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalraDex.Tests {
  /// <summary>One UI thread for the whole run: windows are made, clicked and read on it, as the program does.</summary>
  internal static class Ui {
    static readonly Control marshal;
    static Ui() {
      Control made = null; var ready = new ManualResetEventSlim();
      var thread = new Thread(delegate () { made = new Control(); made.CreateControl(); var h = made.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait(); marshal = made;
    }
    internal static T Run<T>(Func<T> work) { return (T)marshal.Invoke(work); }
    internal static void Run(Action work) { marshal.Invoke(work); }
    /// <summary>Polls the condition on the UI thread until it holds; fails the test after the timeout.</summary>
    internal static void WaitFor(Func<bool> condition, string what, int milliseconds = 15000) {
      DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
      while (!Run(condition)) { if (DateTime.UtcNow > end) throw new TimeoutException("timed out waiting for " + what); Thread.Sleep(100); }
    }
    internal static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; } }
    internal static bool Shows(Control root, string text) { return All(root).Any(c => c.Visible && c.Text != null && c.Text.Contains(text)); }
    internal static T Find<T>(Control root, string text) where T : Control { return All(root).OfType<T>().FirstOrDefault(c => c.Visible && c.Text != null && c.Text.StartsWith(text)); }
    /// <summary>Clicks the visible button whose text starts with the given words, as a user would.</summary>
    internal static void Click(Control root, string text) {
      Run(delegate { Button b = Find<Button>(root, text); if (b == null) throw new InvalidOperationException("no button " + text + " among: " + string.Join(" | ", All(root).OfType<Button>().Where(x => x.Visible).Select(x => x.Text))); b.PerformClick(); });
    }
    /// <summary>Opens a window of the program on the UI thread and waits until it is shown.</summary>
    internal static MainWindow Open(bool asApp) {
      MainWindow window = Run(delegate { var w = new MainWindow(asApp); w.Show(); return w; });
      WaitFor(() => window.Visible, "the window");
      return window;
    }
    internal static void Close(Form window) { Run(delegate { window.Dispose(); }); }
    /// <summary>A private field of the window (the tray icon and menus have no control to find).</summary>
    internal static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
    /// <summary>Follows a link label as a click would (LinkLabel has no PerformClick).</summary>
    internal static void ClickLink(LinkLabel link) { Run(delegate { typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }); }); }
  }

  /// <summary>The run's HOME is a throwaway folder (test.sh makes it); each test starts from an empty one.</summary>
  internal static class TestHome {
    internal static string Path { get { return Environment.GetEnvironmentVariable("HOME"); } }
    internal static void Clean() {
      if (!Path.Contains("galsalia-test")) throw new InvalidOperationException("HOME is not a test home: " + Path);
      foreach (string dir in Directory.GetDirectories(Path)) if (System.IO.Path.GetFileName(dir) != ".mono") Directory.Delete(dir, true);
      foreach (string file in Directory.GetFiles(Path)) File.Delete(file);
    }
    /// <summary>What the program opened through the desktop (the test xdg-open writes one line a target).</summary>
    internal static string[] Opened() { string log = Environment.GetEnvironmentVariable("GALSALIA_OPENED"); return File.Exists(log) ? File.ReadAllLines(log) : new string[0]; }
  }
}
