using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalraDex {
  /// <summary>
  /// Desktop program updates: a release manifest signed by the website, a zip package checked by the
  /// SHA-256 the manifest names, and a pending copy of the new program (in DataDir) that replaces the
  /// program files once the running program has exited.
  /// </summary>
  internal static class ApplicationUpdates {
    /// <summary>The public half of the website's update signing key (RSA, XML form).</summary>
    internal const string PublicKey = "<RSAKeyValue><Modulus>yDVGUD6RKpDo5P32ipv4BJ2zDGsY6b/sUhj42INUj2lf+D22AxBkEqMmu4B6vjqwqTogs0JZnpSfvqGGyBPHFoOJdNNzrYWujk6MTiO8AA2S8FFyWhBZPIV2HacJtFhMV0J0aJWdFbt2DuhAPR//IozuLjgWQdIrlRra0HJOT1kwaJVclp6nv7O9Iz4Zm9yMq+WvDcyxhHOH7ZVCSE0FMYMLQ7T9RVRgcoRpBNMTGsrAIdZjGN4xHvIYSr6/ehZm0ZVclYSd46QGparziuaSQG0ylHe2A/wMoakOu51JMUGu775kcJOlwWvxUZVOloMOZM8zR3XpNh20n5lD+TuHbQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    static string UpdateDir { get { return Path.Combine(Engine.DataDir, "update"); } }
    internal static string PendingDir { get { return Path.Combine(UpdateDir, "pending"); } }
    // Written last by Prepare, so it exists only beside a complete, checked pending folder.
    static string PreparedFile { get { return Path.Combine(UpdateDir, "release.json"); } }
    // The release the program was last updated to (its notes stay on the Updates page).
    static string AppliedFile { get { return Path.Combine(Engine.DataDir, "release.json"); } }
    // Present from the update window's copy until the updated program's first start.
    static string UnconfirmedFile { get { return Path.Combine(Engine.DataDir, "update-unconfirmed"); } }

    /// <summary>The signed manifest document, or null when the service has no release published (404).</summary>
    internal static string ReadManifest() {
      try { using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) return client.DownloadString(GalsaliaAi.Service + "/api/desktop/updates/manifest"); }
      catch (WebException failure) {
        HttpWebResponse response = failure.Response as HttpWebResponse;
        if (response != null && response.StatusCode == HttpStatusCode.NotFound) return null;
        throw new InvalidOperationException("暂时无法连接更新服务：" + failure.Message, failure);
      }
    }

    /// <summary>
    /// The release the envelope announces when its signature verifies and its build is newer than
    /// currentBuild; null when nothing is newer. Throws on a bad signature or an expired manifest.
    /// </summary>
    internal static ApplicationRelease VerifyEnvelope(string document, string publicKey, int currentBuild, long nowUnixSeconds) {
      Envelope envelope = Engine.Json.Deserialize<Envelope>(document);
      byte[] payload = Convert.FromBase64String(envelope.Payload);
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        rsa.FromXmlString(publicKey);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
          throw new CryptographicException("更新清单的签名校验未通过，已拒绝这次更新。");
      }
      ApplicationRelease release = Engine.Json.Deserialize<ApplicationRelease>(Engine.Utf8.GetString(payload));
      // An old manifest replayed after its date could hold the program back on a faulty build, so
      // it is refused rather than read as "nothing newer".
      if (release.ExpiresAt <= nowUnixSeconds) throw new InvalidDataException("更新清单已过期，已拒绝这次更新。请稍后再试。");
      return release.Build > currentBuild ? release : null;
    }

    /// <summary>Downloads the package, checks its SHA-256 and unpacks it to the pending folder; on any failure nothing stays prepared.</summary>
    internal static string Prepare(ApplicationRelease release, Action<int> progress) {
      // The same release already unpacked is kept, so the four-hourly check does not fetch it again.
      ApplicationRelease prepared = Read(PreparedFile);
      if (prepared != null && prepared.Sha256 == release.Sha256 && Directory.Exists(PendingDir)) return PendingDir;
      Discard();
      Directory.CreateDirectory(UpdateDir);
      string package = Path.Combine(UpdateDir, "package.zip");
      try {
        Download(new Uri(new Uri(GalsaliaAi.Service + "/"), release.Package), package, progress);
        if (!string.Equals(Sha256Of(package), release.Sha256, StringComparison.OrdinalIgnoreCase))
          throw new InvalidDataException("下载的更新包与签名清单不一致（SHA-256 校验未通过），已丢弃。");
        ZipFile.ExtractToDirectory(package, PendingDir);
        File.WriteAllText(PreparedFile, Engine.Json.Serialize(release), Engine.Utf8);
      } catch { Discard(); throw; }
      finally { File.Delete(package); }
      return PendingDir;
    }

    /// <summary>Starts the pending copy of the program, which waits for this process to exit and then copies itself over the program root.</summary>
    internal static void Launch(ApplicationRelease release) {
      // The copy runs from the pending folder, so none of the files it replaces is in use.
      string exe = Path.Combine(PendingDir, WindowsIntegration.ExeName);
      ApplicationRelease prepared = Read(PreparedFile);
      if (prepared == null || prepared.Sha256 != release.Sha256 || !File.Exists(exe)) throw new FileNotFoundException("新版 " + release.Version + " 尚未准备好，请重新检查更新。");
      string arguments = "--wait-for-pid " + Process.GetCurrentProcess().Id + " --apply-update \"" + PendingDir + "\"";
      Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, WorkingDirectory = PendingDir }).Dispose();
    }

    internal static string[] LastReleaseNotes() { ApplicationRelease applied = Read(AppliedFile); return applied == null || applied.Notes == null ? new string[0] : applied.Notes; }

    internal static bool AutomaticDownloads { get { return Engine.Setting("automaticDownloads", true); } set { Engine.SaveSetting("automaticDownloads", value); } }

    /// <summary>The message for the first start after an update, "" on every other start.</summary>
    internal static string ConfirmStartup() {
      if (!File.Exists(UnconfirmedFile)) return "";
      File.Delete(UnconfirmedFile);
      // The pending copy has done its work; if its process still holds a file, the next Prepare clears it.
      try { Discard(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      ApplicationRelease applied = Read(AppliedFile);
      return "已更新到 " + (applied == null ? "新版" : applied.Version) + "。客户资料、工作区及已有助手技能均已保留。";
    }

    /// <summary>Called by the update window once the pending files are in place.</summary>
    internal static void Applied() {
      File.Copy(PreparedFile, AppliedFile, true);
      File.WriteAllText(UnconfirmedFile, "");
    }

    internal static string ProgramIn(string folder) { return Path.Combine(folder, WindowsIntegration.ExeName); }

    static void Discard() { if (File.Exists(PreparedFile)) File.Delete(PreparedFile); if (Directory.Exists(PendingDir)) Directory.Delete(PendingDir, true); }

    static ApplicationRelease Read(string path) { return File.Exists(path) ? Engine.Json.Deserialize<ApplicationRelease>(File.ReadAllText(path, Engine.Utf8)) : null; }

    static void Download(Uri address, string target, Action<int> progress) {
      using (WebResponse response = WebRequest.Create(address).GetResponse())
      using (Stream input = response.GetResponseStream())
      using (FileStream output = File.Create(target)) {
        byte[] buffer = new byte[81920]; long done = 0; int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
          output.Write(buffer, 0, read); done += read;
          if (progress != null && response.ContentLength > 0) progress((int)(done * 100 / response.ContentLength));
        }
      }
    }

    static string Sha256Of(string path) {
      using (SHA256 sha = SHA256.Create()) using (FileStream file = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
    }

    /// <summary>The signed form the service sends: the manifest's UTF-8 JSON and its RSA-SHA256 signature, both Base64.</summary>
    sealed class Envelope { public string Payload = ""; public string Signature = ""; }
  }

  /// <summary>One published release, as its signed manifest describes it.</summary>
  internal sealed class ApplicationRelease { public string Version = ""; public int Build; public string[] Notes = new string[0]; public string Package = ""; public string Sha256 = ""; public long ExpiresAt; }

  /// <summary>
  /// The update mode's window (--apply-update): run from the pending copy after the old program has
  /// exited, it copies the pending files over the program root with its progress shown, then names
  /// the program to start again.
  /// </summary>
  internal sealed class UpdateProgressWindow : Form {
    internal string LaunchPath = "";
    readonly string pending;
    readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Height = 20 };
    readonly Label detail = new Label { Dock = DockStyle.Top, Height = 44, Text = "正在准备…", AutoEllipsis = true };

    internal UpdateProgressWindow(string pending) {
      this.pending = Path.GetFullPath(pending).TrimEnd(Path.DirectorySeparatorChar);
      Text = "Galsalia 更新"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(480, 150); BackColor = Brand.Canvas; ForeColor = Brand.Ink;
      Font = new Font("Microsoft YaHei UI", 10f); Padding = new Padding(24, 20, 24, 20);
      Label title = new Label { Dock = DockStyle.Top, Height = 36, Text = "正在更新 Galsalia", Font = new Font(Font.FontFamily, 14f, FontStyle.Bold) };
      // Docked controls stack from the last added, so the title goes in last to sit on top.
      Controls.Add(detail); Controls.Add(bar); Controls.Add(title);
      Shown += delegate { Apply(); };
    }

    async void Apply() {
      string root = Engine.ProgramRoot;
      Progress<int[]> report = new Progress<int[]>(step => { bar.Value = step[0] * 100 / Math.Max(1, step[1]); detail.Text = "正在替换程序文件 " + step[0] + " / " + step[1] + "\r\n客户资料、工作区及已有助手技能不受影响。"; });
      try {
        await Task.Run(() => CopyAll(pending, root, report));
        ApplicationUpdates.Applied();
      } catch (Exception failure) { MessageBox.Show(this, "更新未完成：" + failure.Message + "\r\n将重新打开 Galsalia。", "Galsalia"); }
      string exe = ApplicationUpdates.ProgramIn(root);
      if (File.Exists(exe)) LaunchPath = exe;
      Close();
    }

    static void CopyAll(string from, string to, IProgress<int[]> report) {
      string[] files = Directory.GetFiles(from, "*", SearchOption.AllDirectories);
      for (int i = 0; i < files.Length; i++) {
        string target = Path.Combine(to, files[i].Substring(from.Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Copy(files[i], target, true);
        report.Report(new[] { i + 1, files.Length });
      }
    }

    /// <summary>Starts the updated program in app mode (after this process has released the single-instance mutex) and says so when it fails at once.</summary>
    internal static void StartAndMonitor(string launchPath) {
      if (launchPath.Length == 0) return;
      try {
        using (Process app = Process.Start(new ProcessStartInfo(launchPath, "--app") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launchPath) }))
          if (app.WaitForExit(5000) && app.ExitCode != 0) throw new InvalidOperationException("程序退出代码 " + app.ExitCode);
      } catch (Exception failure) { MessageBox.Show("更新已完成，但 Galsalia 未能自动打开：" + failure.Message + "\r\n请从开始菜单打开。", "Galsalia"); }
    }
  }
}
