/*
 * Shows a modal dialog with a header, a message and a single OK button that just closes it. The
 * static Show builds the window, picks an owner and a centering mode, then blocks in ShowDialog
 * until the window closes.
 */
using System.Windows;

namespace Secure_Web_Solo_26._01
{
    public partial class CustomMessageBoxOk : Window
    {
        public CustomMessageBoxOk(string header, string message)
        {
            InitializeComponent();
            txtHeader.Text = header;
            txtMessage.Text = message;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public static void Show(string header, string message, Window owner = null)
        {
            var messageBox = new CustomMessageBoxOk(header, message);
            // Prefer an explicitly provided owner, otherwise try to parent to the active main window
            Window ownerWindow = owner ?? Application.Current?.MainWindow;
            // A window cannot own itself, and only a visible candidate is used as owner. Otherwise
            // the dialog centers on the screen.
            if (ownerWindow != null && ownerWindow != messageBox && ownerWindow.IsVisible)
            {
                messageBox.Owner = ownerWindow;
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            messageBox.ShowDialog();
        }
    }
}
