using System;

/// <summary>
/// Returns true for the processes and click modes whose Down/Up transitions
/// are sent as one batch.
/// </summary>
static class DesktopClickCompatibility
{
  public static bool ShouldBatch(string process,string mode)
  {
    // Only these two process names with a single or double click of either button batch their
    // transitions.
    return (string.Equals(process,"NortonUI",StringComparison.OrdinalIgnoreCase)||
      string.Equals(process,"explorer",StringComparison.OrdinalIgnoreCase))&&
      (mode=="Left"||mode=="Right"||mode=="Double");
  }
}
