/*
 * Draws the boss-challenge offer while the GameManager on the same object is in the Challenge
 * state, at depth -2 above the battle HUD. It dims the screen and lists what skipping changes.
 * Every figure comes from BossChallenge as a function of game.FloorsToBoss. The two buttons call
 * ConfirmChallenge or CancelChallenge on the GameManager.
 */
using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.UI
{
    // The Skip Ahead offer on a zone's entrance: lay out the deal - stronger boss,
    // better rewards - and let the player decide. Confirming fights the zone's
    // boss at once; backing out leaves the floor walk untouched.
    public sealed class ChallengePanel : MonoBehaviour
    {
        private static readonly Color Danger = new Color(1f, 0.45f, 0.42f);
        private static readonly Color Reward = new Color(0.45f, 0.95f, 0.6f);

        private const float PanelWidth = 460f;
        private const float PanelHeight = 236f;

        private GameManager game;

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            if (game == null || game.Hero == null || game.State != GameState.Challenge) return;

            GuiKit.Begin();
            GUI.depth = -2;
            float w = GuiKit.Width;
            float h = GuiKit.Height;

            // Dim the world so the player is weighing a choice, not missing a banner.
            GuiKit.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.6f));

            int floors = game.FloorsToBoss;
            // The zone named in the sentence below is the one returned by BossChallenge.BossZone
            // for the current zone.
            int bossZone = Rules.BossChallenge.BossZone(game.Zone);

            Rect panel = new Rect(w / 2f - PanelWidth / 2f, h / 2f - PanelHeight / 2f, PanelWidth, PanelHeight);
            // The fill is drawn before the panel, so only a 2 px frame in the Danger colour shows.
            GuiKit.Fill(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), Danger);
            GuiKit.Panel(panel);

            float y = panel.y + 14f;
            GuiKit.Shadowed(new Rect(panel.x, y, panel.width, 26f),
                "CHALLENGE THE " + Rules.Enemies.BossFor(game.Zone).Name.ToUpperInvariant(),
                GuiKit.HeadingCenter, Danger);
            y += 30f;

            // Uses the singular "floor" only when exactly one floor is skipped.
            GuiKit.Shadowed(new Rect(panel.x + 20f, y, panel.width - 40f, 36f),
                "Skip " + floors + (floors == 1 ? " floor" : " floors") + " and face the boss of "
                + Rules.Zones.Name(bossZone) + " now.",
                GuiKit.LabelCenter, Color.white);
            y += 40f;

            // StatMult is a multiplier shown as a percentage increase, so 1.5 becomes +50%.
            int bossPower = Mathf.RoundToInt((Rules.BossChallenge.StatMult(floors) - 1f) * 100f);
            Line(panel, ref y, "- Boss: +" + bossPower + "% health and damage", Danger);
            // The reward multiplier shows at most one decimal, so 2.0 reads x2 and 1.5 reads x1.5.
            Line(panel, ref y, "+ Gold and XP x" + Rules.BossChallenge.RewardMult(floors).ToString("0.#"), Reward);

            // Extra drops and a rarity floor for the boss's loot.
            int bonusDrops = Rules.BossChallenge.BonusDrops(floors);
            // Any MinRarity above 3 is worded legendary, and every lower value epic.
            string rarity = Rules.BossChallenge.MinRarity(floors) > 3 ? "legendary" : "epic";
            // The item count is one plus the bonus drops, so two bonus drops read "3 items" and
            // none reads "1 item".
            Line(panel, ref y, "+ " + (1 + bonusDrops) + (bonusDrops > 0 ? " items" : " item") + ", at least "
                 + rarity + ", item level +" + Rules.BossChallenge.ItemLevelBonus(floors), Reward);

            float buttonY = panel.yMax - 44f;
            if (GUI.Button(new Rect(panel.center.x - 170f, buttonY, 160f, 30f), "Challenge [Enter]", GuiKit.Button))
                game.ConfirmChallenge();
            if (GUI.Button(new Rect(panel.center.x + 10f, buttonY, 160f, 30f), "Not yet [Esc]", GuiKit.Button))
                game.CancelChallenge();
        }

        /// <summary>
        /// Draws one line inset 40 px on each side and moves y down 22 px, so successive calls
        /// stack into a list.
        /// </summary>
        private static void Line(Rect r, ref float y, string text, Color color)
        {
            GuiKit.Shadowed(new Rect(r.x + 40f, y, r.width - 80f, 20f), text, GuiKit.Label, color);
            y += 22f;
        }
    }
}
