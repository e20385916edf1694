/*
 * Drives a hidden shrine on a crypt floor through two prompted steps. Configure sets whether the
 * floor has a shrine, restores its opened and used flags, and syncs the grid's sealed cells and
 * the map's door to them. On each Explore frame, a sparkle fades in as the hero's feet near the
 * switch. Pressing E there opens the seal and notifies the game manager. Once the seal is open,
 * pressing E near the altar asks the manager for the shrine choice. Prompt holds the text for
 * whichever step is in range, or null.
 */
using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// A hidden shrine: a glimmer marks a switch near the hero's path. Examining it opens the
    /// sealed cells and the shrine door; kneeling at the altar then opens the shrine choice.
    /// </summary>
    public sealed class ShrineSecret : MonoBehaviour
    {
        const float SwitchRadius = 0.9f;
        const float AltarRadius = 1.6f;
        const float DoorCloseDelay = 2f;

        CryptMap map;
        PlayerController player;
        SpriteRenderer glimmer;
        Vector2 switchPosition;

        /// <summary>A shrine hides on this floor.</summary>
        public bool Active { get; private set; }
        public bool Opened { get; private set; }
        public bool Used { get; private set; }
        public Vector2 SwitchPosition => switchPosition;
        public string Prompt { get; private set; }

        public static ShrineSecret Create(Transform parent, CryptMap map, PlayerController player)
        {
            var go = new GameObject("ShrineSecret");
            go.transform.SetParent(parent, false);
            var secret = go.AddComponent<ShrineSecret>();
            secret.map = map;
            secret.player = player;
            var lit = new GameObject("Glimmer");
            lit.transform.SetParent(go.transform, false);
            secret.glimmer = lit.AddComponent<SpriteRenderer>();
            secret.glimmer.sprite = MakeSparkle();
            secret.glimmer.enabled = false;
            return secret;
        }

        public void Configure(bool active, Vector2 switchAt, bool opened, bool used)
        {
            Active = active;
            // Opened and Used can only be true on an active shrine, so restoring saved flags onto
            // a floor without one leaves its seal shut.
            Opened = active && opened;
            Used = active && used;
            switchPosition = switchAt;
            glimmer.transform.position = new Vector3(switchAt.x, switchAt.y + 0.3f, 0f);
            glimmer.sortingOrder = DepthSorter.OrderForWorldY(switchAt.y);
            ApplyDoor();
        }

        public void MarkUsed() => Used = true;

        void Update()
        {
            // Cleared at the start of every frame, so a prompt shows only while the feet are in
            // range during that frame.
            Prompt = null;
            var gm = GameManager.Instance;
            UpdateGlimmer();
            if (!Active || gm == null || gm.State != GameState.Explore || !player.gameObject.activeInHierarchy)
                return;
            var feet = player.Feet;
            if (!Opened && Vector2.Distance(feet, switchPosition) < SwitchRadius)
            {
                Prompt = "E: examine the strange glimmer";
                if (InputReader.Pressed(KeyCode.E))
                {
                    Opened = true;
                    ApplyDoor();
                    gm.OnShrineUnsealed();
                }
                return;
            }
            if (Opened && !Used && Vector2.Distance(feet, map.ShrineAltar) < AltarRadius)
            {
                Prompt = "E: kneel at the shrine";
                // Used is not set here; the altar keeps offering the choice until MarkUsed or
                // Configure sets it.
                if (InputReader.Pressed(KeyCode.E)) gm.OpenShrineChoice();
            }
        }

        void ApplyDoor()
        {
            // Opening marks every 'S' cell walkable in the grid the player collides against;
            // passing false closes them all again.
            map.Grid.SetSealedOpen(Opened);
            map.SetShrineDoorOpen(Opened);
        }

        void UpdateGlimmer()
        {
            if (!Active || Opened || !player.gameObject.activeInHierarchy)
            {
                glimmer.enabled = false;
                return;
            }
            float distance = Vector2.Distance(player.Feet, switchPosition);
            // Linear fade from 5 units down to 2: at 3.5 units nearness is (5 - 3.5) / 3 = 0.5.
            // Beyond 5 units it clamps to 0 and the renderer is disabled.
            float nearness = Mathf.Clamp01((VisibleFrom - distance) / (VisibleFrom - FullyVisibleAt));
            // The pulse swings between 0.1 and 1.0 about 0.64 times a second and scales the fade's
            // alpha.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 4f);
            glimmer.enabled = nearness > 0f;
            glimmer.color = new Color(1f, 0.92f, 0.6f, nearness * pulse);
        }

        const float VisibleFrom = 5f;
        const float FullyVisibleAt = 2f;

        static Sprite MakeSparkle()
        {
            var texture = new Texture2D(7, 7, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var clear = new Color32(0, 0, 0, 0);
            var bright = new Color32(255, 255, 255, 255);
            var soft = new Color32(255, 255, 255, 140);
            for (int y = 0; y < 7; y++)
            for (int x = 0; x < 7; x++)
            {
                int dx = Mathf.Abs(x - 3), dy = Mathf.Abs(y - 3);
                // A four-point star: full core, dimmer arms.
                Color32 c = clear;
                // Only the centre row and column are lit. The centre pixel and its four neighbours
                // are opaque, and the outer arm pixels are partly transparent.
                if ((dx == 0 && dy <= 3) || (dy == 0 && dx <= 3))
                    c = (dx + dy <= 1) ? bright : soft;
                texture.SetPixel(x, y, c);
            }
            texture.Apply();
            // At 8 pixels per unit, the 7-pixel star is 0.875 world units wide.
            return Sprite.Create(texture, new Rect(0, 0, 7, 7), new Vector2(0.5f, 0.5f), 8f);
        }
    }
}
