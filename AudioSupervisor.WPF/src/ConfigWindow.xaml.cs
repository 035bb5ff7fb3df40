/*
 * Edits the application's settings: detection thresholds in settings.json and web-server
 * preferences in webserver_prefs.json, both under the local application data folder in
 * AudioSupervisor, user passwords through AuthService, and the UI language through
 * LanguageService. The constructor loads each group into the controls, then subscribes to the web
 * server's StatusChanged event, which drives the status text and button state until OnClosed
 * unsubscribes. Detection settings are written only by the save button and then announced through
 * the optional callback. Web-server preferences are rewritten when the auto-start or
 * external-access option changes or when the server is started. UserViewModel feeds the user list
 * and DetectionSettingsData is the JSON shape of settings.json.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AudioSupervisor.WPF.Services;

namespace AudioSupervisor.WPF
{
    public partial class ConfigWindow : Window
    {
        /// <summary>
        /// Shared web-server service passed in; its IsRunning and Port decide what the buttons do
        /// and show, and its StatusChanged event stays subscribed for the window's lifetime.
        /// </summary>
        private readonly WebServerService _webServerService;
        private readonly Action? _onSettingsChanged; // Callback pour notifier les changements
        /// <summary>
        /// Bound as the user list's ItemsSource by LoadUsers and searched by
        /// ChangePasswordButton_Click to find a user's role.
        /// </summary>
        private ObservableCollection<UserViewModel> _usersCollection = new();

        public ConfigWindow(WebServerService webServerService, Action? onSettingsChanged = null)
        {
            InitializeComponent();
            _webServerService = webServerService;
            _onSettingsChanged = onSettingsChanged;
            LoadSettings();
            LoadWebServerPreferences();
            LoadUsers();
            LoadLanguageSettings();

            // S'abonner aux changements de statut
            _webServerService.StatusChanged += WebServerService_StatusChanged;

            // Mettre à jour l'interface
            UpdateWebServerUI();
        }

        /// <summary>
        /// Reads settings.json into the detection controls. A missing file gives SetDefaultValues,
        /// and an unreadable file or invalid JSON shows an error and then also falls back to the
        /// defaults. Properties absent from the JSON take the initial values declared in
        /// DetectionSettingsData, and a file holding JSON null leaves the controls as they were.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AudioSupervisor");
                string settingsFile = Path.Combine(appDataPath, "settings.json");

                if (File.Exists(settingsFile))
                {
                    string json = File.ReadAllText(settingsFile);
                    var settings = JsonSerializer.Deserialize<DetectionSettingsData>(json);

                    if (settings != null)
                    {
                        SilenceThresholdSlider.Value = settings.SilenceThreshold;
                        SilenceDurationSlider.Value = settings.SilenceDuration;
                        FrozenDurationSlider.Value = settings.FrozenDuration;
                        AlertCooldownSlider.Value = settings.AlertCooldown;

                        LoopDetectionEnabledCheckBox.IsChecked = settings.LoopDetectionEnabled;
                        LoopMinRepetitionsSlider.Value = settings.LoopMinRepetitions;
                        LoopDurationSlider.Value = settings.LoopDuration;

                        // A slider set to the value it already holds raises no ValueChanged, so
                        // the labels are also written here directly.
                        UpdateSliderTexts();
                    }
                }
                else
                {
                    // Valeurs par défaut
                    SetDefaultValues();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors du chargement des paramètres : {ex.Message}",
                    "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                SetDefaultValues();
            }
        }

        /// <summary>
        /// Fills the web-server controls from webserver_prefs.json, or with port 5000, auto-start
        /// off and external access on when the file is missing. When reading or parsing fails, only
        /// the error is shown and no defaults are applied.
        /// </summary>
        private void LoadWebServerPreferences()
        {
            try
            {
                string appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AudioSupervisor");
                string prefsFile = Path.Combine(appDataPath, "webserver_prefs.json");

                if (File.Exists(prefsFile))
                {
                    string json = File.ReadAllText(prefsFile);
                    var prefs = JsonSerializer.Deserialize<WebServerPreferences>(json);

                    if (prefs != null)
                    {
                        // Any stored int is shown, even one outside 1-65535; range checking
                        // happens only when the server is started. The port is filled first, as
                        // setting a check box saves the preferences with it.
                        WebServerPortTextBox.Text = prefs.Port.ToString();
                        AutoStartWebServerCheckBox.IsChecked = prefs.AutoStart;
                        AllowExternalAccessCheckBox.IsChecked = prefs.AllowExternalAccess;
                    }
                }
                else
                {
                    // Valeurs par défaut
                    AutoStartWebServerCheckBox.IsChecked = false;
                    WebServerPortTextBox.Text = "5000";
                    AllowExternalAccessCheckBox.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors du chargement des préférences : {ex.Message}",
                    "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same values as the initializers in DetectionSettingsData, so a reset matches a
        /// settings file with missing properties; it changes only the controls, and nothing is
        /// written until the detection settings are saved.
        /// </summary>
        private void SetDefaultValues()
        {
            SilenceThresholdSlider.Value = -50;
            SilenceDurationSlider.Value = 10;
            FrozenDurationSlider.Value = 10;
            AlertCooldownSlider.Value = 60;
            LoopDetectionEnabledCheckBox.IsChecked = true;
            LoopMinRepetitionsSlider.Value = 3;
            LoopDurationSlider.Value = 2;
            UpdateSliderTexts();
        }

        /// <summary>
        /// F0 rounds to whole units for display, so a threshold of -49.6 shows as "-50 dB".
        /// </summary>
        private void UpdateSliderTexts()
        {
            SilenceThresholdText.Text = $"{SilenceThresholdSlider.Value:F0} dB";
            SilenceDurationText.Text = $"{SilenceDurationSlider.Value:F0} s";
            FrozenDurationText.Text = $"{FrozenDurationSlider.Value:F0} s";
            AlertCooldownText.Text = $"{AlertCooldownSlider.Value:F0} s";
            LoopMinRepetitionsText.Text = $"{LoopMinRepetitionsSlider.Value:F0}x";
            LoopDurationText.Text = $"{LoopDurationSlider.Value:F0} s";
        }

        private void SilenceThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // As in the other slider handlers, the text block may not be assigned yet when the
            // slider raises ValueChanged while InitializeComponent is still loading the XAML, so
            // the label update is skipped then.
            if (SilenceThresholdText != null)
                SilenceThresholdText.Text = $"{e.NewValue:F0} dB";
        }

        private void SilenceDurationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SilenceDurationText != null)
                SilenceDurationText.Text = $"{e.NewValue:F0} s";
        }

        private void FrozenDurationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FrozenDurationText != null)
                FrozenDurationText.Text = $"{e.NewValue:F0} s";
        }

        private void AlertCooldownSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (AlertCooldownText != null)
                AlertCooldownText.Text = $"{e.NewValue:F0} s";
        }

        private void LoopMinRepetitionsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (LoopMinRepetitionsText != null)
                LoopMinRepetitionsText.Text = $"{e.NewValue:F0}x";
        }

        private void LoopDurationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (LoopDurationText != null)
                LoopDurationText.Text = $"{e.NewValue:F0} s";
        }

        private void DefaultButton_Click(object sender, RoutedEventArgs e)
        {
            SetDefaultValues();
        }

        private void SaveDetectionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Whole-number settings are cast with (int), which drops the fraction: a slider at
                // 9.6 shows "10 s" but is stored as 9. SilenceThreshold alone keeps its double
                // value, and an indeterminate loop check box is saved as enabled.
                var settings = new DetectionSettingsData
                {
                    SilenceThreshold = SilenceThresholdSlider.Value,
                    SilenceDuration = (int)SilenceDurationSlider.Value,
                    FrozenDuration = (int)FrozenDurationSlider.Value,
                    AlertCooldown = (int)AlertCooldownSlider.Value,
                    LoopDetectionEnabled = LoopDetectionEnabledCheckBox.IsChecked ?? true,
                    LoopMinRepetitions = (int)LoopMinRepetitionsSlider.Value,
                    LoopDuration = (int)LoopDurationSlider.Value
                };

                string appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AudioSupervisor");
                // Needed before the first write, when the AudioSupervisor folder may not exist
                // yet; it does nothing if the folder is already there.
                Directory.CreateDirectory(appDataPath);

                string settingsFile = Path.Combine(appDataPath, "settings.json");
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(settingsFile, json);

                MessageBox.Show("Paramètres de détection enregistrés avec succès !",
                    "Succès", MessageBoxButton.OK, MessageBoxImage.Information);

                // Notifier le changement pour recharger les paramètres en temps réel
                _onSettingsChanged?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'enregistrement : {ex.Message}",
                    "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AutoStartChanged(object sender, RoutedEventArgs e)
        {
            // Any change of the auto-start option rewrites the whole preferences file from the
            // current controls, including the port and the external-access flag.
            SaveWebServerPreferences();
        }

        private void AllowExternalAccessChanged(object sender, RoutedEventArgs e)
        {
            SaveWebServerPreferences();

            // Informer l'utilisateur qu'un redémarrage est nécessaire
            if (_webServerService.IsRunning)
            {
                // Shown only while running, because the external-access flag is read only when
                // StartAsync is called.
                MessageBox.Show("Veuillez redémarrer le serveur web pour que le changement prenne effet.",
                    "Redémarrage requis", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Sauvegarde les préférences du serveur web
        /// </summary>
        private void SaveWebServerPreferences()
        {
            try
            {
                string appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AudioSupervisor");
                Directory.CreateDirectory(appDataPath);

                string prefsFile = Path.Combine(appDataPath, "webserver_prefs.json");

                int port;
                // The port is saved without a range check: "abc" is stored as 5000 and "0" as 0.
                if (!int.TryParse(WebServerPortTextBox.Text, out port))
                    port = 5000;

                var prefs = new WebServerPreferences
                {
                    AutoStart = AutoStartWebServerCheckBox.IsChecked ?? false,
                    Port = port,
                    AllowExternalAccess = AllowExternalAccessCheckBox.IsChecked ?? true
                };

                string json = JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(prefsFile, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'enregistrement : {ex.Message}",
                    "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void WebServerToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The outcome of either call reaches the button label and the port box only through
            // StatusChanged, since this handler does not call UpdateWebServerUI itself.
            if (_webServerService.IsRunning)
            {
                await _webServerService.StopAsync();
            }
            else
            {
                // Accepts 1 to 65535: "5000" starts the server, while "0", "70000" or "abc" only
                // show the warning.
                if (int.TryParse(WebServerPortTextBox.Text, out int port) && port > 0 && port < 65536)
                {
                    // The preferences are written first so the stored port and external-access
                    // flag match the ones the server is started with.
                    SaveWebServerPreferences();
                    bool allowExternal = AllowExternalAccessCheckBox.IsChecked ?? true;
                    await _webServerService.StartAsync(port, allowExternal);
                }
                else
                {
                    MessageBox.Show("Port invalide. Veuillez entrer un numéro entre 1 et 65535.",
                        "Port invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void OpenDashboardButton_Click(object sender, RoutedEventArgs e)
        {
            if (_webServerService.IsRunning)
            {
                // The dashboard is always opened through localhost, whatever the external-access
                // setting, and nothing happens while the server is stopped.
                string url = $"http://localhost:{_webServerService.Port}";
                try
                {
                    // UseShellExecute lets the shell open the URL with the default browser;
                    // without it Process.Start would try to run the URL as an executable.
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erreur lors de l'ouverture du navigateur :\n{ex.Message}",
                        "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ConfigureAlertsButton_Click(object sender, RoutedEventArgs e)
        {
            // Owner ties the alert dialog to this window; ShowDialog returns only when that dialog
            // closes, and its result is not used here.
            var alertDialog = new AlertConfigDialog
            {
                Owner = this
            };
            alertDialog.ShowDialog();
        }

        /// <summary>
        /// Gère les changements de statut du serveur
        /// </summary>
        private void WebServerService_StatusChanged(object? sender, string message)
        {
            // The event may be raised off the UI thread, so Invoke runs the update on the window's
            // dispatcher and waits for it to finish.
            Dispatcher.Invoke(() =>
            {
                WebServerStatusText.Text = message;

                // The colour comes from markers in the message text: a message containing ✅ turns
                // green, one containing ❌ turns red, and any other turns grey.
                if (message.Contains("✅"))
                {
                    WebServerStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(16, 124, 16)); // Vert
                }
                else if (message.Contains("❌"))
                {
                    WebServerStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(232, 17, 35)); // Rouge
                }
                else
                {
                    WebServerStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(153, 153, 153)); // Gris
                }

                UpdateWebServerUI();
            });
        }

        /// <summary>
        /// Met à jour l'interface du serveur web
        /// </summary>
        private void UpdateWebServerUI()
        {
            // The port box is locked while the server runs, since a new port takes effect only
            // through a new StartAsync call.
            if (_webServerService.IsRunning)
            {
                WebServerToggleButton.Content = "⏹️ Arrêter le serveur Web";
                WebServerToggleButton.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(232, 17, 35)); // Rouge
                OpenDashboardButton.IsEnabled = true;
                WebServerPortTextBox.IsEnabled = false;
            }
            else
            {
                WebServerToggleButton.Content = "🚀 Démarrer le serveur Web";
                WebServerToggleButton.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(16, 124, 16)); // Vert
                OpenDashboardButton.IsEnabled = false;
                WebServerPortTextBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Nettoyage lors de la fermeture
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // The service is passed in from outside and can outlive this window, so the handler is
            // removed to stop status events reaching a closed window and to let the service drop
            // its reference to it.
            _webServerService.StatusChanged -= WebServerService_StatusChanged;
            base.OnClosed(e);
        }

        /// <summary>
        /// Charge la liste des utilisateurs
        /// </summary>
        private void LoadUsers()
        {
            // Rebuilds the list from AuthService.GetAllUsers. A role of exactly "admin" gets the
            // administrator label and any other role gets the user label. Clearing the same
            // collection keeps one instance bound as ItemsSource.
            _usersCollection.Clear();
            var users = Services.AuthService.GetAllUsers();

            foreach (var (username, role) in users)
            {
                var viewModel = new UserViewModel
                {
                    Username = username,
                    Role = role,
                    RoleDisplay = role == "admin" ? "👑 Administrateur" : "👤 Utilisateur"
                };
                _usersCollection.Add(viewModel);
            }

            UsersListControl.ItemsSource = _usersCollection;
        }

        /// <summary>
        /// Ouvre le dialog pour changer le mot de passe d'un utilisateur
        /// </summary>
        private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // The username comes from the clicked button's Tag; a click from anything else, or a
            // Tag that is not a string, is ignored.
            if (sender is not Button button || button.Tag is not string username) return;

            var dialog = new ChangePasswordDialog(username)
            {
                Owner = this
            };

            // Only a confirmed dialog reaches here, so NewPassword has passed the dialog's checks:
            // at least 6 characters and matching the confirmation.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The role is looked up so that SetUser rewrites the password while keeping
                    // the user's current role; a name absent from the list saves nothing and shows
                    // no message.
                    var user = _usersCollection.FirstOrDefault(u => u.Username == username);
                    if (user != null)
                    {
                        // Mettre à jour le mot de passe
                        Services.AuthService.SetUser(username, dialog.NewPassword, user.Role);
                        MessageBox.Show($"Mot de passe de '{username}' modifié avec succès !",
                            "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erreur lors de la modification du mot de passe :\n{ex.Message}",
                        "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Charge les paramètres de langue actuels
        /// </summary>
        private void LoadLanguageSettings()
        {
            // Selects the combo item whose Tag equals the current language; if none matches, the
            // selection is left alone, and any exception is ignored. Changing SelectedItem here
            // raises SelectionChanged, which returns early because the language is already
            // current.
            try
            {
                string currentLanguage = LanguageService.CurrentLanguage;

                // Trouver et sélectionner l'élément correspondant dans le combo
                foreach (ComboBoxItem item in LanguageComboBox.Items)
                {
                    if (item.Tag?.ToString() == currentLanguage)
                    {
                        LanguageComboBox.SelectedItem = item;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gère le changement de langue
        /// </summary>
        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Asks for a restart before a new language is applied. On Yes the language is saved, a
            // new instance of the running executable is started and this one is shut down; on No
            // the previous item is selected again.
            try
            {
                if (LanguageComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    string? newLanguage = selectedItem.Tag?.ToString();

                    // This early exit also stops the loop when LoadLanguageSettings reselects the
                    // current item.
                    if (string.IsNullOrEmpty(newLanguage) || newLanguage == LanguageService.CurrentLanguage)
                        return;

                    // Demander confirmation
                    var result = MessageBox.Show(
                        "L'application doit redémarrer pour appliquer la nouvelle langue.\n\nRedémarrer maintenant?",
                        "Changement de langue",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Sauvegarder la nouvelle langue
                        LanguageService.SetLanguage(newLanguage, true);

                        // Redémarrer l'application
                        System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "");
                        // The new instance is started before this one shuts down, so both run
                        // briefly at the same time.
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        // Restaurer l'ancienne sélection
                        LoadLanguageSettings();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors du changement de langue :\n{ex.Message}",
                    "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // Classe pour les données d'affichage des utilisateurs
    public class UserViewModel
    {
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// Role keeps the raw value that is passed back to SetUser, while RoleDisplay is only the
        /// label shown in the list.
        /// </summary>
        public string Role { get; set; } = string.Empty;
        public string RoleDisplay { get; set; } = string.Empty;
    }

    // Classe pour sérialiser les paramètres
    public class DetectionSettingsData
    {
        /// <summary>
        /// Property names are the JSON keys of settings.json, so renaming one makes existing files
        /// load that value as its default.
        /// </summary>
        public double SilenceThreshold { get; set; } = -50.0;
        public int SilenceDuration { get; set; } = 10;
        public int FrozenDuration { get; set; } = 10;
        public int AlertCooldown { get; set; } = 60;
        public bool LoopDetectionEnabled { get; set; } = true;
        public int LoopMinRepetitions { get; set; } = 3;
        public int LoopDuration { get; set; } = 2;
    }
}
