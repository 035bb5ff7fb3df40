using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace AudioSupervisor.Core.Models;

/// <summary>
/// Stored by name; the shape of Config depends on which member is chosen.
/// </summary>
public enum AlertChannelType
{
    Email,
    Telegram,
    Discord,
    Webhook
}

/// <summary>
/// Skipped covers alerts not delivered, such as during cooldown, and is kept distinct from Error.
/// </summary>
public enum AlertStatus
{
    Sent,
    Skipped,
    Error
}

/// <summary>
/// Alert channel configuration (email, Telegram, Discord, Webhook)
/// </summary>
public class AlertChannel
{
    /// <summary>
    /// Alerts refer to this key through AlertChannelId.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Name of the alert channel (for display)
    /// </summary>
    [Required]
    [StringLength(256)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Type of alert channel
    /// </summary>
    public AlertChannelType Type { get; set; } = AlertChannelType.Email;

    /// <summary>
    /// Configuration in JSON format
    /// For Email: { "smtp_host": "...", "smtp_port": 587, "from": "...", "to": ["..."] }
    /// For Telegram: { "bot_token": "...", "chat_ids": ["..."] }
    /// For Discord: { "webhook_url": "..." }
    /// For Webhook: { "url": "...", "method": "POST", "headers": {...} }
    /// </summary>
    [Required]
    [StringLength(4096)]
    public string Config { get; set; } = "{}";

    /// <summary>
    /// Whether this channel is enabled
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Timestamp when this channel was created
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Navigation
    public ICollection<Alert> Alerts { get; set; } = new List<Alert>();
}

/// <summary>
/// Record of an alert that was sent (or skipped)
/// </summary>
public partial class Alert
{
    /// <summary>
    /// One row is written per event and channel attempt.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// ID of the associated event
    /// </summary>
    [Required]
    public int EventId { get; set; }

    /// <summary>
    /// ID of the alert channel used
    /// </summary>
    [Required]
    public int AlertChannelId { get; set; }

    /// <summary>
    /// Status of the alert
    /// </summary>
    public AlertStatus Status { get; set; } = AlertStatus.Sent;

    /// <summary>
    /// HTTP status code or SMTP response code
    /// </summary>
    public int? StatusCode { get; set; }

    /// <summary>
    /// Error message if alert failed
    /// </summary>
    [StringLength(1024)]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Timestamp when the alert was sent
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    // Navigation: Event and AlertChannel, in Alert.Navigation.cs
}
