using UnityEngine;

namespace LastReliquary.World
{
    public sealed partial class CryptMap
    {
        /// <summary>
        /// The open shrine door: its two leaves from the Doors sheet, swung back against the left
        /// and right edges of <paramref name="place"/>, standing on its ground row.
        /// </summary>
        private GameObject BuildOpenLeaves(RectInt place, int groundRow)
        {
            var tiles = Resources.Load<Texture2D>(ArtPath + "Layers/Doors");
            var open = new GameObject("ShrineDoorOpen");
            open.transform.SetParent(content, false);
            AddLeaf(open.transform, tiles, OpenLeafLeft, place.xMin, place.yMax - OpenLeafLeft.height, groundRow);
            AddLeaf(open.transform, tiles, OpenLeafRight, place.xMax - OpenLeafRight.width,
                place.yMax - OpenLeafRight.height, groundRow);
            return open;
        }
    }
}
