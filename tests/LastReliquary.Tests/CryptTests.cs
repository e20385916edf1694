using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using LastReliquary.Rules;
using LastReliquary.World;
using UnityEngine;
using Xunit;

namespace LastReliquary.Tests
{
    /// <summary>The crypt's exploration jobs through the host, on floors saved by hand, and the rules under them.</summary>
    public class CryptTests
    {
        const int Seed = 777;
        static readonly string[] Load = { "click Load game", "click 265 250", "click Load", "wait 0.5" };

        /// <summary>The walk grid the game generates for this run seed and zone (as its LoadFloor does).</summary>
        static WalkGrid Grid(int zone) => new WalkGrid(CryptGenerator.Generate(Secrets.For(Seed, zone, 6).Next(),
            Zones.FloorInTier(zone), Secrets.FloorHasSecret(Seed, zone), Zones.IsBossFloor(zone), ZoneArt.ForZone(zone)).WalkText);

        static string V(Vector2 v) => FormattableString.Invariant($"{{\"x\":{v.x},\"y\":{v.y}}}");
        static string Mob(string id, Vector2 at, bool killed = false) =>
            $"{{\"enemyId\":\"{id}\",\"position\":{V(at)},\"home\":{V(at)},\"killed\":{(killed ? "true" : "false")}}}";

        /// <summary>Slot 1 as the game writes it: a level 1 Revenant on the zone's floor, standing at the
        /// given place with only the given mobs (none by default).</summary>
        static void Save(GameHost game, int zone, Vector2 at, string mobs = null, string gear = "\"hp\":196")
        {
            var grid = Grid(zone);
            File.WriteAllText(Path.Combine(game.SaveFolder, "last-reliquary-save-1.json"),
                "{\"version\":3,\"hero\":{\"name\":\"Ada\",\"classId\":0,\"level\":1,\"mana\":63,\"stats\":{\"str\":8,\"dex\":4,\"intel\":2,\"vit\":8,\"def\":6},"
                + gear + $"}},\"runSeed\":{Seed},\"zone\":{zone},\"meta\":{{\"highestZone\":{zone}}},\"floor\":{{\"zone\":{zone},\"width\":{grid.Width},"
                + $"\"height\":{grid.Height},\"playerPosition\":{V(at)},\"monsters\":[{mobs ?? Mob("skeleton", Vector2.zero, true)}]}}}}");
        }

        static JsonElement Saved(GameHost game) => JsonDocument.Parse(File.ReadAllText(Path.Combine(game.SaveFolder, "last-reliquary-save-1.json"))).RootElement;

