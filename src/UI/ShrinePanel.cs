/*
 * Draws the shrine overlay while the game is in the shrine state and has a pact offer. It shows a
 * heading, up to two pact cards side by side with their boon in green and bane in red, and a
 * walk-away button. Every choice goes through the game's ChoosePact: a card's button passes its
 * index, and walking away passes −1.
 */
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>
    /// The shrine's choice: a backdrop, a card per pact shown while the game is in
    /// <see cref="GameState.Shrine"/> with a <see cref="GameManager.PactOffer"/>, and a way to walk away.
    /// </summary>
    public sealed class ShrinePanel : MonoBehaviour
    {
        const float CardWidth = 260f, CardHeight = 170f, Gap = 24f;

        static readonly Color ShrineGold = new Color(0.95f, 0.82f, 0.45f);
        static readonly Color BoonColor = new Color(0.45f, 0.95f, 0.60f);
        static readonly Color BaneColor = new Color(1f, 0.45f, 0.45f);
        GameManager game;

        void Awake()
        {
            game = GetComponent<GameManager>();
        }

        void OnGUI()
        {
            if (game == null || game.State != GameState.Shrine || game.PactOffer == null) return;

            GuiKit.Begin();
            GUI.depth = -2;

            float sw = GuiKit.Width, sh = GuiKit.Height;
            GuiKit.Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.60f));

            // Two 260-pixel cards and a 24-pixel gap give 544 pixels, which is centred on the
            // screen.
            float totalW = CardWidth * 2 + Gap;
            // The cards sit 10 pixels above vertical centre, leaving room for the walk-away button
            // below them.
            float top = sh / 2f - CardHeight / 2f - 10f;

            GuiKit.Shadowed(new Rect(0, top - 78, sw, 40), "THE SEALED SHRINE", GuiKit.Title, ShrineGold);
            GuiKit.Shadowed(new Rect(0, top - 36, sw, 22), "Two pacts are offered. Each grants great power, at a price, for the rest of your run.", GuiKit.LabelCenter, GuiKit.Muted);

            float x = sw / 2f - totalW / 2f;
            // At most two cards are drawn, even if the offer holds more.
            for (var i = 0; i < game.PactOffer.Length && i < 2; i++)
            {
                DrawCard(new Rect(x, top, CardWidth, CardHeight), game.PactOffer[i], i);
                x += CardWidth + Gap;
            }

            if (GUI.Button(new Rect(sw / 2f - 80, top + CardHeight + 18, 160, 30), "Walk away [Esc]", GuiKit.Button))
                game.ChoosePact(-1);
        }

        void DrawCard(Rect r, PactDef pact, int index)
        {
            GuiKit.Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), ShrineGold);
            GuiKit.Panel(r);

            GuiKit.Shadowed(new Rect(r.x, r.y + 12, r.width, 26), pact.Name, GuiKit.HeadingCenter, ShrineGold);

            GuiKit.Shadowed(new Rect(r.x + 16, r.y + 46, r.width - 32, 36), "+ " + pact.Boon, GuiKit.Label, BoonColor);
            GuiKit.Shadowed(new Rect(r.x + 16, r.y + 82, r.width - 32, 36), "- " + pact.Bane, GuiKit.Label, BaneColor);

            // The label shows a 1-based number (card 0 reads "[1]"), but the click passes the
            // 0-based index.
            if (GUI.Button(new Rect(r.x + 20, r.yMax - 42, r.width - 40, 30), "Swear this pact [" + (index + 1) + "]", GuiKit.Button))
                game.ChoosePact(index);
        }
    }
}
