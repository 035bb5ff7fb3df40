using AudioSupervisor.Core.Models;

namespace AudioSupervisor.Core.Interfaces;

/// <summary>
/// Event arguments for audio anomalies
/// </summary>
public class AudioAnomalyEventArgs : EventArgs
{
    /// <summary>
    /// Type of anomaly detected
    /// </summary>
    public EventKind Kind { get; set; }

    /// <summary>
    /// Level of the event (info, warning, critical)
    /// </summary>
    public EventLevel Level { get; set; }

    /// <summary>
    /// Human-readable message
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// RMS in left channel (0.0 - 1.0)
    /// </summary>
    public double RmsLeft { get; set; }

    /// <summary>
    /// RMS in right channel (0.0 - 1.0)
    /// </summary>
    public double RmsRight { get; set; }

    /// <summary>
    /// Peak value in left channel
    /// </summary>
    public double PeakLeft { get; set; }

    /// <summary>
    /// Peak value in right channel
    /// </summary>
    public double PeakRight { get; set; }

    /// <summary>
    /// Timestamp of the event
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Interface for audio sources (devices and streams)
/// </summary>
public interface IAudioSource : IDisposable
{
    /// <summary>
    /// Unique identifier of the source
    /// </summary>
    int SourceId { get; }

    /// <summary>
    /// Human-readable name of the source
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Type of source (Device or Stream)
    /// </summary>
    SourceType Type { get; }

    /// <summary>
    /// Indicates if the source is active and running
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Last audio analysis performed
    /// </summary>
    AudioAnalysisResult? LastAnalysis { get; }

    /// <summary>
    /// Timestamp of last analysis
    /// </summary>
    DateTime? LastAnalysisTime { get; }

    /// <summary>
    /// Event raised when an audio anomaly is detected
    /// </summary>
    event EventHandler<AudioAnomalyEventArgs>? AnomalyDetected;

    /// <summary>
    /// Start the audio source capture/analysis
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stop the audio source capture/analysis
    /// </summary>
    Task StopAsync();
}
