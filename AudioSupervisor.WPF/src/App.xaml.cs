using AudioSupervisor.WPF.Services;
using System.Windows;

using AudioSupervisor.Common.Configuration;

namespace AudioSupervisor.WPF;

/// <summary>
/// Point d'entrée de l'application WPF AudioSupervisor
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs the base startup first, so the saved language is applied before the StartupUri
        // window is built.
        base.OnStartup(e);
        
        // Charger la langue sauvegardée
        LanguageService.LoadSavedLanguage();
    }
}
