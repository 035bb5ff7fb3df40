using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AudioSupervisor.WPF;

public class ConfigurationFile
{
    public DateTime ExportDate { get; set; }
    /// <summary>
    /// Marked non-null but not set by default; a file missing this section deserializes with it
    /// null.
    /// </summary>
    public DetectionSettings Settings { get; set; } = null!;
    public AlertConfig Alerts { get; set; } = null!;
    public List<ConfigSource> Sources { get; set; } = new();
}

public class ConfigSource
{
    public string Name { get; set; } = null!;
    public string? CustomName { get; set; }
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
