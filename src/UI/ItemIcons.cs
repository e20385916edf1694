/*
 * Draws an item icon for a slot by cutting one 8px tile out of a sprite sheet loaded from
 * Resources, tinted with the caller's colour. Each slot's number indexes the source table, which
 * gives the sheet name and the tile column and row. The sheets are loaded once, on the first Draw,
 * with point filtering, and a slot without a texture falls back to the first letter of its name.
 */
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>
    /// One small pictogram per equipment slot, cut from the item sheets and drawn with the given tint.
    /// They are only 8px, so the game draws them at whole multiples and they stay crisp.
    /// </summary>
    public static class ItemIcons
    {
        const string Path = "Art/UI/Icons/";
        const int Size = 8;

        static readonly Source[] sources =
        {
            new Source("Weapons", 61, 3),
            new Source("Armor", 23, 9),
            new Source("Trinkets", 3, 9),
            new Source("Armor", 23, 21),
            new Source("Armor", 23, 3),
            new Source("Armor", 23, 15),
            new Source("Armor", 13, 21),
            new Source("Armor", 13, 27),
            new Source("Trinkets", 7, 15),
            new Source("Trinkets", 7, 3),
        };

        struct Source { public string Sheet; public int TileX, TileY; public Source(string sheet, int tx, int ty) { Sheet = sheet; TileX = tx; TileY = ty; } }
        static Texture2D[] textures;
        static bool loaded;

        public static void Draw(Rect r, Slot slot, Color tint)
        {
            Load();
            // The slot's integer value indexes both sources and textures, so the table order has
            // to follow the Slot enum.
            int i = (int)slot;
            Texture2D tex = i < textures.Length ? textures[i] : null;
            // GUI.color is saved and restored so the tint does not carry over to later GUI calls.
            Color prev = GUI.color;
            GUI.color = tint;
            if (tex != null)
            {
                Source s = sources[i];
                // Tile rows count from the top of the sheet, while UV v counts from the bottom. On
                // a 64px-high sheet, TileY 3 gives v = 1 - 32/64 = 0.5.
                Rect src = new Rect(s.TileX * Size / (float)tex.width, 1f - (s.TileY + 1) * Size / (float)tex.height,
                    Size / (float)tex.width, Size / (float)tex.height);
                GUI.DrawTextureWithTexCoords(r, tex, src);
            }
            else
            {
                GUI.Label(r, slot.ToString().Substring(0, 1), GuiKit.LabelCenter);
            }
            GUI.color = prev;
        }

        static void Load()
        {
            if (loaded) return;
            // The flag is set before loading, so a sheet that is missing is not looked up again.
            loaded = true;
            textures = new Texture2D[sources.Length];
            for (int i = 0; i < sources.Length; i++)
            {
                textures[i] = Resources.Load<Texture2D>(Path + sources[i].Sheet);
                if (textures[i] != null) textures[i].filterMode = FilterMode.Point;
            }
        }
    }
}
