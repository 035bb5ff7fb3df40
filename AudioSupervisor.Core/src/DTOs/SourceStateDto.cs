/*
 * Holds an in-memory snapshot of one audio source: its identity and type, a state label,
 * per-channel RMS and peak levels, the last event, how long silence has lasted, and device or
 * stream details such as codec, URL and ICY metadata.
 */
namespace AudioSupervisor.Core.DTOs;

/// <summary>
/// Current state of an audio source (in-memory)
/// </summary>
public class SourceStateDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "HAP" until other code assigns a different label.
    /// </summary>
    public string State { get; set; } = "HAP"; // HAP, DOWN, SILENCE, FROZEN, LOOPING
    public double RmsLeft { get; set; }
    public double RmsRight { get; set; }
    public double PeakLeft { get; set; }
    public double PeakRight { get; set; }
    public DateTime? LastEventTime { get; set; }
    public string? LastEventKind { get; set; }
    public int SilenceDurationMs { get; set; }
    public string? Codec { get; set; }
    public int? Bitrate { get; set; }
    public string? DeviceId { get; set; }
    public string? Url { get; set; }
    public string? IcyTitle { get; set; }
    public string? IcyArtist { get; set; }
}
