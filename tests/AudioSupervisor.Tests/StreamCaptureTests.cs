/*
 * Runs StreamAudioCapture against a local HTTP server and checks three results. An Ogg tone is
 * decoded and analysed whether the codec comes from the hint or from the Content-Type. An MP3
 * stream whose sample rate changes raises ErrorOccurred. A 404 is reported, and Stop prevents any
 * retry. Each test waits on a TaskCompletionSource completed from the capture's events, with a
 * timeout, so a missing event fails the test instead of hanging it.
 */
using AudioSupervisor.Core.Audio;
using AudioSupervisor.WPF;
using Xunit;

namespace AudioSupervisor.Tests;

public class StreamCaptureTests
{
    [Theory]
    [InlineData("ogg", "audio/mpeg")]       // the hint wins over the Content-Type
    [InlineData("auto", "application/ogg")] // no hint: the Content-Type decides
    public async Task OggStreamIsDecodedAndAnalysed(string codecHint, string contentType)
    {
        using var server = new LocalHttpServer(200, contentType, File.ReadAllBytes(TestSupport.DataFile("tone.ogg")));
        using var capture = new StreamAudioCapture(server.Url + "radio", "Radio test", codecHint, new AudioAnalyzer());
        // RunContinuationsAsynchronously keeps the test's await from resuming inline on the thread
        // that raises DataAvailable.
        var received = new TaskCompletionSource<AudioDataEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.DataAvailable += (_, e) => received.TrySetResult(e);

        capture.Start();
        var data = await received.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal(48000, data.SampleRate);
        Assert.Equal(2, data.Channels);
        Assert.False(data.Analysis.IsSilent);
        // The recorded tone is expected to analyse at a level between −12 and −3 dBFS.
        Assert.InRange(data.Analysis.RmsLeftDbfs, -12, -3);
    }

    /// <summary>MPEG-1 Layer III frame headers at 128 kbit/s, each followed by a zero payload.</summary>
    private static IEnumerable<byte> Mp3Frames(int count, byte sampleRateByte, int frameLength) =>
        Enumerable.Range(0, count).SelectMany(_ => new byte[] { 0xFF, 0xFB, sampleRateByte, 0x00 }.Concat(new byte[frameLength - 4]));

    [Fact]
    public async Task Mp3StreamWithMixedSampleRatesReportsAnError()
    {
        // 10 frames at 44.1 kHz, then 100 at 48 kHz.
        byte[] mp3 = [.. Mp3Frames(10, 0x90, 417), .. Mp3Frames(100, 0x94, 384)];
        using var server = new LocalHttpServer(200, "audio/mpeg", mp3);
        using var capture = new StreamAudioCapture(server.Url + "radio", "Radio test", "mp3", new AudioAnalyzer());
        var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.ErrorOccurred += (_, ex) => error.TrySetResult(ex);

        capture.Start();
        var exception = await error.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The decoder's error is expected to mention the sample rate change.
        Assert.Contains("sample rate", exception.Message);
    }

    [Fact]
    public async Task MissingStreamReportsTheHttpErrorAndStopEndsTheRetries()
    {
        using var server = new LocalHttpServer(404, "text/plain", "introuvable"u8.ToArray());
        var capture = new StreamAudioCapture(server.Url + "radio.mp3", "Radio absente", "auto", new AudioAnalyzer());
        var statuses = new List<string>();
        var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.StatusChanged += (_, text) => { lock (statuses) statuses.Add(text); };
        capture.ErrorOccurred += (_, ex) => error.TrySetResult(ex);

        capture.Start();
        var exception = await error.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Stopping right after the first error has to cancel the reconnection that would otherwise
        // follow.
        capture.Stop();

        Assert.Contains("404", exception.Message);
        lock (statuses)
            Assert.Contains(statuses, s => s.StartsWith("Erreur HTTP") && s.Contains("404"));
        Assert.False(capture.IsRunning);

        // The first retry would come after 1 s.
        await Task.Delay(1500);
        // One recorded request proves no retry happened after Stop.
        Assert.Single(server.Bodies);
    }
}
