/*
 * Defines the town's shops and rolls the gear on their shelves. VendorDef is built only through
 * its Gear and Alchemist factories, so each shop has either a Slot and no consumables, or
 * consumables and no Slot. Roll creates a TownStock holding one VendorStock per gear shop, each
 * matched back to its VendorDef by Id. Alchemists get no shelf and sell the consumable ids listed
 * on their definition. Price defers to DemonShop, so town and demon prices agree.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    /// <summary>
    /// A shop on the town square. Gear vendors deal in one slot each; alchemists sell
    /// consumables instead.
    /// </summary>
    public sealed class VendorDef
    {
        public readonly string Id;
        public readonly string Name;      // sign on the house
        public readonly string Keeper;    // who keeps it
        public readonly string Greeting;  // the keeper's opening word
        public readonly Slot? Slot;        // the one slot they deal in (null when sells consumables)
        public readonly string[] Consumables; // the brews they carry (empty when sells gear)
        public readonly int DoorX, DoorY; // where they keep shop

        /// <summary>
        /// Private, so the two factories are the only way to build one; a null consumables list
        /// becomes an empty array, so callers can loop without a null check.
        /// </summary>
        private VendorDef(string id, string name, string keeper, string greeting, Slot? slot, string[] consumables, int doorX, int doorY)
        {
            Id = id; Name = name; Keeper = keeper; Greeting = greeting;
            Slot = slot; Consumables = consumables ?? new string[0];
            DoorX = doorX; DoorY = doorY;
        }

        /// <summary>
        /// Gear vendors end up with an empty consumables array.
        /// </summary>
        public static VendorDef Gear(string id, string name, string keeper, string greeting, Slot slot, int x, int y)
        {
            return new VendorDef(id, name, keeper, greeting, slot, null, x, y);
        }

        /// <summary>
        /// Alchemists have no slot; the array passed in is stored as given, not copied.
        /// </summary>
        public static VendorDef Alchemist(string id, string name, string keeper, string greeting, string[] consumables, int x, int y)
        {
            return new VendorDef(id, name, keeper, greeting, null, consumables, x, y);
        }

        /// <summary>
        /// True for every Gear vendor and false for every Alchemist, since only Gear passes a slot.
        /// </summary>
        public bool SellsGear { get { return Slot != null; } }
    }

    /// <summary>One shelf at one shop; <see cref="vendor"/> is the VendorDef.Id.</summary>
    [Serializable]
    public class VendorStock
    {
        /// <summary>
        /// Must equal a VendorDef.Id for TownStock.For and TownVendors.Get to find it.
        /// </summary>
        public string vendor;
        public List<Item> items = new List<Item>();
    }

    /// <summary>One VendorStock per gear shop.</summary>
    [Serializable]
    public class TownStock
    {
        /// <summary>
        /// Holds no entries for alchemists, because Roll adds shelves only for gear vendors.
        /// </summary>
        public List<VendorStock> vendors = new List<VendorStock>();

        public VendorStock For(string vendorId)
        {
            // Linear search returning the first shelf with that id, or null when none matches,
            // which includes every alchemist id.
            foreach (VendorStock s in vendors) if (s.vendor == vendorId) return s;
            return null;
        }
    }

    public static class TownVendors
    {
        /// <summary>
        /// The order here is the order in which Roll adds shelves and Get searches.
        /// </summary>
        public static readonly VendorDef[] All = new VendorDef[]
        {
            // -------- ironmongers: one slot each --------
            VendorDef.Gear("weaponsmith", "Weaponsmith",       "Brannoc the smith",
                "\"Steel for the dark below. Mind the edge.\"",
                Slot.Weapon,  242, 314),
            VendorDef.Gear("armorer",     "Armorer",           "Dame Ysolde",
                "\"Plate, mail or leather: all of it tested on the last fool who asked.\"",
                Slot.Armor,   570, 306),
            VendorDef.Gear("helms",       "Helm Maker",        "Old Corwin",
                "\"A good helm is the difference between a dent and a funeral.\"",
                Slot.Helmet,  122, 306),
            VendorDef.Gear("cobbler",     "Cobbler",           "Pell the cobbler",
                "\"Fleet feet outrun most things down there. Most.\"",
                Slot.Boots,   106, 386),
            // -------- haberdashers --------
            VendorDef.Gear("glover",      "Glover",            "Marisse",
                "\"Gloves for a firm grip on a hilt, or on a life.\"",
                Slot.Gloves,  210, 386),
            VendorDef.Gear("beltmaker",   "Beltmaker",         "Hobb",
                "\"Buckles, straps, girdles. Holds you together.\"",
                Slot.Belt,    306, 386),
            // -------- jewel corner --------
            VendorDef.Gear("jeweler",     "Jeweler",           "Ilse the jeweler",
                "\"Rings of quiet power. Don't ask where the stones came from.\"",
                Slot.Ring,    410, 202),
            VendorDef.Gear("amulets",     "Amulet Carver",     "Teodric",
                "\"Worn close to the heart, these keep it beating.\"",
                Slot.Amulet,  402, 138),
            // -------- notions --------
            VendorDef.Gear("curios",      "Curio Shop",        "Wenna",
                "\"Charms and trinkets, lucky and otherwise.\"",
                Slot.Trinket, 294, 170),
            VendorDef.Gear("relics",      "Reliquary",         "Brother Aldous",
                "\"Relics of the saints, and of a few sinners.\"",
                Slot.Relic,   206, 170),

            // -------- the alchemist row --------
            VendorDef.Alchemist("apothecary", "Apothecary",     "Mother Hesk",
                "\"Red for the wounds. Drink the tonic slowly: it does more.\"",
                new[] { "healing_draught", "healing_tonic" }, 434, 426),
            VendorDef.Alchemist("arcanist",   "Arcanist",       "Quill the arcanist",
                "\"Blue for the mind. The tonic lasts; the draught is quick.\"",
                new[] { "mana_draught", "mana_tonic" }, 514, 186),
            VendorDef.Alchemist("chronomancer", "Chronomancer", "The Timekeeper",
                "\"One sip turns back the clock on your skills. Only one, mind.\"",
                new[] { "hourglass_elixir" }, 554, 426),
        };

        /// <summary>
        /// Linear search by Id; an unknown id returns null.
        /// </summary>
        public static VendorDef Get(string id)
        {
            foreach (VendorDef v in All) if (v.Id == id) return v;
            return null;
        }

        /// <summary>
        /// Number of items placed on each gear shelf per roll.
        /// </summary>
        public const int GearStockSize = 6;

        /// <summary>Shelves sized to your reach: item levels around the highest zone explored,
        /// never below 1.</summary>
        public static TownStock Roll(int highestZone)
        {
            // A highest zone of 0 or below still stocks level-1 gear.
            int baseLevel = Math.Max(1, highestZone);
            var ts = new TownStock();
            foreach (VendorDef v in All)
            {
                if (!v.SellsGear) continue;  // alchemists sell consumables, not gear
                var vs = new VendorStock { vendor = v.Id };
                for (int i = 0; i < GearStockSize; i++)
                    vs.items.Add(ItemRoller.Roll(v.Slot.Value, Math.Max(1, baseLevel + GameRandom.Range(-2, 2))));
                ts.vendors.Add(vs);
            }
            return ts;
        }

        /// <summary>Same rule as DemonShop.BuyPrice.</summary>
        public static int Price(Item item)
        {
            // Town prices always match what DemonShop.BuyPrice charges for the same item.
            return DemonShop.BuyPrice(item);
        }
    }
}
