using System.Net.Http;
using System.Text.Json;

namespace VelteDor.Server.Services;

/// What the web dashboard's Updates page shows: which release this server is
/// running and whether the update service has a newer one. Read-only.
public sealed class ServerUpdateStatusService
{
    private static readonly TimeSpan CheckCacheFor = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(10);

    private readonly string _installRoot;
    private readonly string _baseUrl;
    private readonly string _channel;
    private readonly HttpClient _http = new() { Timeout = CheckTimeout };
    private readonly SemaphoreSlim _checkLock = new(1, 1);

    private string _cachedLatest = string.Empty;
    private string _cachedError = string.Empty;
    private DateTime _cachedAtUtc = DateTime.MinValue;

    public ServerUpdateStatusService()
    {
        // The install root is the parent of the binary folder. version.txt, sql and data are all
        // resolved from there.
        _installRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        _baseUrl = (Environment.GetEnvironmentVariable("BRADAZO_UPDATE_URL")
            ?? "https://game-updates.example/updates").TrimEnd('/');
        // Each OS gets its own release channel, which becomes part of the manifest URL.
        _channel = OperatingSystem.IsWindows() ? "server-windows" : "server-linux";
    }

    public string Channel => _channel;

    /// The release inside the install folder (version.txt), or empty when there is
    /// no such file.
    public (string Version, string Built) ReadInstalledVersion()
    {
        try
        {
            var path = Path.Combine(_installRoot, "version.txt");
            if (!File.Exists(path)) return ("", "");
            var version = "";
            var built = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with '#' are comments.
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var eq = line.IndexOf('=');
                // Skips lines with no '=' or with an empty key. Keys are case-insensitive, and a
                // later duplicate overwrites an earlier one.
                if (eq <= 0) continue;
                var key = line[..eq].Trim().ToLowerInvariant();
                var value = line[(eq + 1)..].Trim();
                if (key == "version") version = value;
                else if (key == "built") built = value;
            }
            return (version, built);
        }
        catch
        {
            // Any read failure looks the same as having no version file: both values are empty.
            return ("", "");
        }
    }

    /// Migration scripts still sitting in the install's sql folder, that is, delivered
    /// but not yet integrated.
    public string[] ReadPendingSql()
    {
        try
        {
            var dir = Path.Combine(_installRoot, "sql");
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            // Sorted by name, ignoring case, so the list order does not depend on the file system.
            return Directory.GetFiles(dir, "*.sql")
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// Migration scripts this install has integrated, newest first. The list is kept in
    /// ../data/update-state.json; the older sql/applied.log text file is still read so
    /// an install that predates the JSON file does not lose its history.
    public string[] ReadAppliedSql(int limit = 25)
    {
        try
        {
            var statePath = Path.Combine(_installRoot, "data", "update-state.json");
            // Once the JSON holds an appliedSql array, the text log is never read, even if the
            // array is empty.
            if (File.Exists(statePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(statePath));
                if (doc.RootElement.TryGetProperty("appliedSql", out var applied)
                    && applied.ValueKind == JsonValueKind.Array)
                {
                    return applied.EnumerateArray()
                        .Select(e => e.GetString() ?? "")
                        .Where(s => s.Length > 0)
                        .OrderByDescending(s => s, StringComparer.OrdinalIgnoreCase)
                        .Take(limit)
                        .ToArray();
                }
            }
        }
        catch
        {
            // fall through to the text log
        }
        try
        {
            var path = Path.Combine(_installRoot, "sql", "applied.log");
            if (!File.Exists(path)) return Array.Empty<string>();
            // Lines are reversed so the latest entries come first before the limit cuts them. The
            // filename is taken as the last space-separated token of a line containing APPLIED.
            return File.ReadAllLines(path)
                .Reverse()
                .Where(l => l.Contains("APPLIED", StringComparison.Ordinal))
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "")
                .Where(s => s.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                .Take(limit)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// The version the update service currently offers for this build. Cached so the
    /// web page does not hit it on every refresh; an unreachable service just comes
    /// back empty with an error rather than failing the page.
    public async Task<(string Latest, string Error)> GetLatestVersionAsync()
    {
        // This check runs without the lock. A failed check is cached too, so an unreachable
        // service is retried only after ten minutes.
        if (DateTime.UtcNow - _cachedAtUtc < CheckCacheFor)
            return (_cachedLatest, _cachedError);

        await _checkLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the lock, so callers that queued behind a fetch reuse
            // its result instead of each calling the service.
            if (DateTime.UtcNow - _cachedAtUtc < CheckCacheFor)
                return (_cachedLatest, _cachedError);

            var latest = "";
            var error = "";
            try
            {
                var url = $"{_baseUrl}/{_channel}/manifest.json";
                // A non-success status is reported with its numeric code rather than thrown.
                using var response = await _http.GetAsync(url).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    error = $"The update service answered {(int)response.StatusCode}.";
                else
                {
                    using var doc = JsonDocument.Parse(
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    latest = doc.RootElement.TryGetProperty("version", out var v)
                        ? v.GetString() ?? ""
                        : "";
                    if (latest.Length == 0) error = "The update service sent a manifest with no version in it.";
                }
            }
            catch (TaskCanceledException)
            {
                error = "The update service did not answer in time.";
            }
            catch (Exception ex)
            {
                error = "Could not reach the update service: " + ex.Message;
            }

            // Failure results are stored the same way as successes: empty latest plus an error.
            _cachedLatest = latest;
            _cachedError = error;
            _cachedAtUtc = DateTime.UtcNow;
            return (latest, error);
        }
        finally
        {
            _checkLock.Release();
        }
    }
}
