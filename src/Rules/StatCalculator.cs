/*
 * Turns a character's class, level, allotted stats, equipped items and sworn pacts into the
 * DerivedStats used in combat, and rolls single attacks from them. Derive sums flat and percent
 * totals from the class base and each item's affixes, then applies pact modifiers and caps in one
 * pass. Armor mitigation and move speed come from the two helper methods. RollAttack reads only
 * the finished DerivedStats.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    [Serializable]
    public class Stats
    {
        public int str, dex, intel, vit, def;

        public Stats() { }
        public Stats(int str, int dex, int intel, int vit, int def)
        {
            this.str = str; this.dex = dex; this.intel = intel; this.vit = vit; this.def = def;
        }

        /// <summary>
        /// Memberwise copy; every field is an int, so the copy shares nothing with the original.
        /// </summary>
        public Stats Clone() { return (Stats)MemberwiseClone(); }

        /// <summary>
        /// Kinds not listed in the switch are ignored.
        /// </summary>
        public void Add(StatKind kind, int amount)
        {
            switch (kind)
            {
                case StatKind.Str: str += amount; break;
                case StatKind.Dex: dex += amount; break;
                case StatKind.Int: intel += amount; break;
                case StatKind.Vit: vit += amount; break;
                case StatKind.Def: def += amount; break;
            }
        }
    }

    public static class StatCalculator
    {
        /// <summary>Armor as mitigation: diminishing, armor / (armor + 12 * (zone + 10)),
        /// with zone at least 1, capped at 85%.</summary>
        public static float DamageReductionFromArmor(float armor, int zone)
        {
            // Zero or negative armor gives no reduction rather than a negative one.
            if (armor <= 0f) return 0f;
            // Example: 120 armor on zone 1 gives 120 / (120 + 132) ≈ 0.48, while the same armor on
            // zone 20 gives 120 / 480 = 0.25. Zones below 1 count as 1.
            float r = armor / (armor + 12f * (Math.Max(1, zone) + 10));
            return Math.Max(0f, Math.Min(0.85f, r));
        }

        /// <summary>Move speed from item affixes: each capped at 20, the total at 40.</summary>
        public static float MoveSpeedPct(IEnumerable<Item> equipped)
        {
            if (equipped == null) return 0f;
            int pct = 0;
            foreach (Item it in equipped)
            {
                if (Item.IsNullOrEmpty(it) || it.affixes == null) continue;
                foreach (Affix a in it.affixes)
                    if (AffixTable.IsMoveSpeed(a.key)) pct += Math.Max(0, Math.Min(AffixTable.MoveSpeedCap, a.value));
            }
            return Math.Min(40, pct);
        }

        /// <summary>
        /// Derived stats: class base + allotted stats + equipped items + zone scaling (in the
        /// affix values), then the sworn pact modifiers. The zone feeds the armor mitigation.
        /// </summary>
        public static DerivedStats Derive(ClassId classId, int level, Stats stats, IEnumerable<Item> equipped, int zone, PactMods pacts = null)
        {
            if (pacts == null) pacts = new PactMods();
            ClassDef cls = ClassDefs.Get(classId);

            // Flat damage starts from the class base plus 1.5 per Str and 2 per level; percent
            // affixes and pacts multiply it later.
            float dmgFlat = cls.BaseDamage + stats.str * 1.5f + level * 2;
            float dmgPct = 0f;
            float atkSpeed = 0f;
            float crit = cls.BaseCrit + stats.dex * 0.003f;
            float critDmg = 0f;
            float dodge = cls.BaseDodge + stats.dex * 0.002f;
            float hp = cls.BaseHp + stats.vit * 8f + level * 12;
            float hpPct = 0f;
            float goldFind = 0f;
            float armor = stats.def * 2f + level * 1.5f;

            var d = new DerivedStats();
            // Affixes add their raw values. Percent keys gather whole percents that are divided by
            // 100 later, while CritChance and Dodge are divided here to join the 0..1 fractions.
            foreach (Item it in equipped)
            {
                if (Item.IsNullOrEmpty(it)) continue;
                dmgFlat += it.baseDamage;
                armor += it.baseArmor;
                foreach (Affix a in it.affixes)
                {
                    switch (a.key)
                    {
                        case AffixKey.Damage: dmgFlat += a.value; break;
                        case AffixKey.DamagePct: dmgPct += a.value; break;
                        case AffixKey.AttackSpeed: atkSpeed += a.value; break;
                        case AffixKey.CritChance: crit += a.value / 100f; break;
                        case AffixKey.CritDamage: critDmg += a.value; break;
                        case AffixKey.Dodge: dodge += a.value / 100f; break;
                        case AffixKey.Hp: hp += a.value; break;
                        case AffixKey.HpPct: hpPct += a.value; break;
                        case AffixKey.GoldFind: goldFind += a.value; break;
                        case AffixKey.Armor: armor += a.value; break;
                        // These keys go straight into the result; later steps only cap Cdr and add
                        // the pact percents to XpFind and MagicFind.
                        case AffixKey.Lifesteal: d.Lifesteal += a.value; break;
                        case AffixKey.Thorns: d.Thorns += a.value; break;
                        case AffixKey.Cdr: d.Cdr += a.value; break;
                        case AffixKey.ManaRegen: d.ManaRegen += a.value; break;
                        case AffixKey.XpFind: d.XpFind += a.value; break;
                        case AffixKey.MagicFind: d.MagicFind += a.value; break;
                    }
                }
            }

            d.MoveSpeed = MoveSpeedPct(equipped);
            // The pact armor multiplier is applied before mitigation is computed, so it also
            // raises DamageReduction.
            armor *= pacts.ArmorMult;

            d.Damage = dmgFlat * (1f + dmgPct / 100f) * pacts.DamageMult;
            // Example: a base interval of 1.0 with +50% attack speed and no pact gives 1.0 / 1.5 ≈
            // 0.67 s; the result never drops below 0.15 s.
            d.AttackInterval = Math.Max(0.15f, cls.BaseAttackInterval / ((1f + atkSpeed / 100f) * pacts.AttackSpeedMult));
            d.CritChance = Math.Min(1f, crit + pacts.CritChanceAdd);
            // Crit damage starts at 1.5x; for example, +50% from CritDamage affixes with no pact
            // gives 2.0x.
            d.CritDamage = (1.5f + critDmg / 100f + pacts.CritDamageAdd) * pacts.CritDamageMult;
            d.Dodge = Math.Min(0.75f, dodge + pacts.DodgeAdd);
            d.MaxHp = hp * (1f + hpPct / 100f) * pacts.HpMult;
            d.MaxMana = (50 + stats.intel * 5 + level * 3) * pacts.ManaMult;
            d.GoldMult = (1f + (goldFind + pacts.GoldPct) / 100f) * pacts.GoldMult;
            d.XpFind += pacts.XpPct;
            d.MagicFind += pacts.MagicFindPct;
            d.Armor = armor;
            d.DamageReduction = DamageReductionFromArmor(armor, zone);

            // Cooldown reduction is capped at 75.
            d.Cdr = Math.Min(75f, d.Cdr);
            d.IncomingDamageMult = pacts.IncomingDamageMult;
            d.NoMapRegen = pacts.NoMapRegen;
            d.ManaFree = pacts.ManaFree;
            d.EveryNthHit = pacts.EveryNthHit;
            d.EveryNthHitMult = pacts.EveryNthHitMult;
            return d;
        }

        /// <summary>Attack roll with spread and crit. multiplier scales skill damage.</summary>
        public static int RollAttack(DerivedStats derived, float multiplier, out bool crit)
        {
            float dmg = derived.Damage * multiplier;
            // Damage is scaled by the skill multiplier and, on a crit, by CritDamage. It is then
            // scaled by 0.9 plus 0.2 times a second random value, and the rounded result is at
            // least 1.
            crit = GameRandom.Value() < derived.CritChance;
            if (crit) dmg *= derived.CritDamage;
            dmg *= 0.9f + GameRandom.Value() * 0.2f;
            return Math.Max(1, GameRandom.Round(dmg));
        }
    }
}
