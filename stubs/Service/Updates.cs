// Stand-in for the website's desktop update service: publishes a folder as a release (a zip package
// and a manifest naming its build, notes, SHA-256 and expiry, signed with the private key kept in
// stubs/update-signing-key.xml, whose public half the program embeds as ApplicationUpdates.PublicKey).
//   --release DIR --release-version 0.1.0-preview.21 --release-build 21 --release-notes "a|b"
//                publishes DIR at start
//   --key FILE   the private key (default: $GALSALIA_STUBS, else the stubs folder above this build)
// Tests publish and withdraw releases with POST /api/desktop/updates/publish {folder, version, build,
// notes, expiresIn, spoil: "signature"|"package"} and POST /api/desktop/updates/unpublish.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

static class Updates {
  const string Root = "/api/desktop/updates/";
  static string manifest;
  static byte[] package;
  static string packageName = "";

  internal static void Start() {
    string folder;
    if (!Service.Options.TryGetValue("release", out folder)) return;
    string version = Option("release-version", "0.1.0-preview.21");
    Publish(folder, version, int.Parse(Option("release-build", version.Substring(version.LastIndexOf('.') + 1))), Option("release-notes", "新版 " + version).Split('|'), 7 * 86400, "");
    Console.WriteLine("release " + version + " published from " + folder);
  }

  internal static bool Handle(HttpListenerContext context) {
    string path = context.Request.Url.AbsolutePath;
    if (!path.StartsWith(Root)) return false;
    string name = path.Substring(Root.Length);
    if (name == "manifest") {
      if (manifest == null) Service.Send(context, 404, new { error = "no_release" });
      else Service.SendBytes(context, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(manifest));
    } else if (name == "packages/" + packageName && package != null) Service.SendBytes(context, 200, "application/zip", package);
    else if (name == "publish" && context.Request.HttpMethod == "POST") {
      Dictionary<string, object> body = Service.Body(context);
      Publish((string)body["folder"], (string)body["version"], Convert.ToInt32(body["build"]), Notes(body),
        body.ContainsKey("expiresIn") ? Convert.ToInt64(body["expiresIn"]) : 7 * 86400, body.ContainsKey("spoil") ? (string)body["spoil"] : "");
      Service.Send(context, 200, new { published = packageName });
    } else if (name == "unpublish" && context.Request.HttpMethod == "POST") {
      manifest = null; package = null; packageName = "";
      Service.Send(context, 200, new { published = "" });
    } else Service.Send(context, 404, new { error = "not_found" });
    return true;
  }

  static string[] Notes(Dictionary<string, object> body) {
    List<string> notes = new List<string>();
    if (body.ContainsKey("notes")) foreach (object note in (System.Collections.IEnumerable)body["notes"]) notes.Add((string)note);
    return notes.ToArray();
  }

  static string Option(string name, string fallback) { string value; return Service.Options.TryGetValue(name, out value) ? value : fallback; }

  // spoil "signature" breaks the manifest's signature; "package" serves bytes other than those hashed.
  static void Publish(string folder, string version, int build, string[] notes, long expiresIn, string spoil) {
    byte[] zip = Zip(Path.GetFullPath(folder));
    string sha256;
    using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
    if (spoil == "package") zip[zip.Length / 2] ^= 0xFF;
    string name = "galsalia-" + build + ".zip";
    long expiresAt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + expiresIn;
    byte[] payload = Encoding.UTF8.GetBytes(Service.Json.Serialize(new { version, build, notes, package = Root + "packages/" + name, sha256, expiresAt }));
    byte[] signature;
    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
      rsa.FromXmlString(File.ReadAllText(KeyFile()));
      signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    if (spoil == "signature") signature[0] ^= 0xFF;
    manifest = Service.Json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    package = zip; packageName = name;
  }

  static byte[] Zip(string folder) {
    using (MemoryStream buffer = new MemoryStream()) {
      using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
          archive.CreateEntryFromFile(file, file.Substring(folder.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
      return buffer.ToArray();
    }
  }

  static string KeyFile() {
    string stubs = Environment.GetEnvironmentVariable("GALSALIA_STUBS");
    if (string.IsNullOrEmpty(stubs)) stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..");
    return Option("key", Path.Combine(stubs, "update-signing-key.xml"));
  }
}
