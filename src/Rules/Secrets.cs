/*
 * Decides from a run seed alone which floors hold a hidden room and which flavour hint to show
 * there. Every random choice comes from For, which builds a fresh System.Random from the seed, the
 * floor and a purpose number, so the same inputs give the same result on every call. Purpose 1
 * drives the existence roll and purpose 4 drives the hint choice.
 */
using System;

namespace LastReliquary.Rules
{
    // Secret rooms are hidden inside ORDINARY floors. Existence and hints are deterministic
    // per run seed. Secrets sit on non-boss floors, never on two floors in a row.
    public static class Secrets
    {
        public const double Chance = 0.45;

        /// <summary>Is there a hidden room on this floor? Deterministic (cascading) roll per floor >= 2.</summary>
        public static bool FloorHasSecret(int runSeed, int zone)
        {
            // Rolls every floor from 2 up to the requested one, because each answer depends on the
            // floor before it: a floor directly after a secret floor is forced to false. Zones
            // below 2 skip the loop and return false.
            bool prev = false;
            for (int z = 2; z <= zone; z++)
            {
                bool has = !prev && !Zones.IsBossFloor(z) && For(runSeed, z, 1).NextDouble() < Chance;
                if (z == zone) return has;
                prev = has;
            }
            return false;
        }

        public static System.Random For(int runSeed, int zone, int purpose)
            => new System.Random(Mix((uint)(runSeed * 31 + zone * 7919 + purpose * 104729)));

        private static int Mix(uint h)
        {
            h ^= h >> 16; h *= 0x85ebca6b;
            h ^= h >> 13; h *= 0xc2b2ae35;
            h ^= h >> 16;
            // Masking off the top bit keeps the seed non-negative.
            return (int)(h & 0x7fffffff);
        }

        private static readonly string[] RevenantHints =
        {
            "Your old bones hum. Something sacred lies sealed on this floor.",
            "The grave-cold in your marrow stirs. A relic slumbers somewhere near.",
            "You hear it beneath the stone: the faint toll of a forgotten shrine.",
        };

        private static readonly string[] PlagueboundHints =
        {
            "The rot in your veins whispers of a hidden reliquary nearby.",
            "Your curse throbs like a second heartbeat. Something sealed is calling.",
            "The air tastes of old incense and older bargains. A shrine waits here.",
        };

        private static readonly string[] NightstalkerHints =
        {
            "Your thief's instincts prickle. There's treasure hidden here.",
            "A draft where no draft should be... someone hid something on this floor.",
            "Scuffed dust, a loose stone, a glint in the dark. This floor has a secret.",
        };

        /// <summary>A vague class-flavored hint, deterministic per run seed and floor.</summary>
        public static string Hint(ClassId classId, int runSeed, int zone)
        {
            // Next(n) returns 0..n-1, so each pick stays inside its array; classes without their
            // own list get one generic line.
            switch (classId)
            {
                case ClassId.Revenant: return RevenantHints[For(runSeed, zone, 4).Next(RevenantHints.Length)];
                case ClassId.Plaguebound: return PlagueboundHints[For(runSeed, zone, 4).Next(PlagueboundHints.Length)];
                case ClassId.Nightstalker: return NightstalkerHints[For(runSeed, zone, 4).Next(NightstalkerHints.Length)];
                default: return "You sense something hidden on this floor.";
            }
        }
    }
}
