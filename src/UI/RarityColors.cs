namespace LastReliquary.UI
{
    using UnityEngine;

    /// <summary>One hex per rarity band.</summary>
    public static class RarityColors
    {
        /// <summary>Fixed colours for the first five bands: grey, green, blue, purple, gold.</summary>
        static readonly string[] fixedTiers = { "#d4d4d8", "#34d399", "#38bdf8", "#e879f9", "#fbbf24" };

        /// <summary>Everything past the fifth band cycles through these, looked up by
        /// <see cref="Hex"/> as <c>hueBand[(rarity - 5) % hueBand.Length]</c>.</summary>
        static readonly string[] hueBand =
        {
            "#fb7185", "#fb923c", "#fcd34d", "#fde047", "#bef264",
            "#6ee7b7", "#5eead4", "#67e8f9", "#7dd3fc", "#a5b4fc",
            "#c4b5fd", "#f0abfc", "#f9a8d4", "#fca5a5", "#fdba74",
            "#fde68a", "#fef08a", "#a7f3d0", "#a5f3fc", "#f5d0fe"
        };

        /// <summary>The full #RRGGBB for a band. Negative bands count as band 0.</summary>
        public static string Hex(int rarity)
        {
            // Any negative band falls back to band 0.
            if (rarity < 0) rarity = 0;
            if (rarity < fixedTiers.Length) return fixedTiers[rarity];
            // Band 5 maps to hueBand[0], band 24 to hueBand[19], and band 25 wraps back to
            // hueBand[0].
            return hueBand[(rarity - fixedTiers.Length) % hueBand.Length];
        }

        /// <summary><see cref="Hex"/>, parsed; white if it does not parse.</summary>
        public static Color Get(int rarity)
        {
            // Falls back to white, so callers always get a usable colour.
            return ColorUtility.TryParseHtmlString(Hex(rarity), out var color) ? color : Color.white;
        }

        /// <summary>Wraps text in the band's rich-text color - an item's name, but also a rarity
        /// word.</summary>
        public static string Tint(string text, int rarity) => $"<color={Hex(rarity)}>{text}</color>";
    }
}
