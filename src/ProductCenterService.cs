using System;

namespace CalraDex {
  /// <summary>What the product center shows: the deployed skill against this build's bundle, and the automatic-update choice.</summary>
  internal static class ProductCenterService {
    internal static ProductInventory Read() {
      Detection assistant = Engine.Detect();
      // The folder is inspected even without the assistant, so a deployed skill still shows.
      SkillAssessment assessment = Engine.InspectSkill(assistant);
      Version current;
      bool differs = assessment.Exists && !assessment.SameContent;
      bool older = Version.TryParse(assessment.CurrentVersion, out current) && current < new Version(Engine.SkillVersion);
      // Anything else that differs (changed by hand, unlabelled, or newer) goes through the repair button, which asks first when consent is needed.
      return new ProductInventory { Installed = assessment.Exists, UpdateAvailable = differs && older, RepairNeeded = differs && !older, Version = assessment.CurrentVersion, State = Engine.LoadState(), Assistant = assistant, Assessment = assessment };
    }
    internal static ProductInventory Inspect() { return Read(); }
    internal static bool AutomaticSkillUpdates { get { return Engine.Setting("automaticSkillUpdates", false); } set { Engine.SaveSetting("automaticSkillUpdates", value); } }
    /// <summary>An unattended update only replaces an outdated skill that is exactly ours, with the assistant present.</summary>
    internal static bool CanAutomaticallyUpdate(ProductInventory inventory) { return inventory.Installed && inventory.UpdateAvailable && inventory.Assistant.CanInstall && !inventory.Assessment.RequiresConsent; }
  }
  internal sealed class ProductInventory { public bool Installed; public bool UpdateAvailable; public bool RepairNeeded; public string Version = ""; public LocalState State; public Detection Assistant; public SkillAssessment Assessment; }
}
