/*
 * Drives the title screen through GameHost sessions: each test seeds or inspects slot files, plays
 * a script of clicks, keys, waits and screen dumps, then checks the printed text and the files
 * left on disk. Write makes a minimal hero save for the Load, Replace, Delete and migration paths
 * to read back. Screens splits on the dump marker, so index 0 is the text before the first dump
 * and index n is the nth dump. Several tests call Play more than once on one host and rely on
 * saves and settings lasting between those sessions.
 */
using System.IO;
using Xunit;

namespace LastReliquary.Tests
{
    /// <summary>The title screen's jobs and the local saves behind them, played through the host.</summary>
    public class TitleTests
    {
        // Slot cards (invisible buttons) and the confirm dialog's left button, from the printed rects.
        const string Card1 = "click 265 250", Card2 = "click 481 250", Card3 = "click 697 250";
        /// <summary>
        /// Clicking ConfirmLeft after Delete removes the slot file, so the left button is the
        /// accepting one.
        /// </summary>
        const string NameField = "click 510 121", ConfirmLeft = "click 410 330";

        /// <summary>
        /// Builds the JSON by string concatenation, so more must begin with a comma; it is placed
        /// after the hero object as a top-level field. The hero has class 1, level 3 and 42 gold,
        /// which the load test reads back as Plaguebound Lv 3 with 42 gold.
        /// </summary>
        static void Write(string path, string name, string more = "")
        {
            // Creates the folder first so a slot or legacy path can be seeded before the game has
            // made it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{\"hero\":{\"name\":\"" + name + "\",\"classId\":1,\"level\":3,\"gold\":42}" + more + "}");
        }

        /// <summary>The printed screens of a session, in order.</summary>
        static string[] Screens(string output) => output.Split("--- screen ---");

        [Fact]
        public void NewGameStartsANamedRunInTownAndWritesTheSlot()
        {
            using (var game = new GameHost())
            {
                // The typed name has 19 letters, but the asserts expect only the first 16, so the
                // name field stops accepting input at 16 characters.
                var shown = game.Play("click New game", Card2, NameField, "type ABCDEFGHIJKLMNOPQRS",
                    "click Begin as Nightstalker", "wait 0.5", "screen", "quit");
                Assert.Contains("\"ABCDEFGHIJKLMNOP  Nightstalker Lv 1\"", shown);
                Assert.Contains("Welcome to town. Step into the portal to enter the crypt.", shown);
                // The game writes its save with a space after each colon, unlike the compact form
                // Write produces.
                Assert.Contains("\"name\": \"ABCDEFGHIJKLMNOP\"", File.ReadAllText(game.SlotFile(2)));
            }
        }

        [Fact]
        public void UnnamedHeroTakesItsClassAndAUsedSlotAsksFirst()
        {
            using (var game = new GameHost())
            {
                Write(game.SlotFile(1), "Ada");
                // s[1] is the prompt for the occupied slot, s[2] follows Cancel, and s[3] follows
                // Replace and Begin with no name typed.
                var s = Screens(game.Play("click New game", Card1, "screen", "click Cancel", "screen",
                    Card1, "click Replace", "click Begin as Revenant", "wait 0.5", "screen", "quit"));
                Assert.Contains("Slot 1 already holds Ada's run.", s[1]);
                Assert.Contains("button \"Replace\"", s[1]);
                // After Cancel the card still shows the seeded summary, so nothing was replaced.
                Assert.Contains("Ada\\nClass: Plaguebound", s[2]);
                Assert.DoesNotContain("Replace", s[2]);
                // With the name field left empty, the hero takes the class name.
                Assert.Contains("\"Revenant  Revenant Lv 1\"", s[3]);
                // Revenant is written as classId 0 over the seeded class 1.
                Assert.Contains("\"classId\": 0", File.ReadAllText(game.SlotFile(1)));
            }
        }

        [Fact]
        public void LoadGameShowsTheSummaryAndResumesInTown()
        {
            using (var game = new GameHost())
            {
                // savedAt is printed as given in the summary, and inTown sets where the run
                // resumes.
                Write(game.SlotFile(1), "Ada", ",\"inTown\":true,\"savedAt\":\"2025-01-02 03:04\"");
                var s = Screens(game.Play("click Load game", "screen", Card1, "click Load", "wait 0.5", "screen", "quit"));
                // Write sets no zone or floor, yet Crypt and Floor 1 show, so those are what a
                // save without them reads as.
                Assert.Contains("\"Ada\\nClass: Plaguebound\\nLevel: 3\\nGold: 42\\nZone: Crypt\\nFloor: 1\\nSaved 2025-01-02 03:04\"", s[1]);
                Assert.Contains("\"Ada  Plaguebound Lv 3\"", s[2]);
                Assert.Contains("\"42 gold\"", s[2]);
                Assert.Contains("Welcome back. Town.", s[2]);
            }
        }

        [Fact]
        public void LoadRefusesEmptyUnreadableAndBeyondTheDemo()
        {
            using (var game = new GameHost())
            {
                // Text that is not JSON makes slot 1 unreadable; slot 3 gets zone 12, which the
                // game reports as beyond the demo.
                File.WriteAllText(game.SlotFile(1), "not a save");
                Write(game.SlotFile(3), "Far", ",\"zone\":12");
                var s = Screens(game.Play("click Load game", Card2, "screen", Card1, "click Load", "screen",
                    Card3, "click Load", "screen", "quit"));
                // All three slot states appear in s[1] because every card is drawn at once,
                // whichever one was clicked.
                Assert.Contains("\"Slot 2 is empty.\"", s[1]);
                Assert.Contains("\"Unreadable save\"", s[1]);
                Assert.Contains("Beyond the demo", s[1]);
                Assert.Contains("\"This save could not be read.\"", s[2]);
                Assert.Contains("\"This hero has been further than the demo reaches. Continue them in the full game.\"", s[3]);
            }
        }

