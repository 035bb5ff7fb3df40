/*
 * Sends an alert as one HTML email over SMTP, with the title in the subject and a heading coloured
 * by level. A new SmtpClient and MailMessage are made and disposed for each send. Failures are
 * logged, then rethrown.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace AudioSupervisor.WPF;


public class EmailAlertChannel : IAlertChannel
{
    private readonly string _smtpServer;
    private readonly int _smtpPort;
    private readonly string _from;
    private readonly string _to;
    private readonly string _username;
    private readonly string _password;
    private readonly bool _useSsl;

    public EmailAlertChannel(string smtpServer, int smtpPort, string from, string to, 
        string username, string password, bool useSsl = true)
    {
        _smtpServer = smtpServer;
        _smtpPort = smtpPort;
        _from = from;
        _to = to;
        _username = username;
        _password = password;
        _useSsl = useSsl;
    }

    public async Task SendAlertAsync(string title, string message, string level)
    {
        try
        {
            // Credentials are always set, even when username and password are empty; EnableSsl
            // comes from the stored setting.
            using var client = new SmtpClient(_smtpServer, _smtpPort)
            {
                Credentials = new NetworkCredential(_username, _password),
                EnableSsl = _useSsl
            };

            // MailMessage(from, to) needs valid addresses: an empty or malformed one throws here
            // and reaches the catch.
            using var mail = new MailMessage(_from, _to)
            {
                Subject = $"[AudioSupervisor] {title}",
                Body = $@"
<html>
<body style='font-family: Arial, sans-serif;'>
    <h2 style='color: {GetColorForLevel(level)};'>🔔 {title}</h2>
    <p><strong>Date:</strong> {DateTime.Now:dd/MM/yyyy HH:mm:ss}</p>
    <p><strong>Niveau:</strong> {level.ToUpper()}</p>
    <hr/>
    <p>{message}</p>
    <hr/>
    <p style='color: #888; font-size: 12px;'>AudioSupervisor - Système de supervision audio</p>
</body>
</html>",
                IsBodyHtml = true
            };

            await client.SendMailAsync(mail);
            Logger.Info($"Alerte Email envoyée: {title}");
        }
        catch (Exception ex)
        {
            Logger.Error($"Erreur envoi Email: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Same level-to-colour mapping as DiscordAlertChannel, as CSS hex strings; levels are matched
    /// case-insensitively, and unknown ones fall back to #333333.
    /// </summary>
    private string GetColorForLevel(string level)
    {
        return level.ToLower() switch
        {
            "error" => "#E81123",
            "warning" => "#FFA500",
            "info" => "#0078D4",
            _ => "#333333"
        };
    }
}
