/*
 * Runs one map mob each frame. Update chooses between idling, starting a battle, chasing and
 * wandering, and LateUpdate hides the sprite unless the mob's cell is lit in the floor memory.
 * Chasing goes through a MobPursuit, which keeps reporting a chase for a few seconds after sight
 * is lost, so the mob heads for the hero's last seen spot. Both chasing and wandering move through
 * StepToward, which slides along walls using the walk grid's box test. A mob must be built with
 * Create, because that call sets the definition, grid, hero and home that every other method
 * reads.
 */
using UnityEngine;
using LastReliquary.Art;
using LastReliquary.Core;
using LastReliquary.Rules;

namespace LastReliquary.World
{
    /// <summary>A zone mob on the map: wanders near its home, notices the hero only with clear
    /// line of sight, chases, and starts the battle on contact. A boss never wanders.</summary>
    public sealed class MobController : MonoBehaviour
    {
        const float WanderSpeed = 1.2f;
        const float ChaseSpeed = 3.4f;
        const float AggroRadius = 4.5f;
        /// <summary>
        /// Measured from home to the hero, not from the mob, so a mob far from home still drops the
        /// chase once the hero is beyond nine units of that home.
        /// </summary>
        const float LeashRadius = 9f; // how far from home a chase may draw it
        const float TouchRadius = 0.7f;
        /// <summary>
        /// Half extents of the box tested against walls around the feet point; FeetHalfHeight also
        /// doubles as the distance that counts as arriving at a wander target.
        /// </summary>
        const float FeetHalfWidth = 0.2f;
        const float FeetHalfHeight = 0.1f;

        WalkGrid grid;
        PlayerController player;
        SpriteAnimator anim;
        SpriteRenderer body;
        Vector2 home;
        Vector2 wanderTarget;
        readonly MobPursuit pursuit = new MobPursuit();
        bool hasWanderTarget;
        float restUntil;
        float stunnedUntil;

        public EnemyDef Def { get; private set; }

        /// <summary>Identity of the mob across save and restore of one floor.</summary>
        public int SaveId { get; set; }

        public Vector2 Home { get { return home; } }
        public void RestoreHome(Vector2 position) { home = position; }

        public bool IsBoss { get { return Def.Kind == EnemyKind.Boss; } }

        /// <summary>A stunned mob cannot touch the hero or chase.</summary>
        public bool IsStunned { get { return Time.time < stunnedUntil; } }

        public Vector2 Feet { get { return transform.position; } }

        public static MobController Create(Transform parent, EnemyDef def, Vector2 feet,
            WalkGrid grid, PlayerController player)
        {
            GameObject root = new GameObject(def.Name);
            root.transform.SetParent(parent, false);
            root.transform.position = new Vector3(feet.x, feet.y, 0f);
            MobController mob = root.AddComponent<MobController>();
            mob.Def = def;
            mob.grid = grid;
            mob.player = player;
            mob.home = feet;
            // Delays the first wander by GameRandom.Value() times two seconds, so mobs created
            // together do not all start moving in the same frame.
            mob.restUntil = Time.time + GameRandom.Value() * 2f;

            GameObject sprite = new GameObject("Sprite");
            sprite.transform.SetParent(root.transform, false);
            mob.body = sprite.AddComponent<SpriteRenderer>();
            mob.anim = sprite.AddComponent<SpriteAnimator>();
            sprite.AddComponent<DepthSorter>();
            mob.anim.SetArt(CharacterArtLibrary.Get(def.ArtId));
            mob.anim.SetFacing(Facing.FrontLeft);
            return mob;
        }

        void LateUpdate()
        {
            GameManager game = GameManager.Instance;
            if (body == null || game == null || game.Memory == null)
            {
                return;
            }
            bool lit = game.State == GameState.Title
                || FogOfWar.Disabled || game.Memory.VisibleWorld(Feet);
            // Only cells lit right now count, not remembered ones, so a mob in a remembered but
            // unlit cell is not drawn.
            body.enabled = lit; // Revealed ground cannot reveal a mob stood in the dark.
        }

        /// <summary>Stops the mob for the given seconds and makes it forget the hero.</summary>
        public void Stun(float seconds)
        {
            stunnedUntil = Time.time + seconds;
            hasWanderTarget = false;
            pursuit.Clear();
        }

