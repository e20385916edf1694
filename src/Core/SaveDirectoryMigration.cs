/*
 * Copies the shared save file and the numbered slot files from a sibling "unity" folder into the
 * current data folder, skipping any file already present, and leaves a marker file so the copy
 * runs only once.
 */
using System.IO;
using UnityEngine;

namespace LastReliquary.Core
{
    /// <summary>
    /// Copies the saves left in the earlier product folder into the current one, once, and
    /// never over a save already there.
    /// </summary>
    public static class SaveDirectoryMigration
    {
        private const string Marker = ".unity-saves-imported";

        public static void ImportPreviousProduct(int slotCount)
        {
            // Runs only under this exact product name; any other name skips the import.
            if (Application.productName != "The Last Reliquary") return;
            var current = Application.persistentDataPath;
            CopyOnce(Path.Combine(Directory.GetParent(current).FullName, "unity"), current, slotCount);
        }

        public static void CopyOnce(string source, string destination, int slotCount)
        {
            var marker = Path.Combine(destination, Marker);
            // The marker is written only after a copy pass, so a missing source folder leaves no
            // marker and is checked again next time.
            if (File.Exists(marker) || !Directory.Exists(source)) return;

            Directory.CreateDirectory(destination);
            CopyIfMissing(source, destination, "last-reliquary-save.json");
            for (int slot = 1; slot <= slotCount; slot++)
                CopyIfMissing(source, destination, "last-reliquary-save-" + slot + ".json");
            File.WriteAllText(marker, "Imported saves from " + source);
        }

        private static void CopyIfMissing(string source, string destination, string name)
        {
            var from = Path.Combine(source, name);
            var to = Path.Combine(destination, name);
            if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
        }
    }
}
