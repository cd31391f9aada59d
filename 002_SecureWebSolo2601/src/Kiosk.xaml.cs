using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using IniParser;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Secure_Web_Solo_26._01.Helpers;

namespace Secure_Web_Solo_26._01
{
    public partial class Kiosk : Window
    {
        private string URL;
        private DispatcherTimer maximizeTimer;
        private string swsIni = SwsPaths.SwsIniPath;

        /// <summary>
        /// InitializeWebView navigates only after the environment and settings are applied.
        /// </summary>
        public Kiosk()
        {
            InitializeComponent();
            new LogoService().TryApplyLogoFromIniFile(swsIni, img_logo);
            InitializeWebView();

            // Initialisiere den Timer
            maximizeTimer = new DispatcherTimer();
            // Maximizing is deferred to a tick 50 ms after Loaded instead of being set here.
            maximizeTimer.Interval = TimeSpan.FromMilliseconds(50); // Takt von 50 Millisekunden
            maximizeTimer.Tick += maximizeTimer_Tick;

            // Starte den Timer, nachdem das Fenster geladen wurde
            this.Loaded += (sender, e) => { maximizeTimer.Start(); };
        }

        private async void InitializeWebView()
        {
            // This is the same profile folder Browser uses, so both windows share cookies and
            // cache.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Secure Web Solo");

            if (!Directory.Exists(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            // Erstelle eine neue CoreWebView2EnvironmentOptions-Instanz
            var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null);

            // Erstelle eine WebView2-Umgebung mit dem angegebenen Benutzerverzeichnis
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            // CoreWebView2 is null until this await completes, and the handler and settings below
            // need it.
            await webview_browser.EnsureCoreWebView2Async(environment);
            webview_browser.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

            // Deaktiviert das Rechtsklick-Kontextmenü
            webview_browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            // Deaktiviert die Entwicklertools (F12)
            webview_browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webview_browser.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            // Disables browser shortcut keys such as reload or print.
            webview_browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webview_browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            webview_browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            webview_browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            webview_browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webview_browser.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
            webview_browser.CoreWebView2.Settings.IsWebMessageEnabled = false;
            webview_browser.CoreWebView2.Settings.IsScriptEnabled = true;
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
        /// Handled = true prevents a second window, and the popup's target replaces the current
        /// page here.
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
                    // Throws on a malformed URI and is caught so the message box reports it.
                    webview_browser.CoreWebView2.Navigate(e.Uri);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error navigating to the new window: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Stopping first makes the timer end after its first tick.
        /// </summary>
        private void maximizeTimer_Tick(object sender, EventArgs e)
        {
            // Stoppe den Timer, bevor du den Zustand änderst
            maximizeTimer.Stop();

            // Setze den Zustand auf maximiert
            this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Needs [URL] Workplace in the INI as an absolute URI. A missing file or a relative URL
        /// throws out of InitializeWebView.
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
        /// Fires after every successful navigation and appends another style element each time. The
        /// page still scrolls; only the bars are hidden.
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
