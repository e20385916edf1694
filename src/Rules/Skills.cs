/*
 * Holds the static skill table, with one SkillDef per SkillId built through the Def helper, and
 * the levels at which the four skill slots open. Get is a plain dictionary lookup. Damage figures
 * appear only in the Description text; SkillDef itself stores only the cooldown and the mana cost
 * as numbers.
 */
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    /// <summary>
    /// Data for one skill, filled by Skills.Def when the table is built.
    /// </summary>
    public sealed class SkillDef
    {
        public SkillId Id;
        public string Name;          // panel button
        public float Cooldown;       // seconds
        public int ManaCost;
        public string Description;   // on-hover help, shown before casting
        public string CastLabel;     // floating text when cast
    }

    // The four skill slots become usable at these character levels.
    public static class Skills
    {
        /// <summary>
        /// Index i belongs to slot i; for example, the third slot opens once the character reaches
        /// level 6.
        /// </summary>
        public static readonly int[] SlotUnlockLevels = { 1, 3, 6, 10 };

        private static readonly Dictionary<SkillId, SkillDef> defs = new Dictionary<SkillId, SkillDef>
        {
            { SkillId.Cleave, Def(SkillId.Cleave, "Cleave", 6f, 15, "Sweep every foe for 350% weapon damage.", "CLEAVE!") },
            { SkillId.WarCry, Def(SkillId.WarCry, "War Cry", 16f, 20, "Roar! Gain +60% damage for 6s.", "WAR CRY!") },
            { SkillId.Executioner, Def(SkillId.Executioner, "Executioner", 14f, 30, "500% damage; +1% per 1% missing enemy HP.", "EXECUTE!") },
            { SkillId.IronGuard, Def(SkillId.IronGuard, "Iron Guard", 18f, 25, "Take -60% damage for 5s.", "IRON GUARD!") },
            { SkillId.Hex, Def(SkillId.Hex, "Hex", 18f, 30, "Curse foe: takes +50% damage for 6s.", "HEX!") },
            { SkillId.PlagueNova, Def(SkillId.PlagueNova, "Plague Nova", 10f, 25, "Burst every foe for 300% damage and apply weak hex (3s).", "PLAGUE NOVA!") },
            { SkillId.ManaSurge, Def(SkillId.ManaSurge, "Mana Surge", 12f, 0, "Restore 40 mana and deal 200% damage.", "MANA SURGE!") },
            { SkillId.BloodDrain, Def(SkillId.BloodDrain, "Blood Drain", 10f, 25, "Deal 250% damage and heal for 50% of damage dealt.", "DRAIN!") },
            { SkillId.ShadowStep, Def(SkillId.ShadowStep, "Shadow Step", 14f, 20, "Gain +100% attack speed for 5s.", "SHADOW STEP!") },
            { SkillId.Backstab, Def(SkillId.Backstab, "Backstab", 8f, 18, "400% damage. Always crits.", "BACKSTAB!") },
            { SkillId.PoisonStrike, Def(SkillId.PoisonStrike, "Poison Strike", 11f, 22, "150% damage and poison foe: +35% damage taken for 5s.", "POISON!") },
            { SkillId.SmokeBomb, Def(SkillId.SmokeBomb, "Smoke Bomb", 20f, 25, "Become elusive: +50% dodge for 5s.", "SMOKE BOMB!") },
        };

        /// <summary>
        /// Uses the dictionary indexer, so a SkillId missing from the table throws
        /// KeyNotFoundException instead of returning null.
        /// </summary>
        public static SkillDef Get(SkillId id) { return defs[id]; }

        /// <summary>
        /// Keeps each table row on one line; cd becomes Cooldown in seconds and mana becomes
        /// ManaCost.
        /// </summary>
        private static SkillDef Def(SkillId id, string name, float cd, int mana, string desc, string label)
        {
            return new SkillDef { Id = id, Name = name, Cooldown = cd, ManaCost = mana,
                Description = desc, CastLabel = label };
        }
    }
}
