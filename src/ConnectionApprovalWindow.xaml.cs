/*
 * Shows who is asking to connect and records the user's answer: Approve sets IsApproved and takes
 * RememberDevice from the checkbox, Reject clears both, and either button sets DialogResult, so a
 * ShowDialog caller gets true or false before it reads the two properties.
 */
using System.Windows;
using System.Windows.Controls;
using LorreVik.Services;

namespace LorreVik
{
    public partial class ConnectionApprovalWindow : Window
    {
        public bool IsApproved { get; private set; } = false;
        public bool RememberDevice { get; private set; } = false;

        public ConnectionApprovalWindow(string requesterId, string requesterName)
        {
            InitializeComponent();
            TxtRequesterId.Text = requesterId;
            TxtRequesterName.Text = requesterName;
        }

        private void BtnApprove_Click(object sender, RoutedEventArgs e)
        {
            IsApproved = true;
            RememberDevice = ChkRememberDevice.IsChecked == true;
            this.DialogResult = true;
            this.Close();
        }

        private void BtnReject_Click(object sender, RoutedEventArgs e)
        {
            IsApproved = false;
            RememberDevice = false;
            this.DialogResult = false;
            this.Close();
        }
    }
}
