/*
 * Plays the online account and online slot flows through the host against a GameServer process
 * started for each test on a free loopback port. Online pairs a fresh server with a fresh GameHost
 * and writes the server's URL to online-server.txt in the save folder. A test either runs one
 * scripted session with game.Play, or keeps the host running with Live so the server can act
 * between commands. The Gate relay lets a test cut the connection. Server.Expect checks the
 * server's stderr request log, and TakeSlot acts as another device that forces a slot's lock away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace LastReliquary.Tests
{
    /// <summary>The online jobs, played through the host against the server stand-in.</summary>
    public class OnlineTests
    {
        /// <summary>
        /// Send prefixes Api to any path that is not a full URL.
        /// </summary>
        private const string Api = "/api/v1/desktop/", Hero = "hero@example.com";
        /// <summary>
        /// Opens the account screen and clicks two points, typing the email and then the password
        /// after each. Return submits, and the short wait lets the reply arrive.
        /// </summary>
        private static readonly string[] SignIn =
            { "click Online account", "click 500 150", "type " + Hero, "click 500 185", "type secret", "key Return", "wait 0.1" };

        /// <summary>
        /// The card's x is 265 + 216 × card, so card 0 clicks at 265 and card 1 at 481, the point
        /// the last test clicks for the second slot.
        /// </summary>
        private static string[] NewRun(int card, params string[] more) =>
            Join(new[] { "click New game", "click Online", "wait 0.1", "click " + (265 + 216 * card) + " 250", "click Begin as Revenant", "wait 0.1" }, more);

        private static string[] Join(params string[][] parts) => parts.SelectMany(p => p).ToArray();

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and released for the
            // caller to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The game reads the server address from this file in its save folder.
        /// </summary>
        private static void PointAt(GameHost game, string url) => File.WriteAllText(Path.Combine(game.SaveFolder, "online-server.txt"), url + "\n");

        /// <summary>A fresh server and save folder, the game pointed at the server.</summary>
        private static void Online(Action<Server, GameHost> test, params string[] serverArgs)
        {
            // The using blocks dispose the game before the server, the reverse of their creation
            // order.
            using (var server = new Server(serverArgs))
            using (var game = new GameHost())
            {
                PointAt(game, server.Url);
                test(server, game);
            }
        }

        private static Process Start(string dll, string dataHome, params string[] args)
        {
            // stdin is redirected and the data folder is set only when a data home is given, which
            // is the case for the player host. The server gets neither.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = dataHome != null, RedirectStandardOutput = true, RedirectStandardError = true };
            if (dataHome != null) start.Environment["XDG_DATA_HOME"] = dataHome;
            // ArgumentList passes each argument separately, so paths with spaces need no quoting.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var a in args) start.ArgumentList.Add(a);
            return Process.Start(start);
        }

        /// <summary>The server stand-in in its own process; its request log is what it prints to stderr.</summary>
        private sealed class Server : IDisposable
        {
            /// <summary>
            /// One HttpClient is shared by every Server the tests create.
            /// </summary>
            private static readonly HttpClient http = new HttpClient();
            private readonly StringBuilder log = new StringBuilder();
            private readonly Process process;
            /// <summary>
            /// The port is picked when the object is built, before the process starts, so it can go
            /// on the command line.
            /// </summary>
            public readonly int Port = FreePort();
            public string Url => "http://127.0.0.1:" + Port;

            public Server(params string[] extra)
            {
                // The arguments are port, account email and password, followed by any extras such
                // as "--link-seconds".
                process = Start("GameServer.dll", null, Join(new[] { Port.ToString(), Hero, "secret" }, extra));
                // The handler runs on another thread, so it and Count both lock the log.
                process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                // Blocks until the server's first stdout line, so no request is sent before it is
                // listening.
                Assert.StartsWith("listening on", process.StandardOutput.ReadLine());
            }

            /// <summary>
            /// Regex.Escape makes the request text literal, and the count is of every matching line
            /// in the whole log so far.
            /// </summary>
            private int Count(string request) { lock (log) return Regex.Matches(log.ToString(), Regex.Escape(request)).Count; }

            /// <summary>Asserts how often the request was logged, giving the log a moment to arrive from the server's process.</summary>
            public void Expect(int times, string request)
            {
                // Polls for up to 50 × 100 ms = 5 s while the count is below the target. A count
                // already at or above the target is asserted at once, so Expect(0, ...) never
                // waits.
                for (int i = 0; i < 50 && Count(request) < times; i++) System.Threading.Thread.Sleep(100);
                Assert.Equal(times, Count(request));
            }

            public string Send(string url, string token = null, string json = null)
            {
                // Without a body this is a GET and with one a POST. A full URL, such as a link
                // from the game, is used unchanged.
                var message = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, url.StartsWith("http") ? url : Url + Api + url);
                if (json != null) message.Content = new StringContent(json);
                if (token != null) message.Headers.Add("Authorization", "Bearer " + token);
                // Blocks on the response and returns its body whatever the status code.
                return http.Send(message).Content.ReadAsStringAsync().Result;
            }

            public string Take(string path, string token, string json, string field) =>
                JsonDocument.Parse(Send(path, token, json)).RootElement.GetProperty(field).ToString();

            public string Login() => Take("login", null, "{\"email\":\"" + Hero + "\",\"password\":\"secret\"}", "token");

            /// <summary>Another device: signs in and takes slot N over, then saves SAVE there if given.</summary>
            public void TakeSlot(int slot, string save = null)
            {
                // Logs in afresh and acquires with force true, so the lock moves to OtherPC even
                // while the game holds it.
                string token = Login(), lockToken = Take("slots/" + slot + "/acquire", token, "{\"device\":\"OtherPC\",\"force\":true}", "lockToken");
                // The save goes in as a JSON string under saveData, with the lock token beside it.
                if (save != null) Send("slots/" + slot + "/save", token, JsonSerializer.Serialize(new { lockToken, saveData = save }));
            }

            /// <summary>
            /// An InvalidOperationException from a process that is already stopped is ignored.
            /// Dispose then also serves the test that shuts the server early, before Online's using
            /// disposes it again.
            /// </summary>
            public void Dispose() { try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } }
        }

        /// <summary>The host kept running, so the server can act between commands; each call ends with a screen.</summary>
        private sealed class Live : IDisposable
        {
            private readonly Process process;

            public Live(GameHost game)
            {
                // Started with the game's data home, without GameHost's HOME setting.
                process = Start("Player.dll", game.DataHome);
                // stderr is drained with an empty handler so the host can keep writing its log
                // while the test reads only stdout.
                process.ErrorDataReceived += (_, e) => { };
                process.BeginErrorReadLine();
            }

            public string Do(params string[] commands)
            {
                // Every call appends "screen", so exactly one screen is read back per call.
                foreach (var c in commands) process.StandardInput.WriteLine(c);
                process.StandardInput.WriteLine("screen");
                process.StandardInput.Flush();
                var text = new StringBuilder();
                // Reads up to the screen's end marker, or stops at end of stream if the host has
                // exited.
                for (string line; (line = process.StandardOutput.ReadLine()) != null && line != "--- end ---";) text.AppendLine(line);
                return text.ToString();
            }

            public void Dispose()
            {
                // Quits the host, then kills it if it hasn't ended after 60 s.
                process.StandardInput.WriteLine("quit");
                process.StandardInput.Close();
                if (!process.WaitForExit(60000)) process.Kill(true);
            }
        }

        /// <summary>A TCP relay to the server that the test can shut, so the server can't be reached for a while.</summary>
        private sealed class Gate
        {
            /// <summary>
            /// Both ends of every relayed connection, so Shut can drop connections that are already
            /// open.
            /// </summary>
            private readonly List<TcpClient> open = new List<TcpClient>();
            private readonly int target;
            private TcpListener listener;
            public readonly int Port = FreePort();

            public Gate(int target) { this.target = target; Open(); }

            public void Open()
            {
                // Each Open listens on the same port again, so the URL the game was given stays
                // valid.
                var l = listener = new TcpListener(IPAddress.Loopback, Port);
                l.Start();
                Task.Run(async () =>
                {
                    // Each accepted client gets its own new connection to the target. Once Shut
                    // stops the listener, the accept throws and the loop ends.
                    try { while (true) Relay(await l.AcceptTcpClientAsync(), new TcpClient("127.0.0.1", target)); }
                    catch (Exception) { /* shut */ }
                });
            }

            private void Relay(TcpClient a, TcpClient b)
            {
                lock (open) open.AddRange(new[] { a, b });
                // Whichever direction finishes first closes both sockets.
                Task.WhenAny(a.GetStream().CopyToAsync(b.GetStream()), b.GetStream().CopyToAsync(a.GetStream())).ContinueWith(_ => { a.Close(); b.Close(); });
            }

            public void Shut()
            {
                // Stopping the listener refuses new connections, and closing the tracked ones
                // breaks any connection the game keeps open.
                listener.Stop();
                lock (open) { open.ForEach(c => c.Close()); open.Clear(); }
            }
        }

        [Fact]
        public void PasswordSignInThenSignOut()
        {
            Online((server, game) =>
            {
                // Three screens: just after signing in, the account screen opened again, and after
                // signing out.
                var screen = game.Play(Join(SignIn, new[] { "screen", "click Online account", "screen", "click Sign out", "wait 0.1", "screen" }));
                Assert.Contains("\"Signed in as " + Hero + ".\"", screen);
                Assert.Contains("\"Signed in as " + Hero + ".\\nOnline slots are saved", screen);
                // Only the last screen is checked, where the browser sign-in button is back.
                Assert.Contains("button \"Sign in with browser\"", screen.Substring(screen.LastIndexOf("--- screen")));
                server.Expect(1, "logout -> 200");
                // Signing out removes the stored account file.
                Assert.False(File.Exists(Path.Combine(game.SaveFolder, "online-account.json")));
            });
        }

        [Fact]
        public void BrowserSignInIsApprovedByOpeningTheLink()
        {
            Online((server, game) =>
            {
                using (var live = new Live(game))
                {
                    var screen = live.Do("click Online account", "click Sign in with browser", "wait 0.1");
                    // Group 1 is the whole link URL and group 2 is the code, which the screen must
                    // also show as a label.
                    var url = Regex.Match(screen, "open URL: (\\S+/link/([A-Z0-9]+))").Groups;
                    Assert.Contains("label \"" + url[2].Value + "\"", screen);
                    Assert.Contains("Waiting for the browser", screen);
                    // Opening the link on the server approves the sign-in. The next call then
                    // waits for the game to notice.
                    Assert.StartsWith("Approved", server.Send(url[1].Value));
                    Assert.Contains("\"Signed in as hero@example.com.\"", live.Do("wait 4"));
                }
            });
        }

        [Fact]
        public void SignInErrorsShowOnTheAccountScreen()
        {
            Online((server, game) =>
            {
                // The server runs with "--link-seconds 0", so a browser code expires at once. The
                // screens show the empty-fields error, the wrong-password error and the expired
                // code.
                var screens = game.Play("click Online account", "click Sign in", "screen",
                    "click 500 150", "type " + Hero, "click 500 185", "type wrong", "click Sign in", "wait 0.1", "screen",
                    "click Sign in with browser", "wait 4", "screen").Split("--- end ---");
                Assert.Contains("\"Enter your email and password.\"", screens[0]);
                Assert.Contains("\"Wrong email or password.\"", screens[1]);
                Assert.Contains("\"That code expired. Start the browser sign-in again.\"", screens[2]);
            }, "--link-seconds", "0");
        }

        [Fact]
        public void OnlineSlotsNeedSignInThenShowTheServersSlots()
        {
            Online((server, game) =>
            {
                // Another device saves a hero to slot 1 and keeps its lock, so the list shows that
                // save and "Open on OtherPC".
                server.TakeSlot(1, "{\"zone\":3,\"hero\":{\"name\":\"Ada\",\"level\":2,\"gold\":40}}");
                var screens = game.Play(Join(new[] { "click Load game", "click Online", "screen", "click Sign in" }, SignIn.Skip(1).ToArray(),
                    new[] { "screen" })).Split("--- end ---");
                Assert.Contains("Sign in with your The Last Reliquary website account", screens[0]);
                Assert.Contains("button \"Sign in\"", screens[0]);
                Assert.Contains("\"Ada\\nClass: Revenant\\nLevel: 2\\nGold: 40\\nZone: Crypt\\nFloor: 3\\nOpen on OtherPC\"", screens[1]);
                // Exactly two cards read Empty.
                Assert.Equal(2, Regex.Matches(screens[1], "\"\\\\n\\\\nEmpty\"").Count);
            });
        }

        [Fact]
        public void NewOnlineGameSavesToTheServerRetriesAndBeats()
        {
            Online((server, game) =>
            {
                // The game talks to the server only through the gate, so shutting the gate cuts it
                // off.
                var gate = new Gate(server.Port);
                PointAt(game, "http://127.0.0.1:" + gate.Port);
                using (var live = new Live(game))
                {
                    // Signing in and starting a run in online slot 0 acquires the slot and saves
                    // once.
                    Assert.Contains("Welcome to town.", live.Do(Join(SignIn, NewRun(0))));
                    server.Expect(1, "slots/0/acquire -> 200");
                    server.Expect(1, "slots/0/save -> 200");
                    gate.Shut();
                    // Closing the inventory saves, and with the gate shut that save cannot reach
                    // the server.
                    live.Do("key I", "click Close (I)", "wait 1");
                    gate.Open();
                    live.Do("wait 3");
                    // Three seconds after reopening, the count is still 1. Two seconds later the
                    // retried save has arrived, and no heartbeat has been logged yet.
                    server.Expect(1, "slots/0/save -> 200");
                    live.Do("wait 2");
                    server.Expect(2, "slots/0/save -> 200");
                    server.Expect(0, "heartbeat");
                    live.Do("wait 5");
                    // After five more seconds one heartbeat has been logged.
                    server.Expect(1, "slots/0/heartbeat -> 200");
                }
                // The gate is shut again once the host has quit, so its listener stops with the
                // test.
                gate.Shut();
            });
        }

        [Fact]
        public void TakeOverWorksForLoadNewGameAndDelete()
        {
            Online((server, game) =>
            {
                using (var live = new Live(game))
                {
                    // leave saves and returns to the menu, and pick opens the online list and
                    // selects the first card.
                    string[] leave = { "key Escape", "click Save and quit to menu", "wait 0.1" }, pick = { "click Online", "wait 0.1", "click 265 250" };
                    live.Do(Join(SignIn, NewRun(0), leave));
                    // Each TakeSlot(0) moves the lock to OtherPC. Loading, replacing via New game,
                    // and deleting must then each ask to take the slot over.
                    server.TakeSlot(0);
                    var screen = live.Do(Join(new[] { "click Load game" }, pick, new[] { "click Load", "wait 0.1" }));
                    Assert.Contains("Open on OtherPC", screen);
                    Assert.Contains("\"This hero is open on OtherPC right now.\\n\\nTake it over? That computer stops saving it.\"", screen);
                    Assert.Contains("Welcome back. Town.", live.Do("click Take over", "wait 0.1"));
                    live.Do(leave);
                    server.TakeSlot(0);
                    live.Do(Join(new[] { "click New game" }, pick, new[] { "click Replace", "click Begin as Plaguebound", "wait 0.1" }));
                    Assert.Contains("Plaguebound Lv 1", live.Do("click Take over", "wait 0.1"));
                    live.Do(leave);
                    server.TakeSlot(0);
                    live.Do(Join(new[] { "click Load game" }, pick, new[] { "click Delete", "click Delete", "wait 0.1" }));
                    Assert.Contains("No saved runs online yet.", live.Do("click Take over", "wait 0.1"));
                    server.Expect(2, "slots/0/delete -> 200");
                }
            });
        }

        [Fact]
        public void LosingTheLockOrTheSignInReturnsToTheTitle()
        {
            Online((server, game) =>
            {
                using (var live = new Live(game))
                {
                    live.Do(Join(SignIn, NewRun(0)));
                    server.TakeSlot(0);
                    // After 10.5 s the game has learnt that its lock is gone and returns to the
                    // title. Only the run's first save reached the server.
                    var screen = live.Do("wait 10.5");
                    Assert.Contains("\"This hero was opened on another computer, so this one stopped saving it.\"", screen);
                    Assert.Contains("button \"New game\"", screen);
                    server.Expect(1, "slots/0/save -> 200");

                    // Starts another run on the second card from the title.
                    live.Do(NewRun(1));
                    var account = File.ReadAllText(Path.Combine(game.SaveFolder, "online-account.json"));
                    // Signs the game's own token out on the server, using the token read from the
                    // account file.
                    server.Send("logout", JsonDocument.Parse(account).RootElement.GetProperty("token").GetString(), "{}");
                    screen = live.Do("wait 10.5");
                    Assert.Contains("\"You were signed out, so this hero stopped saving. Sign in again to keep playing online.\"", screen);
                    Assert.Contains("Not signed in", screen);
                }
            });
        }

        [Fact]
        public void LeavingAnOnlineRunSendsTheLastSaveAndReleases()
        {
            Online((server, game) =>
            {
                // Slot 0 is left through Save and quit to menu and slot 1 through quit. Each
                // should log two saves and one release.
                var screen = game.Play(Join(SignIn, NewRun(0, "key Escape", "click Save and quit to menu", "wait 0.1", "screen"), NewRun(1, "quit")));
                Assert.Contains("button \"New game\"", screen);
                foreach (int slot in new[] { 0, 1 })
                {
                    server.Expect(2, "slots/" + slot + "/save -> 200");
                    server.Expect(1, "slots/" + slot + "/release -> 200");
                }
                // After leaving, no slot is still marked in use.
                Assert.DoesNotContain("\"inUse\":true", server.Send("slots", server.Login()));
            });
        }

        [Fact]
        public void AnUnreachableServerIsToldOnLeavingAndOnTheSlots()
        {
            Online((server, game) =>
            {
                using (var live = new Live(game))
                {
                    live.Do(Join(SignIn, NewRun(0)));
                    // The server process is stopped in the middle of the run. Online's using
                    // disposes it again later.
                    server.Dispose();
                    Assert.Contains("Saving your online run", live.Do("key Escape", "click Save and quit to menu", "wait 1"));
                    // Nine seconds on, the game reports that the last moments of the run were not
                    // saved.
                    Assert.Contains("\"Couldn't reach the server: the last few moments of that run weren't saved online.\"", live.Do("wait 9"));
                    // In the same session the slot list still shows Slot 1 next to the
                    // cannot-reach message.
                    var cached = live.Do("click Load game", "click Online", "wait 0.1");
                    Assert.Contains("label \"Can't reach " + server.Url + ". Check your connection.\"", cached);
                    Assert.Contains("label \"Slot 1\"", cached);
                }
                // A fresh host session shows only the error and Try again, with no slot listed.
                var screen = game.Play("click Load game", "click Online", "wait 0.1", "click Try again", "wait 0.1", "screen");
                Assert.Contains("\"Can't reach " + server.Url + ". Check your connection.\"", screen);
                Assert.Contains("button \"Try again\"", screen);
                Assert.DoesNotContain("Slot 1", screen);
            });
        }

        [Fact]
        public void OnlineLoadRefusesSavesBeyondTheDemoOrUnreadable()
        {
            Online((server, game) =>
            {
                // Slot 0 gets a zone 12 save and slot 1 gets text that is not JSON.
                server.TakeSlot(0, "{\"zone\":12,\"hero\":{\"name\":\"Ada\"}}");
                server.TakeSlot(1, "not json");
                // The first card is loaded, then the second at x 481, which needs a take-over.
                var screens = game.Play(Join(SignIn, new[] { "click Load game", "click Online", "wait 0.1", "click 265 250", "click Load", "wait 0.1",
                    "screen", "click 481 250", "click Load", "wait 0.1", "click Take over", "wait 0.1", "screen" })).Split("--- end ---");
                Assert.Contains("Beyond the demo", screens[0]);
                Assert.Contains("\"This hero has been further than the demo reaches. Continue them in the full game.\"", screens[0]);
                Assert.Contains("Unreadable save", screens[1]);
                Assert.Contains("\"This online save could not be read.\"", screens[1]);
                // The one acquire on slot 0 is the test's own TakeSlot, so the game refuses that
                // save without taking its lock. Slot 1 is taken over and then released once it
                // proves unreadable.
                server.Expect(1, "slots/0/acquire -> 200");
                server.Expect(1, "slots/1/release -> 200");
            });
        }
    }
}
