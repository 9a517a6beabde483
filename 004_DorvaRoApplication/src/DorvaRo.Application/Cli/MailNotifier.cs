using System.Net;
using System.Net.Mail;
using DorvaRo.Infrastructure.Services;
using DorvaRo.Localization;

namespace DorvaRo.Application.Cli;

/// <summary>Mails a job's report to its recipients through the SMTP server of the settings.</summary>
public static class MailNotifier
{
    /// <summary>Sends <paramref name="text"/> (the report as the console shows it) to every recipient;
    /// returns null when sent, else why not.</summary>
    public static string? Send(SmtpSettings? smtp, IReadOnlyList<string> recipients, JobReport report, string text)
    {
        if (smtp is null || !smtp.IsConfigured) return Localizer.T("Job.Mail.NotConfigured");
        var to = recipients.Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
        if (to.Count == 0) return Localizer.T("Job.Mail.NoRecipients");
        try
        {
            using var message = new MailMessage { From = new MailAddress(smtp.From), Subject = Subject(report), Body = text };
            foreach (var r in to) message.To.Add(r);
            using var client = new SmtpClient(smtp.Host, smtp.Port) { EnableSsl = smtp.UseSsl, DeliveryMethod = SmtpDeliveryMethod.Network };
            if (!string.IsNullOrWhiteSpace(smtp.User))
                client.Credentials = new NetworkCredential(smtp.User,
                    string.IsNullOrEmpty(smtp.PasswordProtected) ? "" : SecretProtector.Unprotect(smtp.PasswordProtected));
            client.Send(message);
            return null;
        }
        catch (Exception ex) when (ex is SmtpException or FormatException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            return ex.Message;
        }
    }

    /// <summary>«[dorvaRo] name: succeeded|failed».</summary>
    public static string Subject(JobReport report)
        => $"[dorvaRo] {report.Name}: {Localizer.T(report.Success ? "success" : "failed")}";
}
