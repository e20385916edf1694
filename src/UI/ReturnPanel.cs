/*
 * Draws the confirmation dialog shown in the return-to-town state: a dimmed screen, a gold-framed
 * panel naming the current zone, and two buttons. The Return button calls the game's confirm
 * method and the Stay button calls its cancel method.
 */
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    public sealed class ReturnPanel : MonoBehaviour
    {
        const float PanelWidth = 460, PanelHeight = 200;

        GameManager game;

        void Awake()
        {
            game = GetComponent<GameManager>();
        }

        void OnGUI()
        {
            if (game == null || game.Hero == null || game.State != GameState.ReturnToTown) return;

            GuiKit.Begin();
            // Draws above the map (−1) but below the settings panel (−3).
            GUI.depth = -2;

            float sw = GuiKit.Width, sh = GuiKit.Height;
            GuiKit.Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.55f));

            var rect = new Rect(sw / 2f - PanelWidth / 2f, sh / 2f - PanelHeight / 2f, PanelWidth, PanelHeight);
            // A gold rectangle 2 pixels larger on each side, drawn before the panel, shows as its
            // border.
            GuiKit.Fill(new Rect(rect.x - 2, rect.y - 2, rect.width + 4, rect.height + 4), GuiKit.Gold);
            GuiKit.Panel(rect);

            GuiKit.Shadowed(new Rect(rect.x, rect.y + 14, rect.width, 26), "RETURN TO TOWN?", GuiKit.HeadingCenter, GuiKit.Gold);
            GUI.Label(new Rect(rect.x + 24, rect.y + 48, rect.width - 48, 80),
                "Leave " + Zones.Name(game.Zone) + " and go back to town. You keep your level, items and gold, " +
                "but the descent ends here: the portal in town starts again from the Crypt's first floor.",
                GuiKit.LabelCenter);

            const float BtnW = 160, BtnH = 30, Gap = 20;
            // The left button ends 10 pixels left of centre and the right one starts 10 pixels
            // right of it, so the pair is centred with a 20-pixel gap.
            float bx = rect.center.x - (BtnW + Gap / 2f);
            float by = rect.yMax - BtnH - 14;

            if (GUI.Button(new Rect(bx, by, BtnW, BtnH), "Return [Enter]", GuiKit.Button))
                game.ConfirmReturnToTown();
            if (GUI.Button(new Rect(bx + BtnW + Gap, by, BtnW, BtnH), "Stay [Esc]", GuiKit.Button))
                game.CancelReturnToTown();
        }
    }
}
