using System;
using System.IO;
using System.Windows;
using IniParser;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Secure_Web_Solo_26._01.Helpers;

namespace Secure_Web_Solo_26._01
{
    public partial class Browser : Window
    {
        private string URL;
        private string swsIni = SwsPaths.SwsIniPath;

        /// <summary>
        /// InitializeWebView navigates only after the environment and settings below are applied.
        /// </summary>
        public Browser()
        {
            InitializeComponent();
            new LogoService().TryApplyLogoFromIniFile(swsIni, img_logo);
            InitializeWebView();
        }

        private async void InitializeWebView()
        {
            // Profile data lives in a "Secure Web Solo" folder under LocalApplicationData.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Secure Web Solo");

            if (!Directory.Exists(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            // Erstelle eine neue CoreWebView2EnvironmentOptions-Instanz
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(null, null, null, false, null);

            // Erstelle eine WebView2-Umgebung mit dem angegebenen Benutzerverzeichnis
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            // CoreWebView2 is null until this await completes, so the handler and every setting
            // below depend on it.
            await webview_browser.EnsureCoreWebView2Async(environment);
            webview_browser.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

            // Deaktiviert das Rechtsklick-Kontextmenü
            webview_browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            // Deaktiviert die Entwicklertools (F12)
            webview_browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webview_browser.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            // Turns off browser shortcut keys such as reload or print.
            webview_browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webview_browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            webview_browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webview_browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            webview_browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webview_browser.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webview_browser.CoreWebView2.Settings.IsWebMessageEnabled = false;
            webview_browser.CoreWebView2.Settings.IsScriptEnabled = true;
            // Zoom stays available even though shortcut keys are off.
            webview_browser.CoreWebView2.Settings.IsZoomControlEnabled = true;

            Navigate();
        }

        private void btnAudio_Click(object sender, RoutedEventArgs e)
        {
            var window = new AudioControlCenter { Owner = this };
            window.SetTopRightPosition();
            window.Show();
        }

        private void btnBluetooth_Click(object sender, RoutedEventArgs e)
        {
            var window = new BluetoothControlCenter { Owner = this };
            window.SetTopRightPosition();
            window.Show();
        }

        /// <summary>
        /// Handled = true stops the popup window, and its target replaces the current page in this
        /// view.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Verhindere die Standardbehandlung, die ein neues Fenster öffnen würde
            e.Handled = true;

            // Neue URL abrufen, falls vorhanden
            if (e.Uri != null)
            {
                // Navigieren Sie zur neuen URL im aktuellen WebView2-Control
                try
                {
                    // Navigate throws for a malformed URI, so the error is shown here instead of
                    // escaping the event handler.
                    webview_browser.CoreWebView2.Navigate(e.Uri);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error navigating to the new window: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads [URL] Workplace from the INI on each call. The value must be an absolute URI,
        /// because a relative one makes the Uri constructor throw. Nothing here catches that, so
        /// InitializeWebView fails.
        /// </summary>
        private void Navigate()
        {
            // Create an instance of FileIniDataParser
            var parser = new FileIniDataParser();

            // Parse the INI file
            var iniData = parser.ReadFile(swsIni);

            // Access the URL section
            URL = iniData["URL"]["Workplace"];

            // Navigate to the URL in the WebView
            webview_browser.Source = new Uri(URL);
        }

        /// <summary>
        /// Runs after every successful navigation, so each page load appends another style element.
        /// Overflow 'scroll' keeps the page scrollable while the rule hides the bars.
        /// </summary>
        private void webview_browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Check if navigation was successful
            if (e.IsSuccess)
            {
                // Hide scrollbars using JavaScript
                string script = "document.querySelector('body').style.overflow='scroll';" +
                                    "var style=document.createElement('style');" +
                                    "style.type='text/css';" +
                                    "style.innerHTML='::-webkit-scrollbar{display:none}';" +
                                    "document.getElementsByTagName('body')[0].appendChild(style)";

                var webView = (WebView2)sender;
                // The returned task is not awaited.
                webView.ExecuteScriptAsync(script);
            }
        }
    }
}
