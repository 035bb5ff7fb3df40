using AudioSupervisor.Core.Models;

namespace AudioSupervisor.Core.Interfaces;

/// <summary>
/// Interface for the alert system supporting multiple channels
/// </summary>
public interface IAlertService
{
    /// <summary>
    /// Send an alert for an event on all configured channels
    /// </summary>
    Task SendAlertAsync(Event evt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if we're in cooldown period for a source and event kind
    /// </summary>
    bool IsInCooldown(int sourceId, EventKind kind);
}
