/*
 * Exercises the town through GameHost scripts. Script flattens fixed sequences, such as starting
 * or loading a run and walking to a vendor door, into one command list. HeroCell and SignX pull
 * the hero's walk-map cell and a sign's x pixel out of the printed dumps. Tests that need a richer
 * hero play once, edit the slot's JSON with EditHero between sessions, and then replay through
 * LoadRun. Assertions check both the screens and the save the game writes.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace LastReliquary.Tests
{
    /// <summary>The town: walking its walk map, the vendors, the portal into the crypt, the minimap.</summary>
    public class TownTests
    {
        /// <summary>
        /// Slot card 1, begin as Revenant with no name typed, then one second of waiting before the
        /// next command.
        /// </summary>
        static readonly string[] NewRun = { "click New game", "click 265 250", "click Begin as Revenant", "wait 1" };
        /// <summary>
        /// Reloads slot 1, used after EditHero has changed it on disk.
        /// </summary>
        static readonly string[] LoadRun = { "click Load game", "click 265 250", "click Load", "wait 1" };
        // From the start cell P (494, 290 px) to a door spot: Armorer (570, 306), Apothecary (434, 426).
        static readonly string[] ToArmorer = { "hold D 1.9", "hold S 0.4" };
        static readonly string[] ToApothecary = { "hold A 1.5", "hold S 3.4" };

        // Sessions that end without "quit" leave only the saves the game wrote by itself.
        static string[] Script(params object[] parts) =>
            parts.SelectMany(p => p is string s ? new[] { s } : (string[])p).ToArray();

        /// <summary>
        /// Reads the file again on each call, so it reflects what the most recent session wrote.
        /// </summary>
        static JsonNode Save(GameHost game) => JsonNode.Parse(File.ReadAllText(game.SlotFile()));
        /// <summary>
        /// Edits the hero node in place and writes the whole save back, so it belongs between Play
        /// calls, not inside one.
        /// </summary>
        static void EditHero(GameHost game, System.Action<JsonNode> edit)
        {
            var save = Save(game);
            edit(save["hero"]);
            File.WriteAllText(game.SlotFile(), save.ToJsonString());
        }

        // Screen section i (0-based) of the host's output.
        static string Screen(string output, int i) => output.Split("--- screen ---")[i + 1];
        /// <summary>
        /// An unmatched regex gives an empty group value, so a missing marker fails as a cell
        /// mismatch instead of throwing.
        /// </summary>
        static string HeroCell(string screen) => Regex.Match(screen, @"Hero on (\w+)").Groups[1].Value;
        /// <summary>
        /// The pattern allows a minus sign for negative x. float.Parse throws if the label is
        /// missing.
        /// </summary>
        static float SignX(string screen, string name) =>
            float.Parse(Regex.Match(screen, "label \"" + name + "\" @ (-?\\d+),").Groups[1].Value);

        [Fact]
        public void WalkingMovesTheHeroOnTheWalkMapAndTheCameraFollows()
        {
            // Each hold and the cell it ends on: 0.5 s is 2.5 units, 5 cells; the start is P, DT73.
            var steps = new[] { ("D", "DY73"), ("LeftArrow", "DT73"), ("S", "DT78"), ("UpArrow", "DT73"),
                ("A", "DO73"), ("RightArrow", "DT73"), ("W", "DT68"), ("DownArrow", "DT73") };
            using (var game = new GameHost())
            {
                // Screen 0 follows F1 before any movement, screens 1 to 8 follow the eight steps,
                // and screen 9 follows a 5 s hold of D.
                var output = game.Play(Script(NewRun, "key F1", "screen",
                    steps.SelectMany(st => new[] { "hold " + st.Item1 + " 0.5", "screen" }).ToArray(), "hold D 5", "screen", "quit"));
                Assert.DoesNotContain("Town art missing", game.Errors);
                Assert.Equal("DT73", HeroCell(Screen(output, 0)));
                for (int i = 0; i < steps.Length; i++) Assert.Equal(steps[i].Item2, HeroCell(Screen(output, i + 1)));
                // The camera keeps the hero centred: the sign moves 100 px (40 px a unit) against a step.
                Assert.Equal(SignX(Screen(output, 0), "Armorer") - 100, SignX(Screen(output, 1), "Armorer"));
                // 5 s is 25 units, or 50 cells from DT, far past FB, so stopping there shows the
                // wall blocks movement.
                Assert.Equal("FB73", HeroCell(Screen(output, 9)));   // column 157; 158 is '#'
            }
        }

        [Fact]
        public void DodgeRollsAlongTheLastMoveThenWaitsOutTheClassCooldown()
        {
            using (var game = new GameHost())
            {
                // Holding A for 0.1 s moves half a unit, one cell to DS73, and gives the roll its
                // direction. The roll waits 0.5 s, so 3.5 s of the 4 s cooldown remain. The second
                // Space comes at 0.5 s and is refused. The third comes after 1 + 3 = 4 s, so it is
                // allowed.
                var output = game.Play(Script(NewRun, "key F1", "hold A 0.1", "key Space", "wait 0.5", "screen",
                    "key Space", "wait 0.5", "screen", "wait 3", "key Space", "wait 0.5", "screen", "quit"));
                Assert.Equal("DN73", HeroCell(Screen(output, 0)));   // 2.4 units left of DS73
                Assert.Contains("Dodge: 3.5s", Screen(output, 0));    // the Revenant's 4 s
                Assert.Equal("DN73", HeroCell(Screen(output, 1)));   // refused while cooling down
                // The third roll also covers five cells, from DN to DI.
                Assert.Equal("DI73", HeroCell(Screen(output, 2)));
            }
        }

        [Fact]
        public void VendorSellsGearForGoldAndSavesTheRun()
        {
            using (var game = new GameHost())
            {
                // A new hero has 0 gold, so after selecting the first ware the Buy button is
                // disabled and nothing is bought.
                var poor = game.Play(Script(NewRun, ToArmorer, "screen", "key E", "click 110 166", "click Buy (", "screen", "quit"));
                Assert.Contains("label \"E: enter the Armorer\"", Screen(poor, 0));
                Assert.Contains("button (disabled) \"Buy (", Screen(poor, 1));
                Assert.Contains("\"0 gold\"", Screen(poor, 1));
                Assert.Empty(Save(game)["hero"]["inventory"].AsArray());
                // The armorer's stock is read from the save before any purchase, so the first
                // entry can be matched to the item bought later.
                var stock = Save(game)["townStock"]["vendors"].AsArray().First(v => (string)v["vendor"] == "armorer")["items"].AsArray();

                EditHero(game, hero => hero["gold"] = 100);
                // This session has no quit command, so whatever is on disk afterwards was saved by
                // the purchase itself.
                var output = game.Play(Script(LoadRun, ToArmorer, "key E", "click 110 166", "screen", "click Buy (", "screen", "key Escape", "screen"));
                string ware = Screen(output, 0);
                Assert.Contains("ARMORER", ware);
                int price = int.Parse(Regex.Match(ware, @"Price: (\d+) gold").Groups[1].Value);
                // The gold after buying is 100 minus the price printed on the ware screen.
                Assert.Contains("\"" + (100 - price) + " gold\"", Screen(output, 1));
                Assert.DoesNotContain("Price:", Screen(output, 1));
                Assert.DoesNotContain("ARMORER", Screen(output, 2));
                Assert.Contains("E: enter the Armorer", Screen(output, 2));

                var hero = Save(game)["hero"];
                Assert.Equal(100 - price, (int)hero["gold"]);
                Assert.Equal((string)stock[0]["id"], (string)hero["inventory"].AsArray().Single()["id"]);
            }
        }

        [Fact]
        public void ConsumablesStopAtTheGoldAndTenOfEach()
        {
            using (var game = new GameHost())
            {
                // The first session only creates the slot so the hero can be edited.
                game.Play(Script(NewRun, "quit"));
                EditHero(game, hero =>
                {
                    hero["gold"] = 100;
                    hero["consumables"] = JsonNode.Parse("[{\"id\":\"healing_draught\",\"count\":8}]");
                });
                // Draught 12g, tonic 16g: Buy 5 draughts takes 2 (room), Buy 5 tonics 4 (gold), Buy 1 tonic none.
                var output = game.Play(Script(LoadRun, ToApothecary, "key E", "screen",
                    "click 727 137", "click 727 211", "click 649 211", "screen"));
                string after = Screen(output, 1);
                // Draughts go from 8 to 10 for 24 gold. Four tonics cost 64, leaving 100 - 24 - 64
                // = 12, which is less than one more tonic.
                Assert.Contains("Carrying 10 / 10", after);
                Assert.Contains("Carrying 4 / 10", after);
                Assert.Contains("\"12 gold\"", after);
                // Disabled buttons print as "button (disabled)", so this only shows that no Buy
                // button is still enabled.
                Assert.DoesNotContain("button \"Buy", after);

                var hero = Save(game)["hero"];
                Assert.Equal(12, (int)hero["gold"]);
                // The consumables are written in the order draught, then tonic.
                Assert.Equal("healing_draught:10 healing_tonic:4",
                    string.Join(" ", hero["consumables"].AsArray().Select(c => c["id"] + ":" + c["count"])));
            }
        }

        [Fact]
        public void PortalLeadsIntoTheCryptsFirstFloor()
        {
            using (var game = new GameHost())
            {
                // Holding W for 1.2 s from the start reaches the portal. The first dump is the
                // floor banner, and the second, 3 s later, shows the arrival message.
                var output = game.Play(Script(NewRun, "hold W 1.2", "wait 1", "screen", "wait 3", "screen"));
                Assert.Contains("label \"Crypt\"", Screen(output, 0));
                Assert.Contains("label \"Floor 1\"", Screen(output, 0));
                Assert.Contains("You step through the portal. Crypt - Floor 1.", Screen(output, 1));
                // The session never quits, so inTown false was saved by stepping through the
                // portal.
                Assert.False((bool)Save(game)["inTown"]);
            }
        }

        [Fact]
        public void MinimapShowsTheTown()
        {
            using (var game = new GameHost())
            {
                var output = game.Play(Script(NewRun, "key M", "screen", "key Escape", "screen", "key M", "key M", "screen", "quit"));
                Assert.Contains("label \"Map - Town\"", Screen(output, 0));
                Assert.Contains("label \"Portal\"", Screen(output, 0));
                Assert.DoesNotContain("Map - Town", Screen(output, 1));
                // Escape only closes the map here. The Settings check shows the key did not also
                // open another menu.
                Assert.DoesNotContain("Settings", Screen(output, 1));
                Assert.DoesNotContain("Map - Town", Screen(output, 2));
                // M opens and closes the map, leaving only its hint label.
                Assert.Contains("label \"M: map\"", Screen(output, 2));
            }
        }
    }
}
