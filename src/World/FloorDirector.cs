/*
 * Runs one floor's mobs: BeginFloor or BeginTown resets the floor and places the player, and each
 * spawned mob passes through Register, which gives it a SaveId equal to its index in the roster.
 * Remove marks roster entries killed instead of deleting them, so Capture and Restore can
 * round-trip the floor with indices intact. While a boss reference is held, Update blocks the
 * stairs with a warning; once it is cleared, standing on the exit descends. ChallengeArrival and
 * NearestFloor find standable cells around the boss and stairs.
 */
using System.Collections.Generic;
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>
    /// Owns one floor's mobs: spawns them, keeps their roster for saving, and
    /// holds the way down while the boss lives.
    /// </summary>
    public sealed class FloorDirector : MonoBehaviour
    {
        /// <summary>
        /// Radius around the arrival point passed to TryRandomFloorCell when picking spawn cells.
        /// </summary>
        private const float SafeRadiusAroundStart = 8f;
        /// <summary>How far below the stairs the boss is placed.</summary>
        private const float BossDistanceBelowStairs = 2.5f;
        /// <summary>
        /// The distance band, in world units, a challenge arrival must fall inside.
        /// </summary>
        private const float ChallengeMinDistance = 3f;
        private const float ChallengeMaxDistance = 5f;

        /// <summary>
        /// Living mobs only; the roster keeps every registered entry, including killed ones,
        /// indexed by SaveId.
        /// </summary>
        private readonly List<MobController> mobs = new List<MobController>();
        private readonly List<MobState> roster = new List<MobState>();
        private CryptMap map;
        private PlayerController player;
        /// <summary>
        /// Cleared in Remove and Clear, which is what makes BossAlive turn false.
        /// </summary>
        private MobController boss;
        /// <summary>
        /// Set while the player stands on the stairs, so the warning or the way down plays once
        /// per visit.
        /// </summary>
        private bool warnedAtExit;

        public bool BossAlive => boss != null;
        public int MobsRemaining => mobs.Count;

        public static FloorDirector Create(Transform parent, CryptMap map, PlayerController player)
        {
            GameObject go = new GameObject("FloorDirector");
            go.transform.SetParent(parent, false);
            FloorDirector director = go.AddComponent<FloorDirector>();
            director.map = map;
            director.player = player;
            return director;
        }

        public void BeginTown()
        {
            Clear();
            // Town has no mobs, so the saved roster is emptied too.
            roster.Clear();
            player.PlaceAt(map.Grid.CellCenter(map.Grid.PlayerStart));
            warnedAtExit = false;
        }

        public void BeginFloor(int zone)
        {
            Clear();
            roster.Clear();
            WalkGrid grid = map.Grid;

            Vector2 arrival = grid.CellCenter(grid.PlayerStart);
            player.PlaceAt(arrival);
            warnedAtExit = false;

            int floor = Zones.FloorInTier(zone);
            TierRoster pools = Enemies.ForZoneTier(zone);
            // At least four mobs: 5 rooms on tier floor 4 gives round(9) + 1 = 10, and that floor
            // has an elite chance of 0.23.
            int count = Mathf.Max(4, Mathf.RoundToInt(map.RoomCount * 1.8f) + floor / 3);
            float eliteChance = 0.15f + 0.02f * floor;

            for (int i = 0; i < count; i++)
            {
                // A failed cell pick skips that mob, so fewer than count may spawn.
                if (!grid.TryRandomFloorCell(arrival, SafeRadiusAroundStart, out Vector2Int cell)) continue;
                EnemyDef def = GameRandom.Chance(eliteChance) ? Pick(pools.Elite) : Pick(pools.Normal);
                Register(MobController.Create(transform, def, grid.CellCenter(cell), grid, player));
            }

            if (Zones.IsBossFloor(zone))
            {
                // The boss goes on the open cell nearest a point below the stairs.
                Vector2 bossAt = NearestFloor(grid.ExitCenter() + Vector2.down * BossDistanceBelowStairs);
                boss = MobController.Create(transform, pools.Boss, bossAt, grid, player);
                Register(boss);
            }
        }

        private void Register(MobController mob)
        {
            // Taken before the add, so the SaveId always equals the entry's index in the roster.
            mob.SaveId = roster.Count;
            mobs.Add(mob);
            roster.Add(new MobState
            {
                id = mob.SaveId,
                enemyId = mob.Def.Id,
                position = mob.Feet,
                home = mob.Home
            });
        }

        /// <summary>Captures where every living mob stands before leaving the
        /// floor, so coming back down finds them where the player left them.</summary>
        public List<MobState> Capture()
        {
            // Killed mobs are not in this list, so their entries keep their last saved position.
            foreach (MobController mob in mobs)
            {
                MobState state = roster[mob.SaveId];
                state.position = mob.Feet;
                state.home = mob.Home;
            }
            // Returns the director's own list, not a copy.
            return roster;
        }

        public void Restore(List<MobState> saved)
        {
            Clear();
            roster.Clear();
            foreach (MobState state in saved)
            {
                // Ids are renumbered to match positions in the new roster, keeping the
                // SaveId-as-index rule.
                state.id = roster.Count;
                roster.Add(state);
                // Killed entries stay in the roster so later indices line up, but no mob is made
                // for them.
                if (state.killed) continue;
                MobController mob = MobController.Create(transform, Enemies.Get(state.enemyId),
                                                         state.position, map.Grid, player);
                mob.SaveId = state.id;
                mob.RestoreHome(state.home);
                mobs.Add(mob);
                // The boss is found by its definition, since Restore has no separate boss entry.
                if (mob.IsBoss) boss = mob;
            }
        }

        /// <summary>
        /// The given mob followed by the nearest others within the radius that
        /// are not stunned, at most <paramref name="max"/> in all.
        /// </summary>
        public List<MobController> Gather(MobController first, Vector2 around, float radius, int max)
        {
            var near = new List<MobController>();
            foreach (MobController other in mobs)
            {
                // The starting mob, stunned mobs and destroyed entries are left out of the search.
                if (other == null || other == first || other.IsStunned) continue;
                if (Vector2.Distance(other.Feet, around) <= radius) near.Add(other);
            }
            near.Sort((a, b) => Vector2.Distance(a.Feet, around).CompareTo(Vector2.Distance(b.Feet, around)));

            // The first mob is always included, even if stunned or out of range; with max 3 the
            // result is it plus the two nearest others.
            var result = new List<MobController> { first };
            for (int i = 0; i < near.Count && result.Count < max; i++) result.Add(near[i]);
            return result;
        }

        public void Remove(MobController mob)
        {
            // Unknown or already removed mobs are ignored, so a second call cannot mark another
            // entry.
            if (mob == null || !mobs.Contains(mob)) return;
            roster[mob.SaveId].killed = true;
            mobs.Remove(mob);
            if (mob == boss) boss = null;
            // Deactivating hides the mob at once, since Destroy only takes effect at the end of
            // the frame.
            mob.gameObject.SetActive(false);
            Destroy(mob.gameObject);
        }

        public void ClearMobs() => Clear();

        private void Clear()
        {
            foreach (MobController mob in mobs)
                if (mob != null) Destroy(mob.gameObject);
            mobs.Clear();
            boss = null;
        }

        private void Update()
        {
            GameManager game = GameManager.Instance;
            if (game == null || game.State != GameState.Explore) return;

            if (!map.Grid.IsExitWorld(player.Feet))
            {
                // Stepping off the stairs re-arms the warning or the descent for the next visit.
                warnedAtExit = false;
                return;
            }

            if (BossAlive)
            {
                if (!warnedAtExit)
                {
                    game.ShowMessage(boss.Def.Name + " bars the way down.", 3f);
                    AudioManager.Play(Sfx.Denied, 1f);
                }
                // Set whether or not the message played, so standing still does not repeat it.
                warnedAtExit = true;
                return;
            }

            // Once per visit too, so a panel closed on the stairs (the demo's end) stays closed.
            if (!warnedAtExit) game.Descend();
            warnedAtExit = true;
        }

        /// <summary>
        /// A spot the player can stand on, three to five units from the boss
        /// and in his line of sight, as far from the stairs as such a spot gets.
        /// </summary>
        public Vector2 ChallengeArrival()
        {
            WalkGrid grid = map.Grid;
            Vector2 stairs = grid.ExitCenter();
            Vector2 bossAt = boss != null
                ? boss.Feet
                : NearestFloor(stairs + Vector2.down * BossDistanceBelowStairs);

            Vector2Int origin = grid.WorldToCell(bossAt);
            // The cell radius that covers the largest allowed distance; cells outside the circle
            // are dropped by the distance check.
            int radius = Mathf.CeilToInt(ChallengeMaxDistance / WalkGrid.CellSize);

            Vector2 best = bossAt;
            float bestScore = float.MinValue;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int x = origin.x + dx, y = origin.y + dy;
                    if (!grid.IsOpenFloor(x, y)) continue;
                    Vector2 at = grid.CellCenter(new Vector2Int(x, y));
                    float away = Vector2.Distance(at, bossAt);
                    if (away < ChallengeMinDistance || away > ChallengeMaxDistance) continue;
                    if (!PlayerFootprint.CanStand(grid, at)) continue;
                    if (!grid.HasLineOfSight(at, bossAt)) continue;
                    float toStairs = Vector2.Distance(at, stairs);
                    // The spot farthest from the stairs wins; ties keep the first found in scan
                    // order.
                    if (toStairs > bestScore)
                    {
                        bestScore = toStairs;
                        best = at;
                    }
                }

            // No such spot: the nearest floor three units below the boss.
            return bestScore > float.MinValue ? best : NearestFloor(bossAt + Vector2.down * ChallengeMinDistance);
        }

        /// <summary>
        /// Grows a square around the cell up to radius 19 and returns the first open cell in
        /// row-major scan order within the smallest square that has one; if none is found, the
        /// point is returned unchanged.
        /// </summary>
        private Vector2 NearestFloor(Vector2 world)
        {
            WalkGrid grid = map.Grid;
            Vector2Int origin = grid.WorldToCell(world);
            for (int radius = 0; radius < 20; radius++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        int x = origin.x + dx, y = origin.y + dy;
                        if (grid.IsOpenFloor(x, y))
                            return grid.CellCenter(new Vector2Int(x, y));
                    }
            }
            return world;
        }

        /// <summary>
        /// Picks a pool entry with an index from GameRandom.Range.
        /// </summary>
        private static EnemyDef Pick(EnemyDef[] pool) => pool[GameRandom.Range(0, pool.Length)];
    }
}