        [Fact]
        public void DeleteAsksThenRemovesTheSaveAndCancelKeepsIt()
        {
            using (var game = new GameHost())
            {
                Write(game.SlotFile(1), "Ada");
                var s = Screens(game.Play("click Load game", Card1, "click Delete", "screen", "click Cancel", "screen",
                    "click Delete", ConfirmLeft, "screen", "quit"));
                Assert.Contains("Delete the run in slot 1 (Ada)?", s[1]);
                Assert.Contains("Ada\\nClass", s[2]);
                Assert.DoesNotContain("Delete the run", s[2]);
                // With the only save deleted, the list falls back to its empty message.
                Assert.Contains("No saved runs on this computer yet.", s[3]);
                Assert.False(File.Exists(game.SlotFile(1)));
            }
        }

        [Fact]
        public void TabsSwitchBetweenLocalSlotsAndTheOnlineSignIn()
        {
            using (var game = new GameHost())
            {
                var s = Screens(game.Play("click Load game", "click Online", "screen", "click This computer", "screen", "quit"));
                Assert.Contains("Sign in with your The Last Reliquary website account", s[1]);
                Assert.Contains("button \"Sign in\"", s[1]);
                Assert.DoesNotContain("Slot 1", s[1]);
                Assert.Contains("\"Slot 1\"", s[2]);
                Assert.DoesNotContain("Sign in", s[2]);
            }
        }

        [Fact]
        public void VolumesChangeAndOutliveARestart()
        {
            using (var game = new GameHost())
            {
                // The expected percentages come from the starting levels and the step each click
                // applies. The second session on the same host must show them unchanged, so they
                // are stored outside the session.
                var first = game.Play("click Settings", "click 345 181", "click 345 181", "click 615 223", "screen", "quit");
                Assert.Contains("\"Effects 60%\"", first);
                Assert.Contains("\"Music 70%\"", first);
                var again = game.Play("click Settings", "screen", "quit");
                Assert.Contains("\"Effects 60%\"", again);
                Assert.Contains("\"Music 70%\"", again);
            }
        }

        [Fact]
        public void CreditsShowAndBackOrEscapeReturnsFromEveryScreen()
        {
            using (var game = new GameHost())
            {
                // Escape from each sub-screen returns to the title. After New game and a slot card
                // it takes two presses to get back.
                var s = Screens(game.Play("click Credits", "screen", "click Back", "screen",
                    "click Settings", "key Escape", "click Load game", "key Escape", "click Online account", "key Escape",
                    "click New game", Card1, "key Escape", "key Escape", "screen", "quit"));
                Assert.Contains("Minifantasy by Krishna Palacio", s[1]);
                Assert.DoesNotContain("New game", s[1]);
                Assert.Contains("button \"New game\"", s[2]);
                Assert.Contains("button \"New game\"", s[3]);
                Assert.DoesNotContain("Back [Esc]", s[3]);
                // The output must not contain the host's "nothing to click" notice, so every
                // scripted click landed on something.
                Assert.DoesNotContain("nothing to click", string.Join("", s));
            }
        }

        [Fact]
        public void ExitEndsTheHostAndQuittingFromTheTitleWritesNothing()
        {
            using (var game = new GameHost())
            {
                // The run is saved to slot 1 and then deleted from the load screen before Exit.
                // The trailing screen command checks that Exit really ended the host.
                var shown = game.Play("click New game", Card1, "click Begin as Revenant", "wait 0.5", "key Escape",
                    "click Save and quit to menu", "click Load game", Card1, "click Delete", ConfirmLeft, "key Escape",
                    "click Exit", "screen");
                Assert.DoesNotContain("--- screen ---", shown);
                // Nothing after the delete, including Exit from the title, writes the slot back.
                Assert.False(File.Exists(game.SlotFile(1)));
            }
        }

        [Fact]
        public void OldSavesMoveIntoEmptySlotsOnceAndNeverOverwrite()
        {
            using (var game = new GameHost())
            {
                // A single-file legacy save in the save folder is moved into a slot when the load
                // screen opens, and the original file is removed.
                Write(Path.Combine(game.SaveFolder, "last-reliquary-save.json"), "Legacy");
                var moved = game.Play("click Load game", "screen", "quit");
                Assert.Contains("Legacy\\nClass", moved);
                Assert.False(File.Exists(Path.Combine(game.SaveFolder, "last-reliquary-save.json")));
            }
            // This time slot 1 is already taken, and both a legacy file and two older per-slot
            // files are waiting.
            using (var game = new GameHost())
            {
                string unity = Path.Combine(game.DataHome, "unity");
                Write(game.SlotFile(1), "Ada");
                Write(Path.Combine(game.SaveFolder, "last-reliquary-save.json"), "Legacy");
                Write(Path.Combine(unity, "last-reliquary-save-1.json"), "Old1");
                Write(Path.Combine(unity, "last-reliquary-save-2.json"), "Old2");
                // Old1 would collide with the occupied slot 1 and never appears. Old2 lands in
                // slot 2 and is then deleted through Card2. The legacy file does not appear
                // either.
                var first = game.Play("click Load game", "screen", Card2, "click Delete", ConfirmLeft, "quit");
                Assert.Contains("Ada\\nClass", first);
                Assert.Contains("Old2\\nClass", first);
                Assert.DoesNotContain("Old1", first);
                Assert.DoesNotContain("Legacy", first);
                // Reopening after the delete must not bring Old2 back, so migration does not
                // repeat over a slot the player emptied.
                var again = game.Play("click Load game", "screen", "quit");
                Assert.DoesNotContain("Old2", again);
            }
        }
    }
}
