using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace AudioSupervisor.WPF.Services;

/// <summary>
/// Langue de l'interface ("fr" par défaut, ou "en") : applique la culture et garde le choix dans
/// LocalAppData\AudioSupervisor\language.txt.
/// </summary>
public static class LanguageService
{
    private static string LanguageFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AudioSupervisor", "language.txt");

    public static string CurrentLanguage { get; private set; } = "fr";

    public static void SetLanguage(string languageCode, bool save)
    {
        // An unknown code throws here, before any culture or CurrentLanguage is changed.
        var culture = new CultureInfo(languageCode);
        // The defaults cover threads created later; the current thread has to be set on its own
        // below.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        CurrentLanguage = languageCode;

        if (save)
        {
            // WriteAllText does not create the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(LanguageFilePath)!);
            File.WriteAllText(LanguageFilePath, languageCode);
        }
    }

    public static void LoadSavedLanguage()
    {
        try
        {
            if (File.Exists(LanguageFilePath))
                SetLanguage(File.ReadAllText(LanguageFilePath).Trim(), false);
        }
        catch (Exception ex)
        {
            Logger.Error("Chargement de la langue impossible", ex);
        }
    }
}
