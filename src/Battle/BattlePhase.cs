/*
 * Battle stages, declared in order from Idle through Result.
 */
namespace LastReliquary.Battle
{
    public enum BattlePhase
    {
        Idle,
        Intro,
        Fighting,
        Ending,
        Result
    }
}
