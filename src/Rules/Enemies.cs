/*
 * Defines the enemy catalog as fixed rosters of normal, elite and boss definitions grouped by
 * difficulty tier, plus the formulas that scale enemy stats and drop chances by zone. Zones map to
 * a roster through Zones.TierIndex, clamped so that zones past the last tier reuse it. Saved
 * fights name an enemy only by id, which Get resolves by scanning every roster.
 */
using System;

namespace LastReliquary.Rules
{
    // Enemy catalog and difficulty/loot scaling.
    public static class Enemies
    {
        /// <summary>
        /// These must stay above NormalPool, ElitePool and Tiers: static initializers run in
        /// textual order, and moving them lower would leave those arrays holding null entries.
        /// </summary>
        public static readonly EnemyDef Skeleton = N("skeleton", "Risen Skeleton");
        public static readonly EnemyDef Ghoul = N("ghoul", "Plague Ghoul");
        /// <summary>
        /// Elites and the lich pass an explicit art id, so their ArtId differs from Id; the others
        /// fall back to Id.
        /// </summary>
        public static readonly EnemyDef BoneCaptain = E("eliteSkeleton", "Bone Captain", "bone_captain");
        public static readonly EnemyDef RottedStalker = E("eliteGhoul", "Rotted Stalker", "rotted_stalker");
        public static readonly EnemyDef CrownedLich = B("lich", "Crowned Lich", "crowned_lich");

        public static readonly EnemyDef[] NormalPool = { Skeleton, Ghoul };
        public static readonly EnemyDef[] ElitePool = { BoneCaptain, RottedStalker };

        /// <summary>
        /// Index 0 reuses the pool arrays above, so NormalPool and Tiers[0].Normal are the same
        /// array instance.
        /// </summary>
        public static readonly TierRoster[] Tiers =
        {
            new TierRoster
            {
                Normal = NormalPool, Elite = ElitePool, Boss = CrownedLich
            },
            new TierRoster
            {
                Normal = new []
                {
                    N("wolf", "Ash Wolf"),
                    N("goblin", "Goblin Scavenger"),
                    N("wild_orc", "Wild Orc"),
                    N("creeperling", "Creeperling"),
                    N("fungal_corpse", "Fungal Corpse"),
                    N("necrofungus", "Necrofungus"),
                    N("spore_shroom", "Spore Shroom"),
                },
                Elite = new []
                {
                    E("warg", "Cinder Warg"),
                    E("werewolf", "Ashen Werewolf"),
                },
                Boss = B("oak_guardian", "Ashen Treant")
            },
            new TierRoster
            {
                Normal = new []
                {
                    N("giant_rat", "Bloated Rat"),
                    N("rat_folk", "Ratfolk Scavenger"),
                    N("blue_slime", "Font Slime"),
                    N("green_slime", "Bile Slime"),
                    N("giant_toad", "Bog Toad"),
                    N("deep_one", "Deep One"),
                    N("zealot", "Drowned Zealot"),
                },
                Elite = new []
                {
                    E("swamp_ogre", "Sunken Ogre"),
                    E("rat_noble", "Rat Noble"),
                },
                Boss = B("dark_priest", "Drowned Priest")
            },
            new TierRoster
            {
                Normal = new []
                {
                    N("headless_skeleton", "Headless Skeleton"),
                    N("jumping_skull", "Hopping Skull"),
                    N("skeleton_archer", "Skeleton Archer"),
                    N("zombie_archer", "Zombie Archer"),
                    N("ghost", "Wailing Ghost"),
                    N("hyena", "Bone Hyena"),
                    N("gnoll", "Gnoll Raider"),
                },
                Elite = new []
                {
                    E("zombie_minotaur", "Rotting Minotaur"),
                    E("skeletal_horse", "Bone Steed"),
                },
                Boss = B("zombie_giant", "Bone Colossus")
            },
            new TierRoster
            {
                Normal = new []
                {
                    N("acolyte", "Abyssal Acolyte"),
                    N("hound", "Abyss Hound"),
                    N("dark_cultist", "Void Cultist"),
                    N("demon_spider", "Demon Spider"),
                    N("dark_hound", "Possessed Hound"),
                    N("flagellant", "Flagellant"),
                    N("ritual_guard", "Ritual Guard"),
                },
                Elite = new []
                {
                    E("gargoyle", "Gargoyle"),
                    E("dark_abomination", "Abomination"),
                },
                Boss = B("angel_of_death", "Angel of Death")
            },
        };

