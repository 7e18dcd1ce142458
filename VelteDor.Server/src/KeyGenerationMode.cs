using System.Security.Cryptography;
using VelteDor.Auth.Security;
using VelteDor.Shared.Protocol;

namespace VelteDor.Server;

// Generates the JWT signing key pair the account service needs, and proves the pair works before
// telling anyone to use it.
//
// With a key pair only the account service holds a private key. It signs. Every game server, including
// ones running on a player's machine, holds only the PUBLIC key and can verify but never sign.
//
// Generating a key and then proving it round-trips is the point of this mode. Doing it here means the proof,
// the permission fixing and the rotation instructions all agree with each other.
//
// It does not print any of the key material.
public static class KeyGenerationMode
{
    // Refused outright below this.
    public const int DefaultKeySizeBits = 2048;

    public static int Run(Dictionary<string, string> args)
    {
        // A missing or blank "out" value falls back to the working directory.
        var outputDirectory = args.TryGetValue("out", out var outArg) && !string.IsNullOrWhiteSpace(outArg)
            ? outArg
            : Directory.GetCurrentDirectory();

        var keySize = DefaultKeySizeBits;
        // A keysize that does not parse as an integer is ignored and the default stays, while a
        // parsed value below the default is refused next.
        if (args.TryGetValue("keysize", out var keySizeArg) && int.TryParse(keySizeArg, out var parsed))
            keySize = parsed;

        if (keySize < DefaultKeySizeBits)
        {
            Console.WriteLine($"Refusing to generate a {keySize}-bit key. Use {DefaultKeySizeBits} or more.");
            return 1;
        }

        // The default key id is the UTC year and month, so two runs in the same month yield the
        // same id unless "keyid" is given.
        var keyId = args.TryGetValue("keyid", out var keyIdArg) && !string.IsNullOrWhiteSpace(keyIdArg)
            ? keyIdArg
            : DateTime.UtcNow.ToString("yyyy-MM");

        Directory.CreateDirectory(outputDirectory);

        var privatePath = Path.Combine(outputDirectory, "jwt-private.pem");
        var publicPath = Path.Combine(outputDirectory, "jwt-public.pem");

        // If either file exists nothing is written, so a half-present pair is never completed or
        // overwritten.
        if (File.Exists(privatePath) || File.Exists(publicPath))
        {
            Console.WriteLine("A key pair already exists here:");
            if (File.Exists(privatePath)) Console.WriteLine("  " + privatePath);
            if (File.Exists(publicPath)) Console.WriteLine("  " + publicPath);
            Console.WriteLine();
            Console.WriteLine("Refusing to overwrite. Rotating keys means running every server on the new");
            Console.WriteLine("public key first, so move these aside deliberately if that is what you want.");
            return 1;
        }

        using var rsa = RSA.Create(keySize);

        // PKCS#8 for the private key and SubjectPublicKeyInfo for the public key are the PEM forms
        // written to disk and later read back by the round-trip check.
        var privatePem = rsa.ExportPkcs8PrivateKeyPem();
        var publicPem = rsa.ExportSubjectPublicKeyInfoPem();

        File.WriteAllText(privatePath, privatePem);
        File.WriteAllText(publicPath, publicPem);

        // Permissions are tightened only after the write, so the private file briefly has the
        // default mode the process creates files with.
        TryRestrictToCurrentUser(privatePath);

        // Prove the pair actually works: a token signed with the private key must verify with the
        // public key, and a service that only holds the public key must not be able to issue tokens.
        if (!VerifyRoundTrip(privatePath, publicPath, keyId, out var failure))
        {
            Console.WriteLine("The generated key pair failed its own round-trip check:");
            Console.WriteLine("  " + failure);
            Console.WriteLine("The files were written but must not be used. Delete them and retry.");
            return 1;
        }

        Console.WriteLine($"Generated a {keySize}-bit RSA key pair (key id '{keyId}').");
        Console.WriteLine("Round-trip check passed: a token signed with the private key verifies");
        Console.WriteLine("with the public key, and a verify-only service refuses to sign.");
        Console.WriteLine();
        Console.WriteLine("  private : " + privatePath);
        Console.WriteLine("  public  : " + publicPath);
        Console.WriteLine();
        Console.WriteLine("On the ACCOUNT SERVICE only (this signs tokens):");
        Console.WriteLine("  JWT_PRIVATE_KEY_FILE=jwt-private.pem");
        Console.WriteLine("  JWT_PUBLIC_KEY_FILE=jwt-public.pem");
        Console.WriteLine("  JWT_KEY_ID=" + keyId);
        Console.WriteLine();
        Console.WriteLine("On EVERY GAME SERVER, including ones players download (verify only):");
        Console.WriteLine("  JWT_PUBLIC_KEY_FILE=jwt-public.pem");
        Console.WriteLine("  JWT_KEY_ID=" + keyId);
        Console.WriteLine();
        Console.WriteLine("The private key never leaves the account service. Do not commit it, do not");
        Console.WriteLine("put it in a build, and do not copy it to a game server that only needs to");
        Console.WriteLine("check tokens.");
        Console.WriteLine();
        Console.WriteLine("Roll-out order matters: give every server the public key and confirm they");
        Console.WriteLine("accept logins BEFORE the account service starts signing with the private key.");
        Console.WriteLine("Tokens signed with a key a server does not have are simply rejected.");

        return 0;
    }

    // Builds a signing service and a verify-only service from the files just written. If this fails the
    // problem is in the key or the environment, and it is caught here rather than at the next deployment.
    private static bool VerifyRoundTrip(string privatePath, string publicPath, string keyId, out string failure)
    {
        failure = string.Empty;
        try
        {
            // TokenService.ForKeyPair takes PEM contents, not file paths, so read the files first.
            var privatePem = File.ReadAllText(privatePath);
            var publicPem = File.ReadAllText(publicPath);

            // Both services share one issuer and audience string, so a failure cannot come from
            // mismatched claims, only from the keys.
            var signer = TokenService.ForKeyPair(publicPem, privatePem, keyId, "VelteDor", "VelteDor");
            // A null private key gives a verify-only service, the setup each game server runs
            // with.
            var verifier = TokenService.ForKeyPair(publicPem, null, keyId, "VelteDor", "VelteDor");

            var accountId = Guid.NewGuid();
            var token = signer.IssueAccessToken(accountId, "roundtrip-check", UserRole.Player, 0L, false);

            var validated = verifier.ValidateAccessToken(token);
            if (validated is null)
            {
                failure = "the public key did not accept a token signed with the private key.";
                return false;
            }

            // Item1 of the validated tuple is compared with the account id the token was issued
            // for.
            if (validated.Value.Item1 != accountId)
            {
                failure = "the verified token carried the wrong account id.";
                return false;
            }

            // A verifier able to sign would mean a game server could mint its own tokens, so this
            // is treated as a failed check.
            if (verifier.CanIssueTokens)
            {
                failure = "a public-key-only service reported that it can issue tokens.";
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            // Any exception, whether bad PEM, unreadable files or signing errors, turns into a
            // failure message, so Run returns 1 instead of crashing.
            failure = e.Message;
            return false;
        }
    }

    // Best effort, and per the platform. On Windows nothing is changed.
    private static void TryRestrictToCurrentUser(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return;

            // The mode becomes owner read and write only, 0600; group and others lose all access.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception e)
        {
            // A failure here is only reported, and generation still goes on to the round-trip
            // check.
            Console.WriteLine("[Keys] Could not tighten permissions on " + path + ": " + e.Message);
            Console.WriteLine("[Keys] Restrict it yourself before using it in production.");
        }
    }
}
