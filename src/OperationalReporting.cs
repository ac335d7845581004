using System;

namespace CalraDex {
  // SKELETON: to be written for real.
  internal static class OperationalReporting {
    internal static bool Enabled { get { return false; } }
    internal static void SetEnabled(bool enabled) { }
    internal static void TrySync(bool online) { }
  }
}