        void Update()
        {
            GameManager game = GameManager.Instance;
            if (game == null || game.State != GameState.Explore || Time.time < stunnedUntil)
            {
                anim.Play(AnimKind.Idle, true);
                return;
            }
            float distance = Vector2.Distance(Feet, player.Feet);
            bool seeHero = distance < AggroRadius && grid.HasLineOfSight(Feet, player.Feet);
            // Touch starts the battle the frame it lands, unless the hero is invulnerable.
            if (!player.IsInvulnerable && seeHero && distance < TouchRadius)
            {
                game.StartBattle(this);
                return;
            }
            bool chase = !player.IsInvulnerable && seeHero && Vector2.Distance(home, player.Feet) < LeashRadius
                && (!IsBoss || distance < 3.1499999f);
            if (player.IsInvulnerable)
            {
                pursuit.Clear(); // Escape must read as escape.
            }
            // Returns true while the hero is seen or was seen within MemorySeconds; after the
            // Clear above for an invulnerable hero, it returns false at once and the mob goes back
            // to wandering.
            if (pursuit.Update(chase, player.Feet, Time.deltaTime))
            {
                hasWanderTarget = false;
                if (!StepToward(pursuit.Target, ChaseSpeed))
                {
                    anim.Play(AnimKind.Idle, true);
                }
                return;
            }
            Wander();
        }

        void Wander()
        {
            if (IsBoss || Time.time < restUntil)
            {
                anim.Play(AnimKind.Idle, true);
                return;
            }
            if (!hasWanderTarget)
            {
                // The new target is a cell near home, not near the mob's current spot, so a mob
                // that was drawn away by a chase walks back toward its home area.
                grid.TryRandomFloorNear(grid.WorldToCell(home), 6, out Vector2Int cell);
                wanderTarget = grid.CellCenter(cell);
                hasWanderTarget = true;
            }
            // A blocked step ends the trip just like arriving does, so a mob stuck against a wall
            // picks a new target after resting 1 to 3.5 seconds.
            if (!StepToward(wanderTarget, WanderSpeed) || Vector2.Distance(Feet, wanderTarget) < FeetHalfHeight)
            {
                hasWanderTarget = false;
                restUntil = Time.time + 1f + GameRandom.Value() * 2.5f;
            }
        }

        /// <summary>Steps toward the target with axis sliding against the wall grid; returns
        /// false when the mob did not actually move.</summary>
        bool StepToward(Vector2 target, float speed)
        {
            Vector2 to = target - Feet;
            if (to.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            // Clamping to the remaining distance stops the mob from overshooting. At ChaseSpeed
            // 3.4 and a 0.02 s frame the step is 0.068 units, or less if the target is closer.
            Vector2 step = Vector2.ClampMagnitude(to.normalized * speed * Time.deltaTime, to.magnitude);
            Vector2 current = Feet;
            Vector2 start = current;
            if (grid.BoxOpen(current + step, FeetHalfWidth, FeetHalfHeight))
            {
                current += step;
            }
            else
            {
                // If the diagonal step is blocked, x and y are tried one after the other, and y is
                // tried from the position already moved in x. That lets the mob slide along a wall
                // instead of stopping.
                Vector2 alongX = new Vector2(step.x, 0f);
                Vector2 alongY = new Vector2(0f, step.y);
                if (grid.BoxOpen(current + alongX, FeetHalfWidth, FeetHalfHeight))
                {
                    current += alongX;
                }
                if (grid.BoxOpen(current + alongY, FeetHalfWidth, FeetHalfHeight))
                {
                    current += alongY;
                }
            }
            transform.position = new Vector3(current.x, current.y, 0f);
            // A step with zero or negative y picks a front facing, and one with zero or negative x
            // picks a left facing.
            bool front = step.y <= 0f;
            bool left = step.x <= 0f;
            anim.SetFacing(front ? (left ? Facing.FrontLeft : Facing.FrontRight)
                : (left ? Facing.BackLeft : Facing.BackRight));
            anim.Play(AnimKind.Walk, true);
            // Counts as moved only when the feet shifted by more than 0.001 units, which is the
            // square root of 1e-6.
            return (current - start).sqrMagnitude > 1e-6f;
        }
    }
}
