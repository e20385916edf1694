/*
 * Defines the fixed relic table. Each relic has a display text and an Apply action, both driven by
 * the relic's level, and Apply changes a PactMods in place. Get looks up a relic by id. TenfoldN
 * supplies the hit interval to both the text and the effect, so the two stay in step.
 */
using System;

namespace LastReliquary.Rules
{
    // Relics: unique boons the wanderer may swear, at leveled tiers. Their mods are FIXED
    // per relic (a riddle to solve, not loot to reroll). Relies only on PactMods, so Rules
    // never touches item data.
    public static class Relics
    {
        public static readonly RelicDef[] All = new RelicDef[]
        {
            new RelicDef
            {
                Id = "bloodPact", Name = "Blood Pact",
                Describe = lv => "+" + (200 + (lv - 1) * 75) + "% crit damage, -50% max HP.",
                Apply = (m, lv) => { m.CritDamageMult *= 1f + (2f + (lv - 1) * 0.75f); m.HpMult *= 0.5f; }
            },
            new RelicDef
            {
                Id = "silentChalice", Name = "Silent Chalice",
                Describe = lv => lv < 2 ? "Skills cost no mana." : "Skills cost no mana. +" + ((lv - 1) * 5) + "% attack speed.",
                Apply = (m, lv) => { m.ManaFree = true; if (lv > 1) m.AttackSpeedMult *= 1f + (lv - 1) * 0.05f; }
            },
            new RelicDef
            {
                Id = "ironHeart", Name = "Iron Heart",
                Describe = lv => "+" + (100 + (lv - 1) * 35) + "% max HP, -25% attack speed.",
                Apply = (m, lv) => { m.HpMult *= 1f + (1f + (lv - 1) * 0.35f); m.AttackSpeedMult *= 0.75f; }
            },
            new RelicDef
            {
                Id = "tenfoldOath", Name = "Tenfold Oath",
                Describe = lv => "Every " + TenfoldN(lv) + "th hit deals 10x damage.",
                Apply = (m, lv) => { m.EveryNthHit = TenfoldN(lv); m.EveryNthHitMult = 10f; }
            },
            new RelicDef
            {
                Id = "moonlitEdge", Name = "Moonlit Edge",
                Describe = lv => "+" + (25 + (lv - 1) * 8) + "% crit chance.",
                Apply = (m, lv) => m.CritChanceAdd += 0.25f + (lv - 1) * 0.08f
            },
            new RelicDef
            {
                Id = "graveSerpent", Name = "Grave Serpent",
                Describe = lv => "+" + (40 + (lv - 1) * 15) + "% attack speed.",
                Apply = (m, lv) => m.AttackSpeedMult *= 1f + (0.4f + (lv - 1) * 0.15f)
            },
            new RelicDef
            {
                Id = "tombDigger", Name = "Tomb Digger",
                Describe = lv => "+" + (100 + (lv - 1) * 40) + "% gold find.",
                Apply = (m, lv) => m.GoldMult *= 1f + (1f + (lv - 1) * 0.4f)
            },
            new RelicDef
            {
                Id = "wraithVeil", Name = "Wraith Veil",
                Describe = lv => "+" + (15 + (lv - 1) * 5) + "% dodge.",
                Apply = (m, lv) => m.DodgeAdd += 0.15f + (lv - 1) * 0.05f
            },
        };

        public static RelicDef Get(string id)
        {
            // Linear search by Id; an unknown id returns null.
            foreach (var r in All) if (r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// Hits per 10x strike: 10 at level 1, one fewer per level, never below 2, so level 9 and
        /// every level above it give 2.
        /// </summary>
        private static int TenfoldN(int lv) { return Math.Max(2, 10 - (lv - 1)); }
    }
}
