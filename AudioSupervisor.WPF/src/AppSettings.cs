using System;
using System.IO;
using System.Text.Json;
using AudioSupervisor.WPF;

namespace AudioSupervisor.Common.Configuration;

/// <summary>
/// Paramètres de détection lus dans settings.json, le fichier que l'onglet Détection de
/// ConfigWindow enregistre. Sans fichier lisible, les valeurs par défaut de DetectionSettingsData
/// s'appliquent. Load() est rappelé quand ConfigWindow signale un changement.
/// </summary>
public static class AppSettings
{
    public static string SettingsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AudioSupervisor", "settings.json");

    static AppSettings()
    {
        Load();
    }

    public static double SilenceThreshold { get; private set; }
    public static int SilenceDuration { get; private set; }
    public static int FrozenDuration { get; private set; }
    public static int AlertCooldown { get; private set; }
    public static bool LoopDetectionEnabled { get; private set; }
    public static int LoopMinRepetitions { get; private set; }
    public static int LoopDuration { get; private set; }

    public static void Load()
    {
        var data = new DetectionSettingsData();
        try
        {
            if (File.Exists(SettingsFilePath))
                data = JsonSerializer.Deserialize<DetectionSettingsData>(File.ReadAllText(SettingsFilePath)) ?? data;
        }
        catch (Exception ex)
        {
            Logger.Error("Lecture de settings.json impossible, valeurs par défaut", ex);
        }

        SilenceThreshold = data.SilenceThreshold;
        SilenceDuration = data.SilenceDuration;
        FrozenDuration = data.FrozenDuration;
        AlertCooldown = data.AlertCooldown;
        LoopDetectionEnabled = data.LoopDetectionEnabled;
        LoopMinRepetitions = data.LoopMinRepetitions;
        LoopDuration = data.LoopDuration;
    }
}
