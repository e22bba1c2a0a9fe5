/*
 * Displays a window whose only code-behind action is closing itself from its close button.
 */
using System.Windows;
using LorreVik.Models;

namespace LorreVik
{
    public partial class DonationDialog : Window
    {
        public DonationDialog()
        {
            InitializeComponent();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
