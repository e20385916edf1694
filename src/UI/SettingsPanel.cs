/*
 * Draws the settings overlay whenever the game is in the settings state, on top of every other
 * panel drawn here. The overlay holds two volume sliders, a resume button and quit buttons. When
 * the game reports a run in progress, it adds a saved-progress note and a save-and-quit-to-menu
 * button, and the panel height and row positions adjust to fit.
 */
using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>
    /// The pause menu: sliders for the two volume buses, a resume button and the quit options.
    /// The chrome is drawn by <see cref="GuiKit"/>.
    /// </summary>
    public sealed class SettingsPanel : MonoBehaviour
    {
        const float Width = 260f;
        const float RowHeight = 34f;

        GameManager game;

        void Awake()
        {
            game = GetComponent<GameManager>();
        }

        void OnGUI()
        {
            if (game == null || game.State != GameState.Settings) return;

            GuiKit.Begin();
            GUI.depth = -3;

            float sw = GuiKit.Width, sh = GuiKit.Height;
            GuiKit.Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.60f));

            bool overRun = game.SettingsOverRun;
            int rows = overRun ? 5 : 4; // 2 sliders + resume (+ save and quit) + quit
            // With a run in progress: 56 + 5 × 42 + 8 + 44 = 318 pixels; otherwise 56 + 4 × 42 + 8
            // = 232.
            float h = 56f + rows * 42f + 8f + (overRun ? 44f : 0f);
            var panel = new Rect(sw / 2f - Width / 2f, sh / 2f - h / 2f, Width, h);
            GuiKit.Panel(panel);

            GuiKit.Shadowed(new Rect(panel.x, panel.y + 14, panel.width, 26), "Settings", GuiKit.HeadingCenter, Color.white);

            float y = panel.y + 52;
            if (overRun)
            {
                GuiKit.Shadowed(new Rect(panel.x + 12, y, panel.width - 24, 40),
                    "Progress saved automatically.\nResume this floor after quitting.",
                    GuiKit.LabelCenter, GuiKit.Muted);
                // Shifts every row below the note down by its 44 pixels, which matches the extra
                // height added above.
                y += 44;
            }

            var rect = new Rect(panel.x + 24, y, panel.width - 48, RowHeight);
            VolumeControl.Effects(rect);
            // Each row advances 42 pixels: a 34-pixel row plus 8 pixels of spacing.
            rect.y += 42;
            VolumeControl.Music(rect);
            rect.y += 42;

            if (GUI.Button(rect, "Resume [Esc]", GuiKit.Button)) game.CloseSettings();
            rect.y += 42;

            if (overRun)
            {
                if (GUI.Button(rect, "Save and quit to menu", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClick);
                    game.QuitToTitle();
                }
                rect.y += 42;
            }

            if (GUI.Button(rect, "Quit game", GuiKit.Button))
            {
                // Leave the paused descent through the title path before quitting.
                if (overRun) game.QuitToTitle();
                Application.Quit();
            }
        }
    }
}
