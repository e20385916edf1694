/*
 * Kinds of events a battle reports, covering hits, dodges, healing, casts and deaths.
 */
namespace LastReliquary.Rules
{
    public enum BattleEventType
    {
        HeroHit,
        EnemyHit,
        HeroDodged,
        Thorns,
        HeroHealed,
        ManaRestored,
        SkillCast,
        EnemyEnraged,
        EnemyDied,
        HeroDied,
        ConsumableUsed
    }
}
