// Stand-in for the NAudio.Vorbis package, which no registry here serves. It holds only what
// StreamAudioCapture calls (the constructor, the IWaveProvider that ToSampleProvider() takes,
// Dispose) and hands the decoding to NVorbis, which reads non-seekable network streams.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

/// <summary>
/// Décode un flux Ogg Vorbis en échantillons IEEE float 32 bits entrelacés.
/// </summary>
public class VorbisWaveReader : IWaveProvider, IDisposable
{
    private readonly VorbisReader _reader;
    private float[] _samples = Array.Empty<float>();

    public VorbisWaveReader(Stream sourceStream, bool ownStream = false)
    {
        _reader = new VorbisReader(sourceStream, ownStream);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        // Whole frames only, so the channels stay interleaved from one read to the next.
        int wanted = count / 4;
        wanted -= wanted % WaveFormat.Channels;
        if (_samples.Length < wanted)
            _samples = new float[wanted];

        int read = _reader.ReadSamples(_samples, 0, wanted);
        Buffer.BlockCopy(_samples, 0, buffer, offset, read * 4);
        return read * 4;
    }

    public void Dispose() => _reader.Dispose();
}
