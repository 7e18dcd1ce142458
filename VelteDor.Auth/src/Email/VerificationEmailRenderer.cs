/*
 * Builds the HTML and plain-text bodies of two account emails, one carrying a verification link
 * and one carrying a verification code. Each HTML variant is a constant template with
 * double-underscore placeholders. Its render method HTML-encodes every caller value and then
 * substitutes it with string Replace. The plain-text methods put the raw values into a raw
 * interpolated string, since no markup is involved. The methods share no state and can be called
 * in any order. The expiry wording ("7 days", "10 minutes") is literal text in both variants of
 * each email, and nothing here ties it to the real lifetime of the link or code.
 */
using System.Net;

namespace VelteDor.Auth.Email;

/// <summary>
/// Renders the registration-verification email against the same card layout the BradaZo Nova
/// Account site sends, restated here rather than referenced.
/// </summary>
public static class VerificationEmailRenderer
{
    /// <summary>
    /// Link-email layout. Its placeholders are __SUBJECT__, __PREHEADER__, __SITE__ (four places),
    /// __GREETING__ and __URL__ (three places). The three URL places are the Outlook-only VML
    /// button inside the [if mso] conditional comment, the regular anchor for every other client,
    /// and the copy-paste text line. Replace substitutes every occurrence, so all three copies
    /// carry the same encoded URL. The preheader div is hidden in the body but shown in inbox
    /// previews, and the trailing &amp;nbsp;&amp;zwnj; run pads that preview. If the link lifetime
    /// changes, edit the 7-day text here and in RenderPlainText together.
    /// </summary>
    private const string HtmlTemplate = """
        <!DOCTYPE html>
        <html lang="en" xmlns="http://www.w3.org/1999/xhtml" xmlns:v="urn:schemas-microsoft-com:vml" xmlns:o="urn:schemas-microsoft-com:office:office">
        <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1.0">
            <meta http-equiv="X-UA-Compatible" content="IE=edge">
            <meta name="x-apple-disable-message-reformatting">
            <title>__SUBJECT__</title>
            <style type="text/css">
                @media only screen and (max-width: 620px) {
                    .email-container { width: 100% !important; max-width: 100% !important; }
                    .email-pad { padding-left: 20px !important; padding-right: 20px !important; }
                }
            </style>
        </head>
        <body style="margin:0;padding:0;background-color:#050508;-webkit-text-size-adjust:100%;-ms-text-size-adjust:100%;">
            <div style="display:none;max-height:0;overflow:hidden;mso-hide:all;font-size:1px;line-height:1px;color:#050508;opacity:0;">
                __PREHEADER__&nbsp;&zwnj;&nbsp;&zwnj;&nbsp;&zwnj;&nbsp;&zwnj;&nbsp;&zwnj;
            </div>
            <table role="presentation" cellpadding="0" cellspacing="0" border="0" width="100%" style="background-color:#050508;">
                <tr>
                    <td align="center" style="padding:32px 16px;">
                        <table role="presentation" class="email-container" cellpadding="0" cellspacing="0" border="0" width="560" style="max-width:560px;width:100%;border-radius:20px;overflow:hidden;background-color:#141414;border:1px solid #2a2a2a;box-shadow:0 24px 48px rgba(0,0,0,0.55);">
                            <tr>
                                <td style="background-color:#00aaaa;background-image:linear-gradient(135deg,#00ffff 0%,#00aaaa 50%,#008888 100%);padding:28px 24px;text-align:center;">
                                    <span style="font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:22px;font-weight:700;color:#001a1a;letter-spacing:-0.02em;">__SITE__</span>
                                </td>
                            </tr>
                            <tr>
                                <td class="email-pad" style="padding:36px 32px 28px;font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:16px;line-height:1.65;color:#e8e8e8;">
                                    <p style="margin:0 0 16px;font-size:17px;font-weight:600;color:#ffffff;">Hi __GREETING__,</p>
                                    <p style="margin:0 0 20px;">Thanks for joining <strong style="color:#7fffd4;">__SITE__</strong>. Please confirm your email address so we know it’s really you.</p>
                                    <table role="presentation" cellpadding="0" cellspacing="0" border="0" style="margin:28px 0;">
                                        <tr>
                                            <td align="center" style="padding:0;">
                                                <!--[if mso]>
                                                <v:roundrect xmlns:v="urn:schemas-microsoft-com:vml" href="__URL__" style="height:48px;v-text-anchor:middle;width:220px;" arcsize="12%" stroke="f" fillcolor="#00aaaa">
                                                    <w:anchorlock/>
                                                    <center style="color:#001a1a;font-family:Segoe UI,sans-serif;font-size:16px;font-weight:600;">Verify Email</center>
                                                </v:roundrect>
                                                <![endif]-->
                                                <!--[if !mso]><!-- -->
                                                <a href="__URL__" target="_blank" rel="noopener noreferrer" style="display:inline-block;padding:16px 36px;background-color:#00aaaa;background-image:linear-gradient(135deg,#00ffff 0%,#00aaaa 45%,#008888 100%);color:#001a1a !important;text-decoration:none;font-weight:700;font-size:16px;border-radius:12px;font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;box-shadow:0 8px 24px rgba(0,255,255,0.25);letter-spacing:0.02em;">Verify Email</a>
                                                <!--<![endif]-->
                                            </td>
                                        </tr>
                                    </table>
                                    <p style="margin:0 0 12px;font-size:14px;color:#aaaaaa;">Button not working? Copy and paste this link into your browser:</p>
                                    <p style="margin:0 0 24px;word-break:break-all;font-size:13px;color:#888888;font-family:Consolas,Monaco,monospace;">__URL__</p>
                                    <p style="margin:0;font-size:13px;color:#aaaaaa;">This link expires in <strong style="color:#7fffd4;">7 days</strong>.</p>
                                </td>
                            </tr>
                            <tr>
                                <td class="email-pad" style="padding:0 32px 32px;font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:13px;line-height:1.5;color:#999999;border-top:1px solid #2a2a2a;padding-top:24px;">
                                    <p style="margin:0 0 12px;">You’re receiving this because of an action on __SITE__.</p>
                                    <p style="margin:0;color:#666666;font-size:12px;">If you didn’t request this, you can safely ignore this email.</p>
                                </td>
                            </tr>
                        </table>
                        <p style="font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:11px;color:#555555;margin:20px 0 0;">© __SITE__</p>
                    </td>
                </tr>
            </table>
        </body>
        </html>
        """;

