/*
 * Holds the fixed catalog of item affixes. Each family pairs an AffixKey with a prefix flag and an
 * ascending list of named tiers, and its constructor gives every tier a power on a linear scale. A
 * static constructor indexes the families by key, so For, IsPrefix and RollTier can look them up
 * directly. RollTier picks evenly among the tiers whose item-level threshold has been reached.
 * Move-speed keys get a value ceiling through MaxValue, and two name pools supply the adjective
 * and the per-slot noun for rare item names.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    /// <summary>
    /// One named rank within an affix family; Name and Level are fixed at construction, while Power
    /// stays at zero until the owning AffixFamily constructor fills it in.
    /// </summary>
    public sealed class AffixTier
    {
        public readonly string Name;
        public readonly int Level;     // ilvl at which this tier starts rolling
        public float Power;            // 0.6 (weakest) .. 1.5 (best), by index

        public AffixTier(string name, int level) { Name = name; Level = level; }
    }

    public sealed class AffixFamily
    {
        public readonly AffixKey Key;
        public readonly bool Prefix;
        public readonly AffixTier[] Tiers; // ascending ilvl

        public AffixFamily(AffixKey key, bool prefix, params AffixTier[] tiers)
        {
            Key = key;
            Prefix = prefix;
            Tiers = tiers;
            // Spreads power evenly from 0.6 to 1.5 by position. With 8 tiers, index 0 gets 0.6,
            // index 3 gets 0.6 + 0.9*3/7 ≈ 0.986 and index 7 gets 1.5. A single tier gets 1, so
            // the division by zero is never reached. This writes into the tier objects passed in,
            // so a tier shared between two families would keep whichever power was written last.
            for (int i = 0; i < tiers.Length; i++)
                tiers[i].Power = tiers.Length == 1 ? 1f : 0.6f + 0.9f * i / (tiers.Length - 1);
        }
    }

    public static class AffixTable
    {
        /// <summary>
        /// Shorthand that keeps the Families table compact; each call makes a fresh tier, so no two
        /// families share a tier object.
        /// </summary>
        private static AffixTier T(string name, int level) => new AffixTier(name, level);

        // Move-speed affix values are capped at 20%.
        public const int MoveSpeedCap = 20;

        /// <summary>
        /// Movement speed exists both as a prefix family and as a suffix family, under two distinct
        /// keys; Item.Label and MaxValue treat both keys alike.
        /// </summary>
        public static readonly AffixFamily[] Families =
        {
            // prefixes
            new AffixFamily(AffixKey.DamagePct, true,
                T("Jagged", 1), T("Deadly", 5), T("Vicious", 11), T("Brutal", 18),
                T("Massive", 27), T("Savage", 38), T("Merciless", 52), T("Cruel", 70)),
            new AffixFamily(AffixKey.Damage, true,
                T("Sharp", 1), T("Fine", 4), T("Warrior's", 9), T("Soldier's", 15),
                T("Knight's", 24), T("Lord's", 36), T("King's", 50), T("Master's", 68)),
            new AffixFamily(AffixKey.Armor, true,
                T("Sturdy", 1), T("Strong", 4), T("Glorious", 9), T("Blessed", 16),
                T("Saintly", 25), T("Holy", 37), T("Godly", 55)),
            new AffixFamily(AffixKey.ManaRegen, true,
                T("Lizard's", 1), T("Snake's", 5), T("Serpent's", 12), T("Drake's", 20),
                T("Dragon's", 32), T("Wyrm's", 48)),
            new AffixFamily(AffixKey.CritDamage, true,
                T("Wicked", 3), T("Grim", 10), T("Ruthless", 20), T("Bloodthirsty", 34),
                T("Executioner's", 50)),
            new AffixFamily(AffixKey.Cdr, true,
                T("Mystic", 3), T("Arcane", 12), T("Eldritch", 26), T("Timeless", 45)),
            new AffixFamily(AffixKey.XpFind, true,
                T("Novice's", 1), T("Scholar's", 8), T("Sage's", 20), T("Archon's", 40)),
            // suffixes
            new AffixFamily(AffixKey.Hp, false,
                T("of the Jackal", 1), T("of the Fox", 4), T("of the Wolf", 10),
                T("of the Tiger", 17), T("of the Mammoth", 27), T("of the Colossus", 40),
                T("of the Titan", 60)),
            new AffixFamily(AffixKey.HpPct, false,
                T("of Vigor", 3), T("of Vitality", 12), T("of Life", 25),
                T("of the Whale", 45)),
            new AffixFamily(AffixKey.AttackSpeed, false,
                T("of Readiness", 2), T("of Alacrity", 9), T("of Swiftness", 20),
                T("of Quickness", 35), T("of Haste", 55)),
            new AffixFamily(AffixKey.CritChance, false,
                T("of Accuracy", 2), T("of Precision", 10), T("of Perfection", 25),
                T("of Slaying", 45)),
            new AffixFamily(AffixKey.Dodge, false,
                T("of Evasion", 3), T("of Shadows", 12), T("of the Wraith", 26),
                T("of Phasing", 45)),
            new AffixFamily(AffixKey.Lifesteal, false,
                T("of the Leech", 4), T("of the Locust", 15), T("of the Lamprey", 30),
                T("of the Vampire", 50)),
            new AffixFamily(AffixKey.Thorns, false,
                T("of Thorns", 1), T("of Spikes", 8), T("of Razors", 18),
                T("of Swords", 32), T("of Blades", 50)),
            new AffixFamily(AffixKey.GoldFind, false,
                T("of Greed", 1), T("of Wealth", 10), T("of Avarice", 25),
                T("of Midas", 45)),
            new AffixFamily(AffixKey.MagicFind, false,
                T("of Chance", 2), T("of Fortune", 12), T("of Luck", 25),
                T("of Good Luck", 45)),
            new AffixFamily(AffixKey.MoveSpeed, true,
                T("Nimble", 1), T("Fleet", 9), T("Galloping", 20), T("Windborne", 38)),
            new AffixFamily(AffixKey.MoveSpeedSuffix, false,
                T("of Pacing", 1), T("of Striding", 10), T("of the Courier", 22),
                T("of Speed", 40)),
        };

        /// <summary>
        /// Key-to-family index built once from Families and used by every lookup below.
        /// </summary>
        private static readonly Dictionary<AffixKey, AffixFamily> byKey;

        /// <summary>
        /// Runs after the static field initializers, so Families is already filled when this loops
        /// over it.
        /// </summary>
        static AffixTable()
        {
            byKey = new Dictionary<AffixKey, AffixFamily>();
            // Indexer assignment rather than Add: a repeated key replaces the earlier family
            // instead of throwing.
            foreach (var family in Families) byKey[family.Key] = family;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a key that has no family in Families.
        /// </summary>
        public static AffixFamily For(AffixKey key) => byKey[key];

        // Move-speed affix values are capped.
        public static bool IsMoveSpeed(AffixKey key) =>
            key == AffixKey.MoveSpeed || key == AffixKey.MoveSpeedSuffix;

        /// <summary>
        /// Only the two move-speed keys have a ceiling (MoveSpeedCap, 20); every other key returns
        /// int.MaxValue, which leaves its value effectively unbounded.
        /// </summary>
        public static int MaxValue(AffixKey key) => IsMoveSpeed(key) ? MoveSpeedCap : int.MaxValue;

        public static bool IsPrefix(AffixKey key) => byKey[key].Prefix;

        // Uniform over tiers unlocked at ilvl (>= 1 always unlocked)
        public static AffixTier RollTier(AffixKey key, int ilvl)
        {
            // Relies on Tiers being in ascending Level order, because the scan below stops at the
            // first tier whose Level exceeds ilvl.
            var tiers = byKey[key].Tiers;
            // Starting at 1 keeps the first tier eligible even below its own Level; for example,
            // the level-3 CritDamage tier can roll at ilvl 1. For DamagePct at ilvl 12, the count
            // climbs past levels 5 and 11 and stops at 18, giving 3.
            int unlocked = 1;
            while (unlocked < tiers.Length && tiers[unlocked].Level <= ilvl) unlocked++;
            // Range excludes its upper bound, so with unlocked = 3 the indices 0, 1 and 2 come up
            // with equal chance; higher tiers get no extra weight.
            return tiers[GameRandom.Range(0, unlocked)];
        }

        // Rare names: adjective + noun per equipment slot.
        public static readonly string[] RareFirst =
        {
            "Beast", "Blood", "Bone", "Bramble", "Brimstone", "Corpse", "Death", "Dire",
            "Doom", "Dread", "Eagle", "Gale", "Ghoul", "Grim", "Hailstone", "Havoc",
            "Pain", "Plague", "Raven", "Rune", "Shadow", "Skull", "Soul", "Spirit",
            "Storm", "Viper", "Wraith", "Wrath", "Chaos", "Ash",
        };

        /// <summary>
        /// Noun pool per slot; indexing with a slot that has no entry throws. Some nouns appear
        /// under more than one slot, such as Idol, Coil and Eye.
        /// </summary>
        public static readonly Dictionary<Slot, string[]> RareSecond =
            new Dictionary<Slot, string[]>
            {
                { Slot.Weapon, new[] { "Bite", "Song", "Edge", "Fang", "Gnash", "Razor", "Scalpel",
                    "Sever", "Spike", "Thirst", "Wound", "Mangler", "Splitter" } },
                { Slot.Armor, new[] { "Carapace", "Cloak", "Coat", "Hide", "Jack", "Pelt",
                    "Shroud", "Suit", "Wrap", "Mantle" } },
                { Slot.Trinket, new[] { "Charm", "Bauble", "Token", "Fetish", "Totem", "Ward",
                    "Idol", "Eye" } },
                { Slot.Relic, new[] { "Reliquary", "Shard", "Sigil", "Tome", "Ember", "Relic",
                    "Remnant", "Idol" } },
                { Slot.Helmet, new[] { "Brow", "Casque", "Circlet", "Cowl", "Crest", "Visage",
                    "Veil", "Horn", "Hood" } },
                { Slot.Boots, new[] { "Blazer", "Nails", "Slippers", "Spur", "Stalker", "Track",
                    "Trample", "Tread", "Walk", "March" } },
                { Slot.Gloves, new[] { "Claw", "Clutches", "Fist", "Grasp", "Grip", "Hand", "Hold",
                    "Knuckle", "Shank", "Touch" } },
                { Slot.Belt, new[] { "Buckle", "Chain", "Clasp", "Coil", "Fringe", "Girdle",
                    "Lash", "Lock", "Strap", "Winding" } },
                { Slot.Amulet, new[] { "Beads", "Collar", "Gorget", "Heart", "Noose", "Scarab",
                    "Talisman", "Torc", "Wheel" } },
                { Slot.Ring, new[] { "Band", "Circle", "Coil", "Eye", "Finger", "Loop", "Nail",
                    "Spiral", "Turn", "Whorl" } },
            };
    }
}
