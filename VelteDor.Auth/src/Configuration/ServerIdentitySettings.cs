/*
 * Holds server settings that an admin edits, persisted as JSON in a given data directory. Load
 * reads that file when it parses. Otherwise it builds an instance from deployment settings through
 * DeploymentConfig and writes it out at once, so a later run finds the file. Save writes an
 * instance back through a temporary file. Load and Save share one static lock, and Save writes
 * only for instances that carry a Path, which only Load sets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteDor.Auth.Configuration;

/// <summary>
/// The settings an admin changes without redeploying, kept in <c>server-settings.json</c>.
///
/// <para>When the file exists it is read as it stands; when it does not, it is seeded from the
/// environment and written out.</para>
/// </summary>
public sealed class ServerIdentitySettings
{
    /// <summary>
    /// Case-insensitive names accept any casing in a hand-edited file. Null properties such as an
    /// unset Name or PublicUrl are left out of the written file instead of appearing as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// One lock for all instances, so the seeding write in Load and a Save never run at the same
    /// time.
    /// </summary>
    private static readonly object Gate = new();

    // --- Listing ---------------------------------------------------------------------------------

    public string Name { get; set; } = null!;

    public bool Published { get; set; }

    public string PublicUrl { get; set; } = null!;

    public List<string> Tags { get; set; } = new();

    public int MaxPlayers { get; set; }

    public bool Register { get; set; }

    // --- Access ----------------------------------------------------------------------------------

    public int GatewayPort { get; set; } = 8081;

    /// <summary>
    /// Initializer values like this true and the 8081 port survive for any property a file omits,
    /// since deserialization starts from a newly constructed object.
    /// </summary>
    public bool AutoClaimAdmin { get; set; } = true;

    // --- Run-time state --------------------------------------------------------------------------

    public bool GatesOpen { get; set; } = true;

    // --- Creative mode ---------------------------------------------------------------------------

    public bool CreativeMode { get; set; }

    // --- Automatic restart -----------------------------------------------------------------------

    public string RestartTimeLocal { get; set; } = null!;

    public string RestartTimeZoneId { get; set; } = null!;

    // --- Persistence -----------------------------------------------------------------------------

    [JsonIgnore]
    public string Path { get; private set; } = string.Empty;

    /// <summary>Read the file, seeding it from the environment if it does not exist yet.</summary>
    public static ServerIdentitySettings Load(string dataDirectory, int gatewayPortFallback = 8081)
    {
        string path = System.IO.Path.Combine(dataDirectory, "server-settings.json");
        lock (Gate)
        {
            if (File.Exists(path))
            {
                try
                {
                    // A parse error or a file holding the JSON literal null falls through to the
                    // seeding below, which then overwrites this file with settings built from the
                    // environment.
                    ServerIdentitySettings? loaded = JsonSerializer.Deserialize<ServerIdentitySettings>(
                        File.ReadAllText(path), Json);
                    if (loaded != null)
                    {
                        loaded.Path = path;
                        // An explicit null in the JSON replaces the initializer, so each
                        // collection is reset to empty and callers never see null.
                        loaded.Tags ??= new List<string>();
                        loaded.EnabledMods ??= new List<string>();
                        loaded.ModSettings ??= new Dictionary<string, int>();
                        return loaded;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Settings] {path} could not be read ({ex.GetBaseException().Message}); " +
                                      "falling back to the environment.");
                }
            }

            ServerIdentitySettings settings = FromEnvironment(gatewayPortFallback);
            settings.Path = path;
            settings.SaveInternal();
            return settings;
        }
    }

    /// <summary>
    /// A gateway port setting that is missing or does not parse as an int falls back to
    /// gatewayPortFallback.
    /// </summary>
    private static ServerIdentitySettings FromEnvironment(int gatewayPortFallback)
    {
        string? serverName = DeploymentConfig.Get("BRADAZO_SERVER_NAME");
        string? tags = DeploymentConfig.Get("BRADAZO_SERVER_TAGS");

        ServerIdentitySettings settings = new()
        {
            Name = string.IsNullOrWhiteSpace(serverName) ? null! : serverName.Trim(),
            PublicUrl = DeploymentConfig.Get("BRADAZO_SERVER_PUBLIC_URL")?.Trim() ?? null!,
            GatewayPort = DeploymentConfig.GetIntOrDefault("BRADAZO_GATEWAY_PORT", gatewayPortFallback),
            Register = IsTrue(DeploymentConfig.Get("BRADAZO_REGISTER"))
                       || !string.IsNullOrWhiteSpace(serverName),
        };
        // Register is true when BRADAZO_REGISTER reads 1, true or yes, or when a server name is
        // set. Published then follows Register unless BRADAZO_PUBLISH is 0, false or no, so a name
        // with BRADAZO_PUBLISH unset gives both true.
        settings.Published = settings.Register && !IsFalse(DeploymentConfig.Get("BRADAZO_PUBLISH"));
        settings.Tags = ParseTags(tags);
        return settings;
    }

    public static List<string> ParseTags(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<string>();
        // Commas, spaces and '#' all separate tags, and repeats are dropped ignoring case, keeping
        // the first. For example, "survival, pvp #pve Survival" gives survival, pvp, pve.
        return text.Split(new[] { ',', ' ', '#' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(tag => tag.Trim()).Where(tag => tag.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The configured name only, or null when the file is missing, unreadable or has no name.</summary>
    public static string? TryReadName(string dataDirectory)
    {
        // Reads without taking the lock and returns null on any error, so a caller can peek at the
        // name without seeding or rewriting the file.
        try
        {
            string path = System.IO.Path.Combine(dataDirectory, "server-settings.json");
            if (!File.Exists(path)) return null;
            string? name = JsonSerializer.Deserialize<ServerIdentitySettings>(File.ReadAllText(path), Json)?.Name;
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save()
    {
        lock (Gate) SaveInternal();
    }

    private void SaveInternal()
    {
        // An instance not returned by Load has an empty Path, so this returns without writing
        // anything.
        if (string.IsNullOrEmpty(Path)) return;

        try
        {
            string? directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The full text goes to path plus ".tmp" and is then moved over the target, so a
            // failed write leaves the existing file as it was.
            string temporary = Path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            File.Move(temporary, Path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Write failures are only logged. The settings in memory stay as they are, and the
            // caller is not told.
            Console.WriteLine($"[Settings] Could not write {Path} ({ex.GetBaseException().Message}).");
        }
    }

    private static bool IsTrue(string? value) => value != null && (value == "1"
        || value.Equals("true", StringComparison.OrdinalIgnoreCase)
        || value.Equals("yes", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A value outside both lists counts as neither true nor false, so BRADAZO_PUBLISH=maybe leaves
    /// publishing on.
    /// </summary>
    private static bool IsFalse(string? value) => value != null && (value == "0"
        || value.Equals("false", StringComparison.OrdinalIgnoreCase)
        || value.Equals("no", StringComparison.OrdinalIgnoreCase));

    // --- Mods ------------------------------------------------------------------------------------

    public List<string> EnabledMods { get; set; } = new();

    // --- Plugin settings -------------------------------------------------------------------------

    public Dictionary<string, int> ModSettings { get; set; } = new();
}
