/*
 * Covers the settings side of the program: the alert cooldown per source and alert kind, reading
 * detection settings from settings.json or falling back to defaults, the saved UI language, and
 * configuration export and import. All of this state is process-wide, so each test sets what it
 * needs first.
 */
using System.Text.Json;
using AudioSupervisor.Common.Configuration;
using AudioSupervisor.Core.Models;
using AudioSupervisor.WPF;
using AudioSupervisor.WPF.Services;
using Xunit;

namespace AudioSupervisor.Tests;

public class SettingsTests
{
    [Fact]
    public async Task AlertGoesToDiscordOnceWithinTheCooldown()
    {
        using var discord = LocalHttpServer.Discord();
        TestSupport.UseDiscordOnly(discord.Url);
        // With a 300 s cooldown, a second identical alert sent right after the first produces no
        // new webhook call.
        TestSupport.WriteSettings(new DetectionSettingsData { AlertCooldown = 300 });
        var alerts = new AlertService();

        await alerts.SendAlertAsync("Radio", "SilenceStart", "Silence depuis 10 s", "warning");
        await alerts.SendAlertAsync("Radio", "SilenceStart", "Silence depuis 10 s", "warning");

        var embed = JsonDocument.Parse(Assert.Single(discord.Bodies)).RootElement.GetProperty("embeds")[0];
        Assert.Equal("🔔 SilenceStart - Radio", embed.GetProperty("title").GetString());
        // The second embed field carries the severity, which is sent in upper case.
        Assert.Equal("WARNING", embed.GetProperty("fields")[1].GetProperty("value").GetString());

        // Clearing the cooldown for this source and alert kind lets the next identical alert
        // through.
        alerts.ResetCooldown("Radio", "SilenceStart");
        await alerts.SendAlertAsync("Radio", "SilenceStart", "Silence depuis 10 s", "warning");
        Assert.Equal(2, discord.Bodies.Count);
    }

    [Fact]
    public void DetectionSettingsComeFromSettingsJsonOrDefaults()
    {
        TestSupport.WriteSettings(new DetectionSettingsData
        {
            SilenceThreshold = -42, SilenceDuration = 5, FrozenDuration = 7, AlertCooldown = 120,
            LoopDetectionEnabled = false, LoopMinRepetitions = 4, LoopDuration = 6
        });
        // All seven values read back are those just written to settings.json and loaded.
        Assert.Equal((-42.0, 5, 7, 120, false, 4, 6), (AppSettings.SilenceThreshold, AppSettings.SilenceDuration,
            AppSettings.FrozenDuration, AppSettings.AlertCooldown, AppSettings.LoopDetectionEnabled,
            AppSettings.LoopMinRepetitions, AppSettings.LoopDuration));

        // Without a settings file, Load is expected to restore the defaults: −50 dBFS, 10 s, 10 s,
        // 60 s, loop detection on, 3 repetitions, 2 s.
        File.Delete(AppSettings.SettingsFilePath);
        AppSettings.Load();
        Assert.Equal((-50.0, 10, 10, 60, true, 3, 2), (AppSettings.SilenceThreshold, AppSettings.SilenceDuration,
            AppSettings.FrozenDuration, AppSettings.AlertCooldown, AppSettings.LoopDetectionEnabled,
            AppSettings.LoopMinRepetitions, AppSettings.LoopDuration));
    }

    [Fact]
    public void SavedLanguageIsAppliedAtStart()
    {
        // The first call saves "en" and the second switches to "fr" without saving. Loading must
        // therefore bring back "en" and also set the thread's UI culture.
        LanguageService.SetLanguage("en", true);
        LanguageService.SetLanguage("fr", false);

        LanguageService.LoadSavedLanguage();

        Assert.Equal("en", LanguageService.CurrentLanguage);
        Assert.Equal("en", Thread.CurrentThread.CurrentUICulture.Name);
        // Saves "fr" again as the stored language.
        LanguageService.SetLanguage("fr", true);
    }

    [Fact]
    public void ExportThenImportBringsEverythingBackWithinTheLicence()
    {
        TestSupport.ResetDatabase();
        TestSupport.AddSource("Radio 1", "http://radio.test/one");
        TestSupport.AddSource("Radio 2", "http://radio.test/two");
        TestSupport.WriteSettings(new DetectionSettingsData { SilenceThreshold = -35, SilenceDuration = 20 });
        TestSupport.UseDiscordOnly("http://discord.test/webhook");
        // A unique name in the temp folder keeps separate runs from reading each other's export.
        string file = Path.Combine(Path.GetTempPath(), $"export_{Guid.NewGuid():N}.json");

        ConfigurationManager.ExportConfiguration(file);
        // Sources, settings and Discord settings are wiped, so the import alone has to bring them
        // back.
        TestSupport.ResetDatabase();
        TestSupport.WriteSettings(new DetectionSettingsData());
        AlertSettings.DiscordEnabled = false;
        AlertSettings.DiscordWebhookUrl = "";

        // The return value is the number of sources added: both exported ones.
        Assert.Equal(2, ConfigurationManager.ImportConfiguration(file));
        using (var db = DatabaseService.CreateContext())
            Assert.Equal(["http://radio.test/one", "http://radio.test/two"], db.Sources.OrderBy(s => s.Id).Select(s => s.Url).ToList());
        Assert.Equal((-35.0, 20), (AppSettings.SilenceThreshold, AppSettings.SilenceDuration));
        Assert.True(AlertSettings.DiscordEnabled);
        Assert.Equal("http://discord.test/webhook", AlertSettings.DiscordWebhookUrl);

        // With one source already present, the free licence cap of 2 lets only one of the two
        // exported sources in.
        TestSupport.ResetDatabase();
        TestSupport.AddSource("Autre", "http://radio.test/other");
        Assert.Equal(1, ConfigurationManager.ImportConfiguration(file));
        using (var db = DatabaseService.CreateContext())
            Assert.Equal(2, db.Sources.Count());
    }
}
