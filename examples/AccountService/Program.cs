// Example: the account service's part of VelteDor.Auth against PostgreSQL. It registers an account,
// reads the emailed code from the SMTP stand-in (stubs/SmtpReceiver.cs), confirms it, logs in,
// refreshes, and checks the access token with VelteDor.Identity's PlayerTokenValidator, using an RSA
// key pair made here. Database: DB_HOST, DB_PORT, DB_NAME, DB_USER, DB_PASS (or DB_CONNECTION_STRING).
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth.Configuration;
using VelteDor.Auth.Security;
using VelteDor.Auth.Services;
using VelteDor.Data;
using VelteDor.Data.Services;
using VelteDor.Identity;
using VelteDor.Server.Services;
using VelteDor.Stubs;

// The database as the server prepares it: schema from the model, item definitions seeded.
var options = new DbContextOptionsBuilder<GameAuthDbContext>()
    .UseNpgsql(DeploymentConfig.RequireConnectionString()).Options;
var dbFactory = new GameAuthDbContextFactory(options);
await using (var db = dbFactory.CreateDbContext())
    await db.Database.EnsureCreatedAsync();
await ItemDefinitionSeeder.SeedEssentialsAsync(dbFactory);

// Tokens are signed with the private half; any game service checks them with the public half alone.
using var rsa = RSA.Create(2048);
var publicPem = rsa.ExportSubjectPublicKeyInfoPem();
var tokens = TokenService.ForKeyPair(publicPem, rsa.ExportPkcs8PrivateKeyPem());
var validator = PlayerTokenValidator.FromPublicKeyPem(publicPem);

await using var smtp = SmtpReceiver.Start();
var email = new TransactionalEmailService(smtp.Host, smtp.Port, from: "accounts@veltedor.test");
var auth = new AuthService(dbFactory, new PasswordHasher(), tokens, email);

var username = "pilot" + Random.Shared.Next(10_000, 100_000);
var address = username + "@example.test";
const string password = "correct horse battery";

Step("register", await auth.StartRegistrationAsync(username, address, password, "127.0.0.1"));
var mail = await smtp.WaitForMessageAsync(address, TimeSpan.FromSeconds(10));
var code = Regex.Match(mail.TextBody, @"verification code is: (\d{4})").Groups[1].Value;
Console.WriteLine($"mail     : \"{mail.Subject}\", code {code}");
Step("confirm", await auth.ConfirmRegistrationAsync(address, code, "127.0.0.1"));
var login = Step("login", await auth.LoginAsync(username, password, "127.0.0.1"));
var refreshed = Step("refresh", await auth.RefreshAsync(login.RefreshToken, "127.0.0.1"));

var identity = validator.Validate(refreshed.AccessToken)
    ?? throw new InvalidOperationException("PlayerTokenValidator refused the access token.");
Console.WriteLine($"identity : {identity.AccountId} {identity.PublicName} (role {identity.Role}, access pass {identity.HasAccessPass})");
return 0;

static AuthResult Step(string name, AuthResult result)
{
    Console.WriteLine($"{name,-9}: {result.ResultType} {result.Message}");
    if (result.ResultType is not (AuthResultType.Success or AuthResultType.PendingVerification))
        throw new InvalidOperationException($"{name} failed: {result.Message}");
    return result;
}
