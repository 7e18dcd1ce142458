using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Services;

namespace VelteDor.Auth.Services;

// The profile picture resolution service.
//
// Every account has one image. It is picked in this order:
//   1. the avatar of the linked Steam account;
//   2. an avatar the player uploaded themselves (read from the upload
//      directory);
//   3. a fixed fallback image bundled with the server.
//
// Steam sends URLs, not bytes, so the image is fetched once and served from
// memory afterwards, keyed by its URL. The stored URL is looked up again when
// it is missing or older than the refresh age. The content hash goes out as
// an ETag.
public sealed class AvatarService
{
    private static readonly TimeSpan SteamRefreshAge = TimeSpan.FromHours(6);
    // Steam avatars are only ever fetched from the Steam CDN. Without this
    // any id whose stored URL points elsewhere becomes an open proxy for an
    // authenticated caller.
    private static readonly Regex AllowedAvatarHost = new(
        @"^https://(avatars\.steamstatic\.com|avatars\.akamai\.steamstatic\.com|avatars\.cloudflare\.steamstatic\.com|steamcdn-a\.akamaihd\.net)/",
        RegexOptions.CultureInvariant);
    private const int MaxImageBytes = 1024 * 1024;
    private const int MaxCachedImages = 2000;

    private readonly GameAuthDbContextFactory _dbFactory;
    private readonly HttpClient _http;
    private readonly string _steamWebApiKey;
    private readonly string _uploadDir;
    private readonly AvatarImage _default;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AvatarImage> _imageCache = new();

    public AvatarService(GameAuthDbContextFactory dbFactory, HttpClient http, string steamWebApiKey, string uploadDir, byte[] defaultPng)
    {
        _dbFactory = dbFactory;
        _http = http;
        // An empty value disables the GetPlayerSummaries call. Steam Community
        // avatars can then still resolve from the public community profile XML.
        _steamWebApiKey = string.IsNullOrWhiteSpace(steamWebApiKey) ? null : steamWebApiKey;
        _uploadDir = string.IsNullOrWhiteSpace(uploadDir) ? null : uploadDir;
        // The default image goes through Make as well, so it carries an ETag like any other
        // source.
        _default = Make(defaultPng, "image/png", "default");
        if (_steamWebApiKey == null)
            Console.WriteLine("[Avatar] STEAM_WEB_API_KEY not set - Steam avatars are read from the public community profile XML instead. Set the key for the supported API.");
    }

    // The image the account currently shows. Never fails: any problem on the
    // way resolves to the next lower source, and to the built-in image at the
    // bottom. Cancellation is the one exception, so a closed connection does
    // not leave the caller serving an avatar nobody will see.
    public async Task<AvatarImage> ResolveAsync(Guid accountId, CancellationToken ct)
    {
        try
        {
            SteamLinkStore.AvatarRow row;
            await using (var db = await _dbFactory.CreateDbContextAsync(ct))
                row = await SteamLinkStore.GetAsync(db, accountId);
            if (row == null)
                return _default;

            if (row.SteamId is long steamId)
            {
                var url = row.SteamAvatarUrl;
                // A null check time counts as stale, so a freshly linked account looks up its URL
                // on the first resolve. DateTime subtraction ignores Kind, hence the conversion to
                // UTC first.
                if ((row.SteamAvatarCheckedAt is null
                        || DateTime.UtcNow - row.SteamAvatarCheckedAt.Value.ToUniversalTime() > SteamRefreshAge)
                    || string.IsNullOrEmpty(url))
                    url = await RefreshSteamAvatarUrlAsync(accountId, steamId, url, ct);
                // Returning here skips the uploaded image; a Steam link only falls through to it
                // when no URL is known or the download yields nothing.
                if (!string.IsNullOrEmpty(url) && await TryGetRemoteImageAsync(url, ct) is AvatarImage steam) return steam;
            }
            if (TryReadCustom(row.CustomAvatarPath) is AvatarImage custom)
                return custom;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Console.WriteLine($"[Avatar] Resolve failed for {accountId}: {ex.GetBaseException().Message}");
        }
        return _default;
    }

