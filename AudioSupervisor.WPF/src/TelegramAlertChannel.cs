/*
 * Sends an alert through the Telegram Bot API sendMessage call with HTML formatting. The text
 * holds a level emoji with a bold title, the local date, the upper-cased level, the message and an
 * italic footer. Failures are logged, then rethrown.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AudioSupervisor.WPF;


public class TelegramAlertChannel : IAlertChannel
{
    /// <summary>
    /// One HttpClient shared by all instances, so a channel built per alert reuses it.
    /// </summary>
    private static readonly HttpClient _httpClient = new();
    private readonly string _botToken;
    private readonly string _chatId;

    public TelegramAlertChannel(string botToken, string chatId)
    {
        _botToken = botToken;
        _chatId = chatId;
    }

    public async Task SendAlertAsync(string title, string message, string level)
    {
        try
        {
            var emoji = level.ToLower() switch
            {
                "error" => "🚨",
                "warning" => "⚠️",
                "info" => "ℹ️",
                _ => "🔔"
            };

            // The parse_mode "HTML" in the payload below makes the b and i tags render as bold and
            // italic.
            var text = $"{emoji} <b>{title}</b>\r\n\r\n" +
                       $"📅 {DateTime.Now:dd/MM/yyyy HH:mm:ss}\r\n" +
                       $"🔊 Niveau: {level.ToUpper()}\r\n\r\n" +
                       $"{message}\r\n\r\n" +
                       $"<i>AudioSupervisor</i>";

            var payload = new
            {
                chat_id = _chatId,
                text = text,
                parse_mode = "HTML"
            };

            // The bot token is part of the URL path, as the Bot API expects.
            var url = $"https://api.telegram.org/bot{_botToken}/sendMessage";
            var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync(url, content);
            // A non-success status throws here; the catch logs it and rethrows it to the caller.
            response.EnsureSuccessStatusCode();

            Logger.Info($"Alerte Telegram envoyée: {title}");
        }
        catch (Exception ex)
        {
            Logger.Error($"Erreur envoi Telegram: {ex.Message}");
            throw;
        }
    }
}
