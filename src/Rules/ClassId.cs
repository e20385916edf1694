/*
 * Identifiers for the four character classes, numbered from zero.
 */
namespace LastReliquary.Rules
{
    public enum ClassId
    {
        Revenant,
        Plaguebound,
        Nightstalker,
        Duelist
    }
}
