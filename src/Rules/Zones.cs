/*
 * Maps a floor number to its tier and its place in the tier. Floors 1–10 form tier 0, with floor
 * 10 as its boss floor, and floor 11 starts tier 1. Tier names wrap around after the last one, so
 * floor 71 is again a Crypt floor.
 */
using System;

namespace LastReliquary.Rules
{
    public static class Zones
    {
        public static readonly string[] TierNames = { "Crypt", "Ashen Woods", "Drowned Cathedral", "Bone Wastes", "Abyssal Depths", "Infernal Pits", "Voidscape" };
        public const int FloorsPerTier = 10;

        public static int TierIndex(int zone) { return (Math.Max(0, zone - 1) / FloorsPerTier) % TierNames.Length; }
        public static int FloorInTier(int zone) { return (zone - 1) % FloorsPerTier + 1; }
        public static string Name(int zone) { return TierNames[TierIndex(zone)] + " - Floor " + FloorInTier(zone); }
        public static bool IsBossFloor(int zone) { return zone % FloorsPerTier == 0; }
    }
}
