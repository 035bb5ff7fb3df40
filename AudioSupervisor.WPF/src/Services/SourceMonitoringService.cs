/*
 * Lets API commands reach the running monitor through static events, and drives monitoring for one
 * source at a time. StartCapture opens a stream or loopback capture whose analyses go to
 * ProcessAnalysisAsync. That method updates the levels and passes each anomaly to Track, which
 * keeps its timers, counts and active flags as string keys in the source's AdditionalData. Starts
 * and ends become rows and alerts through RecordEvent. A stream error sets the FluxDown key, and
 * the next analysis from that source clears it as a recovery.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AudioSupervisor.Common.Configuration;
using AudioSupervisor.Core.Audio;
using AudioSupervisor.Core.Interfaces;
using AudioSupervisor.Core.Models;
using AudioSupervisor.Core.Services;
using NAudio.Wave;

namespace AudioSupervisor.WPF.Services
{
    /// <summary>
    /// Start and stop for one source, kept apart from the commands that apply to all sources.
    /// </summary>
    public enum SourceCommand { Start, Stop }
    public enum GlobalCommand { StartAll, StopAll }

    /// <summary>
    /// Hands the API's commands to the running monitor (the main window subscribes), and holds the
    /// monitoring itself: a source's capture, and each analysis turned into levels, events and
    /// alerts. The anomaly state lives in the source's AdditionalData.
    /// </summary>
    public static class SourceMonitoringService
    {
        /// <summary>
        /// Set by ReportStreamErrorAsync and removed by the next analysis, so one outage gives one
        /// FluxDown and one FluxUp however many errors it raises.
        /// </summary>
        private const string FluxDownKey = "FluxDown";

        public static event Action<int, SourceCommand>? SourceCommandRequested;
        public static event Action<GlobalCommand>? GlobalCommandRequested;

        /// <summary>
        /// With no subscriber the null-conditional invoke drops the command silently.
        /// </summary>
        public static void StartSource(int sourceId) => SourceCommandRequested?.Invoke(sourceId, SourceCommand.Start);
        public static void StopSource(int sourceId) => SourceCommandRequested?.Invoke(sourceId, SourceCommand.Stop);
        public static void StartAll() => GlobalCommandRequested?.Invoke(GlobalCommand.StartAll);
        public static void StopAll() => GlobalCommandRequested?.Invoke(GlobalCommand.StopAll);

        /// <summary>
        /// Only Device maps to "device"; every other type becomes "stream", and StartCapture
        /// branches on that string.
        /// </summary>
        public static AudioSourceViewModel ToViewModel(Source source) => new()
        {
            Id = source.Id,
            Name = source.Name,
            Type = source.Type == SourceType.Device ? "WASAPI" : "Stream",
            SourceType = source.Type == SourceType.Device ? "device" : "stream",
            DeviceId = source.DeviceId,
            StreamUrl = source.Url,
            CodecHint = source.CodecHint,
            Status = "⏹️ Arrêté"
        };

        /// <summary>
        /// Starts the capture that fits the source. False, with the reason in Status, when the free
        /// session has expired or the capture cannot start.
        /// </summary>
        public static bool StartCapture(AudioSourceViewModel source, AlertService alertService)
        {
            // A stream capture that ended by itself is released, then started anew.
            if (source.WasapiCapture != null || source.StreamCapture?.IsRunning == true) return true;
            // Past the early return, an existing StreamCapture has stopped running, so StopCapture
            // disposes it before a new one replaces it. Any WASAPI capture counts as started,
            // whether or not it still records.
            if (source.StreamCapture != null) StopCapture(source);
            // Checked before anything is created, so an expired session leaves the source's
            // capture and state as they were.
            if (LicenseManager.Instance.IsSessionExpired())
            {
                source.Status = "❌ Session gratuite expirée";
                return false;
            }

            var analyzer = new AudioAnalyzer(AppSettings.SilenceThreshold);
            source.Analyzer = analyzer;
            // Clearing drops timers, counts, active flags and FluxDown from an earlier run. A
            // stale "SilenceActive" would otherwise block the next SilenceStart and cause an
            // unmatched SilenceEnd.
            source.AdditionalData.Clear();
            try
            {
                if (source.SourceType == "stream")
                {
                    // A null URL becomes an empty string and a null codec hint becomes "auto". The
                    // stream capture analyzes with the same analyzer.
                    var capture = new StreamAudioCapture(source.StreamUrl ?? "", source.Name, source.CodecHint ?? "auto", analyzer);
                    capture.StatusChanged += (_, text) => source.Status = text;
                    // The returned tasks are discarded, so the capture's handler never waits on
                    // the database write or the alert.
                    capture.DataAvailable += (_, e) => _ = ProcessAnalysisAsync(source, e.Analysis, alertService);
                    capture.ErrorOccurred += (_, ex) => _ = ReportStreamErrorAsync(source, ex, alertService);
                    source.StreamCapture = capture;
                    capture.Start();
                }
                else
                {
                    // A null DeviceId is looked up as an empty string. A missing device ends with
                    // false before any capture exists.
                    var device = new AudioDeviceEnumerator().GetDeviceById(source.DeviceId ?? "");
                    if (device == null)
                    {
                        source.Status = "❌ Périphérique introuvable";
                        return false;
                    }

                    var capture = new WasapiLoopbackCapture(device);
                    var format = capture.WaveFormat;
                    capture.DataAvailable += (_, e) =>
                    {
                        // The loopback capture delivers the mix format, 32-bit float.
                        var samples = new float[e.BytesRecorded / 4];
                        // The division drops a trailing partial float. For example, 3840 bytes
                        // give 960 samples, which is 480 frames in stereo, passed still
                        // interleaved with the format's rate and channel count.
                        Buffer.BlockCopy(e.Buffer, 0, samples, 0, samples.Length * 4);
                        _ = ProcessAnalysisAsync(source, analyzer.Analyze(samples, format.SampleRate, format.Channels), alertService);
                    };
                    capture.RecordingStopped += (_, e) =>
                    {
                        // Only an error changes Status. A normal stop leaves it, and StopCapture
                        // sets it anyway.
                        if (e.Exception != null) source.Status = $"❌ {e.Exception.Message}";
                    };
                    source.WasapiCapture = capture;
                    capture.StartRecording();
                    source.Status = "✅ Capture en cours";
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Démarrage de la source '{source.Name}' impossible", ex);
                // StopCapture releases a half-built capture and writes the stopped status, which
                // the next line then replaces with the error.
                StopCapture(source);
                source.Status = $"❌ {ex.Message}";
                return false;
            }

            Logger.Info($"Source '{source.Name}' démarrée");
            return true;
        }

        public static void StopCapture(AudioSourceViewModel source)
        {
            try
            {
                // Recording is stopped before disposal. If either throws, the error is only
                // logged, and the references are still cleared below, so a later start begins
                // fresh.
                source.WasapiCapture?.StopRecording();
                source.WasapiCapture?.Dispose();
                source.StreamCapture?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error($"Arrêt de la source '{source.Name}'", ex);
            }
            source.WasapiCapture = null;
            source.StreamCapture = null;
            source.Status = "⏹️ Arrêté";
        }

        /// <summary>
        /// One analysis of a running source: the levels, then each anomaly that has lasted long
        /// enough becomes one event row and one alert, and its end another. The state changes at
        /// once; the returned task ends when the alerts are sent.
        /// </summary>
        public static Task ProcessAnalysisAsync(AudioSourceViewModel source, AudioAnalysisResult result, AlertService alertService)
        {
            // Percent values come from DbfsToPercent.
            source.RmsLeftDbfs = result.RmsLeftDbfs;
            source.RmsRightDbfs = result.RmsRightDbfs;
            source.RmsLeftPercent = DbfsToPercent(result.RmsLeftDbfs);
            source.RmsRightPercent = DbfsToPercent(result.RmsRightDbfs);

            var alerts = new List<Task>();
            // Remove returns true only when FluxDown was set, so any analysis after a stream error
            // counts as recovery.
            if (source.AdditionalData.Remove(FluxDownKey))
                alerts.Add(RecordEvent(source, EventKind.FluxUp, EventLevel.Info, "Flux rétabli", result, alertService));

            // With one repetition, only the elapsed duration decides whether silence starts.
            Track(source, "Silence", result.IsSilent, AppSettings.SilenceDuration, 1,
                EventKind.SilenceStart, EventKind.SilenceEnd, EventLevel.Critical,
                $"Silence depuis {AppSettings.SilenceDuration} s", "Fin du silence", result, alertService, alerts);
            Track(source, "Frozen", result.IsFrozen, AppSettings.FrozenDuration, 1,
                EventKind.AudioFrozen, EventKind.AudioUnfrozen, EventLevel.Warning,
                $"Audio figé depuis {AppSettings.FrozenDuration} s", "Audio débloqué", result, alertService, alerts);
            // When loop detection is off, presence is false, so a loop in progress is ended and
            // its state cleared.
            Track(source, "Loop", AppSettings.LoopDetectionEnabled && result.IsLooping, AppSettings.LoopDuration, AppSettings.LoopMinRepetitions,
                EventKind.AudioLoop, EventKind.AudioLoopEnd, EventLevel.Warning,
                $"Boucle audio détectée ({result.LoopLengthBuffers} blocs)", "Fin de la boucle audio", result, alertService, alerts);
            // Only one missing channel counts here, because both missing differ from none. A null
            // end kind means no end event, and the message is read only at start.
            Track(source, "Channel", result.IsLeftChannelMissing != result.IsRightChannelMissing, AppSettings.SilenceDuration, 1,
                EventKind.ChannelMissing, null, EventLevel.Warning,
                result.IsLeftChannelMissing ? "Canal gauche absent" : "Canal droit absent", "", result, alertService, alerts);

            // With no alerts, WhenAll of the empty list completes at once.
            return Task.WhenAll(alerts);
        }

        private static Task ReportStreamErrorAsync(AudioSourceViewModel source, Exception error, AlertService alertService)
        {
            // TryAdd fails while the flag is still set, which suppresses repeat FluxDown events
            // for the same outage.
            if (!source.AdditionalData.TryAdd(FluxDownKey, true))
                return Task.CompletedTask;
            // With no analysis, the event's RMS and peak fields are stored as null.
            return RecordEvent(source, EventKind.FluxDown, EventLevel.Critical, $"Flux indisponible : {error.Message}", null, alertService);
        }

        /// <summary>
        /// An anomaly counts once it has been present on <paramref name="repetitions"/>
        /// consecutive analyses for <paramref name="seconds"/> seconds; its absence ends it.
        /// </summary>
        private static void Track(AudioSourceViewModel source, string key, bool present, int seconds, int repetitions,
            EventKind startKind, EventKind? endKind, EventLevel level, string startMessage, string endMessage,
            AudioAnalysisResult result, AlertService alertService, List<Task> alerts)
        {
            var data = source.AdditionalData;
            if (!present)
            {
                // Absence resets timing and count, so the next presence starts a new wait.
                data.Remove(key + "Since");
                data.Remove(key + "Count");
                // An end event is only recorded if the anomaly had started and has an end kind.
                if (data.Remove(key + "Active") && endKind != null)
                    alerts.Add(RecordEvent(source, endKind.Value, EventLevel.Info, endMessage, result, alertService));
                return;
            }

            var now = DateTime.UtcNow;
            // Since is written only on the first present analysis and is kept while presence
            // lasts.
            if (!data.TryGetValue(key + "Since", out var since))
                data[key + "Since"] = since = now;
            int count = (data.TryGetValue(key + "Count", out var previous) ? (int)previous : 0) + 1;
            data[key + "Count"] = count;

            // Example with seconds 10 and repetitions 3: presence at 0, 5 and 10 s gives count 3
            // and 10 s elapsed, so it starts. The Active key then blocks repeats until absence.
            if (!data.ContainsKey(key + "Active") && count >= repetitions && (now - (DateTime)since).TotalSeconds >= seconds)
            {
                data[key + "Active"] = true;
                alerts.Add(RecordEvent(source, startKind, level, startMessage, result, alertService));
            }
        }

        private static Task RecordEvent(AudioSourceViewModel source, EventKind kind, EventLevel level, string message,
            AudioAnalysisResult? result, AlertService alertService)
        {
            try
            {
                // Each event gets its own short-lived context. A failed save is logged, and the
                // warning and alert still go out.
                using var db = DatabaseService.CreateContext();
                db.Events.Add(new Event
                {
                    SourceId = source.Id,
                    Kind = kind,
                    Level = level,
                    Message = message,
                    RmsLeft = result?.RmsLeft,
                    RmsRight = result?.RmsRight,
                    PeakLeft = result?.PeakLeft,
                    PeakRight = result?.PeakRight
                });
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                Logger.Error($"Enregistrement de l'événement {kind} impossible", ex);
            }

            Logger.Warning($"{source.Name} : {kind} - {message}");
            // Critical maps to "error", Warning to "warning", and any other level to "info".
            string alertLevel = level switch
            {
                EventLevel.Critical => "error",
                EventLevel.Warning => "warning",
                _ => "info"
            };
            // The custom name is preferred over the name when it is not null.
            return alertService.SendAlertAsync(source.CustomName ?? source.Name, kind.ToString(), message, alertLevel);
        }

        /// <summary>
        /// A range of -60 to 0 dBFS maps onto 0 to 100. For example, -30 gives 50, and -80 clamps
        /// to 0.
        /// </summary>
        private static double DbfsToPercent(double dbfs) => Math.Clamp((dbfs + 60.0) / 60.0 * 100.0, 0.0, 100.0);
    }
}
