/*
 * Central list of file and folder locations, each built once from a fixed folder under the
 * machine-wide application data directory. Configuration, server settings, the ETag cache and the
 * trace file sit directly in that folder, log files go in Logs, and image files in Hidden.
 */
using System;
using System.IO;

namespace Secure_Web_Solo_26._01.Helpers
{
    internal class SwsPaths
    {
        // Root
        private static readonly string BasePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "QUASALIX Software",
                "Secure Web Solo"
            );

        /// <summary>
        /// The base folder. LogoService puts assets under it.
        /// </summary>
        public static readonly string RootPath = BasePath;

        // Files
        public static readonly string SwsIniPath = Path.Combine(BasePath, "sws.ini");
        /// <summary>
        /// Connection settings read by ConfigUpdater; without this file no server update is
        /// attempted.
        /// </summary>
        public static readonly string SwsServerIniPath = Path.Combine(BasePath, "SwsServer.ini");
        /// <summary>
        /// Holds the last ETag from the config server, sent back as If-None-Match on the next
        /// request.
        /// </summary>
        public static readonly string EtagPath = Path.Combine(BasePath, "sws.etag");
		public static readonly string UpdaterTracePath = Path.Combine(BasePath, "updater.trace");

        // Folders
        public static readonly string LogsPath = Path.Combine(BasePath, "Logs");
		public static readonly string LogsFilePath = Path.Combine(LogsPath, "sws.log");
		public static readonly string UpdaterLogsFilePath = Path.Combine(LogsPath, "updater.log");

        public static readonly string HiddenPath = Path.Combine(BasePath, "Hidden");

        // Specific Paths
        public static readonly string SplashPngPath = Path.Combine(HiddenPath, "Splash.png");
        public static readonly string SplashJpgPath = Path.Combine(HiddenPath, "Splash.jpg");
        public static readonly string LogoPngPath = Path.Combine(HiddenPath, "toplogo.png");
        public static readonly string DesktopButtonPath = Path.Combine(HiddenPath, "desktopButton.png");
    }
}
