using LastReliquary.Rules;

namespace LastReliquary.World
{
    /// <summary>
    /// One map tier's painted art: the layer folder and file names the whole-image pipeline
    /// and the ground clamp both read. Blending happens in list order, so the first entries
    /// sit under the later ones.
    /// </summary>
    public sealed class ZoneArt
    {
        public string Folder;
        public string[] FloorLayers;
        // Objects and thin furnishings the hero's body never walks into.
        public string[] WallLayers;
        public string WalkResource;
        public bool IsCrypt;
        // Open-interior art whose gaps between structures are walkable ground rather than
        // picture: the ground builder floods the whole interior instead of the silhouette.
        public bool FillInterior;
        // Structure sorting rows drawn behind the hero's body instead of in front of it, so a
        // building reads as standing against the wall the player approaches from.
        public string[] WallOverlayLayers = new string[0];
        /// <summary>
        /// Defaults apply to every tier that doesn't set its own values.
        /// </summary>
        public int BehindRows = 2;
        // Ground layers sort by row and the body sorts by its feet, so a layer that reaches the
        // screen bottom covers the whole body everywhere. Only this share of it keeps the back
        // view's normal occlusion, cell by cell, against the boundary building's own rows.
        public float WallCoverage = 0.3f;

        public static readonly ZoneArt Crypt = new ZoneArt
        {
            Folder = "Crypt", FloorLayers = new[] { "Floor" }, WallLayers = new[] { "Walls" },
            WalkResource = "Maps/crypt_walk", IsCrypt = true,
        };
        public static readonly ZoneArt AshenWoods = new ZoneArt
        {
            Folder = "AshenWoods", FloorLayers = new[] { "Floor", "Shadows2", "Shadows" }, WallLayers = new[] { "Trees" },
            FillInterior = true, BehindRows = 2,
        };

        /// <summary>
        /// Array order is the tier index: 0 is Crypt, 1 is AshenWoods.
        /// </summary>
        static readonly ZoneArt[] Tiers = { Crypt, AshenWoods };

        public static ZoneArt ForZone(int zone)
        {
            int tier = Zones.TierIndex(zone);
            // Any tier beyond the table falls back to the crypt art.
            return tier < Tiers.Length ? Tiers[tier] : Crypt;
        }
    }
}
