using System.Security.Cryptography;
using System.Text;

namespace VelteDor.Server.Net;

/// <summary>
/// Resolves a client's correlation id. The client sends either a GUID or a
/// short uniqueId string; both map to a stable, non-empty GUID.
/// </summary>
internal static class ClientRequestId
{
    /// <summary>
    /// Tries to read a GUID correlation id, tolerating the client's short uniqueId
    /// formats by deriving a deterministic GUID from them.
    /// </summary>
    public static bool TryParse(string? value, out Guid requestId)
    {
        // An all-zero GUID does not parse as a GUID here; it falls through to the hash below and
        // gets its own derived id.
        if (!string.IsNullOrWhiteSpace(value) && Guid.TryParse(value, out requestId) && requestId != Guid.Empty)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            requestId = Guid.Empty;
            return false;
        }

        // Because the value is trimmed before hashing, "abc" and " abc " give the same id.
        requestId = DeterministicGuid(value.Trim());
        return true;
    }

    internal static Guid DeterministicGuid(string value)
    {
        // The same string always produces the same GUID, so a client that resends an id is matched
        // to its earlier request. The MD5 bytes are used unchanged, not as a versioned name-based
        // GUID.
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(value));
        return new Guid(hash);
    }
}
