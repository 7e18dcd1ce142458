namespace VelteDor.Server.Services;

/// Toggleable add-on features of this server. Which are enabled is stored in the
/// server identity settings, so a mod stays on across restarts.
public sealed class ServerMods
{
    public const string EinsteinRosenBridge = "einstein_rosen_bridge";

    // Built-in catalog: the server knows every mod and what it does, so the Mods page
    // can describe a mod whether it is on or off.
    private static readonly Definition[] Catalog =
    {
        new(EinsteinRosenBridge, "Einstein-Rosen Bridge",
            "Long-range travel. Lock a distant planet or asteroid field and press A: the autopilot aligns the ship "
            + "and drives it there at up to 99% of light speed (NLS travel), and an optional Pierce button skips the "
            + "rest of the trip. With the mod off, A flies the regular thrust-limited approach only."),
    };

    private readonly Func<VelteDor.Auth.Configuration.ServerIdentitySettings?> _settings;
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison, so mod ids are case-sensitive.
    /// </summary>
    private readonly HashSet<string> _enabled = new(StringComparer.Ordinal);
    private VelteDor.Auth.Configuration.ServerIdentitySettings? _loadedFrom;

    public ServerMods(Func<VelteDor.Auth.Configuration.ServerIdentitySettings?> settings)
    {
        _settings = settings;
    }

    public static bool IsKnown(string? id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        for (var i = 0; i < Catalog.Length; i++)
        {
            if (string.Equals(Catalog[i].Id, id, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// Re-reads the persisted list when the settings object has been replaced, so a
    /// reload takes effect. Caller holds _gate.
    private void SyncLocked()
    {
        var current = _settings();
        // A reload swaps in a new settings object, so only a changed reference triggers a re-read.
        // Edits made in place on the same object are not picked up here.
        if (ReferenceEquals(current, _loadedFrom)) return;
        _loadedFrom = current;
        _enabled.Clear();
        var list = current?.EnabledMods;
        if (list == null) return;
        foreach (var id in list)
        {
            // Unknown ids are dropped from the in-memory set only. PersistLocked writes them back
            // to the settings, so they are never lost.
            if (IsKnown(id)) _enabled.Add(id);
        }
    }

    public bool IsEnabled(string id)
    {
        lock (_gate) { SyncLocked(); return _enabled.Contains(id); }
    }

    public bool TrySet(string id, bool enabled, out string error)
    {
        error = string.Empty;
        // An unknown id is rejected before taking the lock, and the settings are left untouched.
        if (!IsKnown(id)) { error = $"This server has no mod called '{id}'."; return false; }
        lock (_gate)
        {
            SyncLocked();
            // Add and Remove return false when nothing changes, so re-enabling a mod that is
            // already on writes nothing to disk.
            if (enabled ? _enabled.Add(id) : _enabled.Remove(id)) PersistLocked();
        }
        return true;
    }

    public static string NameOf(string id)
    {
        for (var i = 0; i < Catalog.Length; i++)
        {
            if (string.Equals(Catalog[i].Id, id, StringComparison.Ordinal)) return Catalog[i].Name;
        }
        // An id not in the catalog is shown as its raw id.
        return id;
    }

    /// The catalog with current state, for the GM's Mods page.
    public List<VelteDor.Shared.Protocol.Messages.GmServerModInfo> Snapshot()
    {
        var list = new List<VelteDor.Shared.Protocol.Messages.GmServerModInfo>(Catalog.Length);
        lock (_gate)
        {
            SyncLocked();
            for (var i = 0; i < Catalog.Length; i++)
            {
                var d = Catalog[i];
                list.Add(new VelteDor.Shared.Protocol.Messages.GmServerModInfo
                {
                    Id = d.Id,
                    Name = d.Name,
                    Description = d.Description,
                    Enabled = _enabled.Contains(d.Id),
                });
            }
        }
        return list;
    }

    /// Rewrites the settings' EnabledMods, keeping any entries this build does not
    /// recognise so they survive a round trip. Caller holds _gate.
    private void PersistLocked()
    {
        var current = _loadedFrom;
        // With no settings loaded, a toggle lives only in memory and is discarded at the next sync
        // that finds settings.
        if (current == null) return;
        var merged = new List<string>();
        foreach (var id in current.EnabledMods ?? new List<string>())
        {
            // Known ids are taken from _enabled instead, so a disabled known mod drops out while
            // foreign entries stay.
            if (!IsKnown(id)) merged.Add(id);
        }
        merged.AddRange(_enabled);
        // Sorting keeps the saved order stable no matter in what order mods were toggled.
        merged.Sort(StringComparer.Ordinal);
        current.EnabledMods = merged;
        current.Save();
    }

    private sealed class Definition
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Description;

        public Definition(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
    }
}
