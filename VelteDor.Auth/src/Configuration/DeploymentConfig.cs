namespace VelteDor.Auth.Configuration;

/// <summary>
/// Reads where this instance runs from its deployment — environment variables, or a
/// <c>server.env</c> file sitting next to the executable — and <b>never hard-codes</b> any of it.
///
/// <para>Why this exists at all: a server that hard-codes its database host can only ever run against
/// one specific machine. Every value now comes from here first, with a built-in default surviving only
/// as the last fallback.</para>
///
/// <para>An environment variable with the same name always wins over the file.</para>
/// </summary>
public static class DeploymentConfig
{
    /// <summary>Beside the executable. A relative path would depend on the working directory, which under
    /// a service manager is whatever the manager decided — and "it read the wrong password" is a very
    /// hard thing to find once it has happened.</summary>
    public const string ConfigFileName = "server.env";

    private static readonly object Gate = new();

    /// <summary>
    /// Filled once on first use and kept for the process, so later edits to the file are not seen
    /// until restart.
    /// </summary>
    private static Dictionary<string, string>? _fileValues;
    private static string? _resolvedPath;

    public static string? Get(string key)
    {
        string? env = Environment.GetEnvironmentVariable(key);
        // Environment values are trimmed here; file values were already trimmed when parsed, so
        // both sources return the same shape.
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

        // A key present in the file with an empty value counts as absent, so "DB_HOST=" falls back
        // to the default rather than an empty host.
        return LoadFile().TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    public static string GetOrDefault(string key, string fallback) => Get(key) ?? fallback;

    public static int GetIntOrDefault(string key, int fallback) =>
        int.TryParse(Get(key), out int value) ? value : fallback;

    public static bool GetBoolOrDefault(string key, bool fallback)
    {
        string? value = Get(key);
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Anything not in this list, including "on" or "2", reads as false, not as the fallback.
        return value.Equals("1", StringComparison.OrdinalIgnoreCase)
               || value.Equals("true", StringComparison.OrdinalIgnoreCase)
               || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws a <see cref="ConfigurationMissingException"/> when a setting is absent, with a message that
    /// says where to set it.
    /// </summary>
    public static string Require(string key, string purpose)
    {
        string? value = Get(key);
        if (!string.IsNullOrWhiteSpace(value)) return value;

        // The message names the resolved path, so it also points at a BRADAZO_CONFIG_FILE
        // override when one is set.
        string where = ResolveConfigPath();
        throw new ConfigurationMissingException(
            $"Missing required setting '{key}' — {purpose}.{Environment.NewLine}" +
            $"Set it as an environment variable, or add a '{key}=...' line to:{Environment.NewLine}  {where}");
    }

    // -------------------------------------------------------------------------
    // The database
    // -------------------------------------------------------------------------

    /// <summary>Returns null rather than throwing, for the callers that need to print a friendlier
    /// message — the strict <see cref="RequireConnectionString"/> sits on top of this.</summary>
    public static string? TryResolveConnectionString()
    {
        string? explicitString = Get("DB_CONNECTION_STRING");
        // A full connection string takes precedence over every DB_* part, which are then ignored.
        if (!string.IsNullOrWhiteSpace(explicitString)) return explicitString;

        string? user = Get("DB_USER");
        string? pass = Get("DB_PASS");
        // User and password have no defaults; without both the caller gets null instead of a
        // half-built string.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass)) return null;

        string host = GetOrDefault("DB_HOST", "localhost");
        string port = GetOrDefault("DB_PORT", "5432");
        string name = GetOrDefault("DB_NAME", "bradazo_nova_adventure");
        // With only DB_USER=u and DB_PASS=p set this gives
        // "Host=localhost;Port=5432;Database=bradazo_nova_adventure;Username=u;Password=p".
        // Values are inserted as they stand, so a ';' inside one changes how the string splits.
        return $"Host={host};Port={port};Database={name};Username={user};Password={pass}";
    }

    public static string RequireConnectionString()
    {
        string? resolved = TryResolveConnectionString();
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;

        // Require re-reads DB_CONNECTION_STRING, finds it empty and throws; this return is reached
        // only through that exception.
        return Require("DB_CONNECTION_STRING",
            "the database this server stores its players and world in. " +
            "You may instead set DB_USER and DB_PASS (plus optional DB_HOST, DB_PORT, DB_NAME)");
    }

    // -------------------------------------------------------------------------
    // The file
    // -------------------------------------------------------------------------

    /// <summary>Resolved once per process, and never changed afterwards.</summary>
    public static string ResolveConfigPath()
    {
        // This check and the assignment below sit outside the lock, so two first callers may both
        // resolve, reaching the same result from the same environment.
        if (_resolvedPath != null) return _resolvedPath;

        // Read straight from the environment, never through Get, because the file cannot name its
        // own location.
        string? overridden = Environment.GetEnvironmentVariable("BRADAZO_CONFIG_FILE");
        _resolvedPath = !string.IsNullOrWhiteSpace(overridden)
            ? overridden.Trim()
            : Path.Combine(AppContext.BaseDirectory, ConfigFileName);
        return _resolvedPath;
    }

    public static bool ConfigFileExists() => File.Exists(ResolveConfigPath());

    private static Dictionary<string, string> LoadFile()
    {
        lock (Gate)
        {
            // Checked under the lock so concurrent first calls parse the file once.
            if (_fileValues != null) return _fileValues;

            // Keys match regardless of case, while environment variable lookup may not, depending
            // on the platform.
            Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
            string path = ResolveConfigPath();

            try
            {
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith('#')) continue;

                        int equals = line.IndexOf('=');
                        // A line without '=' or starting with it is skipped; a later duplicate key
                        // overwrites the earlier one.
                        if (equals <= 0) continue;

                        string key = line[..equals].Trim();
                        // Only the first '=' splits, so "a=b=c" gives the value "b=c".
                        string value = line[(equals + 1)..].Trim();

                        // Strip one pair of matching quotes.
                        if (value.Length >= 2 &&
                            ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
                        {
                            // Only a matching pair is removed; text inside keeps any further
                            // quotes or escapes as written.
                            value = value[1..^1];
                        }

                        if (key.Length > 0) values[key] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                // A config file this server cannot read is not worth refusing to start over — fall back
                // to the environment and say so.
                Console.WriteLine($"[Config] Could not read '{path}': {ex.Message}");
            }

            // Cached even after a read failure, so a broken file is reported once and not retried.
            _fileValues = values;
            return _fileValues;
        }
    }
}
