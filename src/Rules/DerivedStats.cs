namespace LastReliquary.Rules
{
    /// <summary>Combat-ready stats after class + items + zone scaling.</summary>
    public sealed class DerivedStats
    {
        public float Damage;
        public float AttackInterval;
        public float CritChance;
        public float CritDamage;
        public float Dodge;
        public float MaxHp;
        public float MaxMana;
        public float GoldMult;
        public float Armor;
        /// <summary>
        /// DamageReduction is a fraction, while Lifesteal and Cdr are percents. Mixing the units
        /// skews combat.
        /// </summary>
        public float DamageReduction;  // fraction 0..1
        public float Lifesteal;        // percent of damage dealt healed back
        public float Thorns;           // flat damage reflected per enemy hit
        public float Cdr;              // cooldown reduction, percent
        public float ManaRegen;        // flat mana/sec on top of the base 5
        public float XpFind;
        public float MagicFind;
        public float MoveSpeed;

        public bool NoMapRegen;
        public bool ManaFree;          // skills cost nothing
        public int EveryNthHit;        // 0 = disabled
        /// <summary>
        /// Defaults of 1 keep these multipliers neutral when no item sets them.
        /// </summary>
        public float EveryNthHitMult = 1f;
        public float IncomingDamageMult = 1f;
    }
}
