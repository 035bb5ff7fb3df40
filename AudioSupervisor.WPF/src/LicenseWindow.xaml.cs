/*
 * Shows this machine's hardware ID and the current license held by the LicenseManager singleton.
 * From here the user can activate a key, deactivate it, re-verify the license or open the purchase
 * page. Each action that can change the license goes through the manager and then calls
 * UpdateLicenseStatus, which redraws all status texts, their colors and the deactivate button from
 * CurrentLicense. The async handlers disable their button and show a progress caption while
 * awaiting, then restore the caption in finally. Exceptions are caught and shown in the window so
 * none escape an async void handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AudioSupervisor.Core.Services;
using AudioSupervisor.Core.Models;

namespace AudioSupervisor.WPF
{
    /// <summary>
    /// Fenêtre de gestion de la licence AudioSupervisor
    /// </summary>
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Read again on every UpdateLicenseStatus call, so the display reflects whatever the
        /// manager holds at that moment.
        /// </summary>
        private readonly LicenseManager _licenseManager;

        public LicenseWindow()
        {
            InitializeComponent();
            _licenseManager = LicenseManager.Instance;

            // The hardware ID and the first status rendering wait for Loaded instead of running in
            // the constructor.
            Loaded += LicenseWindow_Loaded;
        }

        /// <summary>
        /// Chargement initial de la fenêtre
        /// </summary>
        private void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Afficher le HWID
            HwidText.Text = HardwareIdService.GetHardwareId();

            // Afficher le statut de licence
            UpdateLicenseStatus();
        }

        /// <summary>
        /// Met à jour l'affichage du statut de licence
        /// </summary>
        private void UpdateLicenseStatus()
        {
            // The free tier is a license object whose IsValid is false, not null, because the else
            // branch still reads its limits.
            var license = _licenseManager.CurrentLicense;

            if (license.IsValid)
            {
                // Licence valide
                string typeDisplay = license.IsLifetime
                    ? "Lifetime"
                    : license.Type?.ToUpper();

                // If a non-lifetime license has a null Type, typeDisplay is null and the label
                // shows only the check mark.
                LicenseTypeText.Text = $"✅ {typeDisplay}";
                LicenseTypeText.Foreground = new SolidColorBrush(Color.FromRgb(0, 217, 255));

                // Expiration
                if (license.IsLifetime)
                {
                    ExpirationText.Text = "♾️ Jamais (Lifetime)";
                    ExpirationText.Foreground = new SolidColorBrush(Color.FromRgb(0, 217, 255));
                }
                else if (license.ExpirationDate.HasValue)
                {
                    // Anything under 30 days turns the text orange. For example, 12 days is orange
                    // and 30 is white. The displayed date comes from ExpiresAt, while
                    // ExpirationDate only gates this branch. A valid non-lifetime license without
                    // an ExpirationDate leaves the expiration text as it was before.
                    int daysLeft = license.DaysUntilExpiration;
                    ExpirationText.Text = $"{license.ExpiresAt} ({daysLeft} jours restants)";

                    // Changer la couleur si expire bientôt
                    if (daysLeft < 30)
                    {
                        ExpirationText.Foreground = new SolidColorBrush(Color.FromRgb(255, 165, 0)); // Orange
                    }
                    else
                    {
                        ExpirationText.Foreground = Brushes.White;
                    }
                }

                // Limites
                MaxStreamsText.Text = $"{license.MaxStreams} sources simultanées";
                // A value of 999999 or more is the unlimited marker. For example, 60 displays "60
                // minutes par session".
                MaxRecordingText.Text = license.MaxRecordingMinutes >= 999999
                    ? "Illimité"
                    : $"{license.MaxRecordingMinutes} minutes par session";

                // Activer le bouton de désactivation
                DeactivateButton.IsEnabled = true;
            }
            else
            {
                // Licence gratuite
                LicenseTypeText.Text = "🆓 Version Gratuite";
                // The free branch applies no unlimited check and always prints the raw limits with
                // a "(gratuit)" suffix.
                LicenseTypeText.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));
                ExpirationText.Text = "—";
                ExpirationText.Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));

                MaxStreamsText.Text = $"{license.MaxStreams} sources simultanées (gratuit)";
                MaxRecordingText.Text = $"{license.MaxRecordingMinutes} minutes par session (gratuit)";

                // Désactiver le bouton de désactivation
                DeactivateButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Gère le changement de texte dans le champ de clé
        /// </summary>
        private void LicenseKeyInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Activer le bouton si la clé a au moins 17 caractères
            string key = LicenseKeyInput.Text.Trim();
            // The key is trimmed before counting, so padding spaces don't count. A 16-character
            // key keeps the button disabled and 17 enables it.
            ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(key) && key.Length >= 17;

            // Cacher les messages d'erreur
            if (ActivationMessageText.Visibility == Visibility.Visible)
            {
                // Any edit to the key hides the previous activation result.
                ActivationMessageText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Active une licence
        /// </summary>
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // The empty check is repeated here, but the 17-character minimum is not rechecked at
            // click time.
            string licenseKey = LicenseKeyInput.Text.Trim();

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                ShowActivationMessage("❌ Veuillez entrer une clé de licence", Brushes.Red);
                return;
            }

            // Désactiver le bouton pendant l'activation
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = "⏳ Vérification en cours...";

            try
            {
                // Activer la licence
                var (success, message) = await _licenseManager.ActivateLicenseAsync(licenseKey);

                // The manager returns a success flag and a user-facing message, which is shown
                // unchanged in both cases.
                if (success)
                {
                    // Succès
                    LicenseKeyInput.Clear();
                    // Clearing the input before rendering means the status refresh and the finally
                    // block see an empty key box.
                    ShowActivationMessage(message, new SolidColorBrush(Color.FromRgb(0, 217, 255)));

                    // Mettre à jour l'affichage
                    UpdateLicenseStatus();
                }
                else
                {
                    // Erreur
                    ShowActivationMessage(message, Brushes.Red);
                }
            }
            catch (Exception ex)
            {
                // Shown in the same message area as normal failures, using only the exception's
                // Message.
                ShowActivationMessage($"❌ Erreur : {ex.Message}", Brushes.Red);
            }
            finally
            {
                // Réactiver le bouton
                ActivateButton.Content = "✅ Activer la Licence";
                // After a success the box was cleared, so the button stays disabled. After a
                // failure the key is still present and the button comes back for a retry. The next
                // edit reapplies the 17-character rule.
                ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(LicenseKeyInput.Text);
            }
        }

        /// <summary>
        /// Désactive la licence sur cette machine
        /// </summary>
        private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation
            var result = MessageBox.Show(
                "Êtes-vous sûr de vouloir désactiver votre licence sur cet ordinateur ?\n\n" +
                "Vous pourrez réutiliser cette licence sur une autre machine.",
                "Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer but Yes, including closing the box, leaves the license untouched.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Désactiver le bouton pendant la désactivation
            DeactivateButton.IsEnabled = false;
            DeactivateButton.Content = "⏳ Désactivation en cours...";

            try
            {
                var (success, message) = await _licenseManager.DeactivateLicenseAsync();

                // On success the button is not re-enabled here. UpdateLicenseStatus decides its
                // state from the refreshed license.
                if (success)
                {
                    // Succès
                    ShowDeactivationMessage(message, new SolidColorBrush(Color.FromRgb(0, 217, 255)));

                    // Mettre à jour l'affichage
                    UpdateLicenseStatus();
                }
                else
                {
                    // Erreur
                    ShowDeactivationMessage(message, Brushes.Red);
                    // Re-enabled only on the failure paths so the user can retry.
                    DeactivateButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowDeactivationMessage($"❌ Erreur : {ex.Message}", Brushes.Red);
                DeactivateButton.IsEnabled = true;
            }
            finally
            {
                // Only the caption is restored in every case. The enabled state was already
                // settled on each path above.
                DeactivateButton.Content = "🔓 Désactiver la Licence";
            }
        }

        /// <summary>
        /// Ouvre la page d'achat de licence
        /// </summary>
        private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the shell, which opens it in the default
                // browser rather than treating it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://licence-shop.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The address is repeated in the message so it can be opened by hand when
                // launching the browser fails.
                MessageBox.Show(
                    $"Impossible d'ouvrir le navigateur.\n\nVisitez manuellement : https://licence-shop.example\n\nErreur : {ex.Message}",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Actualise le statut de la licence
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reloads and re-verifies through the manager, then redraws. The confirmation box
                // appears only if neither step throws. The button stays enabled while awaiting, so
                // repeated clicks start overlapping refreshes.
                await _licenseManager.LoadAndVerifyLicenseAsync();
                UpdateLicenseStatus();

                MessageBox.Show(
                    "✅ Statut de la licence actualisé",
                    "Actualisation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"❌ Erreur lors de l'actualisation : {ex.Message}",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ferme la fenêtre
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Affiche un message d'activation
        /// </summary>
        private void ShowActivationMessage(string message, Brush color)
        {
            // The same area shows successes and errors. It stays visible until the next edit to
            // the key hides it.
            ActivationMessageText.Text = message;
            ActivationMessageText.Foreground = color;
            ActivationMessageText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Affiche un message de désactivation
        /// </summary>
        private void ShowDeactivationMessage(string message, Brush color)
        {
            // Nothing in this window hides the deactivation message again once it has been shown.
            DeactivationMessageText.Text = message;
            DeactivationMessageText.Foreground = color;
            DeactivationMessageText.Visibility = Visibility.Visible;
        }
    }
}
