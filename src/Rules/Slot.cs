/*
 * Equipment slots an item can occupy, ten in total.
 */
namespace LastReliquary.Rules
{
    public enum Slot
    {
        Weapon,
        Armor,
        Trinket,
        Relic,
        Helmet,
        Boots,
        Gloves,
        Belt,
        Amulet,
        Ring
    }
}