        /// <summary>
        /// The three factories differ only in Kind; a null art argument makes ArtId equal to Id.
        /// </summary>
        private static EnemyDef N(string id, string name, string art = null) =>
            new EnemyDef { Id = id, Name = name, ArtId = art ?? id, Kind = EnemyKind.Normal };
        private static EnemyDef E(string id, string name, string art = null) =>
            new EnemyDef { Id = id, Name = name, ArtId = art ?? id, Kind = EnemyKind.Elite };
        private static EnemyDef B(string id, string name, string art = null) =>
            new EnemyDef { Id = id, Name = name, ArtId = art ?? id, Kind = EnemyKind.Boss };

        /// <summary>
        /// Indices past the final roster clamp to it, so every zone beyond the last tier draws from
        /// the Angel of Death roster.
        /// </summary>
        public static TierRoster ForZoneTier(int zone) =>
            Tiers[Math.Min(Zones.TierIndex(zone), Tiers.Length - 1)];

        public static EnemyDef BossFor(int zone) => ForZoneTier(zone).Boss;

        // A saved combat snapshot names its enemy by id — resolve to the live def.
        public static EnemyDef Get(string id)
        {
            // Linear scan in roster order that returns the first matching Id; an id repeated
            // across rosters would resolve to the earliest one.
            foreach (var roster in Tiers)
            {
                foreach (var m in roster.Normal)
                    if (m.Id == id) return m;
                foreach (var m in roster.Elite)
                    if (m.Id == id) return m;
                if (roster.Boss.Id == id) return roster.Boss;
            }
            // An id found in no roster is an error rather than a null result, so a load naming an
            // unknown enemy stops here.
            throw new ArgumentException("Unknown saved monster: " + id);
        }

        public static EnemyStats ForZone(int zone, EnemyKind kind)
        {
            // Grows 18% per zone and is exactly 1 at zone 1; at zone 5 it is 1.18^4 ≈ 1.939.
            double scale = Math.Pow(1.18, zone - 1);
            // Damage doubles only for bosses; elites hit as hard as normal enemies of the same
            // zone.
            double mult = kind == EnemyKind.Boss ? 2.0 : 1.0;
            // Multiplier for HP, gold and XP: 12 for bosses, 3 for elites, 1 otherwise. A zone 5
            // boss gets Hp Round(40*1.939*12) = 931, Damage Round(6*1.939*2) = 23, Gold 116 and Xp
            // 186; a zone 1 normal gets 40, 6, 5 and 8.
            int typeScale = kind == EnemyKind.Boss ? 12 : kind == EnemyKind.Elite ? 3 : 1;
            return new EnemyStats
            {
                Hp = GameRandom.Round(40 * scale * typeScale),
                Damage = GameRandom.Round(6 * scale * mult),
                AttackInterval = kind == EnemyKind.Boss ? 1.6f : 1.4f,
                Gold = GameRandom.Round(5 * scale * typeScale),
                Xp = GameRandom.Round(8 * scale * typeScale),
            };
        }

        /// <summary>
        /// Bosses always drop, elites drop half the time, and any other kind drops at 12%.
        /// </summary>
        public static float BaseDropChance(EnemyKind kind) =>
            kind == EnemyKind.Boss ? 1f : (kind == EnemyKind.Elite ? 0.5f : 0.12f);
    }
}
