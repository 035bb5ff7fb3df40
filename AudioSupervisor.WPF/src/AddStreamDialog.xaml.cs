/*
 * Collects a stream name, URL and codec choice in a modal window and exposes them through
 * read-only properties. AddButton_Click validates the text, then trims and stores the values, maps
 * the combo box selection to a codec string and sets DialogResult to true, while Cancel sets it to
 * false.
 */
using System.Windows;

namespace AudioSupervisor.WPF;

public partial class AddStreamDialog : Window
{
    public string StreamName { get; private set; } = "";
    public string StreamUrl { get; private set; } = "";
    /// <summary>
    /// Stays "auto" after Cancel, and also when the combo box selection is -1 or beyond index 2,
    /// because the switch falls through to its default.
    /// </summary>
    public string CodecHint { get; private set; } = "auto";
    
    public AddStreamDialog()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Each check shows a warning and returns, leaving the dialog open and the properties
    /// unchanged, so the caller reads values only when DialogResult is true.
    /// </summary>
    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation
        if (string.IsNullOrWhiteSpace(NameTextBox.Text))
        {
            MessageBox.Show("Veuillez entrer un nom pour le flux.", "Champ requis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        if (string.IsNullOrWhiteSpace(UrlTextBox.Text))
        {
            MessageBox.Show("Veuillez entrer l'URL du flux.", "Champ requis",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        // Validation basique de l'URL
        if (!UrlTextBox.Text.Trim().StartsWith("http://") && !UrlTextBox.Text.Trim().StartsWith("https://"))
        {
            MessageBox.Show("L'URL doit commencer par http:// ou https://", "URL invalide",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        StreamName = NameTextBox.Text.Trim();
        StreamUrl = UrlTextBox.Text.Trim();
        
        // Codec hint
        CodecHint = CodecComboBox.SelectedIndex switch
        {
            0 => "mp3",
            1 => "aac",
            2 => "ogg",
            _ => "auto"
        };
        
        DialogResult = true;
        Close();
    }
    
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
