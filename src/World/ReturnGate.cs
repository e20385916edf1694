using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// A portal that offers to recall the hero to town instead of leading to another floor.
    /// </summary>
    public sealed class ReturnGate : MonoBehaviour
    {
        const float TriggerRadius = 0.6f;
        const float ArmRadius = 1.5f;
        const float Scale = 0.55f;
        static readonly Color Tint = new Color(1f, 0.82f, 0.45f, 0.85f);
        // 40px frames, eight of them laid left to right in the sheet.
        const int FrameSize = 40;
        const int Frames = 8;
        const float FrameSeconds = 0.2f;

        PlayerController player;
        bool armed;

        public Vector2 Position { get; private set; }

        public static ReturnGate Create(Transform parent, PlayerController player)
        {
            var go = new GameObject("ReturnGate");
            go.transform.SetParent(parent, false);
            go.transform.localScale = new Vector3(Scale, Scale, 1f);
            var gate = go.AddComponent<ReturnGate>();
            gate.player = player;
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.color = Tint;
            renderer.sortingOrder = -97;
            var texture = Resources.Load<Texture2D>("Art/Maps/Crypt/Portal");
            if (texture != null)
            {
                var frames = new Sprite[Frames];
                for (int i = 0; i < Frames; i++)
                {
                    // Unity texture rects start at the bottom left, so this takes the sheet's top
                    // row.
                    var rect = new Rect(i * FrameSize, texture.height - FrameSize, FrameSize, FrameSize);
                    // 8 pixels per unit makes a 40px frame 5 units wide before the 0.55 scale, so
                    // 2.75 units on screen.
                    frames[i] = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), FrameSize / 5f);
                }
                go.AddComponent<PortalAnimator>().Init(renderer, frames, FrameSeconds);
            }
            // Stays hidden until Place puts it somewhere.
            go.SetActive(false);
            return gate;
        }

        public void Place(Vector2 at)
        {
            Position = at;
            transform.position = new Vector3(at.x, at.y, 0);
            // Disarmed on each placement, so the hero must go beyond 1.5 units and come back
            // within 0.6 before the offer appears.
            armed = false;
            gameObject.SetActive(true);
        }

        public void Hide() => gameObject.SetActive(false);

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.State != GameState.Explore || player == null) return;
            float distance = Vector2.Distance(player.Feet, Position);
            // Stepping away arms the gate; only a fresh approach then returns to town,
            // so the arrival never recalls you back where you stand.
            if (!armed) { if (distance > ArmRadius) armed = true; return; }
            if (distance > TriggerRadius) return;
            // Disarming here stops the offer from repeating every frame while the hero stands on
            // the gate.
            armed = false;
            gm.OfferReturnToTown();
        }
    }
}
