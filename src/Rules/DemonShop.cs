using System;

namespace LastReliquary.Rules
{
    /// <summary>A shop floor's current stock.</summary>
    [Serializable]
    public class ShopState
    {
        public int zone;
        public System.Collections.Generic.List<Item> stock = new System.Collections.Generic.List<Item>();
    }

    /// <summary>
    /// Every third map floor sells freshly rolled gear and buys yours at a
    /// cut; buying costs a multiple of what selling pays.
    /// </summary>
    public static class DemonShop
    {
        public const int StockSize = 6;

        /// <summary>Buy price is this many times the sell price.</summary>
        public const int Markup = 4;

        /// <summary>Every third floor of each tier (not the boss floor).</summary>
        public static bool IsShopFloor(int zone)
            => zone > 0 && !Zones.IsBossFloor(zone) && Zones.FloorInTier(zone) % 3 == 0;

        public static int SellPrice(Item item) => item.SellValue;
        /// <summary>
        /// Buying costs four times the sell value. An item selling for 25 costs 100.
        /// </summary>
        public static int BuyPrice(Item item) => item.SellValue * Markup;

        /// <summary>A fresh slate of wares for the zone.</summary>
        public static ShopState Roll(int zone)
        {
            var shop = new ShopState { zone = zone };
            for (int i = 0; i < StockSize; i++)
            {
                // Item level is near the zone and never below 1.
                int itemLevel = Math.Max(1, zone + GameRandom.Range(-2, 4));
                shop.stock.Add(ItemRoller.Roll(ItemRoller.RandomSlot(), itemLevel));
            }
            return shop;
        }
    }
}
