// Stand-in of the game's online server: answers what src/Core/OnlineClient.cs sends, all state in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace LastReliquary.GameServer
{
    /// <summary>
    /// Usage: GameServer PORT [--link-seconds N] [EMAIL PASSWORD]...
    /// Serves http://127.0.0.1:PORT until killed. Times (savedAt, expiresAt) are Unix milliseconds.
    /// </summary>
    public static class Program
    {
        private const string Api = "/api/v1/desktop/";
        private const int SlotCount = 3; // the title screen shows slots 0, 1 and 2

        private sealed class Slot
        {
            public string SaveData; // null while empty
            public long SavedAt;
            public string LockToken; // null while no device holds it
            public string LockDevice;
        }

        private sealed class Account
        {
            public string Email;
            public string Password;
            public readonly Slot[] Slots = { new Slot(), new Slot(), new Slot() };
        }

        private sealed class Link
        {
            public string PollSecret;
            public long ExpiresAt;
            public Account ApprovedFor;
        }

        private static readonly List<Account> accounts = new List<Account>();
        private static readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        private static readonly Dictionary<string, Link> links = new Dictionary<string, Link>();
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static int linkSeconds = 600;
        private static string origin;

        public static int Main(string[] args)
        {
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != "--link-seconds") { rest.Add(args[i]); continue; }
                if (i + 1 >= args.Length || !int.TryParse(args[++i], out linkSeconds) || linkSeconds < 0) return Usage();
            }
            if (rest.Count == 0 || rest.Count % 2 != 1) return Usage();
            if (!int.TryParse(rest[0], out int port) || port < 1 || port > 65535) return Usage();
            for (int i = 1; i < rest.Count; i += 2) accounts.Add(new Account { Email = rest[i], Password = rest[i + 1] });

            origin = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(origin + "/");
            listener.Start();
            Console.WriteLine("listening on " + origin);

            // One request at a time, so the state needs no locking.
            while (true) Handle(listener.GetContext());
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: GameServer PORT [--link-seconds N] [EMAIL PASSWORD]...");
            return 2;
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string method = request.HttpMethod;

            if (method == "GET" && path.StartsWith("/link/")) { ApproveLink(context, path.Substring("/link/".Length)); return; }
            if (!path.StartsWith(Api)) { Send(context, 404, Error("Not found.")); return; }
            string route = path.Substring(Api.Length);

            JsonElement body = method == "POST" ? ReadBody(request) : default;

            if (method == "POST" && route == "login") { Login(context, body); return; }
            if (method == "POST" && route == "link/start") { StartLink(context); return; }
            if (method == "POST" && route == "link/poll") { PollLink(context, body); return; }

            // Everything else needs "Authorization: Bearer TOKEN" from login or an approved link.
            string header = request.Headers["Authorization"] ?? "";
            string token = header.StartsWith("Bearer ") ? header.Substring("Bearer ".Length).Trim() : "";
            if (!tokens.TryGetValue(token, out Account account)) { Send(context, 401, Error("Sign in to play online.")); return; }

            if (method == "POST" && route == "logout")
            {
                tokens.Remove(token);
                Send(context, 200, new Json { ["ok"] = true });
                return;
            }
            if (method == "GET" && route == "slots") { ListSlots(context, account); return; }

            // slots/N/acquire, heartbeat, save, release or delete
            string[] parts = route.Split('/');
            if (method != "POST" || parts.Length != 3 || parts[0] != "slots") { Send(context, 404, Error("Not found.")); return; }
            int n = int.Parse(parts[1], CultureInfo.InvariantCulture);
            Slot slot = account.Slots[n];
            string lockToken = Str(body, "lockToken");
            bool holds = slot.LockToken != null && lockToken == slot.LockToken;

            switch (parts[2])
            {
                case "acquire":
                    // Any held lock makes the slot in use, whichever device asks (two games on one
                    // machine share a device name); force takes it over and the old token stops holding it.
                    if (slot.LockToken != null && !Flag(body, "force"))
                    {
                        Send(context, 200, new Json { ["status"] = "in_use", ["device"] = slot.LockDevice });
                        return;
                    }
                    slot.LockToken = NewSecret();
                    slot.LockDevice = string.IsNullOrEmpty(Str(body, "device")) ? "Desktop" : Str(body, "device");
                    Send(context, 200, new Json { ["status"] = "locked", ["lockToken"] = slot.LockToken, ["saveData"] = slot.SaveData });
                    return;
                case "heartbeat":
                    Send(context, 200, new Json { ["ok"] = holds });
                    return;
                case "save":
                    if (!holds) { Send(context, 409, Error("This hero was opened on another computer.")); return; }
                    slot.SaveData = Str(body, "saveData");
                    slot.SavedAt = Now();
                    Send(context, 200, new Json { ["ok"] = true });
                    return;
                case "release":
                    if (holds) { slot.LockToken = null; slot.LockDevice = null; }
                    Send(context, 200, new Json { ["ok"] = true });
                    return;
                case "delete":
                    if (slot.SaveData == null) { Send(context, 200, new Json { ["status"] = "missing" }); return; }
                    if (slot.LockToken != null && !Flag(body, "force"))
                    {
                        Send(context, 200, new Json { ["status"] = "in_use", ["device"] = slot.LockDevice });
                        return;
                    }
                    // The save and any lock go together, so a device still playing it gets 409 on its next save.
                    account.Slots[n] = new Slot();
                    Send(context, 200, new Json { ["status"] = "deleted" });
                    return;
                default:
                    Send(context, 404, Error("Not found."));
                    return;
            }
        }

        private static void Login(HttpListenerContext context, JsonElement body)
        {
            string email = (Str(body, "email") ?? "").Trim();
            Account account = Find(email);
            if (account == null || Str(body, "password") != account.Password)
            {
                Send(context, 401, Error("Wrong email or password."));
                return;
            }
            Send(context, 200, SignIn(account, null));
        }

        private static void StartLink(HttpListenerContext context)
        {
            string code = NewCode();
            var link = new Link { PollSecret = NewSecret(), ExpiresAt = Now() + linkSeconds * 1000L };
            links[code] = link;
            Send(context, 200, new Json
            {
                ["code"] = code,
                ["pollSecret"] = link.PollSecret,
                ["url"] = origin + "/link/" + code,
                ["expiresAt"] = link.ExpiresAt,
            });
        }

        private static void PollLink(HttpListenerContext context, JsonElement body)
        {
            string code = Str(body, "code") ?? "";
            if (!links.TryGetValue(code, out Link link) || Str(body, "pollSecret") != link.PollSecret)
            {
                Send(context, 404, Error("No such sign-in code."));
                return;
            }
            if (Now() >= link.ExpiresAt)
            {
                links.Remove(code);
                Send(context, 200, new Json { ["status"] = "expired" });
                return;
            }
            if (link.ApprovedFor == null) { Send(context, 200, new Json { ["status"] = "pending" }); return; }
            // The approval is handed out once; the code is spent.
            links.Remove(code);
            Send(context, 200, SignIn(link.ApprovedFor, "approved"));
        }

        /// <summary>GET /link/CODE — what the browser page would do: approve the code for the first account.</summary>
        private static void ApproveLink(HttpListenerContext context, string code)
        {
            Account account = accounts.Count > 0 ? accounts[0] : null;
            if (!links.TryGetValue(code, out Link link)) { SendText(context, 404, "No such sign-in code: " + code); return; }
            if (Now() >= link.ExpiresAt) { SendText(context, 410, "The code " + code + " has expired."); return; }
            if (account == null) { SendText(context, 404, "No account is configured."); return; }
            link.ApprovedFor = account;
            SendText(context, 200, "Approved " + code + " for " + account.Email + ". You can go back to the game.");
        }

        private static void ListSlots(HttpListenerContext context, Account account)
        {
            var list = new List<Json>();
            for (int i = 0; i < SlotCount; i++)
            {
                Slot slot = account.Slots[i];
                list.Add(new Json
                {
                    ["slot"] = i,
                    ["saveData"] = slot.SaveData,
                    ["savedAt"] = slot.SavedAt,
                    ["inUse"] = slot.LockToken != null,
                    ["inUseBy"] = slot.LockDevice,
                });
            }
            Send(context, 200, new Json { ["slots"] = list });
        }

        // --- helpers ---

        private static Json SignIn(Account account, string status)
        {
            string token = NewSecret();
            tokens[token] = account;
            var reply = new Json();
            if (status != null) reply["status"] = status;
            reply["token"] = token;
            reply["email"] = account.Email;
            reply["name"] = account.Email.Split('@')[0];
            return reply;
        }

        private static Account Find(string email)
        {
            foreach (Account account in accounts)
                if (string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase)) return account;
            return null;
        }

        private static JsonElement ReadBody(HttpListenerRequest request)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            if (string.IsNullOrWhiteSpace(text)) text = "{}";
            using (JsonDocument document = JsonDocument.Parse(text)) return document.RootElement.Clone();
        }

        private static string Str(JsonElement body, string name)
        {
            return body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        private static bool Flag(JsonElement body, string name)
        {
            return body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
        }

        private static Json Error(string message) => new Json { ["error"] = message };

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        private static string NewCode()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var code = new StringBuilder();
            for (int i = 0; i < 8; i++) code.Append(letters[RandomNumberGenerator.GetInt32(letters.Length)]);
            return code.ToString();
        }

        private static void Send(HttpListenerContext context, int code, Json body)
        {
            Write(context, code, "application/json; charset=utf-8", JsonSerializer.Serialize(body, Plain));
        }

        private static void SendText(HttpListenerContext context, int code, string text)
        {
            Write(context, code, "text/plain; charset=utf-8", text + "\n");
        }

        private static void Write(HttpListenerContext context, int code, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            HttpListenerResponse response = context.Response;
            Console.Error.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + code);
            response.StatusCode = code;
            response.ContentType = type;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
