/*
 * Battle result, with Ongoing while the fight has not ended.
 */
namespace LastReliquary.Rules
{
    public enum BattleOutcome
    {
        Ongoing,
        Victory,
        Defeat,
        Fled
    }
}