    private const string CodeHtmlTemplate = """
        <!DOCTYPE html>
        <html lang="en" xmlns="http://www.w3.org/1999/xhtml">
        <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1.0">
            <meta http-equiv="X-UA-Compatible" content="IE=edge">
            <meta name="x-apple-disable-message-reformatting">
            <title>__SUBJECT__</title>
        </head>
        <body style="margin:0;padding:0;background-color:#050508;-webkit-text-size-adjust:100%;-ms-text-size-adjust:100%;">
            <div style="display:none;max-height:0;overflow:hidden;mso-hide:all;font-size:1px;line-height:1px;color:#050508;opacity:0;">
                __PREHEADER__&nbsp;&zwnj;&nbsp;&zwnj;&nbsp;&zwnj;&nbsp;&zwnj;&nbsp;&zwnj;
            </div>
            <table role="presentation" cellpadding="0" cellspacing="0" border="0" width="100%" style="background-color:#050508;">
                <tr>
                    <td align="center" style="padding:32px 16px;">
                        <table role="presentation" cellpadding="0" cellspacing="0" border="0" width="560" style="max-width:560px;width:100%;border-radius:20px;overflow:hidden;background-color:#141414;border:1px solid #2a2a2a;box-shadow:0 24px 48px rgba(0,0,0,0.55);">
                            <tr>
                                <td style="background-color:#00aaaa;background-image:linear-gradient(135deg,#00ffff 0%,#00aaaa 50%,#008888 100%);padding:28px 24px;text-align:center;">
                                    <span style="font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:22px;font-weight:700;color:#001a1a;letter-spacing:-0.02em;">__SITE__</span>
                                </td>
                            </tr>
                            <tr>
                                <td style="padding:36px 32px 28px;font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:16px;line-height:1.65;color:#e8e8e8;">
                                    <p style="margin:0 0 16px;font-size:17px;font-weight:600;color:#ffffff;">Hi __GREETING__,</p>
                                    <p style="margin:0 0 24px;color:#e8e8e8;">Enter this code on the registration screen to finish creating your account:</p>
                                    <table role="presentation" cellpadding="0" cellspacing="0" border="0" width="100%" style="margin:0 0 24px;">
                                        <tr>
                                            <td align="center" style="padding:20px 16px;background-color:#0a0a0a;border:1px solid #2a2a2a;border-radius:12px;">
                                                <span style="font-family:Consolas,Monaco,'Courier New',monospace;font-size:34px;font-weight:700;letter-spacing:0.3em;color:#00ffff;">__CODE__</span>
                                            </td>
                                        </tr>
                                    </table>
                                    <p style="margin:0;font-size:14px;color:#cccccc;">This code expires in <strong style="color:#7fffd4;">10 minutes</strong>.</p>
                                </td>
                            </tr>
                            <tr>
                                <td style="padding:0 32px 32px;font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:13px;line-height:1.5;color:#999999;border-top:1px solid #2a2a2a;padding-top:24px;">
                                    <p style="margin:0 0 12px;color:#aaaaaa;">You’re receiving this because of an action on __SITE__.</p>
                                    <p style="margin:0;color:#888888;font-size:12px;">If you didn’t request this, you can safely ignore this email.</p>
                                </td>
                            </tr>
                        </table>
                        <p style="font-family:Segoe UI,Helvetica Neue,Arial,sans-serif;font-size:11px;color:#555555;margin:20px 0 0;">© __SITE__</p>
                    </td>
                </tr>
            </table>
        </body>
        </html>
        """;

