/*
 * Saves are JSON files, one per slot, kept in a folder that is worked out once and cached: a
 * subfolder of Documents, or Unity's persistent data path if Documents can't be found. Slot
 * numbers are 0-based in code and 1-based in file names. Exists, Save and TryLoad first run a
 * one-time migration that pulls older saves into that folder. File errors are logged as warnings
 * rather than thrown, so callers see only a false result or a silent no-op.
 */
using System;
using System.IO;
using UnityEngine;

namespace LastReliquary.Core
{
    public static class SaveSystem
    {
        public const int SlotCount = 3;
        // Saves live under Documents\The Last Reliquary so they're easy to back up or remove
        // (each slot is its own file: *-1.json .. *-3.json).
        public const string FolderName = "The Last Reliquary";
        private static string folder;
        private static bool migrated;

        public static string Folder
        {
            get
            {
                if (folder != null) return folder;
                string documents = null;
                // Any failure here is ignored and treated like an empty path, which selects the
                // fallback folder.
                try { documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
                catch (Exception) { }
                folder = string.IsNullOrEmpty(documents)
                    ? Application.persistentDataPath
                    : Path.Combine(documents, FolderName);
                return folder;
            }
        }

        private static string LegacyPath { get { return Path.Combine(Folder, "last-reliquary-save.json"); } }
        /// <summary>
        /// Slot 0 maps to last-reliquary-save-1.json, slot 2 to last-reliquary-save-3.json.
        /// </summary>
        private static string PathFor(int slot) { return Path.Combine(Folder, "last-reliquary-save-" + (slot + 1) + ".json"); }

        // Saves left from before (the previous install or the persistent data folder) are
        // brought into the new folder once, the first time any save is touched.
        private static void MigrateLegacy()
        {
            if (migrated) return;
            // The flag is set before the work starts, so a step that fails is not retried during
            // this run.
            migrated = true;
            try
            {
                SaveDirectoryMigration.ImportPreviousProduct(SlotCount);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Last Reliquary] Saves from the previous install could not be imported: " + exception.Message);
            }
            try
            {
                Directory.CreateDirectory(Folder);
                // When the fallback folder is in use, source and destination would be the same, so
                // the copy is skipped.
                if (Folder != Application.persistentDataPath)
                    SaveDirectoryMigration.CopyOnce(Application.persistentDataPath, Folder, SlotCount);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Last Reliquary] Saves could not be moved to " + Folder + ": " + exception.Message);
            }
            try
            {
                // The single-file save moves into slot 1 only when that slot is empty, so an
                // existing slot 1 save is left in place.
                if (File.Exists(LegacyPath) && !File.Exists(PathFor(0)))
                    File.Move(LegacyPath, PathFor(0));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Last Reliquary] Old save could not be moved to slot 1: " + exception.Message);
            }
        }

        public static bool Exists(int slot) { MigrateLegacy(); return File.Exists(PathFor(slot)); }

        public static bool AnyExists()
        {
            for (int slot = 0; slot < SlotCount; slot++)
                if (Exists(slot)) return true;
            return false;
        }

        public static string ToJson(SaveData data, bool pretty = true)
        {
            // ToJson stamps the passed object itself, so the caller's data afterwards carries the
            // current version and a minute-precision local time.
            data.version = SaveData.CurrentVersion;
            data.savedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            return JsonUtility.ToJson(data, pretty);
        }

        public static bool TryParse(string json, out SaveData data)
        {
            data = null;
            if (string.IsNullOrEmpty(json)) return false;
            try
            {
                data = JsonUtility.FromJson<SaveData>(json);
                // JSON that parses but has no hero counts as unreadable; Normalize runs only on
                // data that passed this check.
                if (data == null || data.hero == null) return false;
                data.Normalize();
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Last Reliquary] Save could not be read: " + exception.Message);
                data = null;
                return false;
            }
        }

        public static void Save(int slot, SaveData data)
        {
            MigrateLegacy();
            string json = ToJson(data);
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(PathFor(slot), json);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Last Reliquary] Save failed: " + exception.Message);
            }
        }

        public static void Delete(int slot)
        {
            try { if (File.Exists(PathFor(slot))) File.Delete(PathFor(slot)); }
            catch (Exception exception) { Debug.LogWarning("[Last Reliquary] Save could not be deleted: " + exception.Message); }
        }

        public static bool TryLoad(int slot, out SaveData data)
        {
            data = null;
            // Exists also triggers the migration, so a first load can find saves that were just
            // moved in.
            if (!Exists(slot)) return false;
            string json;
            try { json = File.ReadAllText(PathFor(slot)); }
            catch (Exception exception)
            {
                Debug.LogWarning("[Last Reliquary] Save could not be read: " + exception.Message);
                return false;
            }
            return TryParse(json, out data);
        }
    }
}
