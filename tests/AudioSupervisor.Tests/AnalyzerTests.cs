/*
 * Checks the audio analyzer on synthetic interleaved stereo sine buffers. The first two tests look
 * at one buffer at a time: levels, silence and a missing channel. The last two feed one analyzer
 * instance a run of buffers, because frozen and looping detection depend on the history that
 * instance keeps between calls.
 */
using AudioSupervisor.Core.Audio;
using Xunit;

namespace AudioSupervisor.Tests;

public class AnalyzerTests
{
    /// <summary>Interleaved stereo buffer of 4800 frames; a sine per channel.</summary>
    private static float[] Stereo(double leftAmplitude, double rightAmplitude, double frequency = 1000)
    {
        // 4800 frames at 48000 Hz is 0.1 s, which holds exactly 100 periods of the 1000 Hz
        // default, so the RMS is amplitude/√2. For example, 0.5 gives 0.3536.
        var samples = new float[4800 * 2];
        for (int i = 0; i < 4800; i++)
        {
            double phase = Math.Sin(2 * Math.PI * frequency * i / 48000);
            // Left samples sit at even indices and right samples at the following odd index, with
            // the same phase on both.
            samples[2 * i] = (float)(leftAmplitude * phase);
            samples[2 * i + 1] = (float)(rightAmplitude * phase);
        }
        return samples;
    }

    [Fact]
    public void ToneGivesItsLevelsAndNoAnomaly()
    {
        var result = new AudioAnalyzer().Analyze(Stereo(0.5, 0.5), 48000, 2);

        // 0.5/√2 ≈ 0.3536, and 20·log10(0.3536) ≈ −9.03, which is the dBFS value asserted two
        // lines below.
        Assert.Equal(0.5 / Math.Sqrt(2), result.RmsLeft, 3);
        // At 1000 Hz the sine reaches its crest at i = 12 (2π·1000·12/48000 = π/2), so the peak
        // equals the amplitude, 0.5.
        Assert.Equal(0.5, result.PeakRight, 3);
        Assert.Equal(-9.03, result.RmsLeftDbfs, 1);
        Assert.False(result.IsSilent);
        Assert.False(result.IsLeftChannelMissing || result.IsRightChannelMissing);
    }

    [Fact]
    public void SilenceAndMissingChannelAreJudgedOnLevels()
    {
        var analyzer = new AudioAnalyzer();

        // 9600 zeros make 4800 stereo frames. Zero RMS is expected to report the −120 dBFS floor
        // rather than minus infinity.
        var silent = analyzer.Analyze(new float[9600], 48000, 2);
        Assert.True(silent.IsSilent);
        Assert.Equal(-120, silent.RmsLeftDbfs);

        // A new analyzer is used here, so no history from the silent buffer takes part in this
        // call.
        var rightMissing = new AudioAnalyzer().Analyze(Stereo(0.5, 0), 48000, 2);
        Assert.True(rightMissing.IsRightChannelMissing);
        Assert.False(rightMissing.IsLeftChannelMissing);
    }

    [Fact]
    public void RepeatedBufferTurnsFrozen()
    {
        var analyzer = new AudioAnalyzer();
        var buffer = Stereo(0.3, 0.3);

        // The same buffer is only flagged as frozen on its fourth call in a row. A different
        // buffer, a 440 Hz tone, clears the flag at once.
        Assert.False(analyzer.Analyze(buffer, 48000, 2).IsFrozen);
        Assert.False(analyzer.Analyze(buffer, 48000, 2).IsFrozen);
        Assert.False(analyzer.Analyze(buffer, 48000, 2).IsFrozen);
        Assert.True(analyzer.Analyze(buffer, 48000, 2).IsFrozen);
        Assert.False(analyzer.Analyze(Stereo(0.3, 0.3, 440), 48000, 2).IsFrozen);
    }

    [Fact]
    public void RepeatingSequenceTurnsLooping()
    {
        var analyzer = new AudioAnalyzer();
        var sequence = new[] { Stereo(0.8, 0.8), Stereo(0.2, 0.2) };

        // The loud and quiet buffers alternate 12 times. By the end the analyzer reports a loop
        // whose period is 2 buffers.
        var results = Enumerable.Range(0, 12).Select(i => analyzer.Analyze(sequence[i % 2], 48000, 2)).ToList();

        Assert.False(results[0].IsLooping);
        Assert.True(results[^1].IsLooping);
        Assert.Equal(2, results[^1].LoopLengthBuffers);
    }
}
