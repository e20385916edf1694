/*
 * Draws the demon shop screen on each OnGUI pass while the game is in the Shop state, and turns
 * clicks into buy and sell requests on GameManager. OnGUI lays out the portrait, the wares grid,
 * the sellable bag grid and then the details column, in that order. The order matters: the grid
 * cells record the hovered item in a field that DrawDetails reads later in the same pass. Clicked
 * writes the selection that both grids and the details buttons check. The selection persists
 * between passes but is dropped once its item is no longer in the list it was picked from.
 */
using System.Text;
using LastReliquary.Art;
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>
    /// The demon's shop, Diablo-style: wares in a grid on the left, the hero's bag in a
    /// grid below them, the inspect panel on the right. Click selects; double-click on the
    /// selected item buys or sells it. A display, like every panel here: GameManager carries
    /// the actual trade.
    /// </summary>
    public sealed class DemonShopPanel : MonoBehaviour
    {
        /// <summary>
        /// Grid metrics in GUI units; the bag grid steps Cell + Gap = 50 per cell, while the wares
        /// grid uses its own wider 98 by 66 spacing to fit a price under each cell.
        /// </summary>
        private const float Cell = 44f, Gap = 6f;
        private const int WareColumns = 3, BagColumns = 6;
        private const float Pad = 16f;
        private const float PortraitSize = 160f;
        private static readonly Color Ember = new Color(1f, 0.45f, 0.25f);
        private static readonly Color Smoke = new Color(0.08f, 0.02f, 0.02f, 0.9f);
        private const string MutedHex = "#d8cbb8", BetterHex = "#74e680";

        private GameManager game;
        /// <summary>
        /// hovered is rebuilt on every pass by DrawCell; selected persists, with selectedIsWare
        /// recording which list it was picked from.
        /// </summary>
        private Item selected, hovered;
        private bool selectedIsWare;
        private Vector2 bagScroll;
        /// <summary>
        /// Reused buffer for the affix comparison, cleared before each use in DrawDetails.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            if (game == null || game.Hero == null || game.Shop == null ||
                game.State != GameState.Shop) return;
            GuiKit.Begin();
            // Lower depth draws on top, so the shop covers GUI drawn at higher depths, such as the
            // explore HUD at 0.
            GUI.depth = -2;
            float sw = GuiKit.Width, sh = GuiKit.Height;
            GuiKit.Fill(new Rect(0, 0, sw, sh), Smoke);

            var hero = game.Hero;
            var shop = game.Shop;
            // Drops a selection whose item is no longer in its source list, for example after it
            // was bought or sold, so no stale trade button remains.
            if (selected != null && !(selectedIsWare ? shop.stock.Contains(selected)
                                                     : hero.inventory.Contains(selected)))
                selected = null;
            // Cleared before the grids draw; whichever cell the pointer is over sets it again.
            hovered = null;

            // The demon's own chamber, so it never reads as the inventory panel.
            var panel = new Rect(Mathf.Max(10f, sw / 2f - 470f), 24f,
                Mathf.Min(940f, sw - 20f), sh - 48f);
            // The panel is centred, at most 940 wide, with a 10 unit margin: at a width of 960 it
            // spans x 10 to 950. The ember fill is 2 units larger on every side and shows as a
            // border once the panel draws over it.
            GuiKit.Fill(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f),
                new Color(Ember.r, Ember.g, Ember.b, 0.6f));
            GuiKit.Panel(panel);

            // Content runs from Pad below the top to 48 above the bottom, leaving a strip for the
            // hint and the leave button.
            float top = panel.y + Pad, bottom = panel.yMax - 48f;
            DrawDemon(new Rect(panel.x + Pad, top, 180f, bottom - top), hero);

            float leftX = panel.x + Pad + 196f, colWidth = 316f;
            DrawWares(new Rect(leftX, top, colWidth, 156f), shop, hero);
            // top + 132 is the bottom of the second ware row (22 + 66 + 44); 34 more leaves room
            // for that row's price labels and the bag heading.
            float bagTop = top + 132f + 34f;
            DrawBag(new Rect(leftX, bagTop, colWidth, bottom - bagTop), hero);

            float rightX = leftX + colWidth + Pad;
            // The details column takes the remaining width up to Pad from the right edge and runs
            // nearly to the panel bottom, beside the hint strip.
            DrawDetails(new Rect(rightX, top, panel.xMax - Pad - rightX, panel.yMax - 12f - top),
                hero, shop);

            GUI.Label(new Rect(panel.x + Pad, panel.yMax - 34f, 520f, 20f),
                "<color=" + MutedHex + ">Hover to inspect, click to select, double-click to buy or sell.</color>",
                GuiKit.Small);

            // Leaving goes through GameManager; this panel stops drawing as soon as the state is
            // no longer Shop.
            if (GUI.Button(new Rect(panel.xMax - 150f, panel.yMax - 40f, 136f, 28f),
                    "Walk on [Esc]", GuiKit.Button))
                game.LeaveShop();
        }

        // ---------------------------------------------------------------- the demon

        private void DrawDemon(Rect area, Hero hero)
        {
            // Without art, or without an idle clip, the portrait square is skipped, but the text
            // below keeps its fixed offset.
            var art = CharacterArtLibrary.Get("demon_merchant");
            var clip = art != null && !art.IsEmpty ? art.Get(AnimKind.Idle) : null;
            if (clip != null)
            {
                Sprite[] frames = clip.ForFacing(Facing.FrontRight);
                if (frames.Length > 0)
                {
                    // Unscaled time keeps the idle loop running whatever the time scale, and the
                    // 0.05 floor avoids dividing by zero. With 0.1s frames at 2.35s and 4 frames,
                    // 23 % 4 gives frame 3.
                    int frame = (int)(Time.unscaledTime / Mathf.Max(0.05f, clip.FrameDuration))
                            % frames.Length;
                    GuiKit.Fill(new Rect(area.x, area.y, PortraitSize, PortraitSize),
                        new Color(0.25f, 0.04f, 0.02f, 0.5f));
                    GuiKit.DrawSprite(new Rect(area.x, area.y, PortraitSize, PortraitSize), frames[frame]);
                }
            }
            float y = area.y + PortraitSize + 8f;
            GuiKit.Shadowed(new Rect(area.x, y, area.width, 22f), "The Bargainer", GuiKit.Heading, Ember);
            y += 26f;
            GUI.Label(new Rect(area.x, y, area.width, 80f),
                "<color=" + MutedHex + ">\"Your trinkets for my coin, my wares for yours. " +
                "Whether they serve you... that is your gamble.\"</color>", GuiKit.Small);
            y += 84f;
            GuiKit.Shadowed(new Rect(area.x, y, area.width, 20f), hero.gold + " gold",
                GuiKit.Label, GuiKit.Gold);
        }

        // ---------------------------------------------------------------- wares

        private void DrawWares(Rect area, ShopState shop, Hero hero)
        {
            GUI.Label(new Rect(area.x, area.y, area.width, 20f), "The demon's wares", GuiKit.Small);
            if (shop.stock.Count == 0)
            {
                GUI.Label(new Rect(area.x, area.y + 24f, area.width, 40f),
                    "<color=" + MutedHex + ">Sold out.</color>", GuiKit.Small);
                return;
            }
            // Iterating a copy keeps indexing valid even if a purchase changes shop.stock during
            // the loop.
            var list = new System.Collections.Generic.List<Item>(shop.stock);
            for (int i = 0; i < list.Count; i++)
            {
                Item it = list[i];
                // Three columns 98 apart and rows 66 apart: ware 4 lands in column 1, row 1.
                var cell = new Rect(area.x + (i % WareColumns) * 98f,
                                    area.y + 22f + (i / WareColumns) * 66f, Cell, Cell);
                // The ware's verdict decides whether DrawCell draws an up or a down arrow; zero
                // draws none.
                DrawCell(cell, it, InventoryPanel.Verdict(hero, it, game.Zone), true);
                int price = DemonShop.BuyPrice(it);
                // The price label is gold when affordable and dull red otherwise; it is wider than
                // the cell so longer prices stay centred under it.
                GuiKit.Shadowed(new Rect(cell.x - 10f, cell.yMax + 2f, cell.width + 20f, 14f),
                    price + "g", GuiKit.BarText,
                    hero.gold >= price ? GuiKit.Gold : new Color(0.7f, 0.4f, 0.4f));
                // Only a second click on the already selected ware buys; the first click just
                // selects it.
                if (Clicked(cell, it, true) == 2) game.BuyFromDemon(it);
            }
        }

        private void DrawBag(Rect area, Hero hero)
        {
            GUI.Label(new Rect(area.x, area.y, area.width, 20f),
                "Your bag (" + hero.inventory.Count + ") - sell", GuiKit.Small);
            const int columns = BagColumns;
            var viewport = new Rect(area.x, area.y + 20f, area.width, area.height - 20f);
            var items = new System.Collections.Generic.List<Item>(hero.inventory);
            // Groups by slot ascending, then rarest first, then highest item level, so similar
            // items sit together whatever order the inventory holds.
            items.Sort((a, b) => a.slot != b.slot ? a.slot.CompareTo(b.slot)
                : (b.rarity != a.rarity ? b.rarity.CompareTo(a.rarity) : b.ilvl.CompareTo(a.ilvl)));
            // Rows round up, with a floor of one: 13 items give (13 + 5) / 6 = 3 rows, or 150
            // units of content.
            int rows = Mathf.Max(1, (items.Count + columns - 1) / columns);
            var content = new Rect(0, 0, area.width - Pad,
                Mathf.Max(viewport.height, rows * (Cell + Gap)));
            // Checked before BeginScrollView; inside the view the pointer is in content space,
            // where a pointer outside the viewport could land on a row scrolled out of sight.
            bool pointerInView = viewport.Contains(Event.current.mousePosition);
            bagScroll = GUI.BeginScrollView(viewport, bagScroll, content);
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                var cell = new Rect((i % columns) * (Cell + Gap),
                                    (i / columns) * (Cell + Gap), Cell, Cell);
                // Bag cells pass verdict 0, so they never show arrows, and they take hover only
                // while the pointer is inside the viewport.
                DrawCell(cell, it, 0, pointerInView);
                // Skipping the click test keeps rows hidden by scrolling from taking clicks.
                if (!pointerInView) continue;
                if (Clicked(cell, it, false) == 2) game.SellToDemon(it);
            }
            if (items.Count == 0)
                GUI.Label(new Rect(4f, 4f, content.width - 8f, 40f),
                    "<color=" + MutedHex + ">Nothing to sell.</color>", GuiKit.Small);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one slot. Background, tint and outline are drawn only on Repaint, while the icon
        /// and the hover check run on every event type.
        /// </summary>
        private void DrawCell(Rect r, Item it, int verdict, bool hoverable = true)
        {
            bool picked = it == selected;
            if (Event.current.type == EventType.Repaint)
            {
                if (UiSkin.Ready) UiSkin.Slot.Draw(r, false, false, false, false);
                else GuiKit.Fill(r, new Color(0f, 0f, 0f, 0.45f));
                // The rarity colour tints the inset at 16% alpha; the outline turns white and 2
                // units thick when this item is selected.
                Color c = RarityColors.Get(it.rarity);
                GuiKit.Fill(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f),
                    new Color(c.r, c.g, c.b, 0.16f));
                InventoryPanel.Outline(r,
                    picked ? Color.white : new Color(c.r, c.g, c.b, 0.85f),
                    picked ? 2f : 1f);
            }
            // The icon size rounds down to a multiple of 8: a 44 cell gives floor(36 / 8) * 8 =
            // 32, centred with a 6 unit margin.
            float icon = Mathf.Floor((r.width - 8f) / 8f) * 8f;
            ItemIcons.Draw(new Rect(r.x + (r.width - icon) / 2f, r.y + (r.height - icon) / 2f,
                icon, icon), it.slot, Color.white);
            if (verdict != 0 && Event.current.type == EventType.Repaint)
                InventoryPanel.Arrow(new Rect(r.xMax - 10f, r.y + 3f, 7f, 7f), verdict > 0);
            if (hoverable && r.Contains(Event.current.mousePosition)) hovered = it;
        }

        /// <summary>
        /// Returns 0 when there is no left click on the cell, 1 when the click selects the item,
        /// and 2 for a repeated click on the item already selected. Each click it handles is
        /// consumed so no other control sees it.
        /// </summary>
        private int Clicked(Rect r, Item it, bool ware)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || e.button != 0 || !r.Contains(e.mousePosition))
                return 0;
            e.Use();
            // A fast double-click on an unselected item still acts: the first click selects it,
            // and the second arrives with clickCount 2 and matches.
            if (e.clickCount >= 2 && it == selected) return 2;
            selected = it;
            selectedIsWare = ware;
            AudioManager.Play(Sfx.UiOpen, 0.4f);
            return 1;
        }

        // ---------------------------------------------------------------- details

        private void DrawDetails(Rect area, Hero hero, ShopState shop)
        {
            // Hover takes priority; with nothing hovered, the panel shows the selection.
            Item it = hovered ?? selected;
            GuiKit.Fill(area, new Color(0f, 0f, 0f, 0.22f));
            var inner = new Rect(area.x + 8f, area.y + 6f, area.width - Pad, area.height - 12f);
            if (it == null)
            {
                GUI.Label(inner, "<color=" + MutedHex + ">Hover over a ware or a bag item.\n\n" +
                    "Green arrows on wares: wearing it would raise your damage or health overall. " +
                    "Red: it would lower them. No arrow: about the same.</color>", GuiKit.Small);
                return;
            }
            // Buying or selling is decided by stock membership, not by selectedIsWare, since a
            // hovered item has no recorded origin.
            bool forSale = shop.stock.Contains(it);
            float y = inner.y;
            y = InventoryPanel.Text(inner, y, RarityColors.Tint(it.name, it.rarity), GuiKit.Label);
            y = InventoryPanel.Text(inner, y,
                "<color=" + MutedHex + ">" + InventoryPanel.BaseLine(it) +
                "  ·  item level " + it.ilvl + "</color>", GuiKit.Small);
            y = InventoryPanel.Text(inner, y,
                forSale ? "<color=#fbbf24>Price: " + DemonShop.BuyPrice(it) + " gold</color>"
                        : "<color=#fbbf24>The demon pays " + DemonShop.SellPrice(it) + " gold</color>",
                GuiKit.Small);
            y += 4f;
            y = InventoryPanel.BaseLines(inner, y, it);
            foreach (var a in it.affixes)
                y = InventoryPanel.Text(inner, y, InventoryPanel.AffixLine(a), GuiKit.Small);
            // Compares against whatever the hero wears in the same slot; an empty slot is shown as
            // a plain gain.
            Item worn = hero.EquippedIn(it.slot);
            y += 8f;
            if (worn == null)
                y = InventoryPanel.Text(inner, y,
                    "<color=" + BetterHex + ">Your " + it.slot + " slot is empty.</color>", GuiKit.Small);
            else
            {
                y = InventoryPanel.Text(inner, y, "Compared with " + RarityColors.Tint(worn.name, worn.rarity) + ":", GuiKit.Small);
                // Resets the shared buffer so earlier text does not carry over.
                sb.Length = 0;
                InventoryPanel.AffixDiff(it, worn, sb);
                y = InventoryPanel.Text(inner, y,
                    sb.Length > 0 ? sb.ToString() : "<color=" + MutedHex + ">Same affixes.</color>", GuiKit.Small);
            }
            y += 6f;
            y = InventoryPanel.Text(inner, y, "If equipped:", GuiKit.Small);
            // Shows the change from the hero's current stats to those derived with this item worn,
            // for the current zone.
            y = InventoryPanel.Text(inner, y,
                InventoryPanel.StatDiff(hero.Derive(game.Zone), InventoryPanel.DeriveWith(hero, it, game.Zone)),
                GuiKit.Small);
            // Trade buttons appear only for the selected item, not for one that is merely hovered.
            if (it != selected) return;

            // Buttons sit 30 above the bottom unless the text runs past that point.
            float buttonY = Mathf.Max(y + 8f, inner.yMax - 30f);
            if (forSale)
            {
                int price = DemonShop.BuyPrice(it);
                // Greys out Buy when gold is short; GUI.enabled is restored right after so later
                // controls, such as the leave button, stay active.
                GUI.enabled = hero.gold >= price;
                if (GUI.Button(new Rect(inner.x, buttonY, 150f, 26f), "Buy (" + price + "g)",
                        GuiKit.Button))
                    game.BuyFromDemon(it);
                GUI.enabled = true;
            }
            else if (GUI.Button(new Rect(inner.x, buttonY, 150f, 26f),
                        "Sell (" + DemonShop.SellPrice(it) + "g)", GuiKit.Button))
            {
                game.SellToDemon(it);
                // Clears the selection at once; after a purchase, the membership check in OnGUI
                // drops it instead if the item leaves the stock.
                selected = null;
            }
        }
    }
}
