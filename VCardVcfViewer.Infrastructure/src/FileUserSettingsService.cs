/*
 * Holds the theme, the remember-last-folder switch and the last folder in memory. It loads them
 * once in the constructor from settings.json and writes all three back whenever Save is called.
 */
using System;
using System.IO;
using System.Text.Json;
using VCardVcfViewer.Application;

namespace VCardVcfViewer.Infrastructure
{
    public sealed class FileUserSettingsService : IUserSettingsService
    {
        private readonly string settingsPath;

        /// <summary>
        /// Loads settings.json from the folder, by default "vCard-VCF Viewer" in the user's
        /// application-data folder. A missing or unreadable file leaves the defaults, so startup
        /// never fails on settings.
        /// </summary>
        public FileUserSettingsService(string folder = null)
        {
            settingsPath = Path.Combine(folder ?? DefaultFolder, "settings.json");
            try
            {
                StoredSettings stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(settingsPath));
                if (stored == null) return;
                // A null theme in the file keeps the Light default; the other two values are taken
                // from the file as they are.
                Theme = stored.Theme ?? Theme;
                RememberLastFolder = stored.RememberLastFolder;
                LastFolder = stored.LastFolder;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// FileLicenseService uses the same folder, so both files end up together.
        /// </summary>
        internal static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "vCard-VCF Viewer");

        public string Theme { get; set; } = "Light";

        public bool RememberLastFolder { get; set; } = true;

        public string LastFolder { get; set; }

        public void Save()
        {
            // The folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            // The whole file is rewritten, so each Save stores the current values of all three
            // properties.
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(new StoredSettings(Theme, RememberLastFolder, LastFolder)));
        }

        private sealed record StoredSettings(string Theme, bool RememberLastFolder, string LastFolder);
    }
}
