// Stand-in for the website's services (desktop sign-in, update manifest and packages, reporting):
// one small HTTP server bound to 127.0.0.1 only. Each part answers its own paths; the program is
// pointed at it with GALSALIA_SERVICE_URL.
//   GalsaliaService.exe --port N [--release DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class Service {
  internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  internal static string Base = "";
  internal static Dictionary<string, string> Options = new Dictionary<string, string>();
  static void Main(string[] args) {
    for (int i = 0; i + 1 < args.Length; i += 2) Options[args[i].TrimStart('-')] = args[i + 1];
    string port = Options.ContainsKey("port") ? Options["port"] : "8765";
    Base = "http://127.0.0.1:" + port;
    var listener = new HttpListener();
    listener.Prefixes.Add(Base + "/");
    listener.Start();
    Updates.Start();
    Console.WriteLine("service stand-in on " + Base);
    while (true) {
      HttpListenerContext context = listener.GetContext();
      try {
        if (!(SignIn.Handle(context) || Updates.Handle(context) || Reporting.Handle(context))) Send(context, 404, new { error = "not_found" });
      } catch (Exception failure) { Console.WriteLine(failure); try { Send(context, 500, new { error = failure.Message }); } catch { } }
    }
  }
  internal static Dictionary<string, object> Body(HttpListenerContext context) {
    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
      string text = reader.ReadToEnd();
      return text.Trim().Length == 0 ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(text);
    }
  }
  internal static string Bearer(HttpListenerContext context) {
    string header = context.Request.Headers["Authorization"] ?? "";
    return header.StartsWith("Bearer ") ? header.Substring(7) : "";
  }
  internal static void Send(HttpListenerContext context, int status, object body) { SendBytes(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(body))); }
  internal static void SendBytes(HttpListenerContext context, int status, string type, byte[] data) {
    context.Response.StatusCode = status;
    context.Response.ContentType = type;
    context.Response.ContentLength64 = data.Length;
    context.Response.OutputStream.Write(data, 0, data.Length);
    context.Response.OutputStream.Close();
  }
}
