using System;
using System.Collections.Generic;
using LastReliquary.Rules;
using LastReliquary.World;

namespace LastReliquary.Core
{
    /// <summary>
    /// Everything that survives quitting or dying: the hero, the run seed, and the player's
    /// place in the run.
    /// </summary>
    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// v3: the floor is stored; older saves drop theirs.
        /// </summary>
        public const int CurrentVersion = 3;

        public int version = CurrentVersion;
        public Hero hero;
        public int runSeed;
        public int zone = 1;

        public bool shrineOpened;
        public bool shrineUsed;

        public int challenge;
        public MetaProgress meta;
        public List<string> pendingRelics;
        public int fellOnZone;
        public int lastShards;
        public ShopState shop;

        public string savedAt;

        public FloorState floor;
        public bool inTown;
        public TownStock townStock;

        /// <summary>Throws out what a save from before this version's rules would misreport.</summary>
        public void Normalize()
        {
            // Must run before version is overwritten below.
            if (version < 3) floor = null;
            // A zone of 0 or below becomes 1.
            zone = Math.Max(1, zone);
            if (hero != null) hero.Normalize();
            if (meta != null) meta.Normalize();
            // Once this is saved, the file reads as the current version, so these upgrades run
            // once.
            version = CurrentVersion;
        }
    }
}
