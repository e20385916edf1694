/*
 * Draws the vendor sheet as a full-screen modal while the game is in the vendor state. Gear
 * vendors show a grid of wares beside a detail pane; other vendors show one row per consumable.
 * The selected and hovered items persist as fields across OnGUI calls. DrawGear clears hovered,
 * DrawCell sets it when the mouse is over a cell, and DrawDetails reads it later in the same pass,
 * so that order has to stay. All purchases go through the GameManager, which owns the hero's gold
 * and the vendor's stock.
 */
using System.Collections.Generic;
using System.Text;
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    // A wide sheet with wares laid out in a grid and coloured by rarity. Hover a ware for
    // what it is and how it compares with what you wear; click to select, and buy by
    // double-click or the button under the detail pane.
    public sealed class VendorPanel : MonoBehaviour
    {
        /// <summary>
        /// Cells are 48 pixels square. Each column is 60 pixels wider than a cell, and each row is
        /// 26 pixels taller, leaving room for the price.
        /// </summary>
        private const float Cell = 48f;
        private const int Columns = 3;
        private const float Pad = 16f;
        private const string MutedHex = "#d8cbb8";
        private const string BetterHex = "#74e680";

        private static readonly Color Edge = new Color(0.95f, 0.78f, 0.45f, 0.6f);

        /// <summary>
        /// This builder is reused by each comparison in DrawDetails, so no new one is allocated per
        /// GUI event.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();

        private GameManager game;
        private Item selected;
        private Item hovered;

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            if (game == null || game.Hero == null || game.Vendor == null || game.State != GameState.Vendor)
            {
                return;
            }

            GuiKit.Begin();
            // A depth of -2 puts the sheet over the town signs at depth 1, and under the zone
            // transition at -10.
            GUI.depth = -2;
            float guiW = GuiKit.Width;
            float guiH = GuiKit.Height;

            GuiKit.Fill(new Rect(0f, 0f, guiW, guiH), new Color(0f, 0f, 0f, 0.6f));

            VendorDef vendor = game.Vendor;
            Hero hero = game.Hero;

            bool gear = vendor.SellsGear;
            // Gear needs room for the detail pane, so it gets 820 pixels against 620 for potions.
            // Both keep 10 pixels clear on each side of narrow screens.
            float w = Mathf.Min(gear ? 820f : 620f, guiW - 20f);
            var rect = new Rect(guiW / 2f - w / 2f, 30f, w, guiH - 60f);
            // Filling a rect 2 pixels larger before the panel leaves a thin Edge-coloured frame.
            GuiKit.Fill(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), Edge);
            GuiKit.Panel(rect);

            float y = rect.y + Pad;
            GuiKit.Shadowed(new Rect(rect.x + Pad, y, rect.width - Pad * 2f, 24f), vendor.Name.ToUpperInvariant(),
                GuiKit.Heading, GuiKit.Gold);
            // The gold total shares the heading's rect; right alignment puts it at the opposite
            // end.
            GuiKit.Shadowed(new Rect(rect.x + Pad, y, rect.width - Pad * 2f, 24f), hero.gold + " gold",
                GuiKit.LabelRight, GuiKit.Gold);
            y += 28f;

            GUI.Label(new Rect(rect.x + Pad, y, rect.width - Pad * 2f, 40f),
                vendor.Keeper + ": <color=" + MutedHex + ">" + vendor.Greeting + "</color>", GuiKit.Small);
            y += 44f;

            // The content stops 52 pixels above the panel bottom, leaving room for the hint line
            // and the Leave button.
            var content = new Rect(rect.x + Pad, y, rect.width - Pad * 2f, rect.yMax - 52f - y);
            if (gear)
            {
                DrawGear(content, hero);
            }
            else
            {
                DrawPotions(content, hero, vendor);
            }

            GUI.Label(new Rect(rect.x + Pad, rect.yMax - 36f, 460f, 20f),
                "<color=" + MutedHex + ">" +
                (gear ? "Hover to inspect, click to select, double-click to buy." : "Potions are drunk in battle with keys 5-9.") +
                " Sell your loot to the demon in the crypt.</color>", GuiKit.Small);

            if (GUI.Button(new Rect(rect.xMax - 150f, rect.yMax - 42f, 136f, 28f), "Leave [Esc]", GuiKit.Button))
            {
                game.LeaveVendor();
            }
        }

        private void DrawGear(Rect area, Hero hero)
        {
            List<Item> wares = game.VendorWares();
            // A bought ware drops out of the stock, so a selection that is no longer listed is
            // cleared.
            if (selected != null && !wares.Contains(selected))
            {
                selected = null;
            }

            hovered = null;

            // Three columns of 108 pixels give a 324-pixel list.
            float listWidth = (Cell + 60f) * Columns;
            GUI.Label(new Rect(area.x, area.y, listWidth, 20f), "Wares", GuiKit.Small);

            if (wares.Count == 0)
            {
                GUI.Label(new Rect(area.x, area.y + 24f, listWidth, 40f), "<color=" + MutedHex + ">Sold out until your next return.</color>", GuiKit.Small);
            }

            // Buying inside the loop can change the live wares list, so the loop walks a copy.
            var copy = new List<Item>(wares);
            for (int i = 0; i < copy.Count; i++)
            {
                Item it = copy[i];
                // Wares fill row by row. Index 4 lands in column 1 of row 1, at area.x + 108 and
                // area.y + 24 + 74.
                var r = new Rect(area.x + (i % Columns) * (Cell + 60f), area.y + 24f + (i / Columns) * (Cell + 26f), Cell, Cell);
                DrawCell(r, it, InventoryPanel.Verdict(hero, it, game.Zone));

                // The price sits outright, so a glance tells which ware is within reach.
                int cost = TownVendors.Price(it);
                GuiKit.Shadowed(new Rect(r.x - 20f, r.yMax + 3f, r.width + 40f, 14f), cost + "g", GuiKit.BarText,
                    hero.gold >= cost ? GuiKit.Gold : new Color(0.7f, 0.4f, 0.4f));

                // Only a second click on the already selected ware buys it; the first click just
                // selects.
                if (Clicked(r, it) == 2)
                {
                    game.BuyFromVendor(it);
                }
            }

            DrawDetails(new Rect(area.x + listWidth + Pad, area.y, area.width - listWidth - Pad, area.height), hero);
        }

        private void DrawCell(Rect r, Item it, int verdict)
        {
            // The cell art is drawn only during Repaint, but hovering and the icon are handled for
            // every event.
            if (Event.current.type == EventType.Repaint)
            {
                if (UiSkin.Ready)
                {
                    UiSkin.Slot.Draw(r, false, false, false, false);
                }
                else
                {
                    GuiKit.Fill(r, new Color(0f, 0f, 0f, 0.45f));
                }

                // A flat rarity tint behind the icon.
                Color tint = RarityColors.Get(it.rarity);
                GuiKit.Fill(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), new Color(tint.r, tint.g, tint.b, 0.16f));

                bool picked = it == selected;
                // The selected ware gets a 2-pixel white outline; every other ware gets a 1-pixel
                // outline in its rarity colour.
                InventoryPanel.Outline(r, picked ? Color.white : new Color(tint.r, tint.g, tint.b, 0.85f), picked ? 2f : 1f);

                if (verdict != 0)
                {
                    InventoryPanel.Arrow(new Rect(r.xMax - 10f, r.y + 3f, 7f, 7f), verdict > 0);
                }
            }

            // The icon size is floored to a multiple of 8 so pixel art scales evenly: (48 - 8) / 8
            // = 5, giving 40.
            float icon = Mathf.Floor((r.width - 8f) / 8f) * 8f;
            ItemIcons.Draw(new Rect(r.x + (r.width - icon) / 2f, r.y + (r.height - icon) / 2f, icon, icon), it.slot, Color.white);

            if (r.Contains(Event.current.mousePosition))
            {
                hovered = it;
            }
        }

        // 0 = nothing, 1 = now selected, 2 = selected and clicked again (buy).
        private int Clicked(Rect r, Item it)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !r.Contains(e.mousePosition))
            {
                return 0;
            }

            // Using the event stops other controls from reacting to the same click.
            e.Use();
            // On a double-click, the first press (clickCount 1) selects the ware, so the second
            // press finds it selected and returns 2.
            if (e.clickCount >= 2 && it == selected)
            {
                return 2;
            }

            selected = it;
            AudioManager.Play(Sfx.UiOpen, 0.4f);
            return 1;
        }

        private void DrawDetails(Rect area, Hero hero)
        {
            // Hovering takes precedence over the selection, so moving across the grid previews
            // other wares without losing the selection.
            Item shown = hovered ?? selected;
            GuiKit.Fill(area, new Color(0f, 0f, 0f, 0.22f));

            var inner = new Rect(area.x + 8f, area.y + 6f, area.width - Pad, area.height - 12f);

            if (shown == null)
            {
                GUI.Label(inner, "<color=" + MutedHex + ">Hover over a ware.\n\nGreen arrows: wearing it would raise your damage or health overall. Red: it would lower them.</color>", GuiKit.Small);
                return;
            }

            float y = inner.y;
            y = InventoryPanel.Text(inner, y, RarityColors.Tint(shown.name, shown.rarity), GuiKit.Label);
            y = InventoryPanel.Text(inner, y, "<color=" + MutedHex + ">" + InventoryPanel.BaseLine(shown) + "  ·  item level " + shown.ilvl + "</color>", GuiKit.Small);
            y = InventoryPanel.Text(inner, y, "<color=#fbbf24>Price: " + TownVendors.Price(shown) + " gold</color>", GuiKit.Small);
            y += 4f;

            // Every line of the ware rather than only its sharpest one.
            y = InventoryPanel.BaseLines(inner, y, shown);
            foreach (Affix a in shown.affixes)
            {
                y = InventoryPanel.Text(inner, y, InventoryPanel.AffixLine(a), GuiKit.Small);
            }

            // The comparison is made against whatever the hero wears in the same slot.
            Item worn = hero.EquippedIn(shown.slot);
            y += 8f;
            if (worn == null)
            {
                y = InventoryPanel.Text(inner, y, "<color=" + BetterHex + ">Your " + shown.slot + " slot is empty.</color>", GuiKit.Small);
            }
            else
            {
                y = InventoryPanel.Text(inner, y, "Compared with " + RarityColors.Tint(worn.name, worn.rarity) + ":", GuiKit.Small);
                sb.Length = 0;
                InventoryPanel.AffixDiff(shown, worn, sb);
                y = InventoryPanel.Text(inner, y, sb.Length > 0 ? sb.ToString() : "<color=" + MutedHex + ">Same affixes.</color>", GuiKit.Small);
            }

            y += 6f;
            y = InventoryPanel.Text(inner, y, "If equipped:", GuiKit.Small);
            // The stat change is the hero's derived stats now compared with the stats if this ware
            // were worn.
            y = InventoryPanel.Text(inner, y, InventoryPanel.StatDiff(hero.Derive(game.Zone), InventoryPanel.DeriveWith(hero, shown, game.Zone)), GuiKit.Small);

            if (shown != selected)
            {
                return; // a hover shows its verdict but the button only answers for the clicked one
            }

            int cost = TownVendors.Price(shown);
            // The button sits at the bottom of the pane, but moves lower to stay below the text
            // when the text runs long.
            float by = Mathf.Max(y + 8f, inner.yMax - 30f);
            // The button is greyed out while the ware is unaffordable, and GUI.enabled is reset
            // afterwards so later controls are not disabled too.
            GUI.enabled = hero.gold >= cost;
            if (GUI.Button(new Rect(inner.x, by, 150f, 26f), "Buy (" + cost + "g)", GuiKit.Button))
            {
                game.BuyFromVendor(shown);
            }

            GUI.enabled = true;
        }

        private void DrawPotions(Rect area, Hero hero, VendorDef v)
        {
            float rowY = area.y;
            foreach (string id in v.Consumables)
            {
                // An id that Consumables does not know is skipped, without a row.
                ConsumableDef def = Consumables.Get(id);
                if (def == null)
                {
                    continue;
                }

                // The battle key comes from the consumable's position in Consumables.All, offset
                // by 5: index 0 is key 5 and index 4 is key 9.
                int key = System.Array.IndexOf(Consumables.All, def);
                int price = game.ConsumablePrice(def);
                int carried = Consumables.Count(hero, def.Id);

                var band = new Rect(area.x, rowY, area.width, 66f);
                GuiKit.Fill(band, new Color(0f, 0f, 0f, 0.22f));

                GUI.Label(new Rect(band.x + 10f, band.y + 6f, band.width - 260f, 20f),
                    "<b>" + def.Name + "</b>  <color=" + MutedHex + ">[key " + (key + 5) + " in battle]</color>", GuiKit.Label);
                GUI.Label(new Rect(band.x + 10f, band.y + 28f, band.width - 260f, 36f),
                    def.Description + "\n<color=" + MutedHex + ">Carrying " + carried + " / " + Consumables.MaxCarried + "</color>", GuiKit.Small);

                GuiKit.Shadowed(new Rect(band.xMax - 250f, band.y + 8f, 80f, 20f), price + "g", GuiKit.LabelRight,
                    hero.gold >= price ? GuiKit.Gold : new Color(0.7f, 0.4f, 0.4f));

                // Both Buy buttons stay disabled once the hero carries the most allowed.
                bool room = carried < Consumables.MaxCarried;
                GUI.enabled = room && hero.gold >= price;
                if (GUI.Button(new Rect(band.xMax - 160f, band.y + 6f, 70f, 26f), "Buy", GuiKit.Button))
                {
                    game.BuyConsumable(def, 1);
                }

                GUI.enabled = room && hero.gold >= price * 2;
                if (GUI.Button(new Rect(band.xMax - 84f, band.y + 6f, 74f, 26f), "Buy 5", GuiKit.Button))
                {
                    game.BuyConsumable(def, 5);
                }

                GUI.enabled = true;
                // Each row is 66 pixels tall, followed by an 8-pixel gap.
                rowY += 74f;
            }
        }
    }
}
