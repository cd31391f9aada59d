using System;
using System.Windows;
using IniParser;
using Secure_Web_Solo_26._01.Helpers;
using Serilog;

namespace Secure_Web_Solo_26._01
{
    public partial class App : Application
    {
        /// <summary>
        /// Settings are pulled from the management server before sws.ini is read, so the window
        /// chosen by Settings:Mode is the one the server asked for.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(SwsPaths.LogsFilePath, rollingInterval: RollingInterval.Day)
                .CreateLogger();

            await ConfigUpdater.TryUpdateSwsIniAsync();

            var mode = new FileIniDataParser().ReadFile(SwsPaths.SwsIniPath)["Settings"]["Mode"];
            MainWindow = string.Equals(mode, "Kiosk", StringComparison.OrdinalIgnoreCase)
                ? new Kiosk()
                : new Browser();
            MainWindow.Show();
        }
    }
}
