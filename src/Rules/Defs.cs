/*
 * Generates random equipment and holds the rule tables for rarity, between-run progress, pacts and
 * perks. ItemRoller.Roll picks a rarity through Rarities.Roll for the item level and rolls base
 * damage or armor. It then draws shuffled prefixes and suffixes from the slot's affix pool and
 * names the result. MetaProgress stores soul shards, perk ranks and relic levels, and its Apply
 * folds bought perks and equipped relics into a PactMods, the same bonus object that Pacts.Combine
 * fills from sworn pact ids. Rarities computes its per-tier tables once in its static constructor,
 * and every later lookup reads those arrays.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    public static class ItemRoller
    {
        /// <summary>
        /// Each slot's possible affixes. Roll splits them with AffixTable.IsPrefix, so a slot with
        /// few prefix keys caps how many prefixes its items can carry, whatever the rarity.
        /// </summary>
        private static readonly Dictionary<Slot, AffixKey[]> slotAffixPool = new Dictionary<Slot, AffixKey[]>
        {
            { Slot.Weapon, new[] { AffixKey.Damage, AffixKey.DamagePct, AffixKey.AttackSpeed, AffixKey.CritChance, AffixKey.CritDamage, AffixKey.Lifesteal } },
            { Slot.Armor, new[] { AffixKey.Hp, AffixKey.HpPct, AffixKey.Dodge, AffixKey.Armor, AffixKey.Thorns, AffixKey.ManaRegen } },
            { Slot.Trinket, new[] { AffixKey.CritChance, AffixKey.CritDamage, AffixKey.GoldFind, AffixKey.AttackSpeed, AffixKey.MagicFind, AffixKey.XpFind } },
            { Slot.Relic, new[] { AffixKey.DamagePct, AffixKey.HpPct, AffixKey.GoldFind, AffixKey.CritDamage, AffixKey.XpFind } },
            { Slot.Helmet, new[] { AffixKey.Hp, AffixKey.Armor, AffixKey.Cdr, AffixKey.ManaRegen, AffixKey.MagicFind } },
            { Slot.Boots, new[] { AffixKey.Dodge, AffixKey.AttackSpeed, AffixKey.HpPct, AffixKey.Thorns, AffixKey.Armor, AffixKey.Cdr, AffixKey.MoveSpeed, AffixKey.MoveSpeedSuffix } },
            { Slot.Gloves, new[] { AffixKey.CritChance, AffixKey.AttackSpeed, AffixKey.Damage, AffixKey.Lifesteal, AffixKey.CritDamage } },
            { Slot.Belt, new[] { AffixKey.Hp, AffixKey.HpPct, AffixKey.Armor, AffixKey.ManaRegen, AffixKey.Thorns } },
            { Slot.Amulet, new[] { AffixKey.DamagePct, AffixKey.CritDamage, AffixKey.MagicFind, AffixKey.XpFind, AffixKey.ManaRegen, AffixKey.HpPct } },
            { Slot.Ring, new[] { AffixKey.CritChance, AffixKey.CritDamage, AffixKey.DamagePct, AffixKey.GoldFind, AffixKey.Lifesteal, AffixKey.XpFind } },
        };

        /// <summary>
        /// Base names are ordered by rarity index. NameFor falls back to the last name when a list
        /// is shorter than the tier count, so a Helmet of rarity 9 reads index 6, "Halo of Aeons".
        /// </summary>
        private static readonly Dictionary<Slot, string[]> slotNames = new Dictionary<Slot, string[]>
        {
            { Slot.Weapon, new[] { "Rusted Blade", "Bone Cleaver", "Shadow Edge", "Black Halberd", "Soulreaver", "Worldsplitter", "Starforge", "Endbringer" } },
            { Slot.Armor, new[] { "Tattered Cloak", "Iron Plate", "Wraith Mail", "Crypt Shroud", "Soul Aegis", "Bulwark of Ages", "Voidwoven Plate", "Aegis Eternal" } },
            { Slot.Trinket, new[] { "Skull Ring", "Ash Pendant", "Bloodthorn", "Eye of Dread", "Heart of Night", "Sigil of Dawn", "Cosmic Locket", "Omen Eternal" } },
            { Slot.Relic, new[] { "Cracked Idol", "Dim Lantern", "Bone Charm", "Pale Sigil", "Tenebrous Orb", "Astral Tome", "Worldroot Seed", "Genesis Stone" } },
            { Slot.Helmet, new[] { "Tin Cap", "Iron Helm", "Wraith Hood", "Crown of Mire", "Sovereign Helm", "Diadem of Stars", "Halo of Aeons" } },
            { Slot.Boots, new[] { "Worn Boots", "Iron Greaves", "Wraith Sandals", "Stormstride", "Skywalkers", "Treads of the Comet" } },
            { Slot.Gloves, new[] { "Cloth Wraps", "Iron Gauntlets", "Wraithgrips", "Bonefist", "Hand of Fate", "Talons of the Void" } },
            { Slot.Belt, new[] { "Rope Sash", "Iron Belt", "Wraithcord", "Sash of Embers", "Cinch of Eons", "Girdle of Worlds" } },
            { Slot.Amulet, new[] { "Twine Charm", "Silver Pendant", "Wraith Locket", "Necklace of Dread", "Heart of Stars", "Eye of Eternity" } },
            { Slot.Ring, new[] { "Tin Band", "Silver Ring", "Wraith Loop", "Sigil Ring", "Signet of Kings", "Halo Band" } },
        };

        public static Slot RandomSlot()
        {
            // uniform among the ten equippable slots
            return (Slot)GameRandom.Range(0, Item.SlotCount);
        }

        /// <summary>
        /// Rarity indexes up to this value (Common and Superior) count as magic: at most one prefix
        /// and one suffix, base stats without rarity scaling, and a name built from affix names.
        /// </summary>
        private const int MagicMaxRarity = 1; // Superior
        /// <summary>
        /// Per-side limit for Rare and better items; with at most six affixes this still allows a
        /// three-and-three split.
        /// </summary>
        private const int MaxPrefixesOrSuffixes = 3;

        /// <summary>
        /// A negative forcedMinRarity means no floor. Rarity must be final before NameFor,
        /// RollBaseStats and the affix loop read it.
        /// </summary>
        public static Item Roll(Slot slot, int ilvl, int forcedMinRarity = -1)
        {
            // The item level doubles as the zone number for the rarity roll, so deeper item levels
            // unlock higher tiers.
            int rarity = Rarities.Roll(ilvl);
            // The requested floor cannot exceed the zone's highest tier: asking for rarity 5 at
            // ilvl 10 (zone maximum 3, Epic) lifts a rolled Common only to Epic, and a roll
            // already above the floor is kept.
            if (forcedMinRarity >= 0) { int floor = Math.Min(forcedMinRarity, Rarities.MaxForZone(ilvl)); if (floor > rarity) rarity = floor; }
            // Accessories are raised to at least Rare after the floor, even past the zone maximum,
            // so at ilvl 1 (maximum Superior) an accessory still comes out Rare.
            if (Item.IsAccessory(slot) && rarity < Rarities.Rare) { rarity = Rarities.Rare; }

            Item item = new Item
            {
                id = Guid.NewGuid().ToString("N"),
                slot = slot,
                rarity = rarity,
                ilvl = ilvl,
                baseName = NameFor(slot, rarity),
            };

            // Must run after rarity is set, because scaling and variance read item.rarity.
            RollBaseStats(item);

            // split affix pool into prefixes and suffixes
            AffixKey[] pool = slotAffixPool[slot];
            List<AffixKey> prefixPool = new List<AffixKey>();
            List<AffixKey> suffixPool = new List<AffixKey>();
            foreach (AffixKey k in pool)
            {
                (AffixTable.IsPrefix(k) ? prefixPool : suffixPool).Add(k);
            }
            // Both lists are shuffled and then consumed from the front, which gives random affixes
            // with no key repeated on one item.
            Shuffle(prefixPool);
            Shuffle(suffixPool);

            bool magic = rarity <= MagicMaxRarity;
            // Common never gets affixes, although the table gives it a count of one. Superior gets
            // two, Rare three, Epic four, Legendary five, and higher tiers five or six.
            int affixCount = rarity == Rarities.Common ? 0 : Rarities.AffixCount(rarity);
            int maxPerSide = magic ? 1 : MaxPrefixesOrSuffixes;
            int prefixesUsed = 0;
            int suffixesUsed = 0;
            for (int i = 0; i < affixCount; i++)
            {
                // A side stays open while it is under its per-side cap and its shuffled pool still
                // has unused keys.
                bool canPrefix = prefixesUsed < maxPerSide && prefixesUsed < prefixPool.Count;
                bool canSuffix = suffixesUsed < maxPerSide && suffixesUsed < suffixPool.Count;
                // Once both sides are closed the item keeps fewer affixes than affixCount.
                if (!canPrefix && !canSuffix) break;
                // When only one side is open it is used. A magic item with exactly two affixes
                // takes its prefix first and its suffix second, giving one of each when both pools
                // allow; otherwise each affix is a coin flip.
                bool usePrefix = canPrefix && (!canSuffix || (magic && affixCount == 2 ? i == 0 : GameRandom.Value() < 0.5f));
                AffixKey key = usePrefix ? prefixPool[prefixesUsed++] : suffixPool[suffixesUsed++];
                AffixTier tier = AffixTable.RollTier(key, ilvl);
                // The base roll is scaled by the tier's power and rounded, then kept between 1 and
                // the key's maximum: a base of 20 with power 1.5 gives 30 unless
                // AffixTable.MaxValue is lower.
                int value = Math.Min(AffixTable.MaxValue(key), Math.Max(1, GameRandom.Round(RollAffixValue(key, ilvl, rarity) * tier.Power)));
                item.affixes.Add(new Affix(key, value, tier.Name, usePrefix));
            }
            // Moves prefixes ahead of suffixes; two affixes on the same side compare as equal.
            item.affixes.Sort((x, y) => x.prefix == y.prefix ? 0 : (x.prefix ? -1 : 1));
            // Magic items are named from their affixes around the base name, while rarer items get
            // a random two-part name that ignores the base name.
            item.name = magic ? MagicName(item) : RareName(slot);
            return item;
        }

        private static void RollBaseStats(Item item)
        {
            // Magic items get no rarity bonus. From Rare on, each tier adds 12%, capped at index
            // 7: Rare gives 1.24, and Primal and above give 1.84.
            float scaling = item.rarity <= MagicMaxRarity ? 1f : 1f + 0.12f * Math.Min(item.rarity, 7);
            // Superior alone gets 1.15 plus up to 0.15, above the 0.9 plus up to 0.2 that every
            // other rarity uses, so Superior base stats come out above Common ones.
            float variance = item.rarity == MagicMaxRarity ? 1.15f + GameRandom.Value() * 0.15f : 0.9f + GameRandom.Value() * 0.2f;
            if (item.slot == Slot.Weapon)
            {
                // A Rare weapon at ilvl 10 with variance 1.0 gets (3 + 12) × 1.24 = 18.6, rounded
                // to about 19 and never below 1.
                item.baseDamage = Math.Max(1, GameRandom.Round((3f + item.ilvl * 1.2f) * scaling * variance));
            }
            else if (Item.IsArmorPiece(item.slot))
            {
                float share = ArmorShare(item.slot);
                // Armor has the same shape with a per-slot share: a Rare helmet at ilvl 10 with
                // variance 1.0 gets (4 + 20) × 0.6 × 1.24 ≈ 17.9. Slots that are neither a weapon
                // nor an armor piece get no base stat.
                item.baseArmor = Math.Max(1, GameRandom.Round((4f + item.ilvl * 2.0f) * share * scaling * variance));
            }
        }

        // Armor is split across worn pieces.
        private static float ArmorShare(Slot slot)
        {
            // Reached only for slots Item.IsArmorPiece accepts; any slot not listed takes the 0.4
            // default.
            switch (slot)
            {
                case Slot.Armor: return 1f;
                case Slot.Helmet: return 0.6f;
                case Slot.Boots: return 0.5f;
                default: return 0.4f; // belt/gloves
            }
        }

        private static string MagicName(Item item)
        {
            string prefix = null;
            string suffix = null;
            foreach (Affix affix in item.affixes)
            {
                // Only the first prefix and the first suffix give the name. With one of each it
                // reads prefix, base, suffix, and a missing side simply drops its word.
                if (affix.prefix && prefix == null) prefix = affix.name;
                else if (!affix.prefix && suffix == null) suffix = affix.name;
            }
            return (prefix != null ? prefix + " " : "") + item.baseName + (suffix != null ? " " + suffix : "");
        }

        private static string RareName(Slot slot)
        {
            string[] second = AffixTable.RareSecond[slot];
            // Takes one word from the shared first list and one from the slot's own second list;
            // RareSecond needs an entry for every slot passed in.
            string first = AffixTable.RareFirst[GameRandom.Range(0, AffixTable.RareFirst.Length)];
            return first + " " + second[GameRandom.Range(0, second.Length)];
        }

        private static string NameFor(Slot slot, int rarity)
        {
            string[] names = slotNames[slot];
            int idx = rarity <= MagicMaxRarity ? 0 : rarity;
            return names[Math.Min(names.Length - 1, idx)];
        }

        private static int RollAffixValue(AffixKey key, int ilvl, int rarity)
        {
            // Flat stats (Damage, Hp, Armor, Thorns) scale with item level times the rarity
            // multiplier. Percentage-style stats scale with the rarity multiplier alone.
            float rarityScale = Rarities.ValueMult(rarity);
            float baseScale = ilvl * rarityScale;
            float roll = GameRandom.Value();
            switch (key)
            {
                // At ilvl 10 and Rare (multiplier 2), baseScale is 20, and a roll of 0.5 gives 20
                // × 1.0 = 20. The roll spans 80% to 120%.
                case AffixKey.Damage: return GameRandom.Round(baseScale * (0.8f + roll * 0.4f));
                case AffixKey.DamagePct: return GameRandom.Round((2f + roll * 4f) * rarityScale);
                case AffixKey.AttackSpeed: return GameRandom.Round((2f + roll * 4f) * rarityScale);
                // A Rare item with a roll of 0.5 gets (1 + 1.5) × 2 = 5.
                case AffixKey.CritChance: return GameRandom.Round((1f + roll * 3f) * rarityScale);
                case AffixKey.CritDamage: return GameRandom.Round((5f + roll * 10f) * rarityScale);
                case AffixKey.Dodge: return GameRandom.Round((1f + roll * 2f) * rarityScale);
                case AffixKey.Hp: return GameRandom.Round(baseScale * 4f * (0.8f + roll * 0.4f));
                case AffixKey.HpPct: return GameRandom.Round((3f + roll * 5f) * rarityScale);
                case AffixKey.GoldFind: return GameRandom.Round((5f + roll * 10f) * rarityScale);
                case AffixKey.Armor: return GameRandom.Round(baseScale * 2f * (0.8f + roll * 0.4f));
                // From here down, keys never return below 1 even when rounding gives 0. Keys above
                // can return 0 at low levels, and Roll then lifts the final value to 1 after
                // applying tier power.
                case AffixKey.Lifesteal: return Math.Max(1, GameRandom.Round((1 + roll * 2) * rarityScale));
                case AffixKey.Thorns: return Math.Max(1, GameRandom.Round(baseScale * 0.5f * (0.8f + roll * 0.4f)));
                case AffixKey.Cdr: return Math.Max(1, GameRandom.Round((2 + roll * 3) * rarityScale));
                case AffixKey.ManaRegen: return Math.Max(1, GameRandom.Round((1 + roll * 2) * rarityScale));
                case AffixKey.XpFind: return Math.Max(1, GameRandom.Round((3 + roll * 6) * rarityScale));
                case AffixKey.MagicFind: return Math.Max(1, GameRandom.Round((2 + roll * 5) * rarityScale));
                case AffixKey.MoveSpeed:
                // Both move-speed keys share one formula.
                case AffixKey.MoveSpeedSuffix: return Math.Max(1, GameRandom.Round((2 + roll * 3) * rarityScale));
                // Keys not listed roll a flat 1 before tier power is applied.
                default: return 1;
            }
        }

        private static void Shuffle<T>(IList<T> list)
        {
            // Walks from the end, swapping each position with one drawn up to i + 1, the
            // Fisher–Yates pattern; lists of zero or one element are left unchanged.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = GameRandom.Range(0, i + 1);
                T t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }
    }

    /// <summary>
    /// Rarity tiers are indexes into Names, 25 in all; only Common through Epic have named
    /// constants, and every per-tier table is sized from Names.Length.
    /// </summary>
    public static class Rarities
    {
        public static readonly string[] Names =
        {
            "common", "superior", "rare", "epic",
            "legendary", "mythic", "ancient", "primal", "eternal", "celestial",
            "astral", "cosmic", "void", "abyssal", "infernal", "divine", "transcendent", "ethereal", "radiant", "phantasmal", "spectral", "godly", "titan", "omega", "absolute",
        };

        public const int Common = 0;
        public const int Superior = 1;
        public const int Rare = 2;
        public const int Epic = 3;

        private static readonly float[] weights;
        private static readonly int[] affixCounts;
        private static readonly float[] valueMults;
        private static readonly int[] minZones;

        static Rarities()
        {
            weights = new float[Names.Length];
            affixCounts = new int[Names.Length];
            valueMults = new float[Names.Length];
            minZones = new int[Names.Length];
            // The first five tiers use these hand-set weights and value multipliers; from index 5
            // the tables follow formulas.
            float[] early = { 60, 25, 10, 4, 1 };
            float[] valueBase = { 1f, 1.4f, 2f, 3f, 4.5f };
            for (int i = 0; i < Names.Length; i++)
            {
                // From index 5, each tier's weight is 1 / 2.2^(i − 4): about 0.45 for index 5 and
                // 0.21 for index 6, and deep enough tiers sit on the 0.0001 floor.
                weights[i] = i < 5 ? early[i] : Math.Max(0.0001f, 1f / (float)Math.Pow(2.2, i - 4));
                // Indexes 0–4 get 1–5 affixes. From index 5 the count stays at 5 until index 8,
                // where (8 − 4) / 4 makes it 6, the cap.
                affixCounts[i] = i < 5 ? i + 1 : Math.Min(6, 5 + ((i - 4) / 4));
                // Index 5 gives 4.5 × 1.35 = 6.075 and index 6 about 8.2, each tier adding 35%.
                valueMults[i] = i < 5 ? valueBase[i] : 4.5f * (float)Math.Pow(1.35, i - 4);
                // Minimum zones: Common and Superior 1, Rare 4, Epic 8, Legendary 14, and later
                // tiers 14 + 6 × (i − 4)^1.7, so index 5 opens at zone 20 and index 6 at about 33.
                if (i <= 1) minZones[i] = 1; else if (i == 2) minZones[i] = 4; else if (i == 3) minZones[i] = 8; else if (i == 4) minZones[i] = 14; else minZones[i] = GameRandom.Round(14 + Math.Pow(i - 4, 1.7) * 6);
            }
        }

        public static int Count { get { return Names.Length; } }
        /// <summary>
        /// Out-of-range indexes are clamped rather than throwing, so −1 reads Common and 99 reads
        /// the last tier.
        /// </summary>
        public static string Name(int index) { return Names[Clamp(index)]; }
        public static int AffixCount(int index) { return affixCounts[Clamp(index)]; }
        public static float ValueMult(int index) { return valueMults[Clamp(index)]; }

        public static int MinZone(int index) { return minZones[Clamp(index)]; }
        /// <summary>
        /// Scans down for the highest tier whose minimum zone is reached; a zone below 1 matches
        /// nothing and falls through to 0.
        /// </summary>
        public static int MaxForZone(int zone) { for (int i = Names.Length - 1; i >= 0; i--) if (zone >= minZones[i]) return i; return 0; }

        // Roll a rarity for the zone; tiers above the zone's maximum are never rolled.
        public static int Roll(int zone)
        {
            int maxIndex = MaxForZone(zone);
            float[] w = new float[maxIndex + 1];
            float total = 0f;
            // At zone 10 the maximum is Epic. Common falls from 60 to 55.5 (9 zones past, 4.5
            // off), Superior rises to 28.6, Rare to 14.8 and Epic to 6.4, for a total of 105.3, so
            // Common comes up about 53% of the time.
            for (int i = 0; i <= maxIndex; i++)
            {
                float weight = weights[i];
                int zonesPast = Math.Max(0, zone - minZones[i]);
                // common loses weight and better tiers gain weight the further the zone is past their minimum.
                float adjustment = i == 0 ? -Math.Min(weight * .5f, zonesPast * .5f) : zonesPast * (Math.Min(i, 5) * .4f);
                // The floor keeps every allowed tier above zero after adjustment.
                w[i] = Math.Max(0.0001f, weight + adjustment);
                total += w[i];
            }
            // Subtracts weights in order until pick is used up: with the zone 10 total, a pick of
            // 60 passes Common's 55.5 and lands on Superior.
            float pick = GameRandom.Value() * total;
            for (int i = 0; i <= maxIndex; i++)
            {
                pick -= w[i];
                if (pick <= 0f) return i;
            }
            // Reached only if float rounding leaves pick above zero after the last tier.
            return Common;
        }

        private static int Clamp(int index)
        {
            return Math.Max(0, Math.Min(Names.Length - 1, index));
        }
    }

    /// <summary>
    /// Progress kept between runs. Perk ranks and relic levels are stored as id/value lists, read
    /// and written only through the Get and Set helpers below.
    /// </summary>
    [Serializable]
    public class MetaProgress
    {
        public int soulShards;
        public List<Rank> perkRanks = new List<Rank>();
        public List<Rank> relicLevels = new List<Rank>();
        public List<string> equippedRelics = new List<string>();
        public int highestZone = 1;
        public int totalRuns;
        public int totalKills;

        /// <summary>
        /// Call after loading: null lists are replaced, equipped ids with no relic level are
        /// dropped, and highestZone is raised to at least 1. Equipped relics beyond the slot count
        /// are not trimmed here; Apply skips them.
        /// </summary>
        public void Normalize()
        {
            if (perkRanks == null) perkRanks = new List<Rank>();
            if (relicLevels == null) relicLevels = new List<Rank>();
            if (equippedRelics == null) equippedRelics = new List<string>();
            equippedRelics.RemoveAll(id => RelicLevel(id) <= 0);
            highestZone = Math.Max(1, highestZone);
        }

        [Serializable]
        public class Rank
        {
            public string id;
            public int value;
        }

        public static int ShardsFor(int zone, int kills)
        {
            // Zone 5 with 40 kills gives 5^1.6 ≈ 13.1 plus 2 = 15.1, floored to 15 shards.
            return (int)Math.Floor(Math.Pow(zone, 1.6) + kills / 20.0);
        }

        public int PerkRank(string id)
        {
            return Get(perkRanks, id);
        }

        public int RelicLevel(string id)
        {
            return Get(relicLevels, id);
        }

        public bool Owns(string id)
        {
            return RelicLevel(id) > 0;
        }

        public bool IsEquipped(string id)
        {
            return equippedRelics.Contains(id);
        }

        public sealed class Info
        {
            public int ExtraRelicSlots;
            public int StartingGold;
        }

        /// <summary>
        /// Runs every bought perk against a throwaway PactMods only to collect the Info totals;
        /// each read of RelicSlots or StartingGold repeats this whole pass.
        /// </summary>
        public Info Perks()
        {
            Info info = new Info();
            PactMods mods = new PactMods();
            foreach (PerkDef def in LastReliquary.Rules.Perks.All)
            {
                int rank = PerkRank(def.Id);
                if (rank > 0) def.Apply(rank, mods, info);
            }
            return info;
        }

        public int RelicSlots => 1 + Perks().ExtraRelicSlots;
        public int StartingGold => Perks().StartingGold;

        /// <summary>
        /// Runs the same perk pass as Perks but into the caller's mods, then applies equipped
        /// relics in list order up to the slot count it just computed. Unknown relic ids are
        /// skipped, and the level passed to a relic is at least 1.
        /// </summary>
        public void Apply(PactMods mods)
        {
            Info info = new Info();
            foreach (PerkDef def in LastReliquary.Rules.Perks.All)
            {
                int rank = PerkRank(def.Id);
                if (rank <= 0) continue;
                def.Apply(rank, mods, info);
            }
            int count = 1 + info.ExtraRelicSlots;
            for (int i = 0; i < equippedRelics.Count && i < count; i++)
            {
                RelicDef relic = Relics.Get(equippedRelics[i]);
                if (relic != null) relic.Apply(mods, Math.Max(1, RelicLevel(relic.Id)));
            }
        }

        /// <summary>
        /// Draws up to three distinct relic ids, removing each pick from a copy of Relics.All; with
        /// fewer relics the array is shorter.
        /// </summary>
        public static string[] OfferRelics(System.Random rng)
        {
            List<RelicDef> pool = new List<RelicDef>(Relics.All);
            string[] picks = new string[Math.Min(3, pool.Count)];
            for (int i = 0; i < picks.Length; i++)
            {
                int index = rng.Next(pool.Count);
                picks[i] = pool[index].Id;
                pool.RemoveAt(index);
            }
            return picks;
        }

        /// <summary>
        /// Each pick raises the relic's level by one, so the first pick owns it at level 1. It is
        /// equipped only if not already equipped and a slot is free; unknown ids change nothing.
        /// </summary>
        public void PickRelic(string id)
        {
            if (Relics.Get(id) == null) return;
            Set(relicLevels, id, RelicLevel(id) + 1);
            if (!IsEquipped(id) && equippedRelics.Count < RelicSlots) equippedRelics.Add(id);
        }

        public bool CanBuyPerk(string id)
        {
            PerkDef def = LastReliquary.Rules.Perks.Get(id);
            if (def == null) return false;
            int rank = PerkRank(id);
            if (rank >= def.MaxRank) return false;
            // Cost depends on the current rank: Eternal Wrath costs 2 at rank 0 and ceil(2 ×
            // 1.4^3) = 6 at rank 3.
            return soulShards >= def.Cost(rank);
        }

        public bool BuyPerk(string id)
        {
            if (!CanBuyPerk(id)) return false;
            PerkDef def = LastReliquary.Rules.Perks.Get(id);
            int rank = PerkRank(id);
            // Rank is read before shards are spent, so the charge matches the price CanBuyPerk
            // checked.
            soulShards -= def.Cost(rank);
            Set(perkRanks, id, rank + 1);
            return true;
        }

        public bool ToggleRelic(string id)
        {
            // Unequipping always succeeds. Equipping needs ownership and a free slot, and returns
            // false otherwise.
            if (IsEquipped(id)) { equippedRelics.Remove(id); return true; }
            if (!Owns(id) || equippedRelics.Count >= RelicSlots) return false;
            equippedRelics.Add(id);
            return true;
        }

        private static int Get(List<Rank> list, string id)
        {
            foreach (Rank rank in list)
            {
                // Linear search by id; a missing id reads as 0, which callers treat as not bought
                // or not owned.
                if (rank.id == id) return rank.value;
            }
            return 0;
        }

        private static void Set(List<Rank> list, string id, int value)
        {
            foreach (Rank rank in list)
            {
                if (rank.id == id) { rank.value = value; return; }
            }
            // Appends when the id is absent, so ids stay unique as long as the lists change only
            // through Set.
            list.Add(new Rank { id = id, value = value });
        }
    }

    // Per-run bonus multipliers assembled from pacts, perks and relics.
    public sealed class PactMods
    {
        /// <summary>
        /// Multipliers start at 1 and additive fields at 0, so an empty PactMods changes nothing.
        /// Pacts, perks and relics multiply into the Mult fields, so stacked effects compound.
        /// </summary>
        public float DamageMult = 1f;
        public float HpMult = 1f;
        public float ManaMult = 1f;
        public float AttackSpeedMult = 1f;
        public float ArmorMult = 1f;
        public float IncomingDamageMult = 1f;
        public float CritChanceAdd;
        public float CritDamageAdd;
        public float CritDamageMult = 1f;
        public float DodgeAdd;
        public float GoldMult = 1f;
        public float GoldPct;
        public float XpPct;
        public float MagicFindPct;
        public bool NoMapRegen;
        public bool ManaFree;
        public float EveryNthHitMult = 1f;
        public int EveryNthHit;
    }

    public sealed class PactDef
    {
        public string Id;
        public string Name;
        public string Boon;
        public string Bane;
        public Action<PactMods> Apply;
    }

    public static class Pacts
    {
        public static readonly PactDef[] All =
        {
            new PactDef { Id = "blood", Name = "Blood Pact", Boon = "+40% damage", Bane = "-25% max HP", Apply = m => { m.DamageMult *= 1.4f; m.HpMult *= 0.75f; } },
            new PactDef { Id = "titan", Name = "Titan's Heart", Boon = "+50% max HP", Bane = "-20% damage", Apply = m => { m.HpMult *= 1.5f; m.DamageMult *= 0.8f; } },
            new PactDef { Id = "iron", Name = "Iron Oath", Boon = "+60% armor", Bane = "-20% attack speed", Apply = m => { m.ArmorMult *= 1.6f; m.AttackSpeedMult *= 0.8f; } },
            new PactDef { Id = "haste", Name = "Tome of Haste", Boon = "+30% attack speed", Bane = "-30% max mana", Apply = m => { m.AttackSpeedMult *= 1.3f; m.ManaMult *= 0.7f; } },
            new PactDef { Id = "glass", Name = "Glass Fang", Boon = "+15% crit chance, +50% crit damage", Bane = "-20% max HP", Apply = m => { m.CritChanceAdd += 0.15f; m.CritDamageAdd += 0.5f; m.HpMult *= 0.8f; } },
            new PactDef { Id = "gambler", Name = "Gambler's Coin", Boon = "+100% gold found", Bane = "Enemies deal +15% damage", Apply = m => { m.GoldPct += 100f; m.IncomingDamageMult *= 1.15f; } },
            new PactDef { Id = "lich", Name = "Lich's Bargain", Boon = "+50% XP gained", Bane = "No HP regeneration while exploring", Apply = m => { m.XpPct += 50f; m.NoMapRegen = true; } },
            new PactDef { Id = "hunger", Name = "Relic Hunger", Boon = "+75% magic find", Bane = "-15% damage", Apply = m => { m.MagicFindPct += 75f; m.DamageMult *= 0.85f; } },
            new PactDef { Id = "veil", Name = "Shadow Veil", Boon = "+12% dodge", Bane = "-30% armor", Apply = m => { m.DodgeAdd += 0.12f; m.ArmorMult *= 0.7f; } },
        };

        /// <summary>
        /// Null or unknown ids return null.
        /// </summary>
        public static PactDef Get(string id)
        {
            return id != null && byId.TryGetValue(id, out PactDef def) ? def : null;
        }

        public static PactMods Combine(IEnumerable<string> ids)
        {
            PactMods mods = new PactMods();
            // A null list yields neutral mods. Unknown ids are skipped, and a repeated id applies
            // twice: Blood Pact twice gives DamageMult 1.4 × 1.4 = 1.96.
            if (ids == null) return mods;
            foreach (string id in ids)
            {
                PactDef def = Get(id);
                if (def != null) def.Apply(mods);
            }
            return mods;
        }

        /// <summary>
        /// Returns two different pacts, preferring ones not yet sworn. When fewer than two remain
        /// unsworn the full list is used, so a sworn pact can be offered again.
        /// </summary>
        public static PactDef[] Offer(Random rng, ICollection<string> sworn)
        {
            List<PactDef> pool = new List<PactDef>();
            foreach (PactDef p in All)
            {
                if (sworn == null || !sworn.Contains(p.Id)) pool.Add(p);
            }
            if (pool.Count < 2) pool = new List<PactDef>(All);
            int a = rng.Next(pool.Count);
            // b is drawn from one fewer choice and shifted past a, which keeps the pair distinct
            // without retrying: with five pacts and a = 2, a draw of 2 or 3 for b becomes 3 or 4.
            int b = rng.Next(pool.Count - 1);
            if (b >= a) b++;
            return new[] { pool[a], pool[b] };
        }

        private static Dictionary<string, PactDef> BuildIndex()
        {
            Dictionary<string, PactDef> index = new Dictionary<string, PactDef>();
            foreach (PactDef def in All) index[def.Id] = def;
            return index;
        }
        /// <summary>
        /// Static initializers run in textual order, so this index must stay below All; placed
        /// above it, BuildIndex would iterate a null array.
        /// </summary>
        private static readonly Dictionary<string, PactDef> byId = BuildIndex();
    }

    public sealed class PerkDef
    {
        public string Id;
        public string Name;
        public string Description;
        public int MaxRank;
        /// <summary>
        /// Cost takes the current rank and returns the price of the next rank. Apply receives the
        /// rank and may change the mods, the Info totals, or both.
        /// </summary>
        public Func<int, int> Cost;
        public Action<int, PactMods, MetaProgress.Info> Apply;
    }

    public static class Perks
    {
        /// <summary>
        /// Relic Vault costs 10, 20, 40 and 80 shards for its four ranks. Hoard and Relic Vault
        /// write to Info rather than to the mods.
        /// </summary>
        public static readonly PerkDef[] All =
        {
            new PerkDef { Id = "wrath", Name = "Eternal Wrath", Description = "+10% damage per rank.", MaxRank = 20, Cost = r => Ceil(2 * Math.Pow(1.4, r)), Apply = (r, m, i) => m.DamageMult *= 1f + 0.1f * r },
            new PerkDef { Id = "swift", Name = "Swift Spirit", Description = "+5% attack speed per rank.", MaxRank = 10, Cost = r => Ceil(3 * Math.Pow(1.5, r)), Apply = (r, m, i) => m.AttackSpeedMult *= 1f + 0.05f * r },
            new PerkDef { Id = "ironSoul", Name = "Iron Soul", Description = "+15% max HP per rank.", MaxRank = 15, Cost = r => Ceil(2 * Math.Pow(1.4, r)), Apply = (r, m, i) => m.HpMult *= 1f + 0.15f * r },
            new PerkDef { Id = "luck", Name = "Cursed Luck", Description = "+2% crit chance per rank.", MaxRank = 15, Cost = r => Ceil(3 * Math.Pow(1.5, r)), Apply = (r, m, i) => m.CritChanceAdd += 0.02f * r },
            new PerkDef { Id = "greed", Name = "Greed", Description = "+20% gold per rank.", MaxRank = 10, Cost = r => Ceil(2 * Math.Pow(1.45, r)), Apply = (r, m, i) => m.GoldMult *= 1f + 0.2f * r },
            new PerkDef { Id = "hoard", Name = "Hoard", Description = "+250 starting gold per rank.", MaxRank = 10, Cost = r => Ceil(2 * Math.Pow(1.4, r)), Apply = (r, m, i) => i.StartingGold += 250 * r },
            new PerkDef { Id = "relicSlot", Name = "Relic Vault", Description = "+1 equipped relic slot per rank.", MaxRank = 4, Cost = r => Ceil(10 * Math.Pow(2, r)), Apply = (r, m, i) => i.ExtraRelicSlots += r },
        };

        /// <summary>
        /// Rounds up, so a cost of 5.49 charges 6.
        /// </summary>
        private static int Ceil(double v) { return (int)Math.Ceiling(v); }

        public static PerkDef Get(string id)
        {
            // Linear search; a null id matches no definition.
            foreach (PerkDef def in All) if (def.Id == id) return def;
            return null;
        }
    }

    public sealed class RelicDef
    {
        public string Id;
        public string Name;
        public Func<int, string> Describe;
        /// <summary>
        /// Receives the mods and the relic level; MetaProgress.Apply always passes at least 1.
        /// </summary>
        public Action<PactMods, int> Apply;
    }
}
