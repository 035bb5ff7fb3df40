/*
 * Modal dialog that collects and checks a new password for the user whose name is passed to the
 * constructor. Save runs its checks in order (blank, shorter than 6, not matching the
 * confirmation) and shows only the first failure. Only when all pass does it store NewPassword and
 * close with DialogResult true, so a caller reads NewPassword after ShowDialog returns true;
 * otherwise it stays empty.
 */
using System.Windows;

namespace AudioSupervisor.WPF
{
    public partial class ChangePasswordDialog : Window
    {
        public string NewPassword { get; private set; } = string.Empty;

        public ChangePasswordDialog(string username)
        {
            InitializeComponent();
            UsernameText.Text = username;
            NewPasswordBox.Focus();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;

            string password = NewPasswordBox.Password;
            string confirm = ConfirmPasswordBox.Password;

            // Whitespace-only input is caught here, so "      " reports an empty password rather
            // than passing the length test.
            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError("Le mot de passe ne peut pas être vide.");
                return;
            }

            if (password.Length < 6)
            {
                ShowError("Le mot de passe doit contenir au moins 6 caractères.");
                return;
            }

            if (password != confirm)
            {
                ShowError("Les mots de passe ne correspondent pas.");
                return;
            }

            NewPassword = password;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
