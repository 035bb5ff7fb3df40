/*
 * Holds the alert settings as process-wide static properties, backed by a JSON file under the
 * user's local application data folder. The static constructor loads the file on first use, so the
 * property defaults survive only when the file is missing, unreadable or null. Save writes every
 * property at once through the private AlertSettingsData shape, which Load also reads back.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AudioSupervisor.WPF;


public static class AlertSettings
{
    /// <summary>
    /// Recomputed on each read; it resolves to the LocalApplicationData folder plus
    /// AudioSupervisor\alert_settings.json.
    /// </summary>
    private static string SettingsFilePath
    {
        get
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "AudioSupervisor", "alert_settings.json");
        }
    }

    /// <summary>
    /// Static property initializers run before this body, so values read from the file overwrite
    /// the defaults declared below.
    /// </summary>
    static AlertSettings()
    {
        Load();
    }

    public static bool EmailEnabled { get; set; } = false;
    public static string SmtpServer { get; set; } = "smtp.gmail.com";
    public static int SmtpPort { get; set; } = 587;
    public static string SmtpFrom { get; set; } = "";
    public static string SmtpTo { get; set; } = "";
    public static string SmtpUsername { get; set; } = "";
    public static string SmtpPassword { get; set; } = "";
    public static bool SmtpUseSsl { get; set; } = true;

    public static bool TelegramEnabled { get; set; } = false;
    public static string TelegramBotToken { get; set; } = "";
    public static string TelegramChatId { get; set; } = "";

    public static bool DiscordEnabled { get; set; } = false;
    public static string DiscordWebhookUrl { get; set; } = "";

    public static void Load()
    {
        try
        {
            // With no file, the defaults stay. Any read or JSON error is swallowed and leaves the
            // values as they were.
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                // A JSON document holding just null deserializes to null, which the next check
                // skips.
                var data = JsonSerializer.Deserialize<AlertSettingsData>(json);
                if (data != null)
                {
                    EmailEnabled = data.EmailEnabled;
                    // Absent or null strings fall back to defaults, but the int and bool fields
                    // take their type defaults when absent. A file without SmtpPort yields port 0,
                    // and one without SmtpUseSsl yields false.
                    SmtpServer = data.SmtpServer ?? "smtp.gmail.com";
                    SmtpPort = data.SmtpPort;
                    SmtpFrom = data.SmtpFrom ?? "";
                    SmtpTo = data.SmtpTo ?? "";
                    SmtpUsername = data.SmtpUsername ?? "";
                    SmtpPassword = data.SmtpPassword ?? "";
                    SmtpUseSsl = data.SmtpUseSsl;

                    TelegramEnabled = data.TelegramEnabled;
                    TelegramBotToken = data.TelegramBotToken ?? "";
                    TelegramChatId = data.TelegramChatId ?? "";

                    DiscordEnabled = data.DiscordEnabled;
                    DiscordWebhookUrl = data.DiscordWebhookUrl ?? "";
                }
            }
        }
        catch
        {
            // Ignorer les erreurs au chargement
        }
    }

    public static void Save()
    {
        try
        {
            // The folder is created on first save, since writing into a missing directory would
            // throw and be silently ignored.
            var dir = Path.GetDirectoryName(SettingsFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var data = new AlertSettingsData
            {
                EmailEnabled = EmailEnabled,
                SmtpServer = SmtpServer,
                SmtpPort = SmtpPort,
                SmtpFrom = SmtpFrom,
                SmtpTo = SmtpTo,
                SmtpUsername = SmtpUsername,
                SmtpPassword = SmtpPassword,
                SmtpUseSsl = SmtpUseSsl,
                TelegramEnabled = TelegramEnabled,
                TelegramBotToken = TelegramBotToken,
                TelegramChatId = TelegramChatId,
                DiscordEnabled = DiscordEnabled,
                DiscordWebhookUrl = DiscordWebhookUrl
            };

            // The whole file is rewritten as indented JSON each time; failures are swallowed as in
            // Load.
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFilePath, json);
        }
        catch
        {
            // Ignorer les erreurs de sauvegarde
        }
    }

    /// <summary>
    /// Serialization shape. Nullable strings let Load replace a missing value with a default.
    /// </summary>
    private class AlertSettingsData
    {
        public bool EmailEnabled { get; set; }
        public string? SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public string? SmtpFrom { get; set; }
        public string? SmtpTo { get; set; }
        public string? SmtpUsername { get; set; }
        public string? SmtpPassword { get; set; }
        public bool SmtpUseSsl { get; set; }
        public bool TelegramEnabled { get; set; }
        public string? TelegramBotToken { get; set; }
        public string? TelegramChatId { get; set; }
        public bool DiscordEnabled { get; set; }
        public string? DiscordWebhookUrl { get; set; }
    }
}
