/*
 * Drives SourceMonitoringService end to end and checks two outputs: the event kinds written to the
 * database and the Discord webhook bodies caught by a local server. Some tests pass hand-built
 * analysis results to ProcessAnalysisAsync. Others start real captures against local HTTP servers
 * that serve recorded Ogg files or a 404. xUnit builds a new instance for each test, so the
 * constructor resets the database, routes alerts to Discord only and adds a fresh "Radio" source
 * every time. Each test writes the detection settings it relies on before it feeds any results.
 */
using System.Text.Json;
using AudioSupervisor.Core.Interfaces;
using AudioSupervisor.Core.Models;
using AudioSupervisor.WPF;
using AudioSupervisor.WPF.Services;
using Xunit;

namespace AudioSupervisor.Tests;

public class MonitoringTests : IDisposable
{
    private readonly LocalHttpServer _discord = LocalHttpServer.Discord();
    private readonly AlertService _alerts = new();
    private readonly AudioSourceViewModel _source;

    /// <summary>
    /// The three canned results each set only the fields a test relies on: silence, a −10 dBFS
    /// level, and a 2-buffer loop.
    /// </summary>
    private static readonly AudioAnalysisResult Silent = new() { IsSilent = true, RmsLeftDbfs = -120, RmsRightDbfs = -120 };
    private static readonly AudioAnalysisResult Loud = new() { RmsLeft = 0.3, RmsRight = 0.3, RmsLeftDbfs = -10, RmsRightDbfs = -10 };
    private static readonly AudioAnalysisResult Looping = new() { IsLooping = true, LoopLengthBuffers = 2, RmsLeftDbfs = -10, RmsRightDbfs = -10 };

    public MonitoringTests()
    {
        TestSupport.ResetDatabase();
        TestSupport.UseDiscordOnly(_discord.Url);
        _source = SourceMonitoringService.ToViewModel(TestSupport.AddSource("Radio", "http://radio.test/live"));
    }

    public void Dispose() => _discord.Dispose();

    /// <summary>
    /// Orders by Id, so the event kinds come back in the order they were recorded.
    /// </summary>
    private static List<EventKind> Events()
    {
        using var db = DatabaseService.CreateContext();
        return db.Events.OrderBy(e => e.Id).Select(e => e.Kind).ToList();
    }

    [Fact]
    public async Task LastingSilenceGivesOneEventAndAlertThenItsEnd()
    {
        TestSupport.WriteSettings(new DetectionSettingsData { SilenceDuration = 1 });

        // With a 1 s silence duration, the first result starts the timing and the wait of 1.1 s
        // passes the threshold. The second call then records SilenceStart, and the third must not
        // record it again.
        await SourceMonitoringService.ProcessAnalysisAsync(_source, Silent, _alerts);
        await Task.Delay(1100);
        await SourceMonitoringService.ProcessAnalysisAsync(_source, Silent, _alerts);
        await SourceMonitoringService.ProcessAnalysisAsync(_source, Silent, _alerts);

        Assert.Equal([EventKind.SilenceStart], Events());
        var embed = JsonDocument.Parse(Assert.Single(_discord.Bodies)).RootElement.GetProperty("embeds")[0];
        Assert.Equal("🔔 SilenceStart - Radio", embed.GetProperty("title").GetString());

        await SourceMonitoringService.ProcessAnalysisAsync(_source, Loud, _alerts);

        Assert.Equal([EventKind.SilenceStart, EventKind.SilenceEnd], Events());
        Assert.Equal(2, _discord.Bodies.Count);
        // 83.33 matches −10 dBFS placed linearly on a 0–100 scale from −60 to 0: (−10 + 60)/60 ·
        // 100.
        Assert.Equal(100.0 * 50 / 60, _source.RmsLeftPercent, 3);
    }

    [Fact]
    public async Task ShortSilenceGivesNothing()
    {
        // Three results in a row cannot reach 60 s, so no SilenceStart is recorded. The loud
        // result that follows then records no SilenceEnd either.
        TestSupport.WriteSettings(new DetectionSettingsData { SilenceDuration = 60 });

        for (int i = 0; i < 3; i++)
            await SourceMonitoringService.ProcessAnalysisAsync(_source, Silent, _alerts);
        await SourceMonitoringService.ProcessAnalysisAsync(_source, Loud, _alerts);

        Assert.Empty(Events());
        Assert.Empty(_discord.Bodies);
    }

