using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace N_Remo
{
    /// <summary>
    /// The buttons, one record each keyed by Name, in a LiteDB file beside the program. Every call
    /// opens and closes the file, so several instances can work on it one after another.
    /// </summary>
    public class ButtonDatabase
    {
        private const string CollectionName = "buttons";
        private readonly string databasePath;

        public ButtonDatabase()
            : this(Path.Combine(AppContext.BaseDirectory, "N-Remo.db"))
        {
        }

        internal ButtonDatabase(string databasePath)
        {
            this.databasePath = databasePath;
        }

        private LiteDatabase Open()
        {
            return new LiteDatabase(databasePath);
        }

        public ButtonSetting? Load(string name)
        {
            using var db = Open();
            return db.GetCollection<ButtonSetting>(CollectionName).FindById(name);
        }

        public List<ButtonSetting> LoadAll()
        {
            using var db = Open();
            return db.GetCollection<ButtonSetting>(CollectionName).FindAll().ToList();
        }

        public void Save(ButtonSetting setting)
        {
            using var db = Open();
            db.GetCollection<ButtonSetting>(CollectionName).Upsert(setting);
        }

        public void Delete(string name)
        {
            using var db = Open();
            db.GetCollection<ButtonSetting>(CollectionName).Delete(name);
        }

        /// <summary>
        /// Rewrites stored names of the older forms ("Button7", "no7") into the form that new
        /// buttons get ("No007").
        /// </summary>
        public void MigrateButtonIds()
        {
            using var db = Open();
            var collection = db.GetCollection<ButtonSetting>(CollectionName);

            foreach (ButtonSetting setting in collection.FindAll().ToList())
            {
                string normalized = NormalizeButtonId(setting.Name);

                if (normalized == setting.Name)
                    continue;

                collection.Delete(setting.Name);
                setting.Name = normalized;
                collection.Upsert(setting);
            }
        }

        public static string NormalizeButtonId(string value)
        {
            string normalized = value.Trim();

            if (normalized.StartsWith("Button", StringComparison.OrdinalIgnoreCase))
                normalized = normalized["Button".Length..];
            else if (normalized.StartsWith("No", StringComparison.OrdinalIgnoreCase))
                normalized = normalized["No".Length..];

            // Numeric ids are rewritten with three digits. For example, " Button7 " becomes
            // "No007". A name with no number after the prefix comes back only trimmed.
            return int.TryParse(normalized, out int id)
                ? $"No{id:000}"
                : value.Trim();
        }

        /// <summary>
        /// Writes a copy of the database file at path.
        /// </summary>
        public void ExportBackup(string path)
        {
            // Opening and closing creates the file if need be and writes its log back into it.
            using (Open())
            {
            }

            File.Copy(databasePath, path, true);
        }
    }
}
