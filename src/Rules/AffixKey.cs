/*
 * Stat keys an item affix can modify; flat and percent forms of damage and hp are separate keys.
 */
namespace LastReliquary.Rules
{
    public enum AffixKey
    {
        Damage,
        DamagePct,
        AttackSpeed,
        CritChance,
        CritDamage,
        Dodge,
        Hp,
        HpPct,
        GoldFind,
        Armor,
        Lifesteal,
        Thorns,
        Cdr,
        ManaRegen,
        XpFind,
        MagicFind,
        MoveSpeed,
        MoveSpeedSuffix
    }
}
