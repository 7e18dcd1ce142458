/*
 * Builds a two-part email, with a plain-text and an HTML body, for either a registration code or a
 * verification link, and delivers it over SMTP on a new connection per message. Each public sender
 * fixes the subject and preheader, has the renderer produce both bodies, and hands them to
 * SendAsync. SendAsync refuses to run unless a host and sender address are set. Settings are fixed
 * at construction, so FromConfiguration reads them once per instance.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using VelteDor.Auth.Configuration;
using VelteDor.Auth.Email;

namespace VelteDor.Auth.Services;

/// <summary>
/// Sends the account emails (registration code, verification link) rendered by
/// <see cref="VerificationEmailRenderer"/> through an SMTP server. Settings: SMTP_HOST, SMTP_PORT
/// (default 587), SMTP_USER, SMTP_PASS (optional login), SMTP_FROM, EMAIL_SITE_NAME.
/// </summary>
public sealed class TransactionalEmailService
{
    private readonly string? _host;
    private readonly int _port;
    private readonly string? _user;
    private readonly string? _password;
    private readonly string? _from;
    private readonly string _siteName;

    public TransactionalEmailService(string? host, int port, string? from, string? user = null, string? password = null,
                                     string siteName = "VelteDor Account")
    {
        _host = host;
        _port = port;
        _from = from;
        _user = user;
        _password = password;
        _siteName = siteName;
    }

    /// <summary>Reads the SMTP settings through <see cref="DeploymentConfig"/>.</summary>
    public static TransactionalEmailService FromConfiguration() => new(
        DeploymentConfig.Get("SMTP_HOST"),
        DeploymentConfig.GetIntOrDefault("SMTP_PORT", 587),
        DeploymentConfig.Get("SMTP_FROM"),
        DeploymentConfig.Get("SMTP_USER"),
        DeploymentConfig.Get("SMTP_PASS"),
        DeploymentConfig.GetOrDefault("EMAIL_SITE_NAME", "VelteDor Account"));

    /// <summary>False when no SMTP host or sender address is set: nothing can be sent.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_host) && !string.IsNullOrWhiteSpace(_from);

    public Task SendRegistrationCodeEmailAsync(string to, string code, string greeting)
    {
        var subject = $"Your {_siteName} verification code";
        // The code goes into both the preheader and the bodies, so it is readable before the
        // message is opened.
        var preheader = $"Your verification code is {code}.";
        return SendAsync(to, subject,
            VerificationEmailRenderer.RenderCodeHtml(_siteName, greeting, code, subject, preheader),
            VerificationEmailRenderer.RenderCodePlainText(_siteName, greeting, code));
    }

    public Task SendVerificationEmailAsync(string to, string verifyUrl, string greeting)
    {
        var subject = $"Verify your {_siteName} email";
        const string preheader = "Confirm your email address to finish setting up your account.";
        return SendAsync(to, subject,
            VerificationEmailRenderer.RenderHtml(_siteName, greeting, verifyUrl, subject, preheader),
            VerificationEmailRenderer.RenderPlainText(_siteName, greeting, verifyUrl));
    }

    private async Task SendAsync(string to, string subject, string html, string plain)
    {
        // The check runs at send time, so an unconfigured service can still be built and asked
        // IsConfigured; sending then throws InvalidOperationException to the caller.
        if (!IsConfigured)
            throw new InvalidOperationException("Email is not configured (SMTP_HOST and SMTP_FROM).");

        var message = new MimeMessage();
        // The sender's display name is the site name. The non-null assertion relies on the
        // IsConfigured check above.
        message.From.Add(new MailboxAddress(_siteName, _from!));
        // MailboxAddress.Parse throws on a malformed recipient, before any connection is opened.
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        // With both bodies set, BodyBuilder produces a multipart/alternative body, so mail readers
        // pick the HTML part or fall back to plain text.
        message.Body = new BodyBuilder { TextBody = plain, HtmlBody = html }.ToMessageBody();

        // The using disposes the client even when connecting, login or sending throws; in that
        // case DisconnectAsync does not run.
        using var client = new SmtpClient();
        // Auto: TLS on connect for port 465, STARTTLS where the server offers it.
        await client.ConnectAsync(_host!, _port, SecureSocketOptions.Auto);
        // Login happens only when a user is set. A user with no password logs in with an empty
        // one.
        if (!string.IsNullOrEmpty(_user))
            await client.AuthenticateAsync(_user, _password ?? string.Empty);
        await client.SendAsync(message);
        // Passing true makes the client send QUIT before closing the connection.
        await client.DisconnectAsync(true);
    }
}
