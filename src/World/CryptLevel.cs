using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// One built floor or the town: its pixel layers (top row first), the walk text, the rooms,
    /// the portal and the shrine, and how each 8-pixel tile was picked from the tile bank.
    /// </summary>
    public sealed class CryptLevel
    {
        public int Width;
        public int Height;
        public Color32[] Floor;
        public Color32[] Walls;
        public Color32[] Props;
        public string WalkText;
        public int RoomCount;
        public bool HasPortal;
        public Vector2 PortalCenterPixels;
        public List<OccluderBuilder.OverheadZone> Zones = new List<OccluderBuilder.OverheadZone>();
        public bool HasShrine;
        public Vector2 ShrineAltarPixels;
        public RectInt ShrineDoorSource;
        public RectInt ShrineDoor;
        public int ShrineDoorGroundRow;
        public ZoneArt Art;
        public int TilesW;
        public int TilesH;
        public HashSet<int> LockedTiles = new HashSet<int>();
        public bool[] Open;
        public int[] SourceTiles;
        public int[] MatchLevels;
    }
}