        static int SeenCells(GameHost game) =>
            Convert.FromBase64String(Saved(game).GetProperty("floor").GetProperty("discovered").GetString()).Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));

        /// <summary>Keys that walk the hero along the shortest path of cells it can stand on, 0.1 s a cell.</summary>
        static IEnumerable<string> Walk(WalkGrid grid, Vector2Int from, Vector2Int to, float share = 1f)
        {
            var prev = new Dictionary<Vector2Int, Vector2Int> { [from] = from };
            var todo = new Queue<Vector2Int>(new[] { from });
            while (todo.Count > 0 && !prev.ContainsKey(to))
            {
                var c = todo.Dequeue();
                foreach (var d in new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down })
                    if (!prev.ContainsKey(c + d) && PlayerFootprint.CanStand(grid, grid.CellCenter(c + d))) { prev[c + d] = c; todo.Enqueue(c + d); }
            }
            var path = new List<string>();
            for (var c = to; c != from; c = prev[c])
                path.Insert(0, c.x > prev[c].x ? "D" : c.x < prev[c].x ? "A" : c.y > prev[c].y ? "S" : "W");
            path = path.Take((int)(path.Count * share)).ToList();
            for (int i = 0; i < path.Count;)
            {
                int n = 1;
                while (i + n < path.Count && path[i + n] == path[i]) n++;
                yield return FormattableString.Invariant($"hold {path[i]} {n * 0.1f}");
                i += n;
            }
        }

        [Fact]
        public void WalkingLiftsTheFogAndTheMapShowsTheStairs()
        {
            using var game = new GameHost();
            var grid = Grid(1);
            Save(game, 1, grid.CellCenter(grid.PlayerStart));
            game.Play(Load.Append("quit").ToArray());
            int atStart = SeenCells(game);
            var screen = game.Play(Load.Concat(Walk(grid, grid.PlayerStart, grid.ExitCells[0], 0.6f))
                .Concat(new[] { "key M", "screen", "key Escape", "screen", "quit" }).ToArray());
            Assert.True(SeenCells(game) > atStart);
            var shots = screen.Split("--- end ---");
            Assert.Contains("\"Map - Crypt - Floor 1\"", shots[0]);
            Assert.Contains("\"Stairs down\"", shots[0]);
            Assert.DoesNotContain("Map - ", shots[1]);
            Assert.Contains("\"Crypt - Floor 1\"", shots[1]);
        }

        [Fact]
        public void AMobInSightChasesTheHeroAndItsTouchStartsAFight()
        {
            using var game = new GameHost();
            var grid = Grid(1);
            var hero = grid.CellCenter(grid.PlayerStart);
            var spot = Enumerable.Range(0, 64).Select(i => hero + new Vector2(Mathf.Cos(i * 0.1f), Mathf.Sin(i * 0.1f)) * 3f)
                .First(p => grid.BoxOpen(p, 0.2f, 0.1f) && grid.HasLineOfSight(p, hero));
            Save(game, 1, hero, Mob("skeleton", spot));
            var screen = game.Play(Load.Concat(new[] { "wait 2", "screen", "quit" }).ToArray());
            Assert.Contains("\"Risen Skeleton\"", screen);
            Assert.Contains("\"Flee [F]\"", screen);
        }

        [Fact]
        public void TheStairsLeadToTheNextFloorAndAutosave()
        {
            using var game = new GameHost();
            var grid = Grid(1);
            Save(game, 1, grid.CellCenter(grid.ExitCells[grid.ExitCells.Count / 2]));
            var screen = game.Play(Load.Concat(new[] { "wait 0.5", "screen" }).ToArray()); // no quit: no save on quit
            Assert.Contains("\"You descend. Crypt - Floor 2\"", screen);
            Assert.Equal(2, Saved(game).GetProperty("zone").GetInt32());
            Assert.Equal(2, Saved(game).GetProperty("floor").GetProperty("zone").GetInt32());
        }

        [Fact]
        public void TheBossBarsTheWayDownAndTheDemoEndsOnItsFloor()
        {
            using var game = new GameHost();
            var grid = Grid(10);
            var start = grid.CellCenter(grid.PlayerStart);
            var stairs = grid.CellCenter(grid.ExitCells[grid.ExitCells.Count / 2]);
            Save(game, 10, stairs, Mob("lich", start));
            var screen = game.Play(Load.Concat(new[] { "wait 0.5", "key C", "screen", "key M", "screen", "quit" }).ToArray());
            Assert.Contains("\"Crowned Lich bars the way down.\"", screen);
            Assert.Contains("\"Portal\"", screen);
            Assert.DoesNotContain("CHALLENGE", screen);

            Save(game, 10, stairs, Mob("lich", start, true));
            var away = Walk(grid, grid.WorldToCell(stairs), grid.PlayerStart, 0.3f).ToList();
            var back = away.Select(k => "hold " + "SWDA"["WSAD".IndexOf(k[5])] + k.Substring(6)).Reverse();
            var shots = game.Play(Load.Concat(new[] { "screen", "click Get the full game", "click Keep exploring", "wait 0.5", "screen" })
                .Concat(away).Append("screen").Concat(back).Concat(new[] { "wait 0.2", "screen", "click Save and quit", "screen" }).ToArray())
                .Split("--- end ---");
            Assert.Contains("\"THE END OF THE DEMO\"", shots[0]);
            Assert.Contains("open URL: " + LastReliquary.Core.Demo.FullGameUrl, shots[1]);
            Assert.DoesNotContain("THE END", shots[1]);
            Assert.Contains("\"Crypt - Floor 10\"", shots[2]);
            Assert.Contains("\"THE END OF THE DEMO\"", shots[3]);
            Assert.Contains("\"New game\"", shots[4]);
            Assert.Equal(10, Saved(game).GetProperty("meta").GetProperty("highestZone").GetInt32());
        }
    }
}
