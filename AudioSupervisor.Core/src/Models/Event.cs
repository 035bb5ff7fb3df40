using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace AudioSupervisor.Core.Models;

/// <summary>
/// Stored by name, so members may be reordered but not renamed without migrating data.
/// </summary>
public enum EventLevel
{
    Info,
    Warning,
    Critical
}

/// <summary>
/// Most kinds come in start/end pairs; ChannelMissing and Error have no matching end kind.
/// </summary>
public enum EventKind
{
    SilenceStart,
    SilenceEnd,
    FluxDown,
    FluxUp,
    AudioFrozen,       // Audio buffer congelado
    AudioUnfrozen,     // Audio desbloqueado
    AudioLoop,         // Loop de audio detectado
    AudioLoopEnd,      // Loop terminado
    ChannelMissing,    // Canal faltante
    Error
}

/// <summary>
/// Represents an audio event/anomaly detected on a source
/// </summary>
public class Event
{
    /// <summary>
    /// Alerts refer to this key through EventId.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// ID of the source that generated this event
    /// </summary>
    [Required]
    public int SourceId { get; set; }

    /// <summary>
    /// ID of the alert configuration (optional)
    /// </summary>
    public int? AlertId { get; set; }

    /// <summary>
    /// Timestamp when the event was detected
    /// </summary>
    [Required]
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Severity level of the event
    /// </summary>
    public EventLevel Level { get; set; } = EventLevel.Info;

    /// <summary>
    /// Type/kind of the event
    /// </summary>
    public EventKind Kind { get; set; } = EventKind.SilenceStart;

    /// <summary>
    /// Human-readable message describing the event
    /// </summary>
    [Required]
    [StringLength(512)]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// RMS value in left channel (0.0 - 1.0)
    /// </summary>
    public double? RmsLeft { get; set; }

    /// <summary>
    /// RMS value in right channel (0.0 - 1.0)
    /// </summary>
    public double? RmsRight { get; set; }

    /// <summary>
    /// Peak value in left channel
    /// </summary>
    public double? PeakLeft { get; set; }

    /// <summary>
    /// Peak value in right channel
    /// </summary>
    public double? PeakRight { get; set; }

    /// <summary>
    /// Additional metadata in JSON format
    /// </summary>
    [StringLength(4096)]
    public string? AdditionalData { get; set; }

    // Navigation
    public Source Source { get; set; } = null!;
}
