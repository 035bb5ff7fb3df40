using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using AudioSupervisor.Common.Configuration;
using AudioSupervisor.Core.Models;
using AudioSupervisor.Core.Services;
using AudioSupervisor.WPF.Services;
using Microsoft.Win32;

namespace AudioSupervisor.WPF;

/// <summary>
/// Fenêtre principale : les sources de la base avec leurs niveaux et leur statut, l'ajout, la
/// modification et la suppression, le démarrage et l'arrêt de la surveillance, et l'accès à la
/// configuration, à la licence, aux logs et à l'export/import. La surveillance elle-même est
/// dans SourceMonitoringService.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ObservableCollection<AudioSourceViewModel> _sources = new();
    private readonly AlertService _alertService = new();
    private readonly WebServerService _webServerService = new();
    private readonly AudioDeviceEnumerator _deviceEnumerator = new();

    public MainWindow()
    {
        InitializeComponent();
        // The list is bound to this one collection; ReloadSources changes it in place, so view
        // models that are capturing keep their state across reloads.
        SourcesListView.ItemsSource = _sources;
        // Devices are listed once, here; an output added later does not appear until the window is
        // created again.
        DevicesComboBox.ItemsSource = _deviceEnumerator.EnumerateRenderDevices()
            .Select(d => new AudioDeviceViewModel
            {
                Id = d.Id,
                FriendlyName = d.FriendlyName,
                State = d.State,
                Channels = d.Channels,
                SampleRate = d.SampleRate,
                BitsPerSample = d.BitsPerSample
            })
            .ToList();

        // These events are static, so they are removed in OnClosed; otherwise the service would
        // keep the closed window alive and keep calling into it.
        SourceMonitoringService.SourceCommandRequested += OnSourceCommand;
        SourceMonitoringService.GlobalCommandRequested += OnGlobalCommand;
        LicenseManager.Instance.LicenseChanged += OnLicenseChanged;
        LicenseManager.Instance.SessionExpired += OnSessionExpired;
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // A database failure is shown but does not stop the licence check or the web server
        // autostart below.
        try
        {
            ReloadSources();
        }
        catch (Exception ex)
        {
            ShowError("Erreur lors de l'ouverture de la base de données", ex);
        }

        await LicenseManager.Instance.LoadAndVerifyLicenseAsync();

        try
        {
            string prefsFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioSupervisor", "webserver_prefs.json");
            // With no file, or a file holding JSON null, prefs is null and the server is not
            // started.
            var prefs = File.Exists(prefsFile)
                ? JsonSerializer.Deserialize<WebServerPreferences>(File.ReadAllText(prefsFile))
                : null;
            if (prefs?.AutoStart == true)
                await _webServerService.StartAsync(prefs.Port, prefs.AllowExternalAccess);
        }
        catch (Exception ex)
        {
            // Only logged: a failed autostart leaves the window usable without a message box.
            Logger.Error("Démarrage automatique du serveur web impossible", ex);
        }

        Logger.Info("AudioSupervisor démarré");
    }

    /// <summary>
    /// Brings the list in line with the database, keeping the running sources as they are.
    /// </summary>
    private void ReloadSources()
    {
        using var db = DatabaseService.CreateContext();
        var stored = db.Sources.OrderBy(s => s.Id).ToList();

        // ToList takes a snapshot, because the loop removes from _sources. The capture is stopped
        // first, so a source deleted in the database does not keep running without a row in the
        // list.
        foreach (var removed in _sources.Where(vm => stored.All(s => s.Id != vm.Id)).ToList())
        {
            SourceMonitoringService.StopCapture(removed);
            _sources.Remove(removed);
        }

        foreach (var source in stored)
        {
            // Only Name, Url and CodecHint are copied onto a view model that already exists; its
            // other columns are not refreshed here.
            var existing = _sources.FirstOrDefault(vm => vm.Id == source.Id);
            if (existing == null)
            {
                _sources.Add(SourceMonitoringService.ToViewModel(source));
            }
            else
            {
                existing.Name = source.Name;
                existing.StreamUrl = source.Url;
                existing.CodecHint = source.CodecHint;
            }
        }

        // Redraws rows whose view model was changed in place above.
        SourcesListView.Items.Refresh();
        // The count in the licence text follows _sources, so it is refreshed after each reload.
        UpdateLicenseText();
    }

    private AudioSourceViewModel? SelectedSource()
    {
        if (SourcesListView.SelectedItem is AudioSourceViewModel source)
            return source;

        MessageBox.Show("Veuillez sélectionner une source.", "Aucune source",
            MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    private void AddDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        // The licence limit for devices is checked only inside AddSource.
        if (DevicesComboBox.SelectedItem is not AudioDeviceViewModel device)
        {
            MessageBox.Show("Veuillez choisir un périphérique de sortie.", "Aucun périphérique",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AddSource(new Source
        {
            Name = device.FriendlyName,
            Type = SourceType.Device,
            Location = device.Id,
            DeviceId = device.Id
        });
    }

    private void AddStreamButton_Click(object sender, RoutedEventArgs e)
    {
        // Checked before the dialog so the user is not asked for a stream that would then be
        // refused; AddSource checks again.
        if (!CanAddSource()) return;

        var dialog = new AddStreamDialog { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            AddSource(new Source
            {
                Name = dialog.StreamName,
                Type = SourceType.Stream,
                Location = dialog.StreamUrl,
                Url = dialog.StreamUrl,
                CodecHint = dialog.CodecHint
            });
        }
    }

    private bool CanAddSource()
    {
        using var db = DatabaseService.CreateContext();
        // Counts the rows in the database, not the list on screen.
        if (LicenseManager.Instance.CanAddSource(db.Sources.Count()))
            return true;

        MessageBox.Show(LicenseManager.Instance.GetSourceLimitMessage(), "Limite de licence",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void AddSource(Source source)
    {
        try
        {
            // Checked again at insert time, since the count can change while a dialog is open.
            if (!CanAddSource()) return;

            using var db = DatabaseService.CreateContext();
            db.Sources.Add(source);
            db.SaveChanges();
            Logger.Info($"Source ajoutée : {source.Name}");
            ReloadSources();
        }
        catch (Exception ex)
        {
            ShowError("Erreur lors de l'ajout de la source", ex);
        }
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSource() is not { } selected) return;

        var dialog = new EditSourceDialog { Owner = this };
        dialog.LoadSource(selected);
        if (dialog.ShowDialog() != true) return;

        try
        {
            using var db = DatabaseService.CreateContext();
            var source = db.Sources.Find(selected.Id);
            // The row may already be gone; the reload still runs and drops it from the list.
            if (source != null)
            {
                source.Name = dialog.CustomName;
                // Only stream sources get a new URL and codec; a device source keeps its Location
                // and DeviceId.
                if (dialog.SourceType == "stream")
                {
                    source.Url = dialog.StreamUrl;
                    source.Location = dialog.StreamUrl;
                    source.CodecHint = dialog.CodecHint;
                }
                source.UpdatedAt = DateTime.UtcNow;
                db.SaveChanges();
            }
            ReloadSources();
        }
        catch (Exception ex)
        {
            ShowError("Erreur lors de la modification de la source", ex);
        }
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSource() is not { } selected) return;

        if (MessageBox.Show($"Supprimer la source '{selected.Name}' et ses événements ?", "Confirmation",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            using var db = DatabaseService.CreateContext();
            var source = db.Sources.Find(selected.Id);
            if (source != null)
            {
                db.Sources.Remove(source);
                db.SaveChanges();
                Logger.Info($"Source supprimée : {source.Name}");
            }
            ReloadSources();
        }
        catch (Exception ex)
        {
            ShowError("Erreur lors de la suppression de la source", ex);
        }
    }

    /// <summary>
    /// Only starting is blocked after the free session ends; stopping stays possible.
    /// </summary>
    private bool SessionAllowsStart()
    {
        if (!LicenseManager.Instance.IsSessionExpired())
            return true;

        MessageBox.Show("La session gratuite est terminée.\n\nActivez une licence ou redémarrez l'application pour reprendre la surveillance.",
            "Session expirée", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSource() is { } selected && SessionAllowsStart())
            SourceMonitoringService.StartCapture(selected, _alertService);
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSource() is { } selected)
            SourceMonitoringService.StopCapture(selected);
    }

    private void StartAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (!SessionAllowsStart()) return;
        foreach (var source in _sources)
            SourceMonitoringService.StartCapture(source, _alertService);
    }

    private void StopAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var source in _sources)
            SourceMonitoringService.StopCapture(source);
    }

    /// <summary>
    /// Commands from the web API, run on the UI thread; an id the window does not hold reloads
    /// the sources first.
    /// </summary>
    private void OnSourceCommand(int sourceId, SourceCommand command) => Dispatcher.InvokeAsync(() =>
    {
        // An unknown id may be a source added outside this window; if it is still missing after
        // the reload, the command is ignored.
        if (_sources.All(s => s.Id != sourceId))
            ReloadSources();

        var source = _sources.FirstOrDefault(s => s.Id == sourceId);
        if (source == null) return;

        if (command == SourceCommand.Start)
            SourceMonitoringService.StartCapture(source, _alertService);
        else
            SourceMonitoringService.StopCapture(source);
    });

    private void OnGlobalCommand(GlobalCommand command) => Dispatcher.InvokeAsync(() =>
    {
        // Reloads first so that sources added or removed outside this window are included.
        ReloadSources();
        foreach (var source in _sources)
        {
            if (command == GlobalCommand.StartAll)
                SourceMonitoringService.StartCapture(source, _alertService);
            else
                SourceMonitoringService.StopCapture(source);
        }
    });

    private void OnLicenseChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(UpdateLicenseText);

    /// <summary>
    /// Raised outside the UI thread, so the work is marshalled through the Dispatcher before
    /// touching _sources or showing a message.
    /// </summary>
    private void OnSessionExpired(object? sender, EventArgs e) => Dispatcher.InvokeAsync(() =>
    {
        foreach (var source in _sources)
            SourceMonitoringService.StopCapture(source);

        Logger.Warning("Session gratuite expirée : surveillance arrêtée");
        MessageBox.Show($"La session gratuite de {LicenseManager.Instance.CurrentLicense.MaxRecordingMinutes} minutes est terminée : la surveillance est arrêtée.\n\nActivez une licence pour une surveillance sans limite de durée.",
            "Session expirée", MessageBoxButton.OK, MessageBoxImage.Warning);
    });

    private void UpdateLicenseText()
    {
        var license = LicenseManager.Instance.CurrentLicense;
        LicenseStatusText.Text = license.IsValid
            ? $"🔑 Licence {license.Type} : {_sources.Count}/{license.MaxStreams} sources"
            : $"🆓 Version gratuite : {_sources.Count}/{license.MaxStreams} sources, session de {license.MaxRecordingMinutes} minutes ({LicenseManager.Instance.GetRemainingSessionMinutes()} min restantes)";
    }

    private void ConfigButton_Click(object sender, RoutedEventArgs e)
    {
        var configWindow = new ConfigWindow(_webServerService, AppSettings.Load) { Owner = this };
        configWindow.ShowDialog();
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var licenseWindow = new LicenseWindow { Owner = this };
        licenseWindow.ShowDialog();
        // Refreshed when the dialog closes, in case the licence changed while it was open.
        UpdateLicenseText();
    }

    private void LogsButton_Click(object sender, RoutedEventArgs e)
    {
        Logger.OpenLogFile();
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name uses the local date.
        var dialog = new SaveFileDialog
        {
            Filter = "Configuration AudioSupervisor (*.json)|*.json",
            FileName = $"AudioSupervisor_config_{DateTime.Now:yyyyMMdd}.json"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            ConfigurationManager.ExportConfiguration(dialog.FileName);
            MessageBox.Show("Configuration exportée avec succès !", "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("Erreur lors de l'export", ex);
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Configuration AudioSupervisor (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            int added = ConfigurationManager.ImportConfiguration(dialog.FileName);
            // Reloaded so the imported sources appear; added counts only the sources the import
            // reports as inserted.
            ReloadSources();
            MessageBox.Show($"Configuration importée : {added} source(s) ajoutée(s).", "Import",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("Erreur lors de l'import", ex);
        }
    }

    private static void ShowError(string message, Exception ex)
    {
        Logger.Error(message, ex);
        MessageBox.Show($"{message} :\n\n{ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribed before stopping, so a command arriving during shutdown cannot restart a
        // capture.
        SourceMonitoringService.SourceCommandRequested -= OnSourceCommand;
        SourceMonitoringService.GlobalCommandRequested -= OnGlobalCommand;
        LicenseManager.Instance.LicenseChanged -= OnLicenseChanged;
        LicenseManager.Instance.SessionExpired -= OnSessionExpired;

        foreach (var source in _sources)
            SourceMonitoringService.StopCapture(source);

        // Run off the UI thread, whose context the awaits inside would otherwise wait for.
        Task.Run(_webServerService.StopAsync).Wait(TimeSpan.FromSeconds(5));
        // The wait is capped at 5 s and its result ignored, so closing goes on even if the server
        // stop has not finished.
        Logger.Info("AudioSupervisor fermé");
        base.OnClosed(e);
    }
}
