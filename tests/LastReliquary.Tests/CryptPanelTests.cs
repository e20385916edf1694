/*
 * Drives saved crypt runs on slot 1. CryptSave makes a new Revenant and edits its save onto a
 * chosen zone and seed, and each test then rewrites fields of the save. Run prepends the load
 * clicks to each script, and the test reads the slot back afterwards. Some expectations come
 * straight from the game's rule classes: Secrets, Zones, DemonShop and WalkGrid give seeds, floors
 * and cells. Others come from the walk map that F3 dumps, whose cells are half a unit wide, with
 * rows counted downward from y = 0.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LastReliquary.Rules;
using LastReliquary.World;
using Xunit;

namespace LastReliquary.Tests
{
    /// <summary>The crypt's panels and floor states, played through the host on slot 1.</summary>
    public class CryptPanelTests
    {
        /// <summary>
        /// Opens slot 1 from the title menu and waits a moment for the floor to load.
        /// </summary>
        static readonly string[] Load = { "click Load game", "click 265 250", "click Load", "wait 0.1" };
        /// <summary>
        /// Opens the pause menu and saves there, which writes the floor back to the slot.
        /// </summary>
        static readonly string[] SaveQuit = { "key Escape", "click Save and quit" };

        /// <summary>
        /// Run appends nothing, so each script either ends with quit or goes through RunAndSave.
        /// </summary>
        static string Run(GameHost g, params string[] script) => g.Play(Load.Concat(script).ToArray());
        static string RunAndSave(GameHost g, params string[] script) => Run(g, script.Concat(SaveQuit).ToArray());
        static void Has(string screen, params string[] texts) { foreach (var t in texts) Assert.Contains(t, screen); }
        /// <summary>
        /// Text before the first marker is dropped, so s[0] is the first screen dump.
        /// </summary>
        static string[] Screens(string output) => output.Split("--- screen ---").Skip(1).ToArray();
        static JsonNode Read(GameHost g) => JsonNode.Parse(File.ReadAllText(g.SlotFile()));
        static void Write(GameHost g, JsonNode d) => File.WriteAllText(g.SlotFile(), d.ToJsonString());
        static JsonObject At(double x, double y) => new JsonObject { ["x"] = x, ["y"] = y };
        /// <summary>
        /// Uses two decimals and the invariant culture to match sprite coordinates in screen text,
        /// so 1.5 becomes "1.50".
        /// </summary>
        static string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>A new Revenant's save, moved from town onto the given crypt floor and run seed.</summary>
        static JsonNode CryptSave(GameHost g, int zone, int seed)
        {
            // A short session that only starts a new game, which leaves a fresh save in the slot.
            g.Play("click New game", "click 265 250", "click Begin as Revenant", "wait 0.1", "quit");
            var d = Read(g);
            // highestZone is raised to the chosen zone so the run is allowed on that floor. inTown
            // is cleared so loading lands in the crypt.
            d["inTown"] = false; d["zone"] = zone; d["runSeed"] = seed; d["meta"]["highestZone"] = zone;
            Write(g, d);
            return d;
        }

        /// <summary>The walk map the debug overlay dumped (F3) during that session.</summary>
        static string[] Dumped(string output) =>
            File.ReadAllLines(Path.Combine(Regex.Match(output, @"Dumped to ([^""\s]+)").Groups[1].Value, "walk.txt"));

        /// <summary>
        /// Lists every map character with its column x and row y, with row 0 being the first line
        /// of the file.
        /// </summary>
        static (char c, int x, int y)[] Cells(string[] walk) => walk.SelectMany((row, y) => row.Select((c, x) => (c, x, y))).ToArray();

        /// <summary>
        /// Gathers the ids of every item from every town vendor, in vendor order.
        /// </summary>
        static string[] Ids(JsonNode stock) => stock["vendors"].AsArray().SelectMany(v => v["items"].AsArray()).Select(i => (string)i["id"]).ToArray();

        [Fact]
        public void ReturnGateTakesTheHeroToTownWithWhatHeCarries()
        {
            using var g = new GameHost();
            var d = CryptSave(g, 1, 7);
            var oldStock = Ids(d["townStock"]);
            d["hero"]["gold"] = 77;
            Write(g, d);
            // Arriving on the gate does not offer it; stepping away and back does, each time.
            var s = Screens(Run(g, "screen", "hold D 0.5", "hold A 0.5", "screen", "click Stay", "wait 0.1", "screen",
                "hold D 0.5", "hold A 0.5", "key Return", "wait 4", "screen", "quit"));
            Assert.DoesNotContain("RETURN TO TOWN?", s[0] + s[2]);
            Has(s[1], "RETURN TO TOWN?");
            Has(s[2], "\"Crypt - Floor 1\"");
            Has(s[3], "You return to town with everything you carried", "label \"Town\"");
            var after = Read(g);
            var stock = Ids(after["townStock"]);
            Assert.True((bool)after["inTown"] && (int)after["hero"]["gold"] == 77);
            // The new town stock is not empty and shares no id with the stock before the trip.
            Assert.True(stock.Length > 0 && !stock.Intersect(oldStock).Any());
        }

        [Fact]
        public void SettingsInARunSetVolumesResumeSaveAndQuit()
        {
            using var g = new GameHost();
            CryptSave(g, 1, 7);
            // One click on + raises Effects to 90%. Resume closes the menu, the hero walks, then
            // Save and quit goes back to the title.
            var s = Screens(Run(g, "key Escape", "click +", "screen", "click Resume", "wait 0.1", "screen",
                "hold S 0.3", "key Escape", "click Save and quit", "screen"));
            Has(s[0], "Effects 90%", "Music 60%", "Resume [Esc]", "Save and quit to menu", "Quit game", "Progress saved");
            Assert.DoesNotContain("Resume", s[1]);
            Has(s[1], "\"Crypt - Floor 1\"");
            Has(s[2], "button \"New game\"");
            var first = (double)Read(g)["floor"]["playerPosition"]["y"];

            // Esc closes it too; the volume outlives the restart; Quit game saves the floor and ends the program.
            s = Screens(Run(g, "key Escape", "key Escape", "hold S 0.3", "key Escape", "screen", "click Quit game", "screen"));
            Assert.Single(s);
            Has(s[0], "Effects 90%");
            // Holding S moves the hero to lower y, so the saved y falls by more than a unit from
            // before.
            Assert.True((double)Read(g)["floor"]["playerPosition"]["y"] < first - 1);
        }

        [Fact]
        public void ShrineSecretOpensAndOffersPacts()
        {
            using var g = new GameHost();
            // Picks the first seed in 1 to 500 that puts a secret on floor 2.
            int seed = Enumerable.Range(1, 500).First(n => Secrets.FloorHasSecret(n, 2));
            CryptSave(g, 2, seed);
            var output = RunAndSave(g, "key F3", "wait 0.1", "screen");
            Has(output, "Welcome back. Crypt - Floor 2.\\n" + Secrets.Hint(ClassId.Revenant, seed, 2), "sprite ShrineDoor");

            // The switch cell the floor's seed picks, and the sealed room with its door row at the bottom.
            var walk = Dumped(output);
            var grid = new WalkGrid(string.Join("\n", walk));
            // Finds the switch the same way the floor does: the seeded random floor cell within 12
            // units of the player's start.
            Assert.True(grid.TryRandomFloorCell(Secrets.For(seed, 2, 3), grid.CellCenter(grid.PlayerStart), 12f, out var cell));
            var at = grid.CellCenter(cell);
            var sealedCells = Cells(walk).Where(t => t.c == 'S').ToList();
            int top = sealedCells.Min(t => t.y), bottom = sealedCells.Max(t => t.y);
            var door = sealedCells.Where(t => t.y == bottom).ToList();
            // doorX is the middle of the door row: with door cells 10 to 13, (10 + 13 + 1) * 0.25
            // = 6.0. below is the centre of the row two cells under the door.
            double doorX = (door.Min(t => t.x) + door.Max(t => t.x) + 1) * 0.25, below = -(bottom + 2.5) * 0.5;
            // Holds W for the distance from below up to y = -(top + bottom - 1)/4, divided by 5.
            // With top 4 and bottom 9 that is (-5.75 + 3) / -5 = 0.55 s.
            string walkIn = "hold W " + ((below + (top + bottom - 1) / 4.0) / -5).ToString(CultureInfo.InvariantCulture);

            var d = Read(g);
            // Every foe is marked killed so no fight breaks into the walk.
            foreach (var mob in d["floor"]["monsters"].AsArray()) mob["killed"] = true;
            d["floor"]["playerPosition"] = At(doorX, below);
            Write(g, d);
            // Sealed, the door stops the hero short of the altar.
            Assert.DoesNotContain("kneel", RunAndSave(g, walkIn, "screen"));
            // The hero stays below y = -bottom*0.5 - 0.4, which is 0.1 inside the door row's lower
            // edge.
            Assert.True((double)Read(g)["floor"]["playerPosition"]["y"] < -bottom * 0.5 - 0.4);

            // Reuses the earlier edited save, with all foes dead, and puts the hero on the switch
            // cell.
            d["floor"]["playerPosition"] = At(at.x, at.y);
            Write(g, d);
            var s = Screens(RunAndSave(g, "screen", "key E", "wait 0.1", "screen"));
            // The glimmer sprite is drawn 0.3 units above the switch cell's centre.
            Has(s[0], "\"E: examine the strange glimmer\"", "sprite Glimmer @ " + F(at.x) + "," + F(at.y + 0.3));
            Has(s[1], "A hidden mechanism clicks", "sprite Leaf");
            Assert.DoesNotContain("sprite ShrineDoor ", s[1]);

            d = Read(g);
            Assert.True((bool)d["floor"]["shrineOpened"]);
            d["floor"]["playerPosition"] = At(doorX, below);
            Write(g, d);
            // Walks in with the shrine open, kneels, walks away, kneels again and swears the first
            // pact.
            s = Screens(RunAndSave(g, walkIn, "screen", "key E", "wait 0.1", "screen", "click Walk away", "wait 0.1", "screen",
                "key E", "click Swear this pact [1]", "wait 0.1", "screen"));
            Has(s[0], "\"E: kneel at the shrine\"");
            Has(s[1], "THE SEALED SHRINE", "button \"Swear this pact [1]\"", "button \"Swear this pact [2]\"", "button \"Walk away [Esc]\"");
            Assert.DoesNotContain("THE SEALED SHRINE", s[2]);
            Has(s[2], "\"E: kneel at the shrine\"");
            Has(s[3], "You swear the ");
            d = Read(g);
            Assert.Single(d["hero"]["pacts"].AsArray());
            Assert.True((bool)d["floor"]["shrineUsed"]);
        }

        [Fact]
        public void SecretsAndShopsFallOnTheirFloors()
        {
            // For seeds 1 to 299, a secret never falls on zone 1 or a boss floor, and never on two
            // floors in a row.
            for (int seed = 1; seed < 300; seed++)
                for (int zone = 1; zone <= 10; zone++)
                    if (Secrets.FloorHasSecret(seed, zone))
                        Assert.True(zone > 1 && !Zones.IsBossFloor(zone) && !Secrets.FloorHasSecret(seed, zone - 1));
            Assert.Equal(new[] { 3, 6, 9 }, Enumerable.Range(1, 10).Where(DemonShop.IsShopFloor));
        }

        [Fact]
        public void DemonShopOpensAtTheStairsTradesAndLeavesDownward()
        {
            using var g = new GameHost();
            // Takes the first shop floor, which the previous test shows to be zone 3.
            int zone = Enumerable.Range(1, 10).First(DemonShop.IsShopFloor);
            // A seed without a secret here: the floor has no hint and no shrine door.
            var d = CryptSave(g, zone, Enumerable.Range(1, 500).First(n => !Secrets.FloorHasSecret(n, zone)));
            d["hero"]["gold"] = 0;
            // The hero has no gold and one old blade, so buying is only possible after selling.
            d["hero"]["inventory"] = JsonNode.Parse("[{\"id\":\"old\",\"name\":\"Old Blade\",\"baseName\":\"Blade\",\"slot\":0,\"baseDamage\":5,\"ilvl\":100,\"affixes\":[]}]");
            Write(g, d);
            var output = RunAndSave(g, "key F3", "screen");
            Assert.Contains("\"Welcome back. Crypt - Floor " + zone + ".\"", output);
            Assert.DoesNotContain("ShrineDoor", output);
            var stairs = Cells(Dumped(output)).First(t => t.c == 'E');
            d = Read(g);
            // Puts the hero on the centre of the stairs cell: column c maps to x = (c + 0.5)/2 and
            // row r to y = -(r + 0.5)/2.
            d["floor"]["playerPosition"] = At((stairs.x + 0.5) / 2, -(stairs.y + 0.5) / 2);
            Write(g, d);

            // 244,84 is the first ware's cell and 244,248 the first bag cell, as the screen places them.
            var s = Screens(Run(g, "screen", "click 244 84", "screen", "click 244 248", "click Sell (400g)", "click 244 84",
                "click Buy", "wait 0.1", "screen", "quit"));
            Has(s[0], "The demon's wares", "\"0 gold\"");
            // With 0 gold the Buy button is disabled, and the price is read from its label.
            var buy = Regex.Match(s[1], "button \\(disabled\\) \"Buy \\((\\d+)g\\)\"");
            Assert.True(buy.Success);
            int left = 400 - int.Parse(buy.Groups[1].Value);
            Has(s[2], "\"" + left + " gold\"", "Your bag (1)");
            // Only the part of the save before the "shop" key is searched, so the blade must be
            // gone from the hero's data.
            Assert.DoesNotContain("Old Blade", File.ReadAllText(g.SlotFile()).Split("\"shop\"")[0]);

            // Quit in the shop: it opens again on load, one ware short; Walk on takes the stairs.
            s = Screens(Run(g, "screen", "click Walk on", "wait 0.1", "screen", "quit"));
            // Counts the price labels above the bag, which are the wares still for sale.
            Assert.Equal(5, Regex.Matches(s[0].Split("Your bag")[0], "\\d+g\"").Count);
            Has(s[1], "\"Crypt - Floor " + (zone + 1) + "\"", "You descend.");
            Assert.Equal(left, (int)Read(g)["hero"]["gold"]);
        }

        [Fact]
        public void RunSavedMidFloorResumesThere()
        {
            using var g = new GameHost();
            CryptSave(g, 1, 3);
            // Walks so the saved position differs from the floor's start, then saves mid-floor.
            RunAndSave(g, "hold S 0.6", "hold A 0.4");
            var d = Read(g);
            var before = d["floor"];
            // Marks foe 0 killed only in the file, to check that the load reads kill flags from
            // the save.
            before["monsters"][0]["killed"] = true;
            Write(g, d);

            var s = Screens(RunAndSave(g, "screen"));
            Assert.Contains("Welcome back. Crypt - Floor 1.", s[0]);
            var after = Read(g)["floor"];
            Assert.Equal(before["playerPosition"].ToJsonString(), after["playerPosition"].ToJsonString());
            // A facing of 1 is the value saved after the walk, which last moved left with A.
            Assert.Equal(1, (int)after["playerFacing"]);
            var mobs = after["monsters"].AsArray();
            Assert.Equal(before["monsters"].AsArray().Select(m => (string)m["enemyId"]), mobs.Select(m => (string)m["enemyId"]));
            Assert.True((bool)mobs[0]["killed"] && !(bool)mobs[1]["killed"]);
            // Every cell seen before is still seen.
            var seen = Convert.FromBase64String((string)before["discovered"]);
            var kept = Convert.FromBase64String((string)after["discovered"]);
            Assert.True(seen.Length == kept.Length && seen.Any(b => b != 0) && seen.Zip(kept, (a, b) => (a & ~b) == 0).All(x => x));
        }

        [Fact]
        public void FloorSnapshotOfAnotherZoneOrSizeIsDropped()
        {
            using var g = new GameHost();
            CryptSave(g, 1, 3);
            // Saving with no moves records the floor's own start position, which is read next.
            RunAndSave(g);
            var start = Read(g)["floor"]["playerPosition"].ToJsonString();
            foreach (var key in new[] { "zone", "width" })
            {
                var d = Read(g);
                d["floor"]["playerPosition"] = At(1, -1);
                // The zone or width no longer matches the floor, so the load discards the
                // snapshot. The hero then returns to the start and not to (1, -1).
                d["floor"][key] = 2;
                Write(g, d);
                RunAndSave(g);
                Assert.Equal(start, Read(g)["floor"]["playerPosition"].ToJsonString());
            }
        }
    }
}
