/*
 * Holds a hero's serializable state and the operations that change it: creation, save repair,
 * levelling, equipment moves and trades. Derived values such as max HP and mana are never stored.
 * They are recomputed through StatCalculator from class, level, stats, equipped items, zone and
 * the pact mods, which combine the hero's pacts with the non-serialized meta progress. After
 * loading, Normalize restores the array and list shapes, and meta stays null until it is attached
 * again.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    [Serializable]
    public class Hero
    {
        public string name;
        public ClassId classId;
        public int level = 1;
        public int xp;
        public int gold;
        public float hp;
        public float mana;
        public Stats stats = new Stats();
        /// <summary>
        /// Fixed length of Item.SlotCount, so (int)slot indexes it directly; null and empty-id
        /// entries both mean an empty slot.
        /// </summary>
        public Item[] equipped = new Item[Item.SlotCount]; // indexed by Slot
        public List<Item> inventory = new List<Item>(); // backpack
        public List<ConsumableStack> consumables = new List<ConsumableStack>();
        public List<string> pacts = new List<string>();

        public const int MaxNameLength = 16;

        /// <summary>
        /// Excluded from saves; Mods skips it when null, so a loaded hero computes stats without
        /// meta bonuses until it is set again.
        /// </summary>
        [NonSerialized] public MetaProgress meta;
        [NonSerialized] public int hitCount;

        public ClassDef Class => ClassDefs.Get(classId);

        public string DisplayName => string.IsNullOrEmpty(name) ? Class.Name : name;

        /// <summary>
        /// Linear cost: 50 XP from level 1, 100 from level 2, and so on.
        /// </summary>
        public int XpToNext => level * 50;

        /// <summary>
        /// The name is trimmed and cut to 16 characters, and an empty result makes DisplayName fall
        /// back to the class name. Meta is assigned before Derive, so starting HP and mana include
        /// its mods.
        /// </summary>
        public static Hero Create(ClassId classId, string name = null, MetaProgress meta = null)
        {
            name = (name ?? "").Trim();
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
            var hero = new Hero
            {
                name = name,
                classId = classId,
                stats = ClassDefs.Get(classId).BaseStats.Clone(),
                meta = meta,
            };
            if (meta != null) hero.gold = meta.StartingGold;
            // Vitals start full, derived at zone 1.
            var derived = hero.Derive(1);
            hero.hp = derived.MaxHp;
            hero.mana = derived.MaxMana;
            return hero;
        }

        // Old saves (and defensive callers) may carry malformed payload data —
        // restore the fixed-shape invariants the rules rely on.
        public void Normalize()
        {
            // Rebuilds a missing or wrong-length equipment array, keeping entries up to SlotCount
            // and leaving new slots null.
            if (equipped == null || equipped.Length != Item.SlotCount)
            {
                var resized = new Item[Item.SlotCount];
                if (equipped != null)
                    Array.Copy(equipped, resized, Math.Min(equipped.Length, Item.SlotCount));
                equipped = resized;
            }
            if (inventory == null) inventory = new List<Item>();
            if (pacts == null) pacts = new List<string>();
            if (consumables == null) consumables = new List<ConsumableStack>();
            // Drop empty stacks and stacks of unknown consumable ids
            // so the deck can never hold unusable slots.
            consumables.RemoveAll(c => c == null || c.count <= 0
                                       || Consumables.Get(c.id) == null);
            // Removes empty-id items as well as nulls.
            inventory.RemoveAll(Item.IsNullOrEmpty);
            // Missing stats are rebuilt from the class base stats.
            if (stats == null) stats = ClassDefs.Get(classId).BaseStats.Clone();
        }

        public IEnumerable<Item> EquippedItems()
        {
            foreach (var item in equipped)
                if (!Item.IsNullOrEmpty(item)) yield return item;
        }

        public Item EquippedIn(Slot slot)
        {
            var item = equipped[(int)slot];
            return Item.IsNullOrEmpty(item) ? null : item;
        }

        public DerivedStats Derive(int zone) =>
            StatCalculator.Derive(classId, level, stats, EquippedItems(), zone, Mods());

        public void ClampVitals(DerivedStats d)
        {
            // Clamps hp and mana into the range from 0 to their maximum, for example after gear
            // that raised max HP is removed.
            hp = Math.Max(0, Math.Min(hp, d.MaxHp));
            mana = Math.Max(0, Math.Min(mana, d.MaxMana));
        }

        public void RestoreFully(int zone)
        {
            var derived = Derive(zone);
            hp = derived.MaxHp;
            mana = derived.MaxMana;
        }

        // Returns the number of level-ups that occurred.
        public int GainXp(int amount)
        {
            xp += amount;
            int gained = 0;
            // Each pass spends the current level's cost before level rises. From level 1 with 0
            // XP, gaining 180 spends 50 (level 2, 130 left), then 100 (level 3, 30 left), and
            // stops because 150 is needed, returning 2. Each level adds 1 to the class primary
            // stat and 1 to vitality.
            while (xp >= XpToNext)
            {
                xp -= XpToNext;
                level++;
                stats.Add(Class.Primary, 1);
                stats.vit += 1;
                gained++;
            }
            return gained;
        }

        public bool IsSkillUnlocked(int slotIndex) => level >= Skills.SlotUnlockLevels[slotIndex];

        public void Equip(Item item)
        {
            // Only items already in the backpack can be equipped; anything else is ignored.
            if (!inventory.Remove(item)) return;
            var previous = EquippedIn(item.slot);
            equipped[(int)item.slot] = item;
            // The displaced item returns to the backpack; an empty placeholder is simply
            // overwritten, because EquippedIn reports it as null.
            if (previous != null) inventory.Add(previous);
        }

        public void Unequip(Slot slot)
        {
            var item = EquippedIn(slot);
            if (item == null) return;
            equipped[(int)slot] = null;
            inventory.Add(item);
        }

        public bool Sell(Item item, int price)
        {
            // Gold is credited only if the item was in the backpack.
            if (!inventory.Remove(item)) return false;
            gold += price;
            return true;
        }

        public bool Buy(Item item, int price)
        {
            // A price equal to current gold is allowed and leaves zero.
            if (item == null || gold < price) return false;
            gold -= price;
            inventory.Add(item);
            return true;
        }

        public PactMods Mods()
        {
            // Pact mods are combined first, then passed to meta when one is attached.
            var mods = Pacts.Combine(pacts);
            if (meta != null) meta.Apply(mods);
            return mods;
        }
    }
}
