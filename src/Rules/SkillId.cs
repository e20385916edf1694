/*
 * Identifiers for the twelve skills, each a distinct enum value starting at zero.
 */
namespace LastReliquary.Rules
{
    public enum SkillId
    {
        Cleave,
        WarCry,
        Executioner,
        IronGuard,
        Hex,
        PlagueNova,
        ManaSurge,
        BloodDrain,
        ShadowStep,
        Backstab,
        PoisonStrike,
        SmokeBomb
    }
}
