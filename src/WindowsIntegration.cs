using System;
using System.Collections.Generic;

namespace CalraDex {
  // SKELETON: to be written for real.
  internal static class WindowsIntegration {
    internal static string AppExe { get { return ""; } }
    internal static string Uninstaller { get { return ""; } }
    internal static List<string> EnsureWindows(IProgress<InstallProgress> progress) { return default(List<string>); }
    internal static List<string> RepairShortcuts() { return default(List<string>); }
    internal static bool Installed() { return false; }
    internal static InstallationRecord ReadRecord() { return default(InstallationRecord); }
  }
  internal sealed class InstallationRecord { public string AppRoot = ""; }
  internal static class RuntimeSupport {
    internal static void EnableModernPaths() { }
  }
  internal static class ProgramFilesAccess {
    internal static bool IsRoot(string path) { return false; }
    internal static bool IsApplicationPath(string path) { return false; }
    internal static void AssertProtected(string path) { }
  }
  internal static class ProgramFilesDeployment {
    internal static bool HandleWorker(string[] args) { return false; }
    internal static bool FilesReady() { return false; }
  }
}
