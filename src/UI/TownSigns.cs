/*
 * Draws each town vendor's name above its spot while the hero explores town. Every OnGUI call
 * projects each spot from world space to GUI space, skips signs that fall well outside the screen,
 * and colours the nearby vendor's sign gold. It reads its state from a GameManager on the same
 * GameObject.
 */
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    // Vendor names float over their spots while on screen; the nearby vendor's sign is gold.
    public sealed class TownSigns : MonoBehaviour
    {
        private const float SignHeight = 3.2f;

        private GameManager game;

        private void Awake() => game = GetComponent<GameManager>();

        private void OnGUI()
        {
            // Nothing is drawn outside town exploration, or when there is no main camera to
            // project through.
            if (game == null || !game.InTown || game.State != GameState.Explore || Camera.main == null)
            {
                return;
            }

            GuiKit.Begin();
            // GUI with a lower depth draws over these signs, so the vendor sheet at depth -2
            // covers them.
            GUI.depth = 1;
            float guiW = GuiKit.Width;
            float guiH = GuiKit.Height;

            foreach (VendorDef vendor in TownVendors.All)
            {
                Vector2 sign = GameManager.VendorSpot(vendor);
                Vector2 p = GuiKit.WorldToGui(Camera.main, new Vector3(sign.x, sign.y + SignHeight, 0f));
                // Labels are 160 by 20 and centred on p. The 80 and 20 margins let a sign that is
                // partly on screen still be drawn.
                if (p.x < -80f || p.x > guiW + 80f || p.y < -20f || p.y > guiH + 20f)
                {
                    continue;
                }

                bool near = vendor == game.NearbyVendor;
                GuiKit.Shadowed(new Rect(p.x - 80f, p.y - 10f, 160f, 20f), vendor.Name,
                    GuiKit.LabelCenter, near ? GuiKit.Gold : new Color(0.93f, 0.88f, 0.78f));
            }
        }
    }
}
