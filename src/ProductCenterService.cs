using System;

namespace CalraDex {
  // SKELETON: to be written for real.
  internal static class ProductCenterService {
    internal static ProductInventory Read() { return default(ProductInventory); }
    internal static ProductInventory Inspect() { return default(ProductInventory); }
    internal static bool AutomaticSkillUpdates { get; set; }
    internal static bool CanAutomaticallyUpdate(ProductInventory inventory) { return false; }
  }
  internal sealed class ProductInventory { public bool Installed; public bool UpdateAvailable; public bool RepairNeeded; public string Version = ""; public LocalState State; public Detection Assistant; public SkillAssessment Assessment; }
}
