/*
 * Moves the detection settings, the alert settings and the source list between the running
 * application and one indented JSON file. Export reads the static AppSettings and AlertSettings
 * values and every stored source, ordered by id, into a ConfigurationFile and writes it out.
 * Import reads such a file, rewrites the settings file on disk and reloads it, assigns and saves
 * the alert settings, and then adds sources to the database one at a time, checking for a
 * duplicate location and the licence limit before each. The classes below are the JSON shape that
 * both directions share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AudioSupervisor.Common.Configuration;
using AudioSupervisor.Core.Models;
using AudioSupervisor.Core.Services;
using AudioSupervisor.WPF.Services;

namespace AudioSupervisor.WPF;

/// <summary>
/// Exports the detection settings, the alert settings and the sources to one JSON file, and
/// imports such a file back: settings.json, alert_settings.json and the sources, within the
/// licence's source limit.
/// </summary>
public static class ConfigurationManager
{
    /// <summary>
    /// Export and the settings write in import share these options; import deserializes with
    /// default options, and names still match because both sides use the default property naming.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public static void ExportConfiguration(string filePath)
    {
        using var db = DatabaseService.CreateContext();
        var file = new ConfigurationFile
        {
            ExportDate = DateTime.Now,
            Settings = new DetectionSettings
            {
                SilenceThreshold = AppSettings.SilenceThreshold,
                SilenceDuration = AppSettings.SilenceDuration,
                FrozenDuration = AppSettings.FrozenDuration,
                AlertCooldown = AppSettings.AlertCooldown
            },
            Alerts = new AlertConfig
            {
                EmailEnabled = AlertSettings.EmailEnabled,
                SmtpServer = AlertSettings.SmtpServer,
                SmtpPort = AlertSettings.SmtpPort,
                SmtpFrom = AlertSettings.SmtpFrom,
                SmtpTo = AlertSettings.SmtpTo,
                SmtpUsername = AlertSettings.SmtpUsername,
                SmtpPassword = AlertSettings.SmtpPassword,
                SmtpUseSsl = AlertSettings.SmtpUseSsl,
                TelegramEnabled = AlertSettings.TelegramEnabled,
                TelegramBotToken = AlertSettings.TelegramBotToken,
                TelegramChatId = AlertSettings.TelegramChatId,
                DiscordEnabled = AlertSettings.DiscordEnabled,
                DiscordWebhookUrl = AlertSettings.DiscordWebhookUrl
            }
        };

        foreach (var source in db.Sources.OrderBy(s => s.Id))
        {
            // Any type other than Device is written as "stream". CustomName and Location are not
            // exported, so import derives the location again from DeviceId or StreamUrl.
            file.Sources.Add(new ConfigSource
            {
                Name = source.Name,
                SourceType = source.Type == SourceType.Device ? "device" : "stream",
                DeviceId = source.DeviceId,
                StreamUrl = source.Url,
                CodecHint = source.CodecHint
            });
        }

        // Overwrites any existing file at filePath.
        File.WriteAllText(filePath, JsonSerializer.Serialize(file, _jsonOptions));
        Logger.Info($"Configuration exportée : {filePath}");
    }

    /// <summary>
    /// Returns how many sources were added; a source already present (same location) or past the
    /// licence's limit is not.
    /// </summary>
    public static int ImportConfiguration(string filePath)
    {
        // A file holding only the JSON literal null is rejected here. A missing file or malformed
        // JSON throws from this call, before any setting is changed.
        var file = JsonSerializer.Deserialize<ConfigurationFile>(File.ReadAllText(filePath))
            ?? throw new InvalidDataException("Fichier de configuration vide");

        // A file without a Settings section leaves the current detection settings untouched.
        if (file.Settings != null)
        {
            // The export holds no loop settings, so the current ones are kept.
            var detection = new DetectionSettingsData
            {
                SilenceThreshold = file.Settings.SilenceThreshold,
                SilenceDuration = file.Settings.SilenceDuration,
                FrozenDuration = file.Settings.FrozenDuration,
                AlertCooldown = file.Settings.AlertCooldown,
                LoopDetectionEnabled = AppSettings.LoopDetectionEnabled,
                LoopMinRepetitions = AppSettings.LoopMinRepetitions,
                LoopDuration = AppSettings.LoopDuration
            };
            // Creates the settings folder if it is absent. Load runs after the write, so it reads
            // the imported values from disk.
            Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.SettingsFilePath)!);
            File.WriteAllText(AppSettings.SettingsFilePath, JsonSerializer.Serialize(detection, _jsonOptions));
            AppSettings.Load();
        }

        if (file.Alerts != null)
        {
            // Null strings from the file become "", so import never assigns null to AlertSettings.
            // A port or flag missing from the JSON arrives as 0 or false.
            AlertSettings.EmailEnabled = file.Alerts.EmailEnabled;
            AlertSettings.SmtpServer = file.Alerts.SmtpServer ?? "";
            AlertSettings.SmtpPort = file.Alerts.SmtpPort;
            AlertSettings.SmtpFrom = file.Alerts.SmtpFrom ?? "";
            AlertSettings.SmtpTo = file.Alerts.SmtpTo ?? "";
            AlertSettings.SmtpUsername = file.Alerts.SmtpUsername ?? "";
            AlertSettings.SmtpPassword = file.Alerts.SmtpPassword ?? "";
            AlertSettings.SmtpUseSsl = file.Alerts.SmtpUseSsl;
            AlertSettings.TelegramEnabled = file.Alerts.TelegramEnabled;
            AlertSettings.TelegramBotToken = file.Alerts.TelegramBotToken ?? "";
            AlertSettings.TelegramChatId = file.Alerts.TelegramChatId ?? "";
            AlertSettings.DiscordEnabled = file.Alerts.DiscordEnabled;
            AlertSettings.DiscordWebhookUrl = file.Alerts.DiscordWebhookUrl ?? "";
            AlertSettings.Save();
        }

        int added = 0;
        using var db = DatabaseService.CreateContext();
        foreach (var imported in file.Sources)
        {
            // Only the exact, case-sensitive "stream" marks a stream. "device", "Stream" or a
            // missing type all import as a device.
            bool isStream = imported.SourceType == "stream";
            // For example, a stream with no StreamUrl gets the location "", and only one such
            // source can then be added.
            string location = (isStream ? imported.StreamUrl : imported.DeviceId) ?? "";
            // Each source is saved before the next check, so duplicates within the same file are
            // skipped as well as those already in the database.
            if (db.Sources.Any(s => s.Location == location))
                continue;
            // The first refusal ends the whole import, and later sources are not tried. Sources
            // added before it stay saved.
            if (!LicenseManager.Instance.CanAddSource(db.Sources.Count()))
            {
                Logger.Warning($"Import : limite de licence atteinte, '{imported.Name}' ignorée");
                break;
            }

            // CustomName wins over Name when present; export never writes CustomName.
            db.Sources.Add(new Source
            {
                Name = imported.CustomName ?? imported.Name,
                Type = isStream ? SourceType.Stream : SourceType.Device,
                Location = location,
                DeviceId = imported.DeviceId,
                Url = imported.StreamUrl,
                CodecHint = imported.CodecHint
            });
            // Saving per source keeps the count passed to CanAddSource current. A failure partway
            // through leaves the earlier sources stored.
            db.SaveChanges();
            added++;
        }

        Logger.Info($"Configuration importée : {filePath} ({added} source(s) ajoutée(s))");
        return added;
    }
}

/// <summary>
/// Root object of the exported file, read and written by ConfigurationManager.
/// </summary>
public class ConfigurationFile
{
    public DateTime ExportDate { get; set; }
    /// <summary>
    /// Marked non-null but not set by default; a file missing this section deserializes with it
    /// null.
    /// </summary>
    public DetectionSettings Settings { get; set; } = null!;
    public AlertConfig Alerts { get; set; } = null!;
    /// <summary>
    /// A file without a Sources entry keeps this empty list, so the import loop runs zero times.
    /// </summary>
    public List<ConfigSource> Sources { get; set; } = new();
}

public class ConfigSource
{
    public string Name { get; set; } = null!;
    public string? CustomName { get; set; }
    /// <summary>
    /// Export writes "device" or "stream" here.
    /// </summary>
    public string SourceType { get; set; } = null!;
    public string? DeviceId { get; set; }
    public string? StreamUrl { get; set; }
    public string? CodecHint { get; set; }
}

public class DetectionSettings
{
    public double SilenceThreshold { get; set; }
    /// <summary>
    /// Durations are plain integers; the unit is not fixed by this type.
    /// </summary>
    public int SilenceDuration { get; set; }
    public int FrozenDuration { get; set; }
    public int AlertCooldown { get; set; }
}

public class AlertConfig
{
    public bool EmailEnabled { get; set; }
    public string? SmtpServer { get; set; }
    /// <summary>
    /// Copied as is in both directions, with no range check.
    /// </summary>
    public int SmtpPort { get; set; }
    public string? SmtpFrom { get; set; }
    public string? SmtpTo { get; set; }
    public string? SmtpUsername { get; set; }
    /// <summary>
    /// Written to the exported file as given, like the bot token and webhook URL below.
    /// </summary>
    public string? SmtpPassword { get; set; }
    public bool SmtpUseSsl { get; set; }
    
    public bool TelegramEnabled { get; set; }
    public string? TelegramBotToken { get; set; }
    public string? TelegramChatId { get; set; }
    
    public bool DiscordEnabled { get; set; }
    public string? DiscordWebhookUrl { get; set; }
}
