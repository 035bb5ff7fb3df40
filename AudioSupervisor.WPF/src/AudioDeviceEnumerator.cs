/*
 * Lists the active playback endpoints through NAudio's Core Audio wrapper, returning a plain
 * snapshot of each device with its mix format and whether it is the default multimedia output. It
 * also looks up a device by its endpoint ID. Both methods create and dispose their own
 * MMDeviceEnumerator and turn COM failures into an empty list or null.
 */
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace AudioSupervisor.WPF;

public class AudioDeviceEnumerator
{
    public List<AudioDeviceInfo> EnumerateRenderDevices()
    {
        var devices = new List<AudioDeviceInfo>();

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // If this lookup or the enumeration throws, the outer catch returns what was gathered
            // so far, which here is an empty list.
            var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var renderDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

            foreach (var device in renderDevices)
            {
                try
                {
                    // Each AudioClient read makes a new native client, so one is taken and released.
                    using var audioClient = device.AudioClient;
                    var info = new AudioDeviceInfo
                    {
                        Id = device.ID,
                        FriendlyName = device.FriendlyName,
                        IsDefault = device.ID == defaultDevice?.ID,
                        State = device.State.ToString(),
                        Channels = audioClient.MixFormat.Channels,
                        SampleRate = audioClient.MixFormat.SampleRate,
                        BitsPerSample = audioClient.MixFormat.BitsPerSample
                    };
                    // A device is added only after all its properties were read, so a failure
                    // never leaves a half-filled entry.
                    devices.Add(info);
                }
                catch
                {
                    // Device may have been removed between enumeration and property access
                }
            }
        }
        catch
        {
            // Handle COM errors
        }

        return devices;
    }

    /// <summary>
    /// Returns null for an unknown ID or any COM error. The enumerator used for the lookup is
    /// disposed on return, while the caller keeps the MMDevice.
    /// </summary>
    public MMDevice? GetDeviceById(string deviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.GetDevice(deviceId);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Plain data copy of an endpoint's identity and shared-mode mix format, for example 2 channels at
/// 48000 Hz and 32 bits.
/// </summary>
public class AudioDeviceInfo
{
    public string Id { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public string State { get; set; } = string.Empty;
    public int Channels { get; set; }
    public int SampleRate { get; set; }
    public int BitsPerSample { get; set; }
}
