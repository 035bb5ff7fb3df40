/*
 * Edits one audio source. The caller fills the controls with LoadSource, shows the dialog modally
 * and, when DialogResult is true, reads CustomName, StreamUrl and CodecHint back. LoadSource also
 * sets SourceType, which decides which panels are visible. In SaveButton_Click, SourceType also
 * decides whether the URL and codec are validated and copied back. For device sources only
 * CustomName is written, so StreamUrl and CodecHint keep their initial values. A failed check
 * shows a warning and leaves the dialog open for correction.
 */
using System;
using System.Windows;
using AudioSupervisor.Core.Models;

namespace AudioSupervisor.WPF
{
    /// <summary>
    /// Dialog pour l'édition des sources audio
    /// </summary>
    public partial class EditSourceDialog : Window
    {
        public string CustomName { get; set; } = "";
        public string StreamUrl { get; set; } = "";
        /// <summary>
        /// Written only on the stream path of SaveButton_Click, so a device source always reads
        /// back "mp3".
        /// </summary>
        public string CodecHint { get; set; } = "mp3";
        /// <summary>
        /// Stays empty until LoadSource runs, and an empty value follows the device path when
        /// saving.
        /// </summary>
        public string SourceType { get; set; } = "";

        public EditSourceDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Charge les données d'une source dans le dialog
        /// </summary>
        public void LoadSource(AudioSourceViewModel source)
        {
            // A null type becomes "device". Any value other than exactly "stream" takes the device
            // branch below.
            SourceType = source.SourceType ?? "device";
            // Falls back to the source's Name when no custom name has been set.
            CustomNameTextBox.Text = source.CustomName ?? source.Name;

            if (SourceType == "stream")
            {
                SourceTypeLabel.Text = "Flux Internet";
                StreamUrlTextBox.Text = source.StreamUrl ?? "";

                // Sélectionner le codec
                string codec = (source.CodecHint ?? "mp3").ToLower();
                // Index 3 catches every other value. For example, "FLAC" lowercases to "flac" and
                // selects 3. These indices must match the mapping in SaveButton_Click.
                CodecComboBox.SelectedIndex = codec switch
                {
                    "mp3" => 0,
                    "aac" => 1,
                    "ogg" => 2,
                    _ => 3
                };

                StreamUrlPanel.Visibility = Visibility.Visible;
                CodecPanel.Visibility = Visibility.Visible;
            }
            else
            {
                SourceTypeLabel.Text = "Périphérique Audio Local (WASAPI)";
                StreamUrlPanel.Visibility = Visibility.Collapsed;
                CodecPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Gère la validation du dialog
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Valider le nom personnalisé
            CustomName = CustomNameTextBox.Text.Trim();
            // The text was trimmed first, so a name made only of spaces is rejected as well.
            if (string.IsNullOrEmpty(CustomName))
            {
                MessageBox.Show("Le nom personnalisé ne peut pas être vide.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Valider l'URL pour les flux
            if (SourceType == "stream")
            {
                StreamUrl = StreamUrlTextBox.Text.Trim();
                if (string.IsNullOrEmpty(StreamUrl))
                {
                    MessageBox.Show("L'URL du flux ne peut pas être vide.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!StreamUrl.StartsWith("http://") && !StreamUrl.StartsWith("https://"))
                {
                    MessageBox.Show("L'URL doit commencer par http:// ou https://", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Récupérer le codec
                // Saving turns any unknown hint into "auto", because index 3 maps back to "auto"
                // and not to the original value.
                CodecHint = CodecComboBox.SelectedIndex switch
                {
                    0 => "mp3",
                    1 => "aac",
                    2 => "ogg",
                    _ => "auto"
                };
            }

            // Setting DialogResult is what makes ShowDialog return true, and only this path has
            // all properties final.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Annule le dialog
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
