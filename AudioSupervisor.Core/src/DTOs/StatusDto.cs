/*
 * Carries an overall status label, a start time, counts of sources and events, and the time of the
 * last event.
 */
namespace AudioSupervisor.Core.DTOs;

/// <summary>
/// System status and diagnostics
/// </summary>
public class StatusDto
{
    /// <summary>
    /// Nothing in this class derives this label from the source counts below.
    /// </summary>
    public string Overall { get; set; } = "HAP"; // HAP, DEGRADED, DOWN
    public DateTime StartedAt { get; set; }
    public string Version { get; set; } = "1.0.0";
    public int TotalSources { get; set; }
    public int ActiveSources { get; set; }
    public int DownSources { get; set; }
    public int TotalEvents { get; set; }
    public DateTime? LastEventTime { get; set; }
}
