/*
 * Plays one new game through the host to get a crypt save, then rewrites that save for each test
 * with foes in a row on the hero's spot, loads it with a script and checks the screen dumps and
 * the saved file. Arrange must write the slot file before Load runs, because the load clicks read
 * that slot. Crypt is built once and shared, but every Arrange parses its own copy, so one test's
 * edits never reach another. The last test skips the host: it writes a shadow PNG under the
 * build's resources, builds a backdrop directly and deletes the folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace LastReliquary.Tests
{
    /// <summary>Fights, death and the reliquary, played from a crypt save with the hero standing on mobs.</summary>
    public class BattleTests
    {
        // A crypt floor as the game writes it: a new Revenant walks into the town portal.
        static readonly Lazy<string> Crypt = new Lazy<string>(() =>
        {
            // The Lazy plays this session at most once, the first time a test reads Crypt. Its
            // result is only the raw JSON text of the slot.
            using (var game = new GameHost())
            {
                game.Play("click New game", "click 265 250", "click Begin as Revenant", "wait 1", "hold W 3", "wait 3", "quit");
                return File.ReadAllText(game.SlotFile());
            }
        });

        /// <summary>
        /// Positions in the save are objects with x and y keys, and this builds one in that shape.
        /// </summary>
        static JsonObject Pos(float x, float y) => new JsonObject { ["x"] = x, ["y"] = y };

        /// <summary>Writes the crypt save with the given foes in a row (step apart) on the hero's spot, then edits it.</summary>
        static void Arrange(GameHost game, string[] foes, Action<JsonNode> edit = null, float step = 0.5f)
        {
            // Parsing the cached text gives a fresh tree, so the edits below touch only this
            // test's save.
            var save = JsonNode.Parse(Crypt.Value);
            var floor = save["floor"];
            var at = floor["playerPosition"];   // the start cell, mid-room, clear of walls
            float x = (float)at["x"], y = (float)at["y"];
            var mobs = new JsonArray();
            // Foe i stands at x + step*i on the hero's row. With five foes and the default step of
            // 0.5, the offsets are 0, 0.5, 1.0, 1.5 and 2.0. Every foe gets the start cell as its
            // home, and the array index serves as its id.
            for (int i = 0; i < foes.Length; i++)
                mobs.Add(new JsonObject { ["id"] = i, ["enemyId"] = foes[i], ["position"] = Pos(x + step * i, y), ["home"] = Pos(x, y), ["killed"] = false });
            floor["monsters"] = mobs;
            // The hero ends up 0.3 right of the start cell, which with step 0.5 puts him between
            // the first two foes.
            floor["playerPosition"] = Pos(x + 0.3f, y);
            // The edit runs after the monsters array is in place, so it can change or add foes as
            // well as hero fields.
            edit?.Invoke(save);
            File.WriteAllText(game.SlotFile(), save.ToJsonString());
        }

        /// <summary>
        /// The zone is set at the top level and on the floor, and highestZone is raised to match,
        /// so the loaded floor is zone 10. The tests below show that zone 10 makes the fight a boss
        /// fight.
        /// </summary>
        static void BossFloor(JsonNode save, int challenge)
        {
            save["zone"] = 10; save["floor"]["zone"] = 10; save["challenge"] = challenge; save["meta"]["highestZone"] = 10;
        }

        /// <summary>
        /// Prepends the title-menu load clicks for slot 1 and appends quit, then returns everything
        /// the host printed.
        /// </summary>
        static string Load(GameHost game, params string[] script) =>
            game.Play(new[] { "click Load game", "click 265 250", "click Load" }.Concat(script).Append("quit").ToArray());

        static JsonNode Saved(GameHost game) => JsonNode.Parse(File.ReadAllText(game.SlotFile()));

        /// <summary>
        /// Piece i is the text before the i-th end marker, which is screen i with any output
        /// printed ahead of it.
        /// </summary>
        static string[] Screens(string output) => output.Split("--- end ---");

        /// <summary>
        /// The part is escaped, so quotes and slashes are counted literally.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void TouchingAMobPullsAtMostFourIntoOneFight()
        {
            using (var game = new GameHost())
            {
                // Five foes stand within 2 units of each other, yet only four should join the
                // fight.
                Arrange(game, new[] { "skeleton", "ghoul", "skeleton", "ghoul", "skeleton" });
                var s = Screens(Load(game, "wait 0.2", "screen", "wait 0.6", "screen"));
                // One "40 / 40" bar shows for each foe in the fight, so a count of four shows the
                // fifth foe stayed out.
                Assert.Equal(4, Count(s[0], "\"40 / 40\""));
                Assert.Contains("\"Revenant  Lv 1\"", s[0]);
                Assert.Contains("\"196 / 196\"", s[0]);
                Assert.Contains("button (disabled) \"[1] Cleave", s[0]);   // the intro
                Assert.Contains("button \"[1] Cleave", s[1]);              // the fight
                Assert.Contains("button \"Flee [F]\"", s[1]);
            }
        }

        [Fact]
        public void TargetsSkillsAndConsumablesInAFight()
        {
            // Two liches give Tab a second target. The hero starts at 100 hp, which leaves room
            // for the draught to heal, and carries two draughts and one hourglass.
            using (var game = new GameHost())
            {
                Arrange(game, new[] { "lich", "lich" }, save =>
                {
                    save["hero"]["hp"] = 100;
                    save["hero"]["consumables"] = JsonNode.Parse("[{\"id\":\"healing_draught\",\"count\":2},{\"id\":\"hourglass_elixir\",\"count\":1}]");
                });
                // The script takes six screens in turn: the first target, after Tab, after a click
                // back on the first card, after Cleave pressed twice plus the draught on key 5,
                // after the hourglass on key 9, and after a click on the Cleave button.
                var s = Screens(Load(game, "wait 0.2", "screen", "key Tab", "wait 0.05", "screen", "click 300 40", "wait 0.05", "screen",
                    "wait 0.5", "key Alpha1", "wait 0.05", "key Alpha1", "key Alpha5", "wait 0.05", "screen",
                    "wait 1.6", "key Alpha9", "wait 0.05", "screen", "click Cleave", "wait 0.05", "screen"));
                // Takes the target arrow together with its screen position, so two markers are
                // equal only when the same foe is targeted.
                string Marker(string screen) => Regex.Match(screen, "\"▼\" @ \\S+").Value;
                Assert.NotEqual(Marker(s[0]), Marker(s[1]));                // Tab
                Assert.Equal(Marker(s[0]), Marker(s[2]));                   // a click on the first card
                Assert.Equal(1, Count(s[3], "\"CLEAVE!\""));                // the second press waits for the cooldown
                Assert.Matches("\"\\[1\\] Cleave\\\\n[0-9.]+s\"", s[3]);
                Assert.Contains("\"48 / 63\"", s[3]);
                // The draught count drops from 2 to 1, and "+49" is the heal it showed.
                Assert.Contains("\"[5] Healing Draught  x1\"", s[3]);
                Assert.Contains("\"+49\"", s[3]);
                Assert.Contains("sprite SkillEffect", s[3]);
                Assert.Contains("Hourglass used", s[4]);
                // After the hourglass, the Cleave label shows its mana cost again and no longer a
                // cooldown in seconds.
                Assert.Contains("button \"[1] Cleave\\n15 mana\"", s[4]);
                Assert.Contains("\"CLEAVE!\"", s[5]);                       // the skill button
                Assert.Contains("button (disabled) \"[1] Cleave", s[5]);
            }
        }

        [Fact]
        public void VictoryPaysAndContinueSavesTheKills()
        {
            using (var game = new GameHost())
            {
                // The fourth mob stands beyond the group radius from the one touched.
                Arrange(game, new[] { "skeleton", "ghoul", "skeleton" }, save =>
                {
                    // At 49 xp, the 24 XP this fight pays lifts the hero to level 2.
                    save["hero"]["xp"] = 49;
                    // The clone copies foe 0 and then moves it 3.5 units further right. It gets id
                    // 3 so the saved kill list can tell it apart.
                    var far = save["floor"]["monsters"][0].DeepClone();
                    far["id"] = 3; far["position"]["x"] = (float)far["position"]["x"] + 3.5f;
                    save["floor"]["monsters"].AsArray().Add(far);
                });
                // Cleave is pressed once the intro is over, five seconds pass for the fight to
                // end, and Space leaves the victory panel.
                var s = Screens(Load(game, "wait 0.7", "key Alpha1", "wait 5", "screen", "key Space", "wait 0.1", "screen"));
                Assert.Contains("\"VICTORY\"", s[0]);
                Assert.Contains("3 foes defeated\\n+15 gold     +24 XP\\nLEVEL UP! You are level 2", s[0]);
                Assert.Contains("\"Level up! You are now level 2.\"", s[1]);
                Assert.Contains("\"15 gold\"", s[1]);
                Assert.DoesNotContain("Continue", s[1]);
                var save = Saved(game);
                Assert.Equal(3, (int)save["meta"]["totalKills"]);
                // The three foes that fought are marked killed in order, and the far clone is
                // still alive.
                Assert.Equal("True,True,True,False", string.Join(",", save["floor"]["monsters"].AsArray().Select(m => (bool)m["killed"])));
            }
        }

        [Theory]
        [InlineData(0, "\"The Crowned Lich falls. The portal is open.\"")]
        [InlineData(9, "\"The empowered Crowned Lich falls! The portal is open.\"")]
        public void AFallenBossOpensThePortalAndEndsTheChallenge(int challenge, string message)
        {
            using (var game = new GameHost())
            {
                Arrange(game, new[] { "lich" }, save =>
                {
                    BossFloor(save, challenge);
                    // With strength and vitality this high, the boss falls within the 8 s wait,
                    // for either challenge value.
                    save["hero"]["stats"]["str"] = 3000; save["hero"]["stats"]["vit"] = 500;
                });
                // F is pressed first to try to flee, then the fight runs to its end and Space
                // closes the loot panel.
                var s = Screens(Load(game, "wait 0.7", "key F", "wait 0.1", "screen", "wait 8", "screen", "key Space", "wait 0.1", "screen"));
                Assert.Contains("\"No escape from a boss\"", s[0]);
                Assert.DoesNotContain("Flee", s[0]);
                Assert.Contains("Found: ", s[1]);
                Assert.Contains(message, s[2]);
                var save = Saved(game);
                Assert.True((bool)save["floor"]["monsters"][0]["killed"]);
                // Killing the boss resets the challenge to 0 in both cases, including challenge 9.
                Assert.Equal(0, (int)save["challenge"]);
            }
        }

        [Fact]
        public void FleeingLeavesTheMobsStunnedForAMoment()
        {
            using (var game = new GameHost())
            {
                Arrange(game, new[] { "skeleton", "ghoul" });
                // The first screen comes 1 s after fleeing and the second 2 s later. The Risen
                // Skeleton name shows only in the second.
                var s = Screens(Load(game, "wait 0.7", "key F", "wait 1", "screen", "wait 2", "screen"));
                Assert.Contains("\"You got away.\"", s[0]);
                Assert.DoesNotContain("40 / 40", s[0]);
                Assert.Contains("\"Risen Skeleton\"", s[1]);                // the stun has worn off
                Assert.Equal(0, (int)Saved(game)["meta"]["totalKills"]);
            }
        }

        [Fact]
        public void DefeatOpensTheReliquaryAndRisesANewHero()
        {
            using (var game = new GameHost())
            {
                Arrange(game, new[] { "lich" }, save =>
                {
                    BossFloor(save, 0);
                    // At 1 hp the hero dies to the boss during the 12 s wait. The name, level and
                    // kill count are set so the death screen's text can be checked.
                    save["hero"]["name"] = "Ada"; save["hero"]["hp"] = 1; save["hero"]["level"] = 5; save["meta"]["totalKills"] = 40;
                });
                var fell = Screens(Load(game, "wait 12", "key Space", "wait 0.1", "screen"))[0];
                Assert.Contains("\"YOU FELL\"", fell);
                Assert.Contains("\"Ada fell on Crypt - Floor 10. The run is over.\"", fell);
                Assert.Contains("\"+41 soul shards  (41 total).", fell);
                // Collects the text of the labels drawn at 220x24, which are the relic cards on
                // offer, joined with commas.
                string Offer(string screen) => string.Join(",", Regex.Matches(screen, "label \"([^\"]+)\" @ \\S+ 220x24").Select(m => m.Groups[1].Value));
                Assert.Equal(3, Offer(fell).Split(',').Length);
                Assert.Equal(3, Saved(game)["pendingRelics"].AsArray().Count);

                // The save made on the panel loads back onto it, with the same offer; one relic only.
                var s = Screens(Load(game, "wait 0.1", "screen", "key Alpha2", "wait 0.1", "key Alpha3", "wait 0.1", "screen",
                    "click 412 320", "wait 0.1", "click Unequip", "wait 0.1", "screen", "click Equip", "wait 0.1", "key Return", "wait 0.1", "screen"));
                Assert.Equal(Offer(fell), Offer(s[0]));
                Assert.Contains("\"Relics  1/1 equipped\"", s[1]);
                // The equipped relic is the one named by the middle card of the offer.
                Assert.Contains("\"" + Offer(fell).Split(',')[1] + "  Lv 1\"", s[1]);
                Assert.Equal(1, Count(s[1], "  Lv 1\""));
                Assert.Contains("\"39 soul shards\"", s[2]);                 // Hoard bought for 2
                Assert.Contains("\"Hoard  1/10\"", s[2]);
                Assert.Contains("\"Relics  0/1 equipped\"", s[2]);
                Assert.Contains("\"Ada  Revenant Lv 1\"", s[3]);
                Assert.Contains("\"250 gold\"", s[3]);
                Assert.Contains("\"You rise again in town.", s[3]);
                var meta = Saved(game)["meta"];
                Assert.Single(meta["equippedRelics"].AsArray());
                Assert.Equal(1, (int)meta["totalRuns"]);
            }
        }

        [Fact]
        public void ASoftShadowLayerLeavesTheBackdropOpaque()
        {
            var woods = Path.Combine(AppContext.BaseDirectory, "Resources", "Art", "Maps", "AshenWoods");
            // Every pixel of this 400x300 layer is black at alpha 128, so only blending that keeps
            // the backdrop's alpha at 255 can pass the check below.
            var shadow = new UnityEngine.Texture2D(400, 300);
            shadow.SetPixels32(Enumerable.Repeat(new UnityEngine.Color32(0, 0, 0, 128), 400 * 300).ToArray());
            Directory.CreateDirectory(Path.Combine(woods, "Layers"));
            File.WriteAllBytes(Path.Combine(woods, "Layers", "Shadows.png"), shadow.EncodeToPNG());
            // The whole AshenWoods folder is deleted in finally, even when the assertion fails.
            try
            {
                // Floor 11 is the woods' first floor; its other layers are missing and skipped.
                Assert.DoesNotContain(LastReliquary.Battle.BattleBackdrop.Create(11).GetPixels32(), p => p.a != 255);
            }
            finally { Directory.Delete(woods, true); }
        }
    }
}
