/*
 * Decides per sector whether the lighter projectile mode applies. Refresh counts, per sector, the
 * ready sessions that fired within ActivityWindow, then swaps in the set of sectors reaching
 * ShooterThreshold. IsLiteActive reads that set only under Automatic control.
 */
using VelteDor.Server.Net;

namespace VelteDor.Server.Services;

public class ProjectileCongestionTracker
{
  public int ShooterThreshold { get; set; } = 10;
  public TimeSpan ActivityWindow { get; set; } = TimeSpan.FromSeconds(1.5);
  public TimeSpan LiteFireInterval { get; set; } = TimeSpan.FromSeconds(3);
  public int LiteMaxShots { get; set; } = 1;
  public int VisibleBoltCap { get; set; } = 200;
  public LiteProjectileControl Control { get; set; } = LiteProjectileControl.Automatic;
  /// <summary>
  /// Refresh builds a new set and swaps the reference rather than editing this one, so a reader
  /// sees either the old or the new set whole.
  /// </summary>
  private volatile HashSet<int> _congestedSectors = new();

  public bool IsLiteActive(int sectorId) => Control switch
  {
    LiteProjectileControl.ManualOn => true,
    LiteProjectileControl.ManualOff => false,
    _ => _congestedSectors.Contains(sectorId)
  };

  public string ControlToken => Control switch
  {
    LiteProjectileControl.ManualOn => "on",
    LiteProjectileControl.ManualOff => "off",
    _ => "auto"
  };

  public void Refresh(IEnumerable<PlayerSession> sessions)
  {
    var now = DateTime.UtcNow;
    Dictionary<int, int>? counts = null;

    foreach (var s in sessions)
    {
      if (s == null || !s.IsReady) continue;
      // With the 1.5 s window, a session that last fired 2 s ago is not counted.
      if (now - s.LastWeaponFireUtc > ActivityWindow) continue;
      counts ??= new Dictionary<int, int>();
      // For a sector not yet seen, c stays 0, so its first shooter stores 1.
      counts.TryGetValue(s.CurrentSectorId, out var c);
      counts[s.CurrentSectorId] = c + 1;
    }

    // With no recent shooters, the empty set clears every sector's congestion.
    var newSet = new HashSet<int>();
    if (counts != null)
    {
      // With the default threshold of 10, ten recent shooters make a sector congested; nine do
      // not.
      foreach (var kv in counts)
        if (kv.Value >= ShooterThreshold) newSet.Add(kv.Key);
    }
    _congestedSectors = newSet;
  }

  public bool IsCongested(int sectorId) => _congestedSectors.Contains(sectorId);
}