    [Fact]
    public async Task LoopCountsOnlyWhenItsDetectionIsOn()
    {
        // While loop detection is off, three loop reports record nothing. These reports also do
        // not count toward the 2 repetitions once detection is turned on.
        TestSupport.WriteSettings(new DetectionSettingsData { LoopDetectionEnabled = false, LoopMinRepetitions = 2, LoopDuration = 0 });
        for (int i = 0; i < 3; i++)
            await SourceMonitoringService.ProcessAnalysisAsync(_source, Looping, _alerts);
        Assert.Empty(Events());

        TestSupport.WriteSettings(new DetectionSettingsData { LoopDetectionEnabled = true, LoopMinRepetitions = 2, LoopDuration = 0 });
        // The first report after detection is enabled is not enough; the second reaches
        // LoopMinRepetitions = 2 and records AudioLoop.
        await SourceMonitoringService.ProcessAnalysisAsync(_source, Looping, _alerts);
        Assert.Empty(Events());
        await SourceMonitoringService.ProcessAnalysisAsync(_source, Looping, _alerts);
        Assert.Equal([EventKind.AudioLoop], Events());
    }

    [Fact]
    public async Task SilentStreamEndsInASilenceEvent()
    {
        TestSupport.WriteSettings(new DetectionSettingsData { SilenceDuration = 1 });
        // The source gets CodecHint "ogg" from AddSource, and the served file is silent audio. The
        // capture must therefore decode it and record SilenceStart after the 1 s threshold.
        using var radio = new LocalHttpServer(200, "application/ogg", File.ReadAllBytes(TestSupport.DataFile("silence.ogg")));
        var source = SourceMonitoringService.ToViewModel(TestSupport.AddSource("Radio muette", radio.Url + "live"));

        Assert.True(SourceMonitoringService.StartCapture(source, _alerts));
        await TestSupport.WaitUntil(() => Events().Contains(EventKind.SilenceStart));
        SourceMonitoringService.StopCapture(source);

        Assert.Equal([EventKind.SilenceStart], Events());
        // Stopping the capture sets the stopped status text on the view model.
        Assert.Equal("⏹️ Arrêté", source.Status);
    }

    [Fact]
    public async Task StreamThatEndedStartsAgain()
    {
        // The server sends the short file and closes, so the capture ends without a stop. Each
        // request adds an entry to Bodies, so a count of 2 shows that the second StartCapture
        // fetched the stream again.
        using var radio = new LocalHttpServer(200, "application/ogg", File.ReadAllBytes(TestSupport.DataFile("tone.ogg")));
        var source = SourceMonitoringService.ToViewModel(TestSupport.AddSource("Radio courte", radio.Url + "live"));

        SourceMonitoringService.StartCapture(source, _alerts);
        await TestSupport.WaitUntil(() => source.StreamCapture?.IsRunning == false);
        Assert.True(SourceMonitoringService.StartCapture(source, _alerts));
        await TestSupport.WaitUntil(() => radio.Bodies.Count == 2);
        SourceMonitoringService.StopCapture(source);

        Assert.Equal(2, radio.Bodies.Count);
    }

    [Fact]
    public async Task UnreachableStreamRecordsFluxDownOnce()
    {
        // Every request gets a 404. The test expects two attempts before it stops the capture, but
        // only one FluxDown event.
        using var radio = new LocalHttpServer(404, "text/plain", []);
        var source = SourceMonitoringService.ToViewModel(TestSupport.AddSource("Radio absente", radio.Url + "live"));

        SourceMonitoringService.StartCapture(source, _alerts);
        // That text follows the second failed attempt and its ErrorOccurred.
        await TestSupport.WaitUntil(() => source.Status.StartsWith("Reconnexion dans 2s"));
        SourceMonitoringService.StopCapture(source);

        Assert.Equal(2, radio.Bodies.Count);
        Assert.Equal([EventKind.FluxDown], Events());
    }
}
