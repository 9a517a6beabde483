using System.Net;
using System.Net.Mail;
using DorvaRo.Infrastructure.Services;

namespace App.Buttons;

/// <summary>Sends one mail through the SMTP settings, as the job alerts do (see MailNotifier), with the password
/// just typed when there is one, else the stored one.</summary>
internal static class SmtpMailer
{
    /// <summary>Null when sent, else why not.</summary>
    public static string? TrySend(SmtpSettings smtp, IReadOnlyList<string> to, string subject, string body, string? typedPassword)
    {
        try
        {
            using var message = new MailMessage { From = new MailAddress(smtp.From), Subject = subject, Body = body };
            foreach (var r in to.Select(r => r.Trim()).Where(r => r.Length > 0)) message.To.Add(r);
            using var client = new SmtpClient(smtp.Host, smtp.Port) { EnableSsl = smtp.UseSsl, DeliveryMethod = SmtpDeliveryMethod.Network };
            if (!string.IsNullOrWhiteSpace(smtp.User))
                client.Credentials = new NetworkCredential(smtp.User,
                    !string.IsNullOrEmpty(typedPassword) ? typedPassword
                    : string.IsNullOrEmpty(smtp.PasswordProtected) ? "" : SecretProtector.Unprotect(smtp.PasswordProtected));
            client.Send(message);
            return null;
        }
        catch (Exception ex) when (ex is SmtpException or FormatException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            return ex.Message;
        }
    }
}
