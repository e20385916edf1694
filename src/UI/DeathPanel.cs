/*
 * Runs the death flow while the GameManager is in the Death state, drawn at depth -3 above the
 * other panels. Until game.RelicPicked is set, it shows the run summary and a card for each
 * offered relic, whose Take button calls PickRelic with the card's index. After that it shows the
 * Soul Altar, where perk ranks are bought with shards, owned relics are equipped or unequipped
 * within the slot limit, and Rise again calls RiseAgain. Every change goes through GameManager;
 * MetaProgress is only read, for text and button states.
 */
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    // Death screen: choose a relic from the offer, then spend the run's shards at
    // the Soul Altar before rising again.
    public sealed class DeathPanel : MonoBehaviour
    {
        private static readonly Color Bone = new Color(0.92f, 0.86f, 0.75f);
        private static readonly Color Soul = new Color(0.6f, 0.82f, 1f);
        private static readonly Color Blood = new Color(1f, 0.42f, 0.4f);

        private const float CardWidth = 220f;
        private const float CardHeight = 150f;
        private const float Gap = 20f;
        private const float RowHeight = 36f;

        private GameManager game;

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            // Meta is checked here as well, since both screens read it.
            if (game == null || game.Hero == null || game.Meta == null || game.State != GameState.Death) return;

            GuiKit.Begin();
            GUI.depth = -3;
            float w = GuiKit.Width;
            float h = GuiKit.Height;

            GuiKit.Fill(new Rect(0f, 0f, w, h), new Color(0.03f, 0f, 0f, 0.86f));

            if (!game.RelicPicked) DrawRelicChoice(w, h);
            else DrawAltar(w, h);
        }

        private void DrawRelicChoice(float w, float h)
        {
            MetaProgress meta = game.Meta;
            // Cards are 150 px tall, so h / 2 - 75 centres them vertically, with the three heading
            // lines placed above.
            float top = h / 2f - 75f;

            GuiKit.Shadowed(new Rect(0f, top - 120f, w, 40f), "YOU FELL", GuiKit.Title, Blood);
            // The zone is clamped to at least 1 before its name is looked up.
            GuiKit.Shadowed(new Rect(0f, top - 76f, w, 22f), game.Hero.DisplayName + " fell on " + Zones.Name(Mathf.Max(1, game.FellOnZone)) + ". The run is over.",
                GuiKit.LabelCenter, Bone);
            GuiKit.Shadowed(new Rect(0f, top - 52f, w, 22f), "+" + game.LastShards + " soul shards  (" + meta.soulShards + " total).  Choose a relic to carry into your next life.",
                GuiKit.LabelCenter, Soul);

            string[] offer = game.RelicOffer;
            // With no offer, no cards are drawn, but the headings above still show.
            if (offer == null) return;

            // Centres the row; three cards, for example, take 3 × 220 + 2 × 20 = 700 px.
            float width = offer.Length * CardWidth + (offer.Length - 1) * Gap;
            float cardX = w / 2f - width / 2f;
            float cardY = top;

            for (int i = 0; i < offer.Length; i++)
            {
                RelicDef relic = Relics.Get(offer[i]);
                // Ids that Relics.Get does not find are skipped but still use up their position,
                // so each card keeps the index that PickRelic receives.
                if (relic != null) DrawRelicCard(new Rect(cardX, cardY, CardWidth, CardHeight), relic, i, meta);
                cardX += CardWidth + Gap;
            }
        }

        private void DrawRelicCard(Rect r, RelicDef relic, int index, MetaProgress meta)
        {
            // Rank 0 means the relic is not owned yet and the card says "New relic"; either way
            // the description is given for rank + 1, the level the card's header points to.
            int rank = meta.RelicLevel(relic.Id);

            GuiKit.Fill(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Soul);
            GuiKit.Panel(r);

            GuiKit.Shadowed(new Rect(r.x, r.y + 12f, r.width, 24f), relic.Name, GuiKit.HeadingCenter, GuiKit.Gold);
            GuiKit.Shadowed(new Rect(r.x, r.y + RowHeight, r.width, 18f),
                rank > 0 ? "Owned - level " + rank + " > " + (rank + 1) : "New relic",
                GuiKit.LabelCenter, GuiKit.Muted);
            GuiKit.Shadowed(new Rect(r.x + 14f, r.y + 60f, r.width - 28f, 44f), relic.Describe(rank + 1), GuiKit.Label, Bone);

            // The button text shows index + 1, while PickRelic gets the zero-based index.
            if (GUI.Button(new Rect(r.x + Gap, r.yMax - 40f, r.width - 40f, 28f), "Take [" + (index + 1) + "]", GuiKit.Button))
                game.PickRelic(index);
        }

        private void DrawAltar(float w, float h)
        {
            MetaProgress meta = game.Meta;

            GuiKit.Shadowed(new Rect(0f, 24f, w, 40f), "SOUL ALTAR", GuiKit.Title, Soul);
            GuiKit.Shadowed(new Rect(0f, 64f, w, 22f), meta.soulShards + " soul shards", GuiKit.LabelCenter, GuiKit.Gold);

            // Two columns, each half the width less 60 px and capped at 420 px; with w = 1280 both
            // are 420 px, starting at x = 210 and x = 650.
            float colW = Mathf.Min(420f, (w - 60f) / 2f);
            float left = w / 2f - colW - 10f;
            float right = w / 2f + 10f;
            float y0 = 100f;

            // --- Perks ---
            GuiKit.Shadowed(new Rect(left, y0, colW, 20f), "Perks", GuiKit.Heading, Bone);
            float y = y0 + 24f;
            foreach (PerkDef perk in Perks.All)
            {
                int rank = meta.PerkRank(perk.Id);
                Rect row = new Rect(left, y, colW, RowHeight - 4f);
                GuiKit.Panel(row);
                GuiKit.Shadowed(new Rect(row.x + 8f, row.y + 3f, row.width - 120f, 16f),
                    perk.Name + "  <color=#9aa3ad>" + rank + "/" + perk.MaxRank + "</color>", GuiKit.Label, Color.white);
                GuiKit.Shadowed(new Rect(row.x + 8f, row.y + 17f, row.width - 120f, 14f), perk.Description, GuiKit.Small, GuiKit.Muted);

                // A perk at its max rank shows "Max"; otherwise the price comes from perk.Cost at
                // the current rank.
                string label = rank >= perk.MaxRank ? "Max" : "Buy (" + perk.Cost(rank) + ")";
                // Buying is gated by meta.CanBuyPerk, and GUI.enabled is set to true after each
                // button.
                GUI.enabled = meta.CanBuyPerk(perk.Id);
                if (GUI.Button(new Rect(row.xMax - 108f, row.y + 4f, 100f, row.height - 8f), label, GuiKit.Button))
                    game.BuyPerk(perk.Id);
                GUI.enabled = true;
                y += RowHeight;
            }

            // --- Relics ---
            GuiKit.Shadowed(new Rect(right, y0, colW, 20f),
                "Relics  <color=#9aa3ad>" + meta.equippedRelics.Count + "/" + meta.RelicSlots + " equipped</color>",
                GuiKit.Heading, Bone);
            y = y0 + 24f;
            foreach (RelicDef relic in Relics.All)
            {
                int rank = meta.RelicLevel(relic.Id);
                // Relics never obtained are left out of the list.
                if (rank <= 0) continue;
                bool equipped = meta.IsEquipped(relic.Id);
                Rect row = new Rect(right, y, colW, RowHeight - 4f);
                if (equipped) GuiKit.Fill(new Rect(row.x - 1f, row.y - 1f, row.width + 2f, row.height + 2f), Soul);
                GuiKit.Panel(row);
                GuiKit.Shadowed(new Rect(row.x + 8f, row.y + 3f, row.width - 120f, 16f),
                    relic.Name + "  <color=#9aa3ad>Lv " + rank + "</color>", GuiKit.Label, equipped ? GuiKit.Gold : Color.white);
                GuiKit.Shadowed(new Rect(row.x + 8f, row.y + 17f, row.width - 120f, 14f), relic.Describe(rank), GuiKit.Small, GuiKit.Muted);

                // An unequipped relic can be equipped only while a slot is free; an equipped one
                // can be taken off at any time.
                GUI.enabled = equipped || meta.equippedRelics.Count < meta.RelicSlots;
                if (GUI.Button(new Rect(row.xMax - 108f, row.y + 4f, 100f, row.height - 8f), equipped ? "Unequip" : "Equip", GuiKit.Button))
                    game.ToggleRelic(relic.Id);
                GUI.enabled = true;
                y += RowHeight;
            }

            // --- Continue ---
            if (GUI.Button(new Rect(w / 2f - 100f, h - 60f, 200f, 34f), "Rise again [Enter]", GuiKit.Button))
                game.RiseAgain();
        }
    }
}
