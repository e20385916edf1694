/*
 * Consumable effects: instant or over-time restores, or a cooldown reset.
 */
namespace LastReliquary.Rules
{
    public enum ConsumableKind
    {
        HealInstant,
        HealOverTime,
        ManaInstant,
        ManaOverTime,
        ResetCooldowns
    }
}
