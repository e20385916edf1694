/*
 * Plays crypt exploration end to end and checks the rules beneath it. Most tests follow the same
 * order. Save writes a slot 1 save by hand whose floor matches what Grid rebuilds from the fixed
 * seed and zone. Play then drives the host through the load menu and the given commands, and
 * splits what it printed into screens. Saved and SeenCells read back whatever the game wrote to
 * the slot file. Walk turns a breadth-first path over standable cells into timed key holds, so the
 * hero ends up on known cells. The last four tests call the rule classes directly, with no host
 * process.
 */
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
        /// <summary>
        /// One run seed for every save, so Grid and the game build the same floor for a given zone.
        /// </summary>
        const int Seed = 777;

        /// <summary>The walk grid the game generates for this run seed and zone (as its LoadFloor does).</summary>
        static WalkGrid Grid(int zone) => new WalkGrid(CryptGenerator.Generate(Secrets.For(Seed, zone, 6).Next(),
            Zones.FloorInTier(zone), Secrets.FloorHasSecret(Seed, zone), Zones.IsBossFloor(zone), ZoneArt.ForZone(zone)).WalkText);

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal mark whatever the culture, and the doubled
        /// braces print literal braces: (1.5, 2) gives {"x":1.5,"y":2}.
        /// </summary>
        static string V(Vector2 v) => FormattableString.Invariant($"{{\"x\":{v.x},\"y\":{v.y}}}");
        /// <summary>
        /// The mob's home is set to its position. With killed true it is written as already dead,
        /// which is how Save's default mob is written.
        /// </summary>
        static string Mob(string id, Vector2 at, bool killed = false) =>
            $"{{\"enemyId\":\"{id}\",\"position\":{V(at)},\"home\":{V(at)},\"killed\":{(killed ? "true" : "false")}}}";

        /// <summary>Slot 1 as the game writes it: a level 1 Revenant on the zone's floor, at the start or the
        /// given place, with only the given mobs.</summary>
        static WalkGrid Save(GameHost game, int zone, Vector2? at = null, string mobs = null, string gear = "\"hp\":196")
        {
            // The grid is built first so the written width, height and start position are those of
            // the floor the game regenerates on load.
            var grid = Grid(zone);
            // The gear text is spliced into the hero object right after the stats, so a caller can
            // change hp or add equipped items. The player position defaults to the centre of the
            // start cell, and with no mobs given a single killed skeleton at the origin is
            // written.
            File.WriteAllText(game.SlotFile(), "{\"hero\":{\"name\":\"Ada\",\"level\":1,\"mana\":63,"
                + "\"stats\":{\"str\":8,\"dex\":4,\"intel\":2,\"vit\":8,\"def\":6}," + gear + $"}},\"runSeed\":{Seed},\"zone\":{zone},\"meta\":{{\"highestZone\":{zone}}},"
                + $"\"floor\":{{\"zone\":{zone},\"width\":{grid.Width},\"height\":{grid.Height},\"playerPosition\":{V(at ?? grid.CellCenter(grid.PlayerStart))},"
                + $"\"monsters\":[{mobs ?? Mob("skeleton", Vector2.zero, true)}]}}}}");
            // Returned so the test can plan walks and placements on the same cells the game uses.
            return grid;
        }

        /// <summary>Loads slot 1, plays the commands and returns each printed screen.</summary>
        static string[] Play(GameHost game, IEnumerable<string> commands) =>
            game.Play(new[] { "click Load game", "click 265 250", "click Load", "wait 0.5" }.Concat(commands).ToArray()).Split("--- end ---");

        /// <summary>
        /// The file is parsed afresh on each call, so the result reflects the last write by a host
        /// session.
        /// </summary>
        static JsonElement Saved(GameHost game) => JsonDocument.Parse(File.ReadAllText(game.SlotFile())).RootElement;

        /// <summary>
        /// The discovered field is base64 of a bit set, and each byte adds the number of ones in
        /// its binary form. For example, byte 0x0B gives "1011", which counts 3.
        /// </summary>
        static int SeenCells(GameHost game) => Convert.FromBase64String(Saved(game).GetProperty("floor").GetProperty("discovered").GetString())
            .Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));

        /// <summary>Keys that walk the hero the given share of the shortest path of cells it can stand on, 0.1 s a cell.</summary>
        static List<string> Walk(WalkGrid grid, Vector2Int from, Vector2Int to, float share = 1f)
        {
            // prev serves both as the visited set and as the back-pointer map. from points to
            // itself, and the walk back stops there.
            var prev = new Dictionary<Vector2Int, Vector2Int> { [from] = from };
            var todo = new Queue<Vector2Int>(new[] { from });
            // A breadth-first search with four equal-cost moves reaches `to` along a shortest path
            // and stops as soon as `to` has been recorded. `to` must be reachable; otherwise the
            // walk back below fails on a missing key.
            while (todo.Count > 0 && !prev.ContainsKey(to))
            {
                var c = todo.Dequeue();
                // A neighbour counts only if the player's footprint can stand at that cell's
                // centre.
                foreach (var d in new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down })
                    if (!prev.ContainsKey(c + d) && PlayerFootprint.CanStand(grid, grid.CellCenter(c + d))) { prev[c + d] = c; todo.Enqueue(c + d); }
            }
            var path = new List<string>();
            // Walks back from `to` and inserts at the front, so the keys run from start to goal.
            // Greater x gives D, smaller x gives A, greater y gives S and smaller y gives W.
            for (var c = to; c != from; c = prev[c]) path.Insert(0, c.x > prev[c].x ? "D" : c.x < prev[c].x ? "A" : c.y > prev[c].y ? "S" : "W");
            var runs = new List<(string key, int cells)>();
            // The share is truncated: 17 steps at 0.6 gives (int)10.2, so 10 steps are kept.
            foreach (var k in path.Take((int)(path.Count * share)))
                if (runs.Count > 0 && runs[^1].key == k) runs[^1] = (k, runs[^1].cells + 1); else runs.Add((k, 1));
            // Each run of equal keys becomes one hold of cells × 0.1 s, so D,D,D,S gives "hold D
            // 0.3" and "hold S 0.1".
            return runs.Select(r => FormattableString.Invariant($"hold {r.key} {r.cells * 0.1f}")).ToList();
        }

        [Fact]
        public void WalkingLiftsTheFogAndTheMapShowsTheStairs()
        {
            using var game = new GameHost();
            var grid = Save(game, 1);
            // A first session that only loads and quits, so the slot holds the discovered cells
            // around the start before any walking.
            Play(game, new[] { "quit" });
            int atStart = SeenCells(game);
            // Walks 60% of the way to the first stairs cell. shots[0] is the map opened with M and
            // shots[1] is the screen after Escape closes it.
            var shots = Play(game, Walk(grid, grid.PlayerStart, grid.ExitCells[0], 0.6f).Concat(new[] { "key M", "screen", "key Escape", "screen", "quit" }));
            Assert.True(SeenCells(game) > atStart);
            Assert.Contains("\"Map - Crypt - Floor 1\"", shots[0]);
            Assert.Contains("\"Stairs down\"", shots[0]);
            Assert.DoesNotContain("Map - ", shots[1]);
        }

        [Fact]
        public void AMobInSightChasesTheHeroAndItsTouchStartsAFight()
        {
            using var game = new GameHost();
            var grid = Grid(1);
            var hero = grid.CellCenter(grid.PlayerStart);
            // Tries 64 points at radius 3 around the start, at angles 0 to 6.3 rad in 0.1 steps,
            // and takes the first with room for the mob and a clear sight line to the hero. First
            // throws if none qualifies.
            var spot = Enumerable.Range(0, 64).Select(i => hero + new Vector2(Mathf.Cos(i * 0.1f), Mathf.Sin(i * 0.1f)) * 3f)
                .First(p => grid.BoxOpen(p, 0.2f, 0.1f) && grid.HasLineOfSight(p, hero));
            Save(game, 1, hero, Mob("skeleton", spot));
            // Two seconds lets the live skeleton close in; the fight screen shows its name and the
            // Flee button.
            var shots = Play(game, new[] { "wait 2", "screen", "quit" });
            Assert.Contains("\"Risen Skeleton\"", shots[0]);
            Assert.Contains("\"Flee [F]\"", shots[0]);
        }

        [Fact]
        public void TheStairsLeadToTheNextFloorAndAutosave()
        {
            using var game = new GameHost();
            var grid = Grid(1);
            // The hero is put on the middle exit cell, so with 5 exit cells that is index 2, and
            // the game descends right after loading.
            Save(game, 1, grid.CellCenter(grid.ExitCells[grid.ExitCells.Count / 2]));
            var shots = Play(game, new[] { "wait 0.5", "screen" }); // no quit, so no save on quitting
            Assert.Contains("\"You descend. Crypt - Floor 2\"", shots[0]);
            // Read after the session ends without a quit, so zone 2 can only come from the save
            // made on descending.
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
            // On floor 10 the hero stands on the stairs while a live lich is placed at the start.
            Save(game, 10, stairs, Mob("lich", start));
            // shots[0] is after C, where the boss floor offers no challenge; shots[1] is the map,
            // which shows the portal.
            var shots = Play(game, new[] { "wait 0.5", "key C", "screen", "key M", "screen", "quit" });
            Assert.Contains("\"Crowned Lich bars the way down.\"", shots[0]);
            Assert.DoesNotContain("CHALLENGE", shots[0]);
            Assert.Contains("\"Portal\"", shots[1]);

            // The same placement with the lich killed, so standing on the stairs ends the demo.
            Save(game, 10, stairs, Mob("lich", start, true));
            var away = Walk(grid, grid.WorldToCell(stairs), grid.PlayerStart, 0.3f);
            // k[5] is the key letter after "hold ", and it is swapped for its opposite (W↔S, A↔D).
            // Substring(6) keeps the duration, and reversing the order retraces the path back onto
            // the stairs.
            var back = away.Select(k => "hold " + "SWDA"["WSAD".IndexOf(k[5])] + k.Substring(6)).Reverse();
            // shots[0] is the end screen on load and shots[1] is after the full-game button and
            // Keep exploring. shots[2] is after walking away, shots[3] is back on the stairs, and
            // shots[4] is after Save and quit.
            shots = Play(game, new[] { "screen", "click Get the full game", "click Keep exploring", "wait 0.5", "screen" }
                .Concat(away).Append("screen").Concat(back).Concat(new[] { "wait 0.2", "screen", "click Save and quit", "screen" }));
            Assert.Contains("\"THE END OF THE DEMO\"", shots[0]);
            Assert.Contains("open URL: " + LastReliquary.Core.Demo.FullGameUrl, shots[1]);
            Assert.DoesNotContain("THE END", shots[1]);
            Assert.Contains("\"Crypt - Floor 10\"", shots[2]);
            Assert.Contains("\"THE END OF THE DEMO\"", shots[3]);
            Assert.Contains("\"New game\"", shots[4]);
            // Ending the demo and saving leave the highest zone at 10.
            Assert.Equal(10, Saved(game).GetProperty("meta").GetProperty("highestZone").GetInt32());
        }

        [Fact]
        public void TheInventoryEquipsAndTakesOffAndItsCloseClampsTheVitalsAndSaves()
        {
            using var game = new GameHost();
            // The hero's hp is 246 and the tenth equipped entry (index 9) holds a slot 9 ring
            // whose single affix has key 6 and value 50. That is 196 + 50, so taking the ring off
            // leaves hp above the 196 maximum.
            Save(game, 1, gear: "\"hp\":246,\"equipped\":[{},{},{},{},{},{},{},{},{},{\"id\":\"r1\",\"name\":\"Ring of Health\",\"slot\":9,\"rarity\":1,"
                + "\"affixes\":[{\"key\":6,\"value\":50}]}]");
            // shots[0] shows the ring selected, shots[1] the ring being compared before equipping,
            // shots[2] after equipping and taking it off again, and shots[3] after closing. There
            // is no quit, so any save comes from the close.
            var shots = Play(game, new[] { "key Tab", "click 100 284", "screen", "click Take off", "click 156 108", "screen",
                "click Equip", "click Take off", "screen", "click Close (I)", "screen" }); // no quit
            Assert.Contains("button \"Take off\"", shots[0]);
            Assert.Contains("HP       246", shots[0]);
            Assert.Contains("\"HP  196 > 246\"", shots[1]);
            Assert.Contains("button \"Equip\"", shots[2]);
            // While the inventory stays open, current hp stays at 246 over the 196 maximum. Only
            // closing clamps it, as the next screen and the saved hp show.
            Assert.Contains("\"246 / 196\"", shots[2]);
            Assert.Contains("\"196 / 196\"", shots[3]);
            Assert.Equal(196, Saved(game).GetProperty("hero").GetProperty("hp").GetSingle());
        }

        [Fact]
        public void TheChallengeNamesTheBossAndMovesToItsFloorEmpowered()
        {
            using var game = new GameHost();
            Save(game, 1);
            // shots[0] is the challenge dialog, shots[1] is after Escape dismisses it, and
            // shots[2] is after accepting and waiting two seconds.
            var shots = Play(game, new[] { "key C", "screen", "key Escape", "screen", "key C", "click Challenge [Enter]", "wait 2", "screen" }); // no quit
            Assert.Contains("\"CHALLENGE THE CROWNED LICH\"", shots[0]);
            Assert.Contains("\"Skip 9 floors and face the boss of Crypt - Floor 10 now.\"", shots[0]);
            Assert.DoesNotContain("CHALLENGE", shots[1]);
            Assert.Contains("\"The Crowned Lich awaits\"", shots[2]);
            Assert.Contains("\"Crypt - Floor 10  -  9 floors skipped, boss +180% stronger\"", shots[2]);
            // Read without a quit, so accepting the challenge itself saves zone 10 along with the
            // 9 skipped floors.
            Assert.Equal(10, Saved(game).GetProperty("zone").GetInt32());
            Assert.Equal(9, Saved(game).GetProperty("challenge").GetInt32());
        }

        [Fact]
        public void TheDebugOverlayShowsTheGridLiftsTheFogAndDumpsTheFloor()
        {
            using var game = new GameHost();
            var grid = Save(game, 1);
            var start = DebugOverlay.CellName(grid.PlayerStart.x, grid.PlayerStart.y);
            // F1 opens the overlay and the click copies a cell name. F2 turns the fog off, and F3
            // dumps the floor.
            var shots = Play(game, new[] { "key F1", "click 480 270", "screen", "key F2", "screen", "key F3", "screen", "quit" });
            Assert.Contains("Hero on " + start + " ", shots[0]);
            Assert.Matches("Copied [A-Z]+[0-9]+", shots[0]);
            Assert.Contains("sprite DebugOverlay", shots[0]);
            Assert.Contains("sprite FogOfWar", shots[0]);
            Assert.Contains("F2 fog off", shots[1]);
            Assert.DoesNotContain("sprite FogOfWar", shots[1]);
            // The dump folder path is taken from the printed label, up to the next quote or
            // backslash.
            var dir = Regex.Match(shots[2], "Dumped to ([^\"\\\\]+)").Groups[1].Value;
            // try/finally removes the dump folder even when an assertion fails.
            try
            {
                Assert.Equal(grid.Width, File.ReadAllLines(Path.Combine(dir, "walk.txt"))[0].Length);
                Assert.StartsWith("cell " + start + " ", File.ReadAllText(Path.Combine(dir, "hero.txt")));
                Assert.StartsWith("tx,ty,open,locked", File.ReadAllText(Path.Combine(dir, "sources.csv")));
                // layout.txt has one line for every two walk rows.
                Assert.Equal(grid.Height / 2, File.ReadAllLines(Path.Combine(dir, "layout.txt")).Length);
                Assert.True(File.Exists(Path.Combine(dir, "floor.png")));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Columns are letters and rows are 1-based numbers: column 25 gives Z, 26 gives AA, 27
        /// gives AB, and row index 13 gives 14.
        /// </summary>
        [Fact]
        public void CellsAreNamedLikeSpreadsheetColumnsAndRows() =>
            Assert.Equal("A1 Z10 AA1 AB14", string.Join(" ", DebugOverlay.CellName(0, 0), DebugOverlay.CellName(25, 9), DebugOverlay.CellName(26, 0), DebugOverlay.CellName(27, 13)));

        [Fact]
        public void MobsSeeOnlyAlongOpenCellsAndGiveUpThreeSecondsAfterLosingSight()
        {
            // Row 0 is fully open, while row 1 has a wall at x=2 between its two ends. The first
            // sight line passes and the second is blocked.
            var grid = new WalkGrid("P....\n..#..\n.....");
            Assert.True(grid.HasLineOfSight(grid.CellCenter(new Vector2Int(0, 0)), grid.CellCenter(new Vector2Int(4, 0))));
            Assert.False(grid.HasLineOfSight(grid.CellCenter(new Vector2Int(0, 1)), grid.CellCenter(new Vector2Int(4, 1))));
            var pursuit = new MobPursuit();
            // Without sight there is nothing to chase.
            Assert.False(pursuit.Update(false, Vector2.one, 1f));
            // Seeing the hero at (1,1) starts the chase.
            Assert.True(pursuit.Update(true, Vector2.one, 0.1f));
            // 2.9 s after losing sight the mob still chases. It keeps the last seen position, not
            // the new one passed in.
            Assert.True(pursuit.Update(false, Vector2.zero, 2.9f));
            Assert.Equal(Vector2.one, pursuit.Target);
            // Another 0.2 s brings the time without sight to 3.1 s, past three seconds, and the
            // chase ends.
            Assert.False(pursuit.Update(false, Vector2.zero, 0.2f));
        }

        [Fact]
        public void TheFloorMemoryLightsWhatIsInSightRemembersItAndRefusesAnotherFloor()
        {
            // Two rows of ten cells with a wall at x=7 in both rows; the start is (1,0).
            var grid = new WalkGrid(".P.....#..\n.......#..");
            var memory = new FloorMemory();
            memory.Reset(grid);
            memory.Reveal(grid.CellCenter(grid.PlayerStart), new Rect(0f, -1f, 2f, 1f));
            // The first reveal lights (3,1) but not (5,0).
            Assert.True(memory.Visible(3, 1) && !memory.Seen(5, 0));
            // Revealing from (6,0) keeps (1,0) remembered but no longer lit. It lights the wall at
            // (7,0) and leaves (8,0), behind the wall, unseen.
            memory.Reveal(grid.CellCenter(new Vector2Int(6, 0)), new Rect(2.5f, -1f, 2.5f, 1f));
            Assert.True(memory.Seen(1, 0) && !memory.Visible(1, 0) && memory.Visible(7, 0) && !memory.Seen(8, 0));

            var again = new FloorMemory();
            again.Reset(grid);
            // Import into a fresh memory reset on the same grid restores every remembered cell.
            again.Import(memory.Export());
            Assert.True(again.Seen(1, 0) && again.Seen(7, 1) && !again.Seen(9, 1));
            // Reset to a 4×2 grid, which has a different size, so importing the 10×2 memory
            // throws.
            again.Reset(new WalkGrid("P.#.\n...."));
            Assert.Throws<InvalidOperationException>(() => again.Import(memory.Export()));
        }
    }
}
