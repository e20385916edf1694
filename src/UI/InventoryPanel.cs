/*
 * Draws the inventory screen through Unity's immediate-mode OnGUI, and only while the game is in
 * its inventory state. Each GUI event clears the hover, then draws the equipped column, the bag,
 * the details panel and the stats column, in that order. The details panel shows whatever item the
 * first two columns marked as hovered during that same pass. Bag verdicts are cached once per
 * frame in a dictionary keyed by item. Equip and unequip calls go straight to Hero, and the static
 * helpers for comparing items are internal so other screens can share them.
 */
using System.Collections.Generic;
using System.Text;
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>
    /// Full inventory: icon grid, a hover panel showing the item and what equipping it would change,
    /// and green/red arrows on anything that would make the hero stronger or weaker.
    /// Click to select, double-click to equip.
    /// </summary>
    public sealed class InventoryPanel : MonoBehaviour
    {
        /// <summary>
        /// The grid pitch is 44px. Six columns take up 5*44+40 = 260px, which fits inside the
        /// 262px-wide scroll content, leaving 16px of the 278px bag for the scrollbar.
        /// </summary>
        const float Cell = 40f;
        const float Gap = 4f;
        const int BagColumns = 6;

        /// <summary>
        /// These colours paint the arrow triangles, while the hex strings go inside rich-text color
        /// tags in labels.
        /// </summary>
        static readonly Color Better = new Color(0.45f, 0.9f, 0.5f);
        static readonly Color Worse = new Color(0.95f, 0.45f, 0.42f);
        const string BetterHex = "#74e680";
        const string WorseHex = "#f2736b";
        const string MutedHex = "#d8cbb8";
        const float Pad = 16f;

        /// <summary>
        /// This is taken from the same GameObject in Awake, and while it is null OnGUI draws
        /// nothing.
        /// </summary>
        GameManager game;
        /// <summary>
        /// The scroll position is kept between frames because GUI.BeginScrollView hands the updated
        /// value back each call.
        /// </summary>
        Vector2 bagScroll;
        /// <summary>
        /// The selection lasts across frames, and OnGUI clears it as soon as the hero no longer
        /// holds the item in the bag or wears it.
        /// </summary>
        Item selected;
        // Each verdict costs a full derive per bag item, so they are worked out once per frame.
        readonly Dictionary<Item, int> verdicts = new Dictionary<Item, int>();
        /// <summary>
        /// Starting at -1 makes sure the first call to UpdateVerdicts recomputes, since
        /// Time.frameCount is never negative.
        /// </summary>
        int verdictFrame = -1;
        /// <summary>
        /// DrawCell sets the hovered item during each pass, and DrawDetails then reads it later in
        /// that pass.
        /// </summary>
        Item hovered;
        /// <summary>
        /// While this is false, DrawCell records no hover and Clicked ignores the mouse.
        /// </summary>
        bool hoverAllowed;
        /// <summary>
        /// DrawDetails and DrawStats both use this shared buffer, and each one resets its Length
        /// before writing.
        /// </summary>
        readonly StringBuilder sb = new StringBuilder();

        void Awake() { game = GetComponent<GameManager>(); }

        void OnGUI()
        {
            // OnGUI runs for every layout, input and repaint event, so this check repeats on each
            // of them.
            if (game == null || game.State != GameState.Inventory) return;
            GuiKit.Begin();
            GUI.depth = -1;

            float sw = GuiKit.Width, sh = GuiKit.Height;
            // The panel is centred with at most 920px of width and at least a 10px margin. On a
            // 1280px screen that gives x = 640-460 = 180 and width 920, and on an 800px screen it
            // gives x = 10 and width 780.
            Rect box = new Rect(Mathf.Max(10f, sw / 2f - 460f), 24f,
                Mathf.Min(920f, sw - 20f), sh - 48f);

            GuiKit.Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.5f));
            GuiKit.Panel(box);

            Hero hero = game.Hero;
            if (selected != null && !Owns(hero, selected)) selected = null;
            // The hover is cleared before any cell is drawn, so a cell the mouse has left stops
            // feeding the details panel.
            hovered = null;
            hoverAllowed = true;

            GUI.Label(new Rect(box.x + Pad, box.y + 10f, 400f, 26f), "Inventory", GuiKit.Heading);
            GuiKit.Shadowed(new Rect(box.xMax - 220f, box.y + 12f, 200f, 20f),
                hero.gold + " gold", GuiKit.LabelRight, GuiKit.Gold);

            // Closing returns at once, so nothing else is drawn or clicked in the event that
            // closed the screen.
            if (GUI.Button(new Rect(box.xMax - 110f, box.yMax - 40f, 96f, 28f), "Close (I)", GuiKit.Button))
            {
                game.CloseInventory();
                return;
            }

            float top = box.y + 44f;
            float bottom = box.yMax - 48f;
            float leftW = 84f;
            float bagW = 278f;
            float x = box.x + Pad;

            // DrawDetails has to come after DrawEquipped and DrawBag, because only those two set
            // the hovered item.
            DrawEquipped(new Rect(x, top, leftW, bottom - top), hero);
            x += leftW + Pad;
            DrawBag(new Rect(x, top, bagW, bottom - top), hero);
            x += bagW + Pad;

            float rightW = box.xMax - Pad - x;
            // With a 920px box at x = 180, the bag ends at x = 590, so rightW = 1100-16-590 = 494.
            // That makes the details 271.7px wide and leaves the stats about 206px.
            float detailW = Mathf.Max(220f, rightW * 0.55f);
            // The details column is the only one that reaches down to 12px above the panel edge,
            // while the other columns stop at bottom.
            DrawDetails(new Rect(x, top, detailW, box.yMax - 12f - top), hero);
            x += detailW + Pad;
            DrawStats(new Rect(x, top, box.xMax - Pad - x, bottom - top), hero);

            GUI.Label(new Rect(box.x + Pad, box.yMax - 34f, 520f, 20f),
                "<color=#d8cbb8>Hover to inspect. Click to select, double-click to equip or take off.</color>",
                GuiKit.Small);
        }

        // --- Equipped body ---------------------------------------------------------------

        void DrawEquipped(Rect area, Hero hero)
        {
            GUI.Label(new Rect(area.x, area.y, area.width + Cell, 20f), "Equipped", GuiKit.Small);
            for (int s = 0; s < Item.SlotCount; s++)
            {
                Slot slot = (Slot)s;
                // The slots sit in two columns filled row by row, so slot 5 lands in column 1, row
                // 2, at an offset of (44, 20+88).
                Rect r = new Rect(area.x + (s % 2) * (Cell + Gap), area.y + 20f + (s / 2) * (Cell + Gap), Cell, Cell);
                Item item = hero.EquippedIn(slot);
                // Equipped cells pass verdict 0, so they never show an arrow.
                DrawCell(r, slot, item, 0);

                if (item == null)
                {
                    // An empty slot names itself only when the mouse is over it.
                    if (r.Contains(Event.current.mousePosition))
                        GuiKit.Shadowed(new Rect(r.x - 20f, r.yMax - 12f, r.width + Cell, 12f),
                            slot.ToString(), GuiKit.BarText, GuiKit.Muted);
                    continue;
                }

                // A single click only selects through Clicked, and a double-click takes the item
                // off.
                if (Clicked(r, item) == 2)
                {
                    hero.Unequip(slot);
                    AudioManager.Play(Sfx.Equip, 0.9f);
                }
            }
        }

        void DrawBag(Rect area, Hero hero)
        {
            GUI.Label(new Rect(area.x, area.y, area.width, 20f), "Bag (" + hero.inventory.Count + ")", GuiKit.Small);
            Rect view = new Rect(area.x, area.y + 20f, area.width, area.height - 20f);

            // The bag is sorted on a copy, so the order of hero.inventory is left alone. Items are
            // grouped by slot, then sorted by rarity from high to low, then by item level from
            // high to low.
            var items = new List<Item>(hero.inventory);
            items.Sort((a, b) => a.slot != b.slot ? a.slot.CompareTo(b.slot)
                : (b.rarity != a.rarity ? b.rarity.CompareTo(a.rarity) : b.ilvl.CompareTo(a.ilvl)));

            // This is a ceiling division with a minimum of one row, so 13 items give (13+5)/6 = 3
            // rows.
            int rows = Mathf.Max(1, (items.Count + BagColumns - 1) / BagColumns);
            // The content is never shorter than the view, and it is Pad narrower to leave room for
            // the vertical scrollbar.
            Rect content = new Rect(0f, 0f, area.width - Pad, Mathf.Max(view.height, rows * (Cell + Gap)));

            // Verdicts are brought up to date before any cell reads them.
            UpdateVerdicts(hero);

            // Cells scrolled outside the visible bag area must not take hovers or clicks.
            hoverAllowed = view.Contains(Event.current.mousePosition);
            // Inside the scroll view, the cell rects and Event.current.mousePosition are both in
            // content coordinates. hoverAllowed, however, was tested above in screen coordinates.
            bagScroll = GUI.BeginScrollView(view, bagScroll, content);
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                Rect r = new Rect((i % BagColumns) * (Cell + Gap), (i / BagColumns) * (Cell + Gap),
                    Cell, Cell);
                // An item with no cached verdict keeps the default of 0 and gets no arrow.
                verdicts.TryGetValue(item, out int verdict);
                DrawCell(r, item.slot, item, verdict);

                if (Clicked(r, item) == 2)
                {
                    hero.Equip(item);
                    AudioManager.Play(Sfx.Equip, 1f);
                }
            }
            if (items.Count == 0)
            {
                GUI.Label(new Rect(4f, 4f, content.width - 8f, 60f),
                    "<color=#d8cbb8>Nothing yet. Monsters drop gear; bosses always drop epics. "
                    + "Sell to the demon you meet after floors 3, 6 and 9 of each zone.</color>", GuiKit.Small);
            }
            GUI.EndScrollView();
            // Hovering and clicking are allowed again for everything drawn after the bag.
            hoverAllowed = true;
        }

        void UpdateVerdicts(Hero hero)
        {
            // OnGUI runs several times per frame, so without this check every event would derive
            // the stats again for each bag item.
            if (verdictFrame == Time.frameCount) return;
            verdictFrame = Time.frameCount;
            verdicts.Clear();
            // The stats with the current gear are derived once and compared against every
            // candidate.
            DerivedStats basis = hero.Derive(game.Zone);

            foreach (Item c in hero.inventory)
            {
                DerivedStats d = DeriveWith(hero, c);
                // The score adds the relative change in Power, 0.6 times the relative change in
                // HP, and 0.2 times the relative change in armor. One is added to armor so that a
                // hero wearing 0 armor still registers a change. For example, +10% power and -20%
                // HP with armor unchanged gives 0.10-0.12 = -0.02, which shows a red arrow.
                float power = Rel(Power(d), Power(basis)) + Rel(d.MaxHp, basis.MaxHp) * 0.6f
                    + Rel(d.Armor + 1f, basis.Armor + 1f) * 0.2f;
                // Scores within ±0.001 count as no change, so float noise shows no arrow.
                verdicts[c] = power > 0.001f ? 1 : power < -0.001f ? -1 : 0;
            }
        }

        void DrawCell(Rect r, Slot slot, Item item, int verdict)
        {
            // The item counts as picked only if it is the same object as selected.
            bool picked = item != null && item == selected;

            // The frame, tint and outline are drawn only on Repaint events.
            if (Event.current.type == EventType.Repaint)
            {
                // The same socket frame on every bag cell and every equipment slot,
                // with a rarity tint behind the icon.
                if (UiSkin.Ready) UiSkin.Slot.Draw(r, false, false, false, false);
                else GuiKit.Fill(r, new Color(0f, 0f, 0f, 0.45f));
                if (item != null)
                {
                    Color rc = RarityColors.Get(item.rarity);
                    // A 16% rarity tint is inset 3px. The outline is white and 2px thick when the
                    // item is selected, otherwise rarity-coloured at 85% alpha and 1px thick.
                    GuiKit.Fill(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), new Color(rc.r, rc.g, rc.b, 0.16f));
                    Outline(r, picked ? Color.white : new Color(rc.r, rc.g, rc.b, 0.85f), picked ? 2f : 1f);
                }
            }

            // Icons are 8px and shown at whole multiples, so they stay crisp.
            float size = Mathf.Floor((r.width - 8f) / 8f) * 8f;
            // Empty slots still draw their slot icon, dimmed to 22% alpha.
            ItemIcons.Draw(new Rect(r.x + (r.width - size) / 2f, r.y + (r.height - size) / 2f, size, size),
                slot, item != null ? Color.white : new Color(1f, 1f, 1f, 0.22f));

            if (verdict != 0 && Event.current.type == EventType.Repaint)
                Arrow(new Rect(r.xMax - 10f, r.y + 3f, 7f, 7f), verdict > 0);

            // A cell can become the hovered item only while hoverAllowed is set, which keeps bag
            // cells scrolled out of sight from claiming the hover.
            if (item != null && hoverAllowed && r.Contains(Event.current.mousePosition))
                hovered = item;
        }

        /// <summary>1 for a single click, 2 for a double-click, as Unity reports it.</summary>
        int Clicked(Rect r, Item item)
        {
            Event e = Event.current;
            // Only a left-button MouseDown inside the rect counts.
            if (e.type != EventType.MouseDown || e.button != 0) return 0;
            if (!hoverAllowed || !r.Contains(e.mousePosition)) return 0;
            // The event is used up so that no other control also reacts to this press.
            e.Use();
            // A double-click returns before the selection changes, because its first click already
            // selected the item.
            if (e.clickCount >= 2) return 2;
            selected = item;
            AudioManager.Play(Sfx.UiOpen, 0.4f);
            return 1;
        }

        /// <summary>
        /// The outline is four strips of thickness t, drawn inside r.
        /// </summary>
        internal static void Outline(Rect r, Color c, float t)
        {
            GuiKit.Fill(new Rect(r.x, r.y, r.width, t), c);
            GuiKit.Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            GuiKit.Fill(new Rect(r.x, r.y, t, r.height), c);
            GuiKit.Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        internal static void Arrow(Rect r, bool up)
        {
            Color c = up ? Better : Worse;
            // There are four rows of 1.75px, filling 7px. The widths are 1, 3, 5 and 7 for an up
            // triangle, or the reverse for a down one, and each row is centred by (7-width)/2.
            for (int row = 0; row < 4; row++)
            {
                int width = up ? 1 + row * 2 : 7 - row * 2;
                GuiKit.Fill(new Rect(r.x + (7 - width) / 2f, r.y + row * 1.75f, width, 1.75f), c);
            }
        }

        // --- The details panel -------------------------------------------------------------

        void DrawDetails(Rect area, Hero hero)
        {
            // A hovered item takes priority over the selection.
            Item item = hovered ?? selected;
            if (Event.current.type == EventType.Repaint || item != null)
                GuiKit.Fill(area, new Color(0f, 0f, 0f, 0.22f));

            Rect inner = new Rect(area.x + 8f, area.y + 6f, area.width - Pad, area.height - 12f);
            if (item == null)
            {
                GUI.Label(inner,
                    "<color=#d8cbb8>Hover over an item to see it here.\n\n"
                    + "Arrows on bag items: green means equipping it raises your damage or health "
                    + "overall, red means it lowers them.</color>", GuiKit.Small);
                return;
            }

            // The item counts as equipped only if it is the very object worn in its slot.
            bool equipped = hero.EquippedIn(item.slot) == item;
            float y = inner.y;
            // Text returns the y just below what it drew, so the lines stack one under another.
            y = Text(inner, y, RarityColors.Tint(item.name, item.rarity), GuiKit.Label);
            y = Text(inner, y, "<color=" + MutedHex + ">" + BaseLine(item) + "  ·  item level " + item.ilvl
                + (equipped ? "  ·  equipped" : "") + "</color>", GuiKit.Small);
            y += 4f;

            y = BaseLines(inner, y, item);
            foreach (Affix a in item.affixes)
                y = Text(inner, y, AffixLine(a), GuiKit.Small);

            // The comparison is shown only for items that are not equipped.
            if (!equipped)
            {
                Item current = hero.EquippedIn(item.slot);
                y += 8f;
                if (current == null)
                    y = Text(inner, y, "<color=" + BetterHex + ">Your " + item.slot + " slot is empty.</color>",
                        GuiKit.Small);
                else
                {
                    y = Text(inner, y, "Compared with " + RarityColors.Tint(current.name, current.rarity) + ":",
                        GuiKit.Small);
                    sb.Length = 0;
                    AffixDiff(item, current, sb);
                    y = Text(inner, y, sb.Length > 0 ? sb.ToString() : "<color=" + MutedHex + ">Same affixes.</color>",
                        GuiKit.Small);
                }
                y += 6f;
                y = Text(inner, y, "If equipped:", GuiKit.Small);
                // This compares the current stats with the stats after the candidate replaces
                // whatever is in its slot.
                y = Text(inner, y, StatDiff(hero.Derive(game.Zone), DeriveWith(hero, item)), GuiKit.Small);
            }

            // The Equip and Take off buttons appear only for the selected item, not for an item
            // that is merely hovered.
            if (item != selected) return;
            // The button sits 30px above the bottom of the panel unless the text reaches below
            // that point, in which case it goes 8px under the text.
            float by = Mathf.Max(y + 8f, inner.yMax - 30f);
            if (equipped)
            {
                if (GUI.Button(new Rect(inner.x, by, 96f, 26f), "Take off", GuiKit.Button))
                {
                    hero.Unequip(item.slot);
                    AudioManager.Play(Sfx.Equip, 0.9f);
                }
                return;
            }
            if (GUI.Button(new Rect(inner.x, by, 80f, 26f), "Equip", GuiKit.Button))
            {
                hero.Equip(item);
                AudioManager.Play(Sfx.Equip, 1f);
            }
        }

        internal static string AffixLine(Affix a)
        {
            string line = a.Label();
            // Affix names are added only in debug builds while Alt is held, as ShowAffixNames
            // requires.
            if (ShowAffixNames && !string.IsNullOrEmpty(a.name))
                line += "  <color=#9aa3ad>" + (a.prefix ? a.name + " (prefix)" : a.name + " (suffix)") + "</color>";
            return line;
        }

        internal static float BaseLines(Rect inner, float y, Item item)
        {
            if (item.baseDamage > 0) y = Text(inner, y, "Damage " + item.baseDamage, GuiKit.Small);
            if (item.baseArmor > 0) y = Text(inner, y, "Armor " + item.baseArmor, GuiKit.Small);
            // The 3px gap follows the base lines only if at least one was drawn.
            if (item.baseDamage > 0 || item.baseArmor > 0) y += 3f;
            return y;
        }

        static bool ShowAffixNames
            => Debug.isDebugBuild && (InputReader.Held(KeyCode.LeftAlt) || InputReader.Held(KeyCode.RightAlt));

        /// <summary>
        /// The first letter of RarityName is capitalised, so RarityName must not be empty. The slot
        /// is shown alone when the base name is empty or the same as the item name.
        /// </summary>
        internal static string BaseLine(Item item)
            => item.RarityName.Substring(0, 1).ToUpperInvariant() + item.RarityName.Substring(1) + " "
                + (string.IsNullOrEmpty(item.baseName) || item.baseName == item.name
                    ? item.slot.ToString()
                    : item.baseName + " (" + item.slot + ")");

        internal static float Text(Rect inner, float y, string text, GUIStyle style)
        {
            // The height is measured at the wrapping width, so a long line pushes the lines after
            // it further down.
            float h = style.CalcHeight(new GUIContent(text), inner.width);
            GUI.Label(new Rect(inner.x, y, inner.width, h), text, style);
            return y + h + 1f;
        }

        // --- What would change -------------------------------------------------------------

        internal static void AffixDiff(Item candidate, Item current, StringBuilder into)
        {
            // Each key is reduced to a single net value. The difference in base damage and armor,
            // all candidate affixes and the negated current affixes are summed into it. order
            // keeps the keys in the order they were first seen, so the output does not depend on
            // dictionary order.
            var values = new Dictionary<AffixKey, int>();
            var order = new List<AffixKey>();
            Add(values, order, AffixKey.Damage, candidate.baseDamage - current.baseDamage);
            Add(values, order, AffixKey.Armor, candidate.baseArmor - current.baseArmor);
            foreach (Affix a in candidate.affixes) Add(values, order, a.key, a.value);
            foreach (Affix a in current.affixes) Add(values, order, a.key, -a.value);

            foreach (AffixKey k in order)
            {
                int d = values[k];
                // A net of zero prints nothing, so matching affixes cancel out. For example, base
                // damage 10 against 12 plus a candidate Damage affix of 5 nets +3.
                if (d == 0) continue;
                // The label is built for the absolute value, its first character is dropped, and
                // the sign is written just below.
                string name = new Affix(k, Mathf.Abs(d)).Label().Substring(1);
                if (into.Length > 0) into.Append('\n');
                into.Append(d > 0 ? "<color=" + BetterHex + ">+" : "<color=" + WorseHex + ">-")
                    .Append(name).Append("</color>");
            }
        }

        static void Add(Dictionary<AffixKey, int> values, List<AffixKey> order, AffixKey key, int value)
        {
            if (values.TryGetValue(key, out int existing)) values[key] = existing + value;
            else { values[key] = value; order.Add(key); }
        }

        /// <summary>
        /// A stat appears only if its formatted text changes, so a crit change from 5.2% to 5.4%
        /// shows nothing at format "0".
        /// </summary>
        internal static string StatDiff(DerivedStats now, DerivedStats then)
        {
            var sb = new StringBuilder();
            Line(sb, "Damage", now.Damage, then.Damage, "0");
            // Attack interval is turned into attacks per second, so a higher value means faster
            // attacks.
            Line(sb, "Attacks/s", 1f / now.AttackInterval, 1f / then.AttackInterval, "0.00");
            Line(sb, "Crit %", now.CritChance * 100f, then.CritChance * 100f, "0");
            Line(sb, "Crit dmg", now.CritDamage, then.CritDamage, "0.00");
            Line(sb, "Dodge %", now.Dodge * 100f, then.Dodge * 100f, "0");
            Line(sb, "HP", now.MaxHp, then.MaxHp, "0");
            Line(sb, "Armor", now.Armor, then.Armor, "0");
            Line(sb, "Lifesteal %", now.Lifesteal, then.Lifesteal, "0");
            Line(sb, "Magic find %", now.MagicFind, then.MagicFind, "0");
            Line(sb, "Move speed %", now.MoveSpeed, then.MoveSpeed, "0");
            return sb.Length > 0 ? sb.ToString() : "<color=" + MutedHex + ">No change.</color>";
        }

        static void Line(StringBuilder into, string label, float now, float then, string format)
        {
            string nowText = now.ToString(format), thenText = then.ToString(format);
            if (nowText == thenText) return;
            // A higher new value is shown in BetterHex and a lower one in WorseHex.
            string colour = then > now ? BetterHex : WorseHex;
            if (into.Length > 0) into.Append('\n');
            into.Append(label).Append("  ").Append(nowText).Append(" > <color=").Append(colour).Append('>').Append(thenText).Append("</color>");
        }

        DerivedStats DeriveWith(Hero hero, Item candidate)
        {
            // This overload uses the zone the game is currently in.
            return DeriveWith(hero, candidate, game.Zone);
        }

        internal static DerivedStats DeriveWith(Hero hero, Item candidate, int zone)
        {
            // The list holds every worn item outside the candidate's slot, plus the candidate
            // itself. A candidate that is already equipped therefore produces the current stats.
            var worn = new List<Item>();
            foreach (Item held in hero.EquippedItems())
                if (held.slot != candidate.slot) worn.Add(held);
            worn.Add(candidate);
            return StatCalculator.Derive(hero.classId, hero.level, hero.stats, worn, zone, hero.Mods());
        }

        /// <summary>
        /// Higher is better. Takes damage or health first, then reduction, so a chest piece counts.
        /// </summary>
        internal static int Verdict(Hero hero, Item it, int zone)
        {
            DerivedStats now = hero.Derive(zone);
            DerivedStats then = DeriveWith(hero, it, zone);
            // This uses the same weights and thresholds as UpdateVerdicts, but derives the current
            // stats on every call.
            float power = Rel(Power(then), Power(now)) + Rel(then.MaxHp, now.MaxHp) * 0.6f
                + Rel(then.Armor + 1f, now.Armor + 1f) * 0.2f;
            return power > 0.001f ? 1 : power < -0.001f ? -1 : 0;
        }

        /// <summary>
        /// This is damage per second scaled by the expected crit bonus, with the interval floored
        /// at 0.05. For example, damage 20, interval 0.5, crit 0.2 and crit damage 2 give 40 × 1.2
        /// = 48.
        /// </summary>
        static float Power(DerivedStats d) => d.Damage / Mathf.Max(0.05f, d.AttackInterval) * (1f + d.CritChance * (d.CritDamage - 1f));
        /// <summary>
        /// This is the relative change, such as 110 against 100 giving 0.1, and it is 0 when the
        /// base is not positive.
        /// </summary>
        static float Rel(float then, float now) => now > 0f ? (then - now) / now : 0f;

        static bool Owns(Hero hero, Item item)
            => hero.inventory.Contains(item) || hero.EquippedIn(item.slot) == item;

        // --- Right hand column -------------------------------------------------------------

        void DrawStats(Rect area, Hero hero)
        {
            // The whole column is built as one rich-text string and drawn with a single label.
            DerivedStats d = hero.Derive(game.Zone);
            Stats s = hero.stats;
            sb.Length = 0;
            sb.AppendLine(hero.DisplayName);
            sb.AppendLine(hero.Class.Name + "  Lv " + hero.level);
            sb.AppendLine();
            sb.AppendLine("Damage   " + Mathf.RoundToInt(d.Damage));
            sb.AppendLine("Attacks  " + (1f / d.AttackInterval).ToString("0.00") + "/s");
            sb.AppendLine("Crit     " + Mathf.RoundToInt(d.CritChance * 100f) + "% x" + d.CritDamage.ToString("0.00"));
            sb.AppendLine("Dodge    " + Mathf.RoundToInt(d.Dodge * 100f) + "%");
            sb.AppendLine("HP       " + Mathf.RoundToInt(d.MaxHp));
            sb.AppendLine("Mana     " + Mathf.RoundToInt(d.MaxMana));
            sb.AppendLine("Armor    " + Mathf.RoundToInt(d.Armor) + " (" + Mathf.RoundToInt(d.DamageReduction * 100f) + "% DR)");
            if (d.Lifesteal > 0f) sb.AppendLine("Lifesteal " + d.Lifesteal + "%");
            if (d.Thorns > 0f) sb.AppendLine("Thorns   " + d.Thorns);
            if (d.Cdr > 0f) sb.AppendLine("CDR      " + d.Cdr + "%");
            if (d.MagicFind > 0f) sb.AppendLine("Magic find " + d.MagicFind + "%");
            if (d.MoveSpeed > 0f) sb.AppendLine("Move speed +" + d.MoveSpeed + "%");
            sb.AppendLine();
            sb.AppendLine("STR " + s.str + "  DEX " + s.dex);
            sb.AppendLine("INT " + s.intel + "  VIT " + s.vit);
            sb.AppendLine("DEF " + s.def);
            sb.AppendLine();

            // Only potions with a positive count are listed, and they are counted through
            // Consumables.Count for each known definition.
            if (hero.consumables != null && hero.consumables.Count > 0)
            {
                sb.AppendLine("Potions (keys 5-9 in battle)");
                foreach (ConsumableDef c in Consumables.All)
                {
                    int n = Consumables.Count(hero, c.Id);
                    if (n > 0) sb.AppendLine(c.Name + " x" + n);
                }
                sb.AppendLine();
            }

            if (hero.pacts.Count > 0)
            {
                sb.AppendLine("Pacts");
                foreach (string id in hero.pacts)
                {
                    PactDef p = Pacts.Get(id);
                    // Pact ids that Pacts.Get does not resolve are skipped.
                    if (p != null) sb.AppendLine("<color=#fcd34d>" + p.Name + "</color> (" + p.Boon + " / " + p.Bane + ")");
                }
                sb.AppendLine();
            }

            sb.AppendLine("Skills (keys 1-4)");
            SkillId[] skills = hero.Class.Skills;
            for (int i = 0; i < skills.Length; i++)
            {
                SkillDef def = Skills.Get(skills[i]);
                // A locked skill shows the level that unlocks its slot, looked up by the same
                // index.
                string locked = hero.IsSkillUnlocked(i) ? "" : " <color=" + MutedHex + ">(Lv " + Skills.SlotUnlockLevels[i] + ")</color>";
                sb.AppendLine((i + 1) + ". " + def.Name + locked);
            }
            GUI.Label(area, sb.ToString(), GuiKit.Small);
        }
    }
}
