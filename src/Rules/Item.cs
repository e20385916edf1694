/*
 * Defines the serializable item and affix records. An Affix carries a key, a value and an optional
 * tier name, and renders itself as a display label. An Item with a null or empty id counts as
 * empty, which Hero uses to treat placeholder entries as free slots. Sell value comes from item
 * level and a rarity multiplier.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    [Serializable]
    public class Affix
    {
        public AffixKey key;
        public int value;
        public string name;
        public bool prefix;

        /// <summary>
        /// Leaves every field at its default so the object can be filled in field by field.
        /// </summary>
        public Affix() { }
        public Affix(AffixKey key, int value) { this.key = key; this.value = value; }
        public Affix(AffixKey key, int value, string name, bool prefix) : this(key, value)
        { this.name = name; this.prefix = prefix; }

        /// <summary>
        /// Both move-speed keys share one label, so a prefix and a suffix read the same; unlisted
        /// keys fall back to the enum name and the value.
        /// </summary>
        public string Label()
        {
            switch (key)
            {
                case AffixKey.Damage: return "+" + value + " Damage";
                case AffixKey.DamagePct: return "+" + value + "% Damage";
                case AffixKey.AttackSpeed: return "+" + value + "% Attack Speed";
                case AffixKey.CritChance: return "+" + value + "% Crit Chance";
                case AffixKey.CritDamage: return "+" + value + "% Crit Damage";
                case AffixKey.Dodge: return "+" + value + "% Dodge";
                case AffixKey.Hp: return "+" + value + " HP";
                case AffixKey.HpPct: return "+" + value + "% HP";
                case AffixKey.GoldFind: return "+" + value + "% Gold Find";
                case AffixKey.Armor: return "+" + value + " Armor";
                case AffixKey.Lifesteal: return "+" + value + "% Lifesteal";
                case AffixKey.Thorns: return "+" + value + " Thorns";
                case AffixKey.Cdr: return "+" + value + "% Cooldown Reduction";
                case AffixKey.ManaRegen: return "+" + value + " Mana Regen";
                case AffixKey.XpFind: return "+" + value + "% XP Gain";
                case AffixKey.MagicFind: return "+" + value + "% Magic Find";
                case AffixKey.MoveSpeed:
                case AffixKey.MoveSpeedSuffix: return "+" + value + "% Movement Speed";
                default: return key + " " + value;
            }
        }
    }

    [Serializable]
    public class Item
    {
        // Total number of equipment slots.
        public const int SlotCount = 10;

        public string id;
        public string name;
        public string baseName;
        public Slot slot;
        public int baseDamage;
        public int baseArmor;
        public int rarity;
        public int ilvl;
        public List<Affix> affixes = new List<Affix>();

        /// <summary>
        /// Emptiness depends on id alone, whatever the other fields hold.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(id);

        public static bool IsNullOrEmpty(Item item) => item == null || item.IsEmpty;

        // Accessory slots.
        public static bool IsAccessory(Slot slot) =>
            slot == Slot.Trinket || slot == Slot.Relic || slot == Slot.Amulet ||
            slot == Slot.Ring;

        // Armor slots.
        public static bool IsArmorPiece(Slot slot) =>
            slot == Slot.Armor || slot == Slot.Helmet || slot == Slot.Boots ||
            slot == Slot.Gloves || slot == Slot.Belt;

        public string RarityName => Rarities.Name(rarity);

        /// <summary>
        /// Pays 4 per item level times the rarity multiplier, rounded half up, with a floor of 1.
        /// An item at ilvl 10 with a multiplier of 1.5 sells for 60, and one at ilvl 0 still sells
        /// for 1.
        /// </summary>
        public int SellValue => Math.Max(1, GameRandom.Round(4 * ilvl * Rarities.ValueMult(rarity)));
    }
}
