// Stand-in for the website's reporting service (basic run statistics): keeps every report the
// program posts, in arrival order, and lists them back on a GET of the same path so a test can read
// exactly what was sent.
using System.Collections.Generic;
using System.Net;

static class Reporting {
  static readonly List<Dictionary<string, object>> reports = new List<Dictionary<string, object>>();
  internal static bool Handle(HttpListenerContext context) {
    if (context.Request.Url.AbsolutePath != "/api/desktop/telemetry") return false;
    if (context.Request.HttpMethod == "POST") { reports.Add(Service.Body(context)); Service.Send(context, 200, new { ok = true }); }
    else Service.Send(context, 200, reports);
    return true;
  }
}
