/*
 * Shows the end-of-demo notice while the GameManager is in the DemoEnd state, dimming the screen
 * at depth -2 under a gold-framed panel. Its three buttons open Demo.FullGameUrl with a click
 * sound, call CloseDemoEnd, or call QuitFromDemoEnd.
 */
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    // The demo's curtain: tell the player the demo ends here, point to the
    // full game, and let them keep exploring or save and quit.
    public sealed class DemoEndPanel : MonoBehaviour
    {
        private const float PanelWidth = 480f;
        private const float PanelHeight = 250f;

        private GameManager game;

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            if (game == null || game.Hero == null || game.State != GameState.DemoEnd) return;

            GuiKit.Begin();
            GUI.depth = -2;
            float w = GuiKit.Width;
            float h = GuiKit.Height;

            // Dim the world so the moment reads as an announcement.
            GuiKit.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.65f));

            Rect panel = new Rect(w / 2f - PanelWidth / 2f, h / 2f - PanelHeight / 2f, PanelWidth, PanelHeight);
            // The gold fill behind the panel leaves a 2 px frame around it.
            GuiKit.Fill(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), GuiKit.Gold);
            GuiKit.Panel(panel);

            float y = panel.y + 16f;
            GuiKit.Shadowed(new Rect(panel.x, y, panel.width, 26f), "THE END OF THE DEMO", GuiKit.HeadingCenter, GuiKit.Gold);
            y += 34f;

            // The next tier's name and the number of further zones both come from the
            // Zones.TierNames table, so the message follows that table's contents.
            string nextTier = Zones.TierNames[Zones.TierIndex(11)];
            int fullTiers = Zones.TierNames.Length - 1;
            // The hero's display name is worked into the message, which gets a 90 px tall label to
            // wrap in.
            GUI.Label(new Rect(panel.x + 24f, y, panel.width - 48f, 90f),
                "The portal hums, but it won't open yet.\n\n"
                + "The full game goes on through " + nextTier + " and " + (fullTiers - 1) + " more zones. "
                + game.Hero.DisplayName + " is saved and carries over to it.",
                GuiKit.LabelCenter);

            float buttonY = panel.yMax - 82f;
            // Opening the link leaves the panel up; only the two buttons below change the game
            // state.
            if (GUI.Button(new Rect(panel.center.x - 150f, buttonY, 300f, 30f), "Get the full game", GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClick);
                Application.OpenURL(Demo.FullGameUrl);
            }

            buttonY += 38f;
            // The lower row is two 144 px buttons either side of the centre with a 12 px gap,
            // together matching the 300 px button above.
            if (GUI.Button(new Rect(panel.center.x - 150f, buttonY, 144f, 30f), "Keep exploring [Esc]", GuiKit.Button))
                game.CloseDemoEnd();

            if (GUI.Button(new Rect(panel.center.x + 6f, buttonY, 144f, 30f), "Save and quit", GuiKit.Button))
                game.QuitFromDemoEnd();
        }
    }
}