    /// <summary>Render the main message body (HTML version).</summary>
    /// <param name="siteName">Display name of the application (e.g. "BradaZo Nova Adventure Account").</param>
    /// <param name="greeting">Recipient display name.</param>
    /// <param name="verifyUrl">Fully qualified verification URL.</param>
    /// <param name="subject">Email subject (for title).</param>
    /// <param name="preheader">Preheader text for email clients.</param>
    public static string RenderHtml(string siteName, string greeting, string verifyUrl,
        string subject, string preheader)
    {
        // Every caller value is HTML-encoded before substitution, so markup characters become
        // text: a greeting of Tom & <b> becomes Tom &amp; &lt;b&gt;. The subject and preheader are
        // encoded as well because they land in the title element and the hidden preheader div.
        var site = WebUtility.HtmlEncode(siteName);
        var g = WebUtility.HtmlEncode(greeting);
        var s = WebUtility.HtmlEncode(subject);
        var p = WebUtility.HtmlEncode(preheader);
        // The URL goes into href attributes as well as text, so quotes and & have to be encoded.
        // Browsers decode &amp; back when following the link.
        var url = WebUtility.HtmlEncode(verifyUrl); // encodes quotes/ampersands for attribute safety

        // Each Replace runs on the output of the previous one. HtmlEncode leaves underscores
        // alone, so a value that itself contains a later token such as __URL__ would be filled in
        // by the later call. Keep that order in mind when adding or reordering placeholders. A
        // token with no matching Replace stays in the output verbatim.
        return HtmlTemplate
            .Replace("__SITE__", site)
            .Replace("__GREETING__", g)
            .Replace("__SUBJECT__", s)
            .Replace("__PREHEADER__", p)
            .Replace("__URL__", url);
    }

    /// <summary>
    /// Render the plaintext version of the email (for clients that don't support HTML). 
    /// </summary>
    /// <param name="siteName">Display name of the application (e.g. "BradaZo Nova Adventure Account").</param>
    /// <param name="greeting">Recipient display name.</param>
    /// <param name="verifyUrl">Fully qualified verification URL.</param>
    public static string RenderPlainText(string siteName, string greeting, string verifyUrl)
        => $"""
            Hi {greeting},

            Thanks for joining {siteName}. Confirm your email (link expires in 7 days):

            {verifyUrl}

            If you did not create an account, ignore this message.
            """;

    /// <summary>
    /// Renders the HTML body of the code email. It mirrors RenderHtml but takes a code instead of a
    /// URL: five values are encoded, then substituted in sequence. The code is handled as a string,
    /// so a code of 0427 is printed as 0427 with its leading zero.
    /// </summary>
    public static string RenderCodeHtml(string siteName, string greeting, string code,
        string subject, string preheader)
    {
        // Encoding the code too keeps the template's markup intact even if a caller passes
        // something other than digits. For plain digits HtmlEncode returns the text unchanged.
        var site = WebUtility.HtmlEncode(siteName);
        var g = WebUtility.HtmlEncode(greeting);
        var c = WebUtility.HtmlEncode(code);
        var s = WebUtility.HtmlEncode(subject);
        var p = WebUtility.HtmlEncode(preheader);

        // No URL substitution is needed because CodeHtmlTemplate has no __URL__ token.
        // RenderCodePlainText carries the same wording in plain text and, like RenderPlainText,
        // inserts its values unencoded because its output is not HTML.
        return CodeHtmlTemplate
            .Replace("__SITE__", site)
            .Replace("__GREETING__", g)
            .Replace("__CODE__", c)
            .Replace("__SUBJECT__", s)
            .Replace("__PREHEADER__", p);
    }

    /// <summary>
    /// Render the plaintext version of the email (for clients that don't support HTML). 
    /// </summary>
    /// <param name="siteName">Display name of the application (e.g. "BradaZo Nova Adventure Account").</param>
    /// <param name="greeting">Recipient display name.</param>
    /// <param name="code">Four-digit verification code.</param>
    public static string RenderCodePlainText(string siteName, string greeting, string code)
        => $"""
            Hi {greeting},

            Your {siteName} verification code is: {code}

            Enter this code on the registration screen within 10 minutes.

            If you did not request this, ignore this message.
            """;
}
