/*
 * Edits the alert configuration held in the static AlertSettings. The constructor copies every
 * stored value into the controls. Save copies them back, persists them and closes with
 * DialogResult true, while Cancel closes with false and leaves the settings untouched. The two
 * test buttons build a Telegram or Discord channel straight from the current text boxes, so values
 * can be checked before they are saved.
 */
using System;
using System.Windows;

namespace AudioSupervisor.WPF;


public partial class AlertConfigDialog : Window
{
    public AlertConfigDialog()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because the named controls it fills exist only once
        // the XAML has been loaded.
        LoadSettings();
    }

    private void LoadSettings()
    {
        EmailEnabledCheckBox.IsChecked = AlertSettings.EmailEnabled;
        SmtpServerTextBox.Text = AlertSettings.SmtpServer;
        SmtpPortTextBox.Text = AlertSettings.SmtpPort.ToString();
        SmtpFromTextBox.Text = AlertSettings.SmtpFrom;
        SmtpToTextBox.Text = AlertSettings.SmtpTo;
        SmtpUsernameTextBox.Text = AlertSettings.SmtpUsername;
        // The SMTP secret goes in through PasswordBox.Password and is read back the same way in
        // SaveButton_Click.
        SmtpPasswordBox.Password = AlertSettings.SmtpPassword;
        SmtpUseSslCheckBox.IsChecked = AlertSettings.SmtpUseSsl;

        TelegramEnabledCheckBox.IsChecked = AlertSettings.TelegramEnabled;
        TelegramBotTokenTextBox.Text = AlertSettings.TelegramBotToken;
        TelegramChatIdTextBox.Text = AlertSettings.TelegramChatId;

        DiscordEnabledCheckBox.IsChecked = AlertSettings.DiscordEnabled;
        DiscordWebhookTextBox.Text = AlertSettings.DiscordWebhookUrl;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // IsChecked is a nullable bool; comparing with true maps both false and the
            // indeterminate null to false.
            AlertSettings.EmailEnabled = EmailEnabledCheckBox.IsChecked == true;
            AlertSettings.SmtpServer = SmtpServerTextBox.Text;
            // A port that doesn't parse leaves the previous value in place. For example, "abc"
            // keeps 587, while every other field is still overwritten.
            if (int.TryParse(SmtpPortTextBox.Text, out var port))
                AlertSettings.SmtpPort = port;
            AlertSettings.SmtpFrom = SmtpFromTextBox.Text;
            AlertSettings.SmtpTo = SmtpToTextBox.Text;
            AlertSettings.SmtpUsername = SmtpUsernameTextBox.Text;
            AlertSettings.SmtpPassword = SmtpPasswordBox.Password;
            AlertSettings.SmtpUseSsl = SmtpUseSslCheckBox.IsChecked == true;

            AlertSettings.TelegramEnabled = TelegramEnabledCheckBox.IsChecked == true;
            AlertSettings.TelegramBotToken = TelegramBotTokenTextBox.Text;
            AlertSettings.TelegramChatId = TelegramChatIdTextBox.Text;

            AlertSettings.DiscordEnabled = DiscordEnabledCheckBox.IsChecked == true;
            AlertSettings.DiscordWebhookUrl = DiscordWebhookTextBox.Text;

            // AlertSettings.Save catches its own file errors, so a failed write still logs success
            // and closes the dialog.
            AlertSettings.Save();
            Logger.Info("Configuration des alertes sauvegardée");

            // On a dialog opened with ShowDialog, DialogResult reports the outcome to the caller;
            // Close is then called explicitly.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de la sauvegarde :\n\n{ex.Message}", "Erreur",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void TestTelegramButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button stays disabled for the whole await so the test can't be sent twice at
            // once; finally re-enables it whether the send succeeds or throws.
            if (sender is System.Windows.Controls.Button btn)
                btn.IsEnabled = false;

            // The channel is built from the unsaved text box values rather than from
            // AlertSettings, so the test checks what is typed.
            var channel = new TelegramAlertChannel(
                TelegramBotTokenTextBox.Text,
                TelegramChatIdTextBox.Text);

            // TelegramAlertChannel rethrows after logging, so a failed request lands in the catch
            // below and is shown in a message box.
            await channel.SendAlertAsync("Test AudioSupervisor", "Ceci est un message de test depuis AudioSupervisor.", "info");
            MessageBox.Show("Message de test envoyé avec succès sur Telegram !", "Test réussi",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de l'envoi du test :\n\n{ex.Message}", "Erreur",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is System.Windows.Controls.Button btn)
                btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same flow as the Telegram test, using only the webhook text box.
    /// </summary>
    private async void TestDiscordButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is System.Windows.Controls.Button btn)
                btn.IsEnabled = false;

            var channel = new DiscordAlertChannel(DiscordWebhookTextBox.Text);
            await channel.SendAlertAsync("Test AudioSupervisor", "Ceci est un message de test depuis AudioSupervisor.", "info");
            MessageBox.Show("Message de test envoyé avec succès sur Discord !", "Test réussi",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de l'envoi du test :\n\n{ex.Message}", "Erreur",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is System.Windows.Controls.Button btn)
                btn.IsEnabled = true;
        }
    }
}
