/*
 * Shared enums naming the game's screens and modes, the result of a save attempt, and the sound
 * effects that can be requested; blank lines split the sound list into interface, combat and event
 * groups.
 */
namespace LastReliquary.Core
{
    public enum GameState
    {
        Title,
        Explore,
        Inventory,
        Battle,
        Shrine,
        Map,
        Settings,
        Challenge,
        Transition,
        Death,
        Shop,
        DemoEnd,
        ReturnToTown,
        Vendor,
        Boot
    }

    public enum SaveOutcome
    {
        Saved,
        Unreachable,
        LockLost,
        SignedOut
    }

    public enum Sfx
    {
        UiClick,
        UiOpen,
        UiClose,
        Equip,
        Coins,
        Footstep,

        Swing,
        Hit,
        Crit,
        HeroHurt,
        Miss,
        Spell,
        Heal,

        BattleStart,
        Victory,
        Defeat,
        LevelUp,
        Loot,
        Descend,
        Enrage,
        Flee,
        Denied
    }
}
