/*
 * Draws the exploration HUD on each OnGUI pass while the game is in the Explore or Inventory
 * state. It shows a status panel with place, hero, gold and bars, control hints, the dodge timer,
 * a boss challenge button, and centred message and prompt boxes. Every value is read from
 * GameManager and the hero on each pass; the only action it takes is opening the challenge through
 * its button.
 */
using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>Explore-state HUD: hero bars, gold, location, prompts, zone message, controls.</summary>
    public sealed class ExploreHud : MonoBehaviour
    {
        private GameManager game;

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            if (game == null || game.Hero == null) return;
            if (game.State != GameState.Explore && game.State != GameState.Inventory) return;
            GuiKit.Begin();
            // Depth 0 lets panels with lower depth, such as the shop at -2, draw over the HUD.
            GUI.depth = 0;
            var hero = game.Hero;
            // The derived stats supply the maxima the bars divide by.
            var d = hero.Derive(game.Zone);

            GuiKit.Panel(new Rect(10f, 10f, 250f, 112f));
            string bossSuffix = "";
            // The suffix shows only on a boss floor away from town while the boss lives; a
            // challenge multiplier of 1.25 reads as [BOSS +25%].
            if (!game.InTown && Rules.Zones.IsBossFloor(game.Zone) && game.Floor.BossAlive)
                bossSuffix = game.ChallengeFloors > 0
                    ? "  <color=#fca5a5>[BOSS +" +
                      Mathf.RoundToInt((Rules.BossChallenge.StatMult(game.ChallengeFloors) - 1f) * 100f)
                      + "%]</color>"
                    : "  <color=#fca5a5>[BOSS]</color>";
            GUI.Label(new Rect(20f, 16f, 240f, 20f),
                game.PlaceName + bossSuffix,
                GuiKit.Label);
            GUI.Label(new Rect(20f, 36f, 240f, 18f),
                hero.DisplayName + "  <color=#d8cbb8>" + hero.Class.Name + " Lv " + hero.level + "</color>",
                GuiKit.Small);
            // Shares the top row with the place name, aligned to the right.
            GuiKit.Shadowed(new Rect(20f, 18f, 230f, 18f), hero.gold + " gold",
                GuiKit.LabelRight, GuiKit.Gold);
            // HP rounds up, so a hero with a fraction of a point left does not read as 0; mana
            // rounds down.
            GuiKit.Bar(new Rect(20f, 56f, 230f, 16f), hero.hp / d.MaxHp, GuiKit.HpColor,
                Mathf.CeilToInt(hero.hp) + " / " + Mathf.CeilToInt(d.MaxHp));
            GuiKit.Bar(new Rect(20f, 76f, 230f, 14f), hero.mana / d.MaxMana, GuiKit.ManaColor,
                Mathf.FloorToInt(hero.mana) + " / " + Mathf.FloorToInt(d.MaxMana));
            // The float cast makes the division fractional, so partial progress fills part of the
            // bar.
            GuiKit.Bar(new Rect(20f, 94f, 230f, 12f), (float)hero.xp / hero.XpToNext,
                GuiKit.XpColor, "XP " + hero.xp + " / " + hero.XpToNext);

            GuiKit.Shadowed(new Rect(10f, GuiKit.Height - 26f, GuiKit.Width - 20f,
                20f), "WASD / arrows: move     Space: dodge     I: inventory     M: map     Esc: settings     " +
                "Touch a monster to fight", GuiKit.Small, GuiKit.Muted);
            GuiKit.Shadowed(new Rect(10f, GuiKit.Height - 44f, 240f, 16f),
                game.Player.DodgeCooldown > 0f ? "Dodge: " + game.Player.DodgeCooldown.ToString("0.0") + "s"
                : "Dodge ready [Space]", GuiKit.Small,
                game.Player.DodgeCooldown > 0f ? GuiKit.Muted : Color.cyan);

            float sw = GuiKit.Width;
            // Offered only while exploring outside town with boss floors still ahead, not while
            // the inventory is open.
            if (game.State == GameState.Explore && !game.InTown && game.FloorsToBoss > 0 &&
                GUI.Button(new Rect(sw - 196f, 160f, 178f, 26f), "Challenge boss [C]", GuiKit.Button))
                game.OpenChallenge();

            // 72 equals 42 plus the 30 of a one-line message, so the prompt sits at the same
            // height with no message as with a short one: at a height of 540 both give a bottom of
            // 468 and a prompt at 434.
            const float interactReserve = 72f;
            float msgBottom = GuiKit.Height - interactReserve;
            if (game.MessageVisible && !string.IsNullOrEmpty(game.Message))
            {
                // A message that has several lines or is over 70 characters gets the taller box;
                // 540 - 42 - 46 puts its top at 452 and lifts the prompt to 418.
                float mh = game.Message.Contains("\n") || game.Message.Length > 70 ? 46f : 30f;
                msgBottom = GuiKit.Height - 42f - mh;
                var mr = new Rect(sw / 2f - 320f, msgBottom, 640f, mh);
                GuiKit.Panel(mr);
                GuiKit.Shadowed(mr, game.Message, GuiKit.LabelCenter, Color.white);
            }
            string prompt = game.Prompt;
            if (!string.IsNullOrEmpty(prompt))
            {
                var pr = new Rect(sw / 2f - 160f, msgBottom - 34f, 320f, 26f);
                GuiKit.Fill(new Rect(pr.x - 2f, pr.y - 2f, pr.width + 4f, pr.height + 4f), GuiKit.Gold);
                GuiKit.Panel(pr);
                GuiKit.Shadowed(pr, prompt, GuiKit.LabelCenter, GuiKit.Gold);
            }
        }
    }
}
