using LastReliquary.Art;
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// Top-down hero who walks the map along its grid. Facing keeps a front/back and a
    /// left/right component, each changed only by clear movement along its own axis.
    /// </summary>
    public sealed class PlayerController : MonoBehaviour
    {
        const float Speed = 5f;

        bool facingRight = true;
        bool facingFront = true;
        WalkGrid grid;
        SpriteAnimator anim;
        readonly MapDodge dodge = new MapDodge();
        Vector2 lastMove = Vector2.down;
        float invulnerableUntil;
        float nextStepAt;
        const float StepInterval = 0.32f;

        /// <summary>World position of the feet, the single point the facing, the walls and every
        /// encounter measure from.</summary>
        public Vector2 Feet => transform.position;

        /// <summary>Walls, breakables and gates measure collision from these feet rather than
        /// from the transform pivot, so the rules never drift from the art offset.</summary>
        public Rect CollisionBounds => PlayerFootprint.BoundsAt(Feet);

        /// <summary>
        /// Counts both the dodge itself and any timed window, so the blink and anything that checks
        /// this treat them as one state.
        /// </summary>
        public bool IsInvulnerable => dodge.Active || Time.time < invulnerableUntil;

        public float DodgeCooldown => dodge.Remaining;

        public Facing Facing => CurrentFacing();

        /// <summary>
        /// Rebuilds motion state from a saved facing and dodge cooldown, clearing any timed
        /// invulnerability.
        /// </summary>
        public void RestoreMotion(Facing facing, float cooldown)
        {
            invulnerableUntil = 0f;
            facingFront = facing == Facing.FrontLeft || facing == Facing.FrontRight;
            facingRight = facing == Facing.FrontRight || facing == Facing.BackRight;
            // The last move points diagonally along the restored facing, so an idle dodge goes
            // that way. FrontRight gives (1, -1) normalized, about (0.707, -0.707).
            lastMove = new Vector2(facingRight ? 1f : -1f, facingFront ? -1f : 1f).normalized;
            dodge.Restore(cooldown);
            anim.SetFacing(facing);
        }

        public static PlayerController Create(Transform parent, WalkGrid grid)
        {
            var go = new GameObject("Player");
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<PlayerController>();
            c.grid = grid;
            var visual = new GameObject("Sprite");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<SpriteRenderer>();
            c.anim = visual.AddComponent<SpriteAnimator>();
            visual.AddComponent<DepthSorter>();
            return c;
        }

        public void SetArt(CharacterArt art) => anim.SetArt(art);

        public void SetGrid(WalkGrid walkGrid) => grid = walkGrid;

        public void PlaceAt(Vector2 feet)
        {
            transform.position = new Vector3(feet.x, feet.y, 0);
            // Only the front/back half is reset; the hero keeps looking left or right as before.
            facingFront = true;
            anim.SetFacing(CurrentFacing());
        }

        public void GrantInvulnerability(float seconds) =>
            invulnerableUntil = Time.time + seconds;

        void Update()
        {
            BlinkWhileInvulnerable();
            var gm = GameManager.Instance;
            // Outside exploration the hero idles and ignores input. The blink above still runs
            // first, so invulnerability stays visible in menus.
            if (gm == null || gm.State != GameState.Explore)
            {
                anim.Play(AnimKind.Idle, true);
                return;
            }
            var input = InputReader.Move();
            // With the stick below 0.1 in length (0.01 squared), the dodge falls back to the last
            // movement direction.
            if (InputReader.Pressed(KeyCode.Space) &&
                dodge.TryStart(gm.Hero.classId, input.sqrMagnitude > 0.01f ? input : lastMove))
                AudioManager.Play(Sfx.Flee);
            float dodgeSeconds = dodge.Step(Time.deltaTime);
            if (dodgeSeconds > 0f)
            {
                FaceMovement(dodge.Direction);
                anim.Play(AnimKind.Walk, true);
                // Dodge travel is 12 units per second times the seconds dodged this frame, with no
                // Time.deltaTime and no equipment speed bonus. Returning here skips walking and
                // footsteps while dodging.
                Move(dodge.Direction * MapDodge.Speed * dodgeSeconds);
                return;
            }
            if (input.sqrMagnitude < 0.01f)
            {
                anim.Play(AnimKind.Idle, true);
                return;
            }
            input.Normalize();
            FaceMovement(input);
            anim.Play(AnimKind.Walk, true);
            Move(input * Speed * SpeedMult() * Time.deltaTime);
            if (Time.time >= nextStepAt)
            {
                AudioManager.Play(Sfx.Footstep);
                // Footsteps play at most once every 0.32 s, and only while walking.
                nextStepAt = Time.time + StepInterval;
            }
        }

        void FaceMovement(Vector2 direction)
        {
            lastMove = direction;
            // The 0.1 dead zone keeps one axis's facing unchanged when the movement is almost
            // entirely along the other axis.
            if (direction.x > 0.1f) facingRight = true;
            else if (direction.x < -0.1f) facingRight = false;
            if (direction.y > 0.1f) facingFront = false;
            else if (direction.y < -0.1f) facingFront = true;
            anim.SetFacing(CurrentFacing());
        }

        /// <summary>
        /// Sub-steps a frame's travel so the feet never get further ahead of the grid than a
        /// fraction of a cell. Stepping too far per call is how the body clips a corner.
        /// </summary>
        void Move(Vector2 delta)
        {
            // Each sub-step is at most a quarter cell, 0.125 units. A 0.3-unit move gives
            // ceil(2.4) = 3 steps of 0.1. A zero move still takes one step.
            int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / (WalkGrid.CellSize * 0.25f)));
            for (int i = 0; i < steps; i++) MoveStep(delta / steps);
        }

        void MoveStep(Vector2 delta)
        {
            var feet = Feet;
            // If the full step is blocked, each axis is tried alone so the hero slides along
            // walls.
            if (PlayerFootprint.CanStand(grid, feet + delta)) { feet += delta; }
            else
            {
                var slideX = new Vector2(delta.x, 0f);
                var slideY = new Vector2(0f, delta.y);
                // X is tried first, so the Y slide is tested from the position after any X slide.
                if (PlayerFootprint.CanStand(grid, feet + slideX)) feet += slideX;
                if (PlayerFootprint.CanStand(grid, feet + slideY)) feet += slideY;
            }
            transform.position = new Vector3(feet.x, feet.y, 0f);
        }

        Facing CurrentFacing()
        {
            if (facingFront) return facingRight ? Facing.FrontRight : Facing.FrontLeft;
            return facingRight ? Facing.BackRight : Facing.BackLeft;
        }

        void BlinkWhileInvulnerable()
        {
            if (anim == null || anim.Renderer == null) return;
            // Toggles 12 times a second while invulnerable, which is six on/off cycles.
            bool visible = !IsInvulnerable || Mathf.FloorToInt(Time.time * 12f) % 2 == 0;
            anim.Renderer.enabled = visible;
        }

        static float SpeedMult()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Hero == null) return 1f;
            // Equipment speed is a percentage: 20 gives a 1.2x walk speed.
            return 1f + StatCalculator.MoveSpeedPct(gm.Hero.equipped) / 100f;
        }
    }
}
