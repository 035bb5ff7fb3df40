using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace AudioSupervisor.Core.Models;

/// <summary>
/// Stored as the member name, so renaming a member breaks existing rows.
/// </summary>
public enum SourceType
{
    Device,  // Dispositivo físico del SO
    Stream   // Stream de internet
}

/// <summary>
/// Represents an audio source to monitor (device or stream)
/// </summary>
public partial class Source
{
    /// <summary>
    /// Identity key for the source; events refer to it through SourceId.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Human-readable name of the source
    /// </summary>
    [Required]
    [StringLength(256)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Type of source: Device (physical) or Stream (internet)
    /// </summary>
    public SourceType Type { get; set; } = SourceType.Device;

    /// <summary>
    /// Location used for connecting
    /// For Device: device_id (WASAPI/ALSA/CoreAudio ID)
    /// For Stream: URL of the stream
    /// </summary>
    [Required]
    [StringLength(2048)]
    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// Optional: additional parameters (JSON)
    /// For Stream: { "reconnect_delay_ms": 1000, "timeout_s": 30 }
    /// </summary>
    [StringLength(4096)]
    public string? Parameters { get; set; }

    /// <summary>
    /// Whether this source is actively being monitored
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Timestamp when this source was created
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp of last successful capture/test
    /// </summary>
    public DateTime? LastTested { get; set; }

    /// <summary>
    /// Icy-Title from stream (if available) - ARTIST - TITLE
    /// </summary>
    [StringLength(256)]
    public string? IcyTitle { get; set; }

    /// <summary>
    /// Icy-Artist from stream (if available)
    /// </summary>
    [StringLength(256)]
    public string? IcyArtist { get; set; }

    /// <summary>
    /// Icy-StreamTitle from Shoutcast/Icecast (if available)
    /// Raw metadata format: "Title - Artist" or "Title"
    /// </summary>
    [StringLength(512)]
    public string? IcyStreamTitle { get; set; }

    /// <summary>
    /// Timestamp of last metadata update from stream
    /// </summary>
    public DateTime? LastMetadataUpdate { get; set; }

    // Navigation
    public ICollection<Event> Events { get; set; } = new List<Event>();
}