    // Gets the current Steam avatar URL and remembers it. Called when the
    // stored URL is missing or older than the refresh age, so an avatar change
    // made on Steam shows up on its own. Keeps the previous URL when the
    // lookup fails.
    public async Task<string> RefreshSteamAvatarUrlAsync(Guid accountId, long steamId, string previousUrl, CancellationToken ct)
    {
        var fresh = await FetchSteamAvatarUrlAsync(steamId, ct);
        // A failed lookup does not touch the stored row, so the check time stays old and the next
        // resolve tries again.
        if (fresh == null) return previousUrl;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            await SteamLinkStore.SetSteamAvatarAsync(db, accountId, steamId, fresh);
        }
        catch (Exception ex) { Console.WriteLine($"[Avatar] Could not store avatar URL for {accountId}: {ex.GetBaseException().Message}"); }
        return fresh;
    }

    private async Task<string> FetchSteamAvatarUrlAsync(long steamId, CancellationToken ct)
    {
        try
        {
            string url;
            if (_steamWebApiKey != null)
            {
                var request = $"https://api.steampowered.com/ISteamUser/GetPlayerSummaries/v2/?key={Uri.EscapeDataString(_steamWebApiKey)}&steamids={steamId}";
                using var summary = await _http.GetAsync(request, ct);
                if (!summary.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[Avatar] GetPlayerSummaries returned {(int)summary.StatusCode}.");
                    return null;
                }
                using var doc = JsonDocument.Parse(await summary.Content.ReadAsStringAsync(ct));
                var players = doc.RootElement.GetProperty("response").GetProperty("players");
                // An empty players array means Steam has no such id or the profile is hidden from
                // the API; that is treated as "no URL", not as an error.
                if (players.GetArrayLength() == 0) return null;
                var player = players[0];
                url = player.TryGetProperty("avatarfull", out var a) ? a.GetString() : null;
            }
            else
            {
                // The community profile exposes the avatar URL without requiring a
                // Steam Web API key. This fallback is used only when the optional
                // summary API is not configured.
                var xml = await _http.GetStringAsync($"https://steamcommunity.com/profiles/{steamId}/?xml=1", ct);
                var match = Regex.Match(xml, @"<avatarFull>\s*<!\[CDATA\[(.*?)\]\]>\s*</avatarFull>", RegexOptions.Singleline);
                url = match.Success ? match.Groups[1].Value.Trim() : null;
            }
            // The host check runs on the URL as Steam returns it, so a value that fails it is
            // neither returned nor stored.
            if (string.IsNullOrEmpty(url) || !AllowedAvatarHost.IsMatch(url)) return null;
            return url;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Console.WriteLine($"[Avatar] Steam profile lookup for {steamId} failed: {ex.GetBaseException().Message}");
            return null;
        }
    }

    private async Task<AvatarImage?> TryGetRemoteImageAsync(string url, CancellationToken ct)
    {
        // Checked again here because the stored URL read from the database may predate the host
        // rule.
        if (!AllowedAvatarHost.IsMatch(url)) return null;
        if (_imageCache.TryGetValue(url, out var cached)) return cached;
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) return null;
            // A response without a Content-Type is taken as JPEG; one naming a non-image type is
            // refused.
            var type = response.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
            if (!type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;

            var bytes = await ReadCappedAsync(await response.Content.ReadAsStreamAsync(ct), ct);
            if (bytes == null) return null;

            var image = Make(bytes, type, "steam");
            // Clearing the whole cache at the cap bounds memory without tracking use order. Every
            // URL is then fetched again on first request, so up to 2000 images stay in memory
            // between clears.
            if (_imageCache.Count >= MaxCachedImages) _imageCache.Clear();
            _imageCache[url] = image;
            return image;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Console.WriteLine("[Avatar] Download failed (" + url + "): " + ex.GetBaseException().Message);
            return null;
        }
    }

    private AvatarImage? TryReadCustom(string relativePath)
    {
        if (_uploadDir == null || string.IsNullOrWhiteSpace(relativePath)) return null;
        // The path comes from the database and must stay inside the upload
        // directory. Resolving it and re-checking the prefix is what keeps a
        // crafted value from walking out of it.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_uploadDir));
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        // The separator appended to root keeps a sibling such as "uploads2" from passing a bare
        // prefix test against "uploads". The comparison is ordinal, so on a case-insensitive file
        // system a differently cased path is refused, never accepted.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return null;
        if (!File.Exists(full)) return null;

        var info = new FileInfo(full);
        // Uploaded files share the download size cap, checked from the file length before anything
        // is read.
        if (info.Length > MaxImageBytes) return null;
        var type = Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => null,
        };
        if (type == null) return null;
        return Make(File.ReadAllBytes(full), type, "custom");
    }

    // Reads at most the size cap. Content-Length can be absent or a lie, so
    // the length is counted while reading rather than trusted up front. null
    // means the image is too large, and nothing larger is ever served.
    private static async Task<byte[]> ReadCappedAsync(Stream stream, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The check runs before the write, so an image of exactly MaxImageBytes (1,048,576
            // bytes) is kept and one byte more returns null.
            if (ms.Length + read > MaxImageBytes) return null;
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    public readonly record struct AvatarImage(byte[] Bytes, string ContentType, string ETag, string Source);

    private static AvatarImage Make(byte[] bytes, string type, string source)
    {
        // The ETag uses the first 12 bytes of the SHA-256 hash, giving 24 hex characters, and is
        // quoted as an HTTP entity tag. Identical bytes always give the same tag, whichever source
        // they came from.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)[..12]).ToLowerInvariant();
        return new AvatarImage(bytes, type, "\"" + hash + "\"", source);
    }
}
