/*
 * Sends one alert to every enabled channel (email, Telegram, Discord) read from AlertSettings,
 * after throttling repeats of the same source and event. A lock-guarded map keeps the time of the
 * last accepted alert per key. ResetCooldown and ClearAllCooldowns remove entries so the next
 * alert for that key goes through. Channels are rebuilt from the current settings on each call, so
 * saved changes apply to the next alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AudioSupervisor.Common.Configuration;
namespace AudioSupervisor.WPF;


public class AlertService
{
    /// <summary>
    /// Maps "source_event" keys to the local time at which the last alert for that key was
    /// accepted.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastAlertTimes = new();
    /// <summary>
    /// Serialises every read and write of _lastAlertTimes across concurrent callers.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// The whole body sits in one try, so every failure is logged and nothing is thrown to the
    /// caller.
    /// </summary>
    public async Task SendAlertAsync(string sourceName, string eventType, string message, string level = "warning")
    {
        try
        {
            // Éviter le spam (cooldown)
            var alertKey = $"{sourceName}_{eventType}";
            
            lock (_lock)
            {
                if (_lastAlertTimes.TryGetValue(alertKey, out var lastTime))
                {
                    // AlertCooldown is compared in seconds. With a cooldown of 300 and a last
                    // alert 120 s ago, the alert is dropped; at 300 s or more it is sent.
                    if ((DateTime.Now - lastTime).TotalSeconds < AppSettings.AlertCooldown)
                    {
                        Logger.Info($"Alerte ignorée (cooldown): {sourceName} - {eventType}");
                        return;
                    }
                }
                // The time is stamped before sending, so a send that later fails still starts the
                // cooldown. Checking and stamping inside one lock keeps two racing calls from both
                // passing.
                _lastAlertTimes[alertKey] = DateTime.Now;
            }

            var title = $"{eventType} - {sourceName}";

            // Créer les canaux d'alerte
            var tasks = new List<Task>();
            
            // Email
            if (AlertSettings.EmailEnabled && !string.IsNullOrEmpty(AlertSettings.SmtpServer))
            {
                // This try catches errors thrown while building the channel. Failures of the send
                // itself are carried in the task and surface at Task.WhenAll.
                try
                {
                    var emailChannel = new EmailAlertChannel(
                        AlertSettings.SmtpServer,
                        AlertSettings.SmtpPort,
                        AlertSettings.SmtpFrom,
                        AlertSettings.SmtpTo,
                        AlertSettings.SmtpUsername,
                        AlertSettings.SmtpPassword,
                        AlertSettings.SmtpUseSsl);
                    tasks.Add(emailChannel.SendAlertAsync(title, message, level));
                }
                catch (Exception ex)
                {
                    Logger.Error($"Erreur configuration Email: {ex.Message}");
                }
            }

            // Telegram
            if (AlertSettings.TelegramEnabled && !string.IsNullOrEmpty(AlertSettings.TelegramBotToken))
            {
                try
                {
                    var telegramChannel = new TelegramAlertChannel(
                        AlertSettings.TelegramBotToken,
                        AlertSettings.TelegramChatId);
                    tasks.Add(telegramChannel.SendAlertAsync(title, message, level));
                }
                catch (Exception ex)
                {
                    Logger.Error($"Erreur configuration Telegram: {ex.Message}");
                }
            }

            // Discord
            if (AlertSettings.DiscordEnabled && !string.IsNullOrEmpty(AlertSettings.DiscordWebhookUrl))
            {
                try
                {
                    var discordChannel = new DiscordAlertChannel(
                        AlertSettings.DiscordWebhookUrl);
                    tasks.Add(discordChannel.SendAlertAsync(title, message, level));
                }
                catch (Exception ex)
                {
                    Logger.Error($"Erreur configuration Discord: {ex.Message}");
                }
            }

            // All sends are already running. WhenAll waits for each one, and because the channels
            // rethrow, any failure skips the success log and is reported by the outer catch
            // instead.
            if (tasks.Any())
            {
                // Envoyer toutes les alertes en parallèle
                await Task.WhenAll(tasks);
                Logger.Info($"Alerte envoyée ({tasks.Count} canaux): {title}");
            }
            else
            {
                Logger.Warning("Aucun canal d'alerte configuré");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Erreur envoi alerte: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Réinitialiser le cooldown pour un canal spécifique
    /// </summary>
    public void ResetCooldown(string sourceName, string eventType)
    {
        // Builds the same key as SendAlertAsync; removing a key that is absent does nothing.
        var alertKey = $"{sourceName}_{eventType}";
        lock (_lock)
        {
            _lastAlertTimes.Remove(alertKey);
        }
    }
    
    /// <summary>
    /// Réinitialiser tous les cooldowns
    /// </summary>
    public void ClearAllCooldowns()
    {
        lock (_lock)
        {
            _lastAlertTimes.Clear();
        }
        Logger.Info("Tous les cooldowns d'alerte ont été réinitialisés");
    }
}
