/*
 * Collects a new password twice. Only when it is non-blank, at least 4 characters long and equal
 * to the confirmation does it expose it as SavedPassword and close with DialogResult true;
 * otherwise it shows a warning and stays open. Cancel closes with DialogResult false and leaves
 * SavedPassword null.
 */
using System.Windows;

namespace LorreVik
{
    public partial class SetPasswordWindow : Window
    {
        public string SavedPassword { get; private set; }

        public SetPasswordWindow()
        {
            InitializeComponent();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string pass = TxtPassword.Password;
            string confirm = TxtConfirmPassword.Password;

            if (string.IsNullOrWhiteSpace(pass))
            {
                MessageBox.Show("Password tidak boleh kosong.", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Whitespace-only input was rejected above, but spaces still count here, so " ab "
            // (four characters) passes.
            if (pass.Length < 4)
            {
                MessageBox.Show("Password minimal 4 karakter.", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (pass != confirm)
            {
                MessageBox.Show("Konfirmasi password tidak cocok.", "LorreVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SavedPassword = pass;
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
