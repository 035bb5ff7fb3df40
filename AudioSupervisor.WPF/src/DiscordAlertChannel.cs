/*
 * Posts an alert as a single Discord webhook embed whose colour follows the level. The embed
 * carries the local date and the upper-cased level as inline fields, plus a UTC timestamp.
 * Failures are logged and rethrown so the caller decides how to report them.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AudioSupervisor.WPF;


public class DiscordAlertChannel : IAlertChannel
{
    /// <summary>
    /// Shared by all instances, so building a channel per alert doesn't create a new HttpClient
    /// each time.
    /// </summary>
    private static readonly HttpClient _httpClient = new();
    private readonly string _webhookUrl;

    public DiscordAlertChannel(string webhookUrl)
    {
        _webhookUrl = webhookUrl;
    }

    public async Task SendAlertAsync(string title, string message, string level)
    {
        try
        {
            // Matching is case-insensitive through ToLower, and any other level, for example
            // "critical", gets the fallback colour. The integers match the hex strings used by
            // EmailAlertChannel.
            var color = level.ToLower() switch
            {
                "error" => 0xE81123,
                "warning" => 0xFFA500,
                "info" => 0x0078D4,
                _ => 0x333333
            };

            var payload = new
            {
                embeds = new[]
                {
                    new
                    {
                        title = $"🔔 {title}",
                        description = message,
                        color = color,
                        fields = new[]
                        {
                            new { name = "📅 Date", value = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = true },
                            new { name = "🔊 Niveau", value = level.ToUpper(), inline = true }
                        },
                        footer = new { text = "AudioSupervisor - Système de supervision audio" },
                        timestamp = DateTime.UtcNow.ToString("o")
                    }
                }
            };

            // The anonymous type's property names become the JSON keys of the webhook body
            // (embeds, title, description, color, fields, footer, timestamp).
            var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync(_webhookUrl, content);
            // Throws on a non-success status; the catch logs the error and rethrows it.
            response.EnsureSuccessStatusCode();

            Logger.Info($"Alerte Discord envoyée: {title}");
        }
        catch (Exception ex)
        {
            Logger.Error($"Erreur envoi Discord: {ex.Message}");
            throw;
        }
    }
}
