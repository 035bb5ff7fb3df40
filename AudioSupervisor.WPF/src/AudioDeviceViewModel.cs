/*
 * Holds one audio device's ID, friendly name, state and format (channels, sample rate, bit depth)
 * as settable properties; its setters do not raise PropertyChanged.
 */
using System.ComponentModel;

namespace AudioSupervisor.WPF
{
    public class AudioDeviceViewModel : INotifyPropertyChanged
    {
        public string Id { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string State { get; set; } = "";
        public int Channels { get; set; }
        public int SampleRate { get; set; }
        public int BitsPerSample { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
