/*
 * Carries one audio source's identity, status and left/right RMS levels for display, along with
 * the capture and analyzer objects that belong to it. Status and the four RMS properties raise
 * PropertyChanged through OnPropertyChanged every time they are set, even to an unchanged value.
 * All other properties are plain auto-properties that notify nothing.
 */
using System.ComponentModel;
using System.Collections.Generic;
using NAudio.Wave;
using AudioSupervisor.Core.Audio;

namespace AudioSupervisor.WPF
{
    // Represents a single audio source in the UI
    public class AudioSourceViewModel : INotifyPropertyChanged
    {
        private string _status = "";

        public int Id { get; set; }
        
        public string Status
        {
            get => _status;
            set
            {
                // The field is assigned before notifying, so any handler that reads Status during
                // the event sees the new value.
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public string Name { get; set; } = "";
        public string Type { get; set; } = ""; // "WASAPI" or "Stream"
        public string SourceType { get; set; } = ""; // "WASAPI" or "Stream"

        /// <summary>
        /// The dBFS and percent levels are stored independently; nothing here derives one from the
        /// other, so the caller keeps them consistent.
        /// </summary>
        private double _rmsLeftDbfs;
        private double _rmsRightDbfs;
        private double _rmsLeftPercent;
        private double _rmsRightPercent;

        public double RmsLeftDbfs 
        { 
            get => _rmsLeftDbfs; 
            set { _rmsLeftDbfs = value; OnPropertyChanged(nameof(RmsLeftDbfs)); }
        }

        public double RmsRightDbfs 
        { 
            get => _rmsRightDbfs; 
            set { _rmsRightDbfs = value; OnPropertyChanged(nameof(RmsRightDbfs)); }
        }

        public double RmsLeftPercent
        {
            get => _rmsLeftPercent;
            set { _rmsLeftPercent = value; OnPropertyChanged(nameof(RmsLeftPercent)); }
        }

        public double RmsRightPercent
        {
            get => _rmsRightPercent;
            set { _rmsRightPercent = value; OnPropertyChanged(nameof(RmsRightPercent)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string? CustomName { get; set; }
        public string? DeviceId { get; set; }
        public string? StreamUrl { get; set; }
        public string? CodecHint { get; set; } // e.g., "ogg", "aac"

        /// <summary>
        /// Both captures and the analyzer may be null, and this class neither starts, stops nor
        /// disposes them.
        /// </summary>
        public WasapiLoopbackCapture? WasapiCapture { get; set; }
        public StreamAudioCapture? StreamCapture { get; set; }
        public AudioAnalyzer? Analyzer { get; set; }

        /// <summary>
        /// Starts empty rather than null, so lookups and adds work without a prior check.
        /// </summary>
        public Dictionary<string, object> AdditionalData { get; set; } = new();
    }
}
