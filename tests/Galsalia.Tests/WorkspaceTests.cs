/*
 * Exercises the workspace features end to end, with a few direct checks of WorkspaceFiles. Each
 * window test builds a workspace under a freshly cleaned test home with Workspace and saves it as
 * the app's state. It then opens MainWindow, drives controls found by column header, accessible
 * name or text, and waits on what the window shows. Every window is closed in a finally block so a
 * failed test does not leave it open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CalraDex.Tests {
  public class WorkspaceTests {
    // A workspace holding the given files, saved as the app's one.
    static string Workspace(params string[] files) {
      TestHome.Clean(); string root = Path.Combine(TestHome.Path, "客户资料"); Directory.CreateDirectory(root);
      foreach (string f in files) { string p = Path.Combine(root, f); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, "内容 " + f + "\n第二行"); }
      Engine.SaveState(new LocalState { Workspace = root }); return root;
    }
    /// <summary>
    /// First throws if no list view has this header text, so a renamed column fails the test here.
    /// </summary>
    static ListView List(Form w, string column) { return Ui.Run(() => Ui.All(w).OfType<ListView>().First(l => l.Columns[0].Text == column)); }
    static T Named<T>(Form w, string name) where T : Control { return Ui.Run(() => Ui.All(w).OfType<T>().First(c => c.AccessibleName == name)); }
    /// <summary>
    /// Each row becomes "name|customer", for example "指南.html|公共资料"; every item needs at least two
    /// subitems.
    /// </summary>
    static string[] Names(ListView l) { return Ui.Run(() => l.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToArray()); }
    static void Link(Form w, string text) { Ui.ClickLink(Ui.Run(() => Ui.Find<LinkLabel>(w, text))); }
    static void Tab(Form w, int page) { Ui.Run(() => Ui.All(w).OfType<TabControl>().First().SelectedIndex = page); }

    [Fact] public void FilesAreListedSearchedFilteredPreviewedOpenedAndCopied() {
      string root = Workspace("Acme/报价.md", "Acme/联系人.txt", "Bravo/开发信.md", "指南.html");
      // The assertion below expects this file fourth of four, with 公共资料 as its customer because it
      // sits in the root rather than a customer folder.
      File.SetLastWriteTime(Path.Combine(root, "指南.html"), DateTime.Now.AddDays(-2));
      MainWindow w = Ui.Open(true);
      try {
        ListView files = List(w, "文件");
        // The expected totals are four files, two customers (Acme and Bravo) and no due
        // follow-ups.
        Ui.WaitFor(() => files.Items.Count == 4 && Ui.Shows(w, "4 份文件 · 2 个客户 · 0 项到期跟进"), "the files");
        Assert.Equal("指南.html|公共资料", Names(files)[3]);
        // The lowercase "bravo" is expected to match the customer Bravo.
        Ui.Run(() => Named<TextBox>(w, "搜索文件或客户").Text = "bravo");
        Assert.Equal(new[] { "开发信.md|Bravo" }, Names(files));
        Ui.Run(() => { Named<TextBox>(w, "搜索文件或客户").Text = ""; Named<ComboBox>(w, "按客户筛选").SelectedItem = "Acme"; });
        Assert.Equal(new[] { "Acme", "Acme" }, Names(files).Select(n => n.Split('|')[1]));
        // Selecting the item is what fills the preview that is checked next.
        string full = Path.Combine(root, "Acme", Ui.Run(() => { ListViewItem item = files.Items.Cast<ListViewItem>().First(i => i.Text == "报价.md"); item.Selected = true; return item.Text; }));
        // The file was written with "\n", yet the preview is expected to show "\r\n".
        Assert.Contains("内容 Acme/报价.md\r\n第二行", Ui.Run(() => Ui.All(w).OfType<TextBox>().First(t => t.ReadOnly && t.Multiline).Text));
        Link(w, "复制路径");
        Assert.Equal(full, Ui.Run(() => Clipboard.GetText()));
        Link(w, "打开文件");
        Ui.WaitFor(() => TestHome.Opened().Contains(full), "the opened file");
      } finally { Ui.Close(w); }
    }

    [Fact] public void FollowUpsAreAddedTickedAndKeptDoneAfterRestart() {
      string root = Workspace("Acme/a.md");
      MainWindow w = Ui.Open(true);
      try {
        Tab(w, 1);
        // BeginInvoke queues the click on the window's thread, so this call returns even if the
        // click shows a dialog and waits on it.
        Ui.Run(() => w.BeginInvoke((Action)(() => Ui.Find<Button>(w, "新增跟进").PerformClick())));
        Form dialog = null;
        Ui.WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "新增跟进" && f.Visible)) != null, "the dialog");
        Ui.Click(dialog, "保存跟进");
        // A save with an empty title must keep the dialog open and write no reminder file.
        Assert.True(Ui.Run(() => dialog.Visible)); Assert.False(File.Exists(Path.Combine(root, "跟进提醒.json")));
        // A due date of yesterday makes the item count as due as well as pending.
        Ui.Run(() => { Ui.All(dialog).OfType<TextBox>().First().Text = "催 Acme 回复"; Ui.All(dialog).OfType<DateTimePicker>().First().Value = DateTime.Today.AddDays(-1); });
        Ui.Click(dialog, "保存跟进");
        ListView list = List(w, "跟进事项");
        Ui.WaitFor(() => list.Items.Count == 1 && Ui.Shows(w, "1 项到期跟进") && Ui.Shows(w, "1 项待跟进"), "the follow-up");
        // The overdue item's text colour is compared with a fixed ARGB value.
        Assert.Equal(unchecked((int)0xFF9F502D), Ui.Run(() => list.Items[0].ForeColor.ToArgb()));
        // One written by the assistant meanwhile survives the tick.
        File.WriteAllText(Path.Combine(root, "跟进提醒.json"), File.ReadAllText(Path.Combine(root, "跟进提醒.json")).Replace("}]", "},{\"Id\":\"a\",\"Title\":\"助手\",\"Due\":\"2099-01-01\"}]"));
        // The list must show both entries afterwards, so the tick has to keep the entry added to
        // the file meanwhile rather than write back only the window's own list.
        Ui.Run(() => list.Items[0].Checked = true);
        Ui.WaitFor(() => list.Items.Count == 2, "both listed");
        Ui.Close(w); w = Ui.Open(true); Tab(w, 1); list = List(w, "跟进事项");
        // After the restart, the ticked item is second and still checked, and only the entry added
        // to the file still counts as pending.
        Ui.WaitFor(() => list.Items.Count == 2 && list.Items[1].Checked && Ui.Shows(w, "1 项待跟进"), "it still done");
      } finally { Ui.Close(w); }
    }

    [Fact] public void ChangesInTheWorkspaceShowAndRefreshTheFiles() {
      string root = Workspace("Acme/a.md"), b = Path.Combine(root, "Acme", "b.md"), c = Path.Combine(root, "Acme", "c.md");
      MainWindow w = Ui.Open(true);
      try {
        ListView files = List(w, "文件"), changes = List(w, "文件 / 目录");
        // A change row matches when its name ends with the given file name and its second column
        // holds the kind of change.
        Func<string, string, bool> shows = (kind, name) => changes.Items.Cast<ListViewItem>().Any(i => i.Text.EndsWith(name) && i.SubItems[1].Text == kind);
        Ui.WaitFor(() => files.Items.Count == 1, "the files");
        File.Create(b).Dispose();
        Ui.WaitFor(() => shows("新建", "b.md") && files.Items.Count == 2, "a new file");
        File.AppendAllText(b, "报价");
        Ui.WaitFor(() => shows("修改", "b.md"), "a changed file");
        // The rename is made by a separate process.
        Process.Start(new ProcessStartInfo("mv", b + " " + c) { UseShellExecute = false }).WaitForExit();
        Ui.WaitFor(() => shows("重命名", "c.md") && Names(files).Contains("c.md|Acme"), "a renamed file");
        File.Delete(c);
        Ui.WaitFor(() => shows("删除", "c.md") && files.Items.Count == 1, "a deleted file");
      } finally { Ui.Close(w); }
    }

    [Fact] public void AReadOfTheOldWorkspaceFinishingLateDoesNotShowInTheNewOne() {
      string old = Workspace("a.md"), next = Path.Combine(TestHome.Path, "新资料", "Bravo");
      // Enough folders that reading the old workspace again outlasts opening the new one.
      Process.Start(new ProcessStartInfo("bash", "-c \"cd $0 && mkdir -p d{1..100}/e{1..600}\" " + old) { UseShellExecute = false }).WaitForExit();
      Directory.CreateDirectory(next); File.WriteAllText(Path.Combine(next, "b.md"), "");
      MainWindow w = Ui.Open(true);
      try {
        Ui.WaitFor(() => List(w, "文件").Items.Count == 1, "the old files");
        // Two pool threads are free once the app's start-up work is done, so both reads start at once.
        Task.WaitAll(Task.Run(() => Thread.Sleep(200)), Task.Run(() => Thread.Sleep(200)));
        // All three steps run in one call. The old workspace's refresh starts, the saved workspace
        // is switched to the parent of "Bravo", and the home button then reads the new one.
        Ui.Run(() => { Ui.Find<Button>(w, "刷新").PerformClick(); Engine.SaveState(new LocalState { Workspace = Path.GetDirectoryName(next) }); Ui.Find<Button>(w, "我的工作台").PerformClick(); });
        // Both reads have ended once the window's workspaceRefreshing and workspaceReading fields
        // are false. Only then is it sure that the slow old read did not replace the new list.
        Ui.WaitFor(() => !Ui.Field<bool>(w, "workspaceRefreshing") && !Ui.Field<bool>(w, "workspaceReading"), "both reads");
        // Because the new workspace is "新资料", its folder "Bravo" becomes the customer.
        Assert.Equal(new[] { "b.md|Bravo" }, Names(List(w, "文件")));
      } finally { Ui.Close(w); }
    }

    [Fact] public void AWorkspaceThatHasGoneAsksToPrepareOne() {
      // Deleting the saved workspace before the window opens makes it ask for a new one.
      Directory.Delete(Workspace(), true);
      MainWindow w = Ui.Open(true);
      try { Assert.True(Ui.Run(() => Ui.Shows(w, "先准备你的工作区") && Ui.Find<Button>(w, "开始使用") != null)); } finally { Ui.Close(w); }
    }

    [Fact] public void InsideRefusesPathsThatLeaveTheWorkspace() {
      string root = Path.Combine(Path.GetTempPath(), "客户资料");
      // A trailing separator on the root is accepted.
      Assert.Equal(Path.Combine(root, "A", "a.md"), WorkspaceFiles.Inside(root + "/", "A/a.md"));
      // The sibling "客户资料2" shares the root's prefix, so a plain string-prefix check would not
      // catch it.
      foreach (string bad in new[] { "../x.md", "A/../../x.md", "../客户资料2/x.md", "/etc/passwd", "" })
        Assert.Throws<InvalidOperationException>(() => WorkspaceFiles.Inside(root, bad));
    }

    [Fact] public void ScanStopsAt8000FilesAndCountsFoldersItCannotRead() {
      string root = Workspace();
      // Files 0 through 8000 make 8001, one more than the cap.
      for (int i = 0; i <= 8000; i++) File.WriteAllText(Path.Combine(root, i + ".md"), "");
      WorkspaceSnapshot s = WorkspaceFiles.Scan(root);
      Assert.True(s.Limited); Assert.Equal(8000, s.Files.Count);
      // Tests run as root, which reads any folder; a path too long for the system nobody can list.
      string deep = Path.Combine(Path.GetTempPath(), "galsalia-deep-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(deep, "A")); File.WriteAllText(Path.Combine(deep, "A", "a.md"), "");
      try {
        // Seventeen nested 250-character names with separators add 17 × 251 = 4267 characters,
        // past the 4096-byte Linux path limit. Changing into each folder keeps every mkdir short.
        Process.Start(new ProcessStartInfo("bash", "-c \"cd $0 && for i in $(seq 17); do d=$(printf %0250d 0); mkdir $d && cd $d; done\" " + deep) { UseShellExecute = false }).WaitForExit();
        s = WorkspaceFiles.Scan(deep);
        // The unreadable chain counts as one skipped folder, and the scan still finds A/a.md with
        // customer "A".
        Assert.Equal(1, s.Skipped); Assert.False(s.Limited); Assert.Equal("A", s.Files.Single().Customer);
      } finally { Process.Start("rm", "-rf " + deep).WaitForExit(); }
    }

    [Fact] public void ARemindersFileThatCannotBeReadIsNamedNotLost() {
      string root = Workspace("Acme/a.md"), path = Path.Combine(root, "跟进提醒.json");
      // A missing reminders file reads as an empty list.
      Assert.Empty(WorkspaceFiles.ReadReminders(root));
      // "明天" is not a date, so the read fails with a message naming the file rather than dropping
      // the entry.
      File.WriteAllText(path, "[{\"Title\":\"x\",\"Due\":\"明天\"}]");
      Assert.Contains("跟进提醒无法读取", Assert.Throws<InvalidDataException>(() => WorkspaceFiles.ReadReminders(root)).Message);
      // Truncated JSON must be reported in the window, and the file must be left exactly as it
      // was.
      File.WriteAllText(path, "[{\"Id\":");
      MainWindow w = Ui.Open(true);
      try { Tab(w, 1); Ui.WaitFor(() => Ui.Shows(w, "跟进提醒无法读取"), "the message"); } finally { Ui.Close(w); }
      Assert.Equal("[{\"Id\":", File.ReadAllText(path));
    }
  }
}
