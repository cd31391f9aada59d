/*
 * Loads the logo named by Settings:Logo in an sws.ini into a WPF Image. TryApplyLogoFromIniFile
 * parses the file, returning false if that fails, then hands off to TryApplyLogoFromIni. That
 * method accepts only a bare .png file name that resolves inside the assets folder and is no
 * larger than 2,000,000 bytes. On success it shows the image and returns true; a failed check
 * returns false without touching the Image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using IniParser;
using IniParser.Model;

namespace Secure_Web_Solo_26._01.Helpers
{
    internal class LogoService
    {
        private static readonly string Root = SwsPaths.RootPath;

        // Assets live in the "assets" folder under BasePath
        private static readonly string AssetsRoot =
            Path.Combine(Root, "assets");

        private readonly FileIniDataParser _parser = new();


        public bool TryApplyLogoFromIniFile(string swsIniPath, Image logoImage)
        {
            IniData ini;
            try { ini = _parser.ReadFile(swsIniPath); }
            catch { return false; }

            return TryApplyLogoFromIni(ini, logoImage);
        }

        public bool TryApplyLogoFromIni(IniData ini, Image logoImage)
        {
            var raw = ini["Settings"]["Logo"];
            if (string.IsNullOrWhiteSpace(raw)) return false;

            Directory.CreateDirectory(AssetsRoot);

            // Invalid file name characters include directory separators, so only a bare name such
            // as "logo.png" gets through.
            if (raw.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            if (!raw.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return false;

            var fullPath = Path.GetFullPath(Path.Combine(AssetsRoot, raw));
            var rootFull = Path.GetFullPath(AssetsRoot) + Path.DirectorySeparatorChar;
            // The resolved path must still lie under the assets folder; the trailing separator
            // keeps a sibling folder such as "assets2" from matching.
            if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return false;

            var fi = new FileInfo(fullPath);
            if (!fi.Exists || fi.Length > 2_000_000) return false;

            var bmp = new BitmapImage();
            using (var fs = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can close
                // afterwards; Freeze lets the bitmap be used from other threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = fs;
                bmp.EndInit();
                bmp.Freeze();
            }

            logoImage.Source = bmp;
            logoImage.Visibility = Visibility.Visible;
            return true;
        }
    }
}
