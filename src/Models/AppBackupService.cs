using N_Remo.Properties;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace N_Remo.Models
{
    /// <summary>
    /// A backup file (.nremo) is a zip that holds a copy of the button database and the user
    /// settings as JSON.
    /// </summary>
    public static class AppBackupService
    {
        private const string DatabaseEntryName = "N-Remo.db";
        private const string SettingsEntryName = "settings.json";

        public static void Export(string path, ButtonDatabase database)
        {
            string databaseCopy = Path.GetTempFileName();

            try
            {
                database.ExportBackup(databaseCopy);

                Dictionary<string, object> settings = Settings.Default.Properties
                    .Cast<SettingsProperty>()
                    .ToDictionary(property => property.Name, property => Settings.Default[property.Name]);

                // The save dialog has already asked whether to replace an existing file.
                File.Delete(path);

                using ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create);
                archive.CreateEntryFromFile(databaseCopy, DatabaseEntryName);

                using Stream stream = archive.CreateEntry(SettingsEntryName).Open();
                JsonSerializer.Serialize(stream, settings);
            }
            finally
            {
                File.Delete(databaseCopy);
            }
        }

        /// <summary>
        /// Everything is read before anything is replaced, so a file that is not a backup throws
        /// and leaves the buttons and the settings as they were. The imported settings are saved,
        /// so that Settings.Default.Reload() reads them.
        /// </summary>
        public static void Import(string path, ButtonDatabase database)
        {
            using ZipArchive archive = ZipFile.OpenRead(path);

            ZipArchiveEntry databaseEntry = archive.GetEntry(DatabaseEntryName)
                ?? throw new InvalidDataException("N-Remoのバックアップファイルではありません。");
            ZipArchiveEntry settingsEntry = archive.GetEntry(SettingsEntryName)
                ?? throw new InvalidDataException("N-Remoのバックアップファイルではありません。");

            Dictionary<string, JsonElement> settings;

            using (Stream stream = settingsEntry.Open())
            {
                settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream)
                    ?? throw new InvalidDataException("設定を読み込めません。");
            }

            string databaseCopy = Path.GetTempFileName();
            List<ButtonSetting> buttons;

            try
            {
                databaseEntry.ExtractToFile(databaseCopy, true);
                buttons = new ButtonDatabase(databaseCopy).LoadAll();
            }
            finally
            {
                File.Delete(databaseCopy);
            }

            foreach (ButtonSetting button in database.LoadAll())
                database.Delete(button.Name);

            foreach (ButtonSetting button in buttons)
                database.Save(button);

            foreach (SettingsProperty property in Settings.Default.Properties)
            {
                if (settings.TryGetValue(property.Name, out JsonElement value))
                    Settings.Default[property.Name] = value.Deserialize(property.PropertyType);
            }

            Settings.Default.Save();
        }
    }
}
