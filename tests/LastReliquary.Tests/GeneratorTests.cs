/*
 * Checks the crypt floor generator on fixed seeds with the shipped tile bank. Reach flood-fills
 * the walk rows from the P cell so tests can assert which cells connect, with or without passing
 * sealed S cells. LoadedWalk rewrites an existing slot 1 save to another zone and drops its floor,
 * so the host must generate it. It then loads that save and reads the walk map back from the F3
 * debug dump. One test drives the host for determinism; the rest call CryptGenerator.Generate
 * directly, the last checking the fallback when the tile bank can't be read.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LastReliquary.World;
using UnityEngine;
using Xunit;

namespace LastReliquary.Tests
{
    /// <summary>The floor generator's rules, on the crypt's tile bank as the game ships it.</summary>
    public class GeneratorTests
    {
        /// <summary>Cells reachable from P, through S cells or not.</summary>
        private static HashSet<(int, int)> Reach(string[] rows, bool throughSealed)
        {
            // If no row holds P, start stays (-1,-1) and only that point is returned. If several
            // rows do, the last such row wins.
            var start = (-1, -1);
            for (int y = 0; y < rows.Length; y++) if (rows[y].IndexOf('P') >= 0) start = (rows[y].IndexOf('P'), y);
            var seen = new HashSet<(int, int)> { start };
            var todo = new Queue<(int, int)>(seen);
            while (todo.Count > 0)
            {
                var (x, y) = todo.Dequeue();
                foreach (var (nx, ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                {
                    if (ny < 0 || ny >= rows.Length || nx < 0 || nx >= rows[ny].Length) continue;
                    char c = rows[ny][nx];
                    // '#' and 'w' always block and 'S' blocks unless throughSealed is set.
                    // seen.Add doubles as the visited check, and every other character ('.', 'E',
                    // 'P') passes.
                    if (c == '#' || c == 'w' || (c == 'S' && !throughSealed) || !seen.Add((nx, ny))) continue;
                    todo.Enqueue((nx, ny));
                }
            }
            return seen;
        }

        /// <summary>
        /// Drops carriage returns and trims outer newlines, so no empty first or last row appears.
        /// </summary>
        private static string[] Rows(CryptLevel level) => level.WalkText.Replace("\r", "").Trim('\n').Split('\n');

        /// <summary>The walk map of the floor slot 1 loads onto, from the debug overlay's dump (F3).</summary>
        private static string LoadedWalk(GameHost game, int zone)
        {
            var path = game.SlotFile();
            var save = JsonNode.Parse(File.ReadAllText(path));
            // With the floor removed, the load must generate the floor for the new zone instead of
            // restoring a saved one.
            save["zone"] = zone;
            save.AsObject().Remove("floor");
            File.WriteAllText(path, save.ToJsonString());
            // The F3 key dumps the floor and the screen's label gives the folder.
            var shot = game.Play("click Load game", "click 265 250", "click Load", "wait 0.5", "key F3", "screen", "quit");
            var dir = Regex.Match(shot, "Dumped to ([^\"\\\\]+)").Groups[1].Value;
            var walk = File.ReadAllText(Path.Combine(dir, "walk.txt"));
            // The dump folder is deleted once the walk text has been read, so repeated calls don't
            // pile up folders.
            Directory.Delete(dir, true);
            return walk;
        }

        [Fact]
        public void EachFloorOfARunIsGeneratedAndComesBackTheSame()
        {
            using (var game = new GameHost())
            {
                // A new run session, which leaves the slot 1 save that LoadedWalk rewrites.
                game.Play("click New game", "click 265 250", "click Begin as Revenant", "wait 1", "hold W 1.5", "wait 3", "quit");
                var first = LoadedWalk(game, 1);
                Assert.Contains("P", first);
                Assert.Contains("E", first);
                // Floors 1 and 2 differ, while loading floor 1 again gives the same walk map,
                // character for character.
                Assert.NotEqual(first, LoadedWalk(game, 2));
                Assert.Equal(first, LoadedWalk(game, 1));
            }
        }

        [Fact]
        public void EveryOpenCellAndTheStairsAreReachableFromTheStart()
        {
            // Floor 9 on seed 7, without a shrine, boss or tile art.
            var level = CryptGenerator.Generate(7, 9, false, false, null);
            var rows = Rows(level);
            // Splitting on 'P' gives two parts only when there is exactly one P.
            Assert.Equal(2, string.Join("", rows).Split('P').Length);
            var reach = Reach(rows, false);
            bool stairs = false;
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                {
                    // Every open and stairs cell must be reachable without crossing sealed cells.
                    if (rows[y][x] == '.' || rows[y][x] == 'E') Assert.Contains((x, y), reach);
                    stairs |= rows[y][x] == 'E';
                }
            Assert.True(stairs);
            Assert.False(level.HasPortal);
            // On the same seed, floor 9 has more rooms than floor 1.
            Assert.True(level.RoomCount > CryptGenerator.Generate(7, 1, false, false, null).RoomCount);
        }

        [Fact]
        public void TheShrineAltarIsReachedOnlyThroughTheSealedCells()
        {
            // The third argument set to true asks for a floor with a shrine.
            var level = CryptGenerator.Generate(5, 6, true, false, null);
            var rows = Rows(level);
            Assert.True(level.HasShrine);
            // Pixels are divided by 4 to get the cell, the same scale the boss test uses for the
            // portal.
            var altar = ((int)(level.ShrineAltarPixels.x / 4), (int)(level.ShrineAltarPixels.y / 4));
            Assert.DoesNotContain(altar, Reach(rows, false));
            // The altar is cut off when sealed cells block and reachable once they are let
            // through.
            Assert.Contains(altar, Reach(rows, true));
            Assert.NotEmpty(level.LockedTiles);
        }

        [Fact]
        public void ABossFloorHasThePortalOverExitCells()
        {
            // The fourth argument set to true makes it a boss floor.
            var level = CryptGenerator.Generate(11, 10, false, true, null);
            var rows = Rows(level);
            Assert.True(level.HasPortal);
            // The portal centre, converted to a cell, must sit on an 'E' cell reachable from the
            // start.
            Assert.Equal('E', rows[(int)(level.PortalCenterPixels.y / 4)][(int)(level.PortalCenterPixels.x / 4)]);
            Assert.Contains(((int)(level.PortalCenterPixels.x / 4), (int)(level.PortalCenterPixels.y / 4)), Reach(rows, false));
        }

        [Fact]
        public void ABankThatCannotBeReadGivesNullAndTheMapFallsBack()
        {
            // The art points at a folder the generator cannot read.
            var nowhere = new ZoneArt { Folder = "Nowhere", FloorLayers = new[] { "Floor" }, WallLayers = new[] { "Walls" } };
            Assert.Null(CryptGenerator.Generate(1, 1, false, false, nowhere));
            var map = CryptMap.Create(new GameObject("World").transform);
            map.Generate(1, 1, false, false, nowhere);
            // The map keeps no level and falls back to a plain 160×120 grid.
            Assert.Null(map.Level);
            Assert.Equal(160, map.Grid.Width);
            Assert.Equal(120, map.Grid.Height);
        }
    }
}
