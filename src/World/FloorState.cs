using System;
using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>One mob as saved with its floor: where it stands, its home, and whether it has
    /// been killed.</summary>
    [Serializable]
    public sealed class MobState
    {
        public int id;
        public string enemyId;
        public Vector2 position;
        public Vector2 home;
        public bool killed;
    }

    /// <summary>The live floor in a save: where the hero is, what has been seen, and the
    /// state of every mob.</summary>
    [Serializable]
    public sealed class FloorState
    {
        /// <summary>
        /// Public fields, because Unity's serializer writes fields and skips properties.
        /// </summary>
        public int zone;
        public int width;
        public int height;
        public Vector2 playerPosition;
        public Art.Facing playerFacing;
        public float dodgeCooldown;
        public string discovered;
        /// <summary>
        /// Starts empty so a freshly built state never carries a null list.
        /// </summary>
        public List<MobState> monsters = new List<MobState>();
        public bool shrineOpened;
        public bool shrineUsed;
    }
}
