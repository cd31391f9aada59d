/*
 * Shows a modal yes/no dialog and returns true only when Yes was clicked. The constructor labels
 * both buttons from the Settings Language value in the INI file. The static Show can override
 * those labels with an explicit language code, then picks an owner and blocks in ShowDialog.
 */
using System.Windows;
using IniParser;

namespace Secure_Web_Solo_26._01
{
    public partial class CustomMessageBoxYesNo : Window
    {
        public bool Result { get; private set; }

        public CustomMessageBoxYesNo(string header, string message)
        {
            InitializeComponent();
            txtHeader.Text = header;
            txtMessage.Text = message;

            // Set localized Yes/No button texts based on current settings language
            string lang = "EN";
            // Any failure while reading the INI, such as a missing file or section, is swallowed
            // and leaves lang as EN.
            try
            {
                var parser = new FileIniDataParser();
                var data = parser.ReadFile(Secure_Web_Solo_26._01.Helpers.SwsPaths.SwsIniPath);
                lang = data["Settings"]["Language"];
            }
            catch { /* default EN on any error */ }

            var labels = GetYesNoLabels(lang);
            btn_cmb_yes.Content = labels.yes;
            btn_cmb_no.Content = labels.no;
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        public static bool Show(string header, string message, Window owner = null, string language = null)
        {
            var messageBox = new CustomMessageBoxYesNo(header, message);
            // An explicit language replaces the labels the constructor already set from the INI,
            // which is still read either way.
            if (language != null)
            {
                var labels = GetYesNoLabels(language);
                messageBox.btn_cmb_yes.Content = labels.yes;
                messageBox.btn_cmb_no.Content = labels.no;
            }
            // Prefer explicit owner; else parent to active MainWindow when available
            Window ownerWindow = owner ?? Application.Current?.MainWindow;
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
            // Result starts false, so closing the window without clicking a button also yields
            // false.
            return messageBox.Result;
        }

        private static (string yes, string no) GetYesNoLabels(string language)
        {
            // Null, empty or blank codes fall back to EN, and matching ignores case. For example,
            // "de" gives ("Ja", "Nein"), and an unlisted code such as "PL" gives ("Yes", "No").
            if (string.IsNullOrWhiteSpace(language)) language = "EN";
            switch (language.ToUpperInvariant())
            {
                case "DE": return ("Ja", "Nein");
                case "FR": return ("Oui", "Non");
                case "ES": return ("Sí", "No");
                case "IT": return ("Sì", "No");
                case "NL": return ("Ja", "Nee");
                case "SE": return ("Ja", "Nej");
                case "DK": return ("Ja", "Nej");
                case "NO": return ("Ja", "Nei");
                default: return ("Yes", "No");
            }
        }
    }
}
