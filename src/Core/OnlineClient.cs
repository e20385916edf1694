/*
 * Talks to the game's account server over HTTP. It signs in by password, or by a link code that
 * the website approves while the game polls. It then lists, claims, saves, keeps alive, releases
 * and deletes account save slots. Every call goes through Send, which runs a coroutine on a hidden
 * OnlineRunner. Run builds the request, adds the stored token as a bearer header for authenticated
 * calls and hands a Reply to a callback that maps it to a result or an error message. The server
 * address and the account are read from disk on first use and cached.
 */
using System;
using System.Collections;
using System.Text;
using LastReliquary.Rules;
using UnityEngine;
using UnityEngine.Networking;

namespace LastReliquary.Core
{
    /// <summary>Who is signed in, as stored on this machine.</summary>
    [Serializable]
    public class OnlineAccount
    {
        /// <summary>
        /// Sent as the bearer credential on authenticated calls; an account read from disk with an
        /// empty token is dropped as signed out.
        /// </summary>
        public string token;
        public string email;
        public string name;
    }

    /// <summary>One account save slot.</summary>
    [Serializable]
    public class OnlineSlot
    {
        public int slot;
        public string saveData; // null while the slot is empty
        public long savedAt;
        public bool inUse;
        public string inUseBy; // device name of who holds it now
    }

    /// <summary>
    /// Returned by StartLink; PollLink sends code and pollSecret back to learn whether the link was
    /// approved.
    /// </summary>
    [Serializable]
    public class OnlineLink
    {
        public string code;
        public string pollSecret;
        public string url;
        public long expiresAt;
    }

    /// <summary>
    /// The desktop game's link to the Last Reliquary server: sign in, pick up a slot another
    /// device saved, save back on a beat.
    /// </summary>
    public static class Online
    {
        public const string DefaultServer = "https://game-server.example";

        private const string ServerFile = "online-server.txt";
        private const string AccountFile = "online-account.json";
        /// <summary>
        /// Applied as the timeout of every request Run sends.
        /// </summary>
        private const int TimeoutSeconds = 15;

        /// <summary>
        /// Null until Server is first read; after that the cached value is returned and the file is
        /// not read again.
        /// </summary>
        private static string server;
        private static OnlineAccount account;
        /// <summary>
        /// Kept apart from account because null is a valid result (signed out); without it every
        /// SignedIn check would read the file again.
        /// </summary>
        private static bool accountLoaded;

        // --- where it lives ---

        /// <summary>Read from online-server.txt in the save folder (its first line, http or https).</summary>
        public static string Server
        {
            get
            {
                if (server != null) return server;
                server = DefaultServer;
                try
                {
                    var path = System.IO.Path.Combine(SaveSystem.Folder, ServerFile);
                    if (System.IO.File.Exists(path))
                    {
                        // Only the first line counts, trimmed of spaces; a trailing slash is
                        // dropped because Run appends a path that starts with a slash.
                        var first = System.IO.File.ReadAllText(path).Trim().Split('\n')[0].Trim();
                        if (first.StartsWith("http://") || first.StartsWith("https://")) server = first.TrimEnd('/');
                    }
                }
                catch (Exception e) { Debug.LogWarning("[Last Reliquary] online-server.txt could not be read: " + e.Message); }
                return server;
            }
        }

        /// <summary>
        /// The account file sits in persistentDataPath, not in the save folder the server file is
        /// read from.
        /// </summary>
        private static string AccountPath => System.IO.Path.Combine(Application.persistentDataPath, AccountFile);

        public static OnlineAccount Account
        {
            get
            {
                if (!accountLoaded)
                {
                    // Set before reading so a missing or unreadable file is not retried on every
                    // access.
                    accountLoaded = true;
                    try
                    {
                        if (System.IO.File.Exists(AccountPath))
                            account = JsonUtility.FromJson<OnlineAccount>(System.IO.File.ReadAllText(AccountPath));
                    }
                    catch (Exception e) { Debug.LogWarning("[Last Reliquary] Online account could not be read: " + e.Message); }
                    // A stored account without a token counts as signed out.
                    if (account != null && string.IsNullOrEmpty(account.token)) account = null;
                }
                return account;
            }
        }

        public static bool SignedIn => Account != null;

        private static string Device => !string.IsNullOrEmpty(SystemInfo.deviceName) ? SystemInfo.deviceName : "Desktop";

        /// <summary>
        /// Updates the in-memory account first, so a failed file write still leaves this session
        /// signed in or out as asked; only the next launch would see the old file.
        /// </summary>
        private static void Remember(OnlineAccount signedIn)
        {
            account = signedIn;
            accountLoaded = true;
            try
            {
                if (signedIn == null)
                {
                    if (System.IO.File.Exists(AccountPath)) System.IO.File.Delete(AccountPath);
                }
                else System.IO.File.WriteAllText(AccountPath, JsonUtility.ToJson(signedIn));
            }
            catch (Exception e) { Debug.LogWarning("[Last Reliquary] Online account could not be stored: " + e.Message); }
        }

        public static void SignOut()
        {
            // StartCoroutine runs Run up to its first yield at once, so the token is taken for the
            // logout request before Remember clears it; the reply is ignored.
            if (SignedIn) Send("POST", "logout", "{}", true, _ => { });
            Remember(null);
        }

        // --- signing in ---

        [Serializable] private class LoginBody { public string email; public string password; public string device; }

        /// <summary>POST /desktop/login. The error, or null once the account is stored.</summary>
        public static void Login(string email, string password, Action<string> done)
        {
            // The email is trimmed but the password is sent exactly as typed.
            var body = JsonUtility.ToJson(new LoginBody { email = email.Trim(), password = password, device = Device });
            Send("POST", "login", body, false, reply =>
            {
                if (!reply.Ok) { done(reply.Error); return; }
                var account = JsonUtility.FromJson<OnlineAccount>(reply.Text);
                // A 2xx reply without a token is treated as failure, and nothing is stored.
                if (account == null || string.IsNullOrEmpty(account.token)) { done("The server sent an unexpected reply."); return; }
                Remember(account);
                done(null);
            });
        }

        [Serializable] private class DeviceBody { public string device; }

        /// <summary>POST /desktop/link/start — a code for the website to approve.</summary>
        public static void StartLink(Action<OnlineLink, string> done)
        {
            Send("POST", "link/start", JsonUtility.ToJson(new DeviceBody { device = Device }), false, reply =>
            {
                if (!reply.Ok) { done(null, reply.Error); return; }
                done(JsonUtility.FromJson<OnlineLink>(reply.Text), null);
            });
        }

        [Serializable] private class PollBody { public string code; public string pollSecret; }
        [Serializable] private class PollReply { public string status; public string token; public string email; public string name; }

        /// <summary>One look at a pending link: "pending", "approved" (account stored), "expired" or "unreachable".</summary>
        public static void PollLink(OnlineLink link, Action<string> done)
        {
            var body = JsonUtility.ToJson(new PollBody { code = link.code, pollSecret = link.pollSecret });
            Send("POST", "link/poll", body, false, reply =>
            {
                if (!reply.Reached) { done("unreachable"); return; } // a blip, not the end of the link
                // Any answered non-2xx reply ends the link, unlike an unreachable server.
                if (!reply.Ok) { done("expired"); return; }
                var poll = JsonUtility.FromJson<PollReply>(reply.Text);
                if (poll != null && poll.status == "approved" && !string.IsNullOrEmpty(poll.token))
                {
                    Remember(new OnlineAccount { token = poll.token, email = poll.email, name = poll.name });
                    done("approved");
                    return;
                }
                // A status other than pending or a usable approval, or an unparsable body, reads
                // as expired.
                done(poll != null && poll.status == "pending" ? "pending" : "expired");
            });
        }

        // --- slots and progress ---

        [Serializable] private class SlotList { public OnlineSlot[] slots; }

        /// <summary>GET /desktop/slots.</summary>
        public static void ListSlots(Action<OnlineSlot[], string> done)
        {
            Send("GET", "slots", null, true, reply =>
            {
                if (!reply.Ok) { done(null, reply.Error); return; }
                var list = JsonUtility.FromJson<SlotList>(reply.Text);
                // An absent list comes back as an empty array, so on success callers never get
                // null.
                done(list != null && list.slots != null ? list.slots : new OnlineSlot[0], null);
            });
        }

        [Serializable] private class AcquireBody { public string device; public bool force; }

        [Serializable]
        public class AcquireReply
        {
            public string status; // "locked" | "in_use"
            public string lockToken;
            public string saveData;
            public string device; // the device holding it, when in_use
        }

        /// <summary>POST /desktop/slots/:n/acquire — claims the slot or fetches its current save.</summary>
        public static void Acquire(int slot, bool force, Action<AcquireReply, string> done)
        {
            var body = JsonUtility.ToJson(new AcquireBody { device = Device, force = force });
            Send("POST", "slots/" + slot + "/acquire", body, true, reply =>
            {
                if (!reply.Ok) { done(null, reply.Error); return; }
                done(JsonUtility.FromJson<AcquireReply>(reply.Text), null);
            });
        }

        [Serializable] private class LockBody { public string lockToken; }

        /// <summary>POST /desktop/slots/:n/heartbeat — Saved, LockLost (another device took it), SignedOut or Unreachable.</summary>
        public static void Heartbeat(int slot, string lockToken, Action<SaveOutcome> done)
        {
            Send("POST", "slots/" + slot + "/heartbeat", JsonUtility.ToJson(new LockBody { lockToken = lockToken }), true,
                 reply =>
                 {
                     // 401 is checked before the general failure so a rejected token ends the
                     // session as SignedOut, not as a transient Unreachable; Run may already have
                     // cleared the stored account.
                     if (reply.Code == 401) { done(SaveOutcome.SignedOut); return; }
                     if (!reply.Ok) { done(SaveOutcome.Unreachable); return; }
                     var body = JsonUtility.FromJson<OkReply>(reply.Text);
                     // A 2xx reply whose body lacks ok = true means the lock is no longer this
                     // device's.
                     done(body != null && body.ok ? SaveOutcome.Saved : SaveOutcome.LockLost);
                 });
        }

        /// <summary>POST /desktop/slots/:n/release — frees the lock so this reads as left, not taken.</summary>
        public static void Release(int slot, string lockToken, Action done)
        {
            // done runs whatever the outcome, and may be null.
            Send("POST", "slots/" + slot + "/release", JsonUtility.ToJson(new LockBody { lockToken = lockToken }), true,
                 _ => done?.Invoke());
        }

        [Serializable] private class SaveBody { public string lockToken; public string saveData; }

        /// <summary>POST /desktop/slots/:n/save. Saved, LockLost (409 — someone else took the slot), SignedOut or Unreachable.</summary>
        public static void Save(int slot, string lockToken, string saveJson, Action<SaveOutcome> done)
        {
            var body = JsonUtility.ToJson(new SaveBody { lockToken = lockToken, saveData = saveJson });
            Send("POST", "slots/" + slot + "/save", body, true, reply =>
            {
                if (reply.Ok) { done(SaveOutcome.Saved); return; }
                // Only 409 and 401 are told apart; every other failure, including other 4xx codes,
                // is reported as Unreachable.
                if (reply.Code == 409) done(SaveOutcome.LockLost);
                else if (reply.Code == 401) done(SaveOutcome.SignedOut);
                else done(SaveOutcome.Unreachable);
            });
        }

        [Serializable] private class ForceBody { public bool force; }

        /// <summary>Deletes an account save slot. "missing", "in_use" (held by another device, !force) or the new state.</summary>
        public static void Delete(int slot, bool force, Action<string, string> done)
        {
            Send("POST", "slots/" + slot + "/delete", JsonUtility.ToJson(new ForceBody { force = force }), true, reply =>
            {
                if (!reply.Ok) { done(null, reply.Error); return; }
                var body = JsonUtility.FromJson<StatusReply>(reply.Text);
                // Success carries the status string; an unparsable body becomes an error instead.
                done(body != null ? body.status : null, body == null ? "The server sent an unexpected reply." : null);
            });
        }

        // --- transport ---

        private static void Send(string method, string path, string json, bool auth, Action<Reply> done)
        {
            // Requests run on the shared runner, so they continue across scene loads and need no
            // MonoBehaviour from the caller.
            OnlineRunner.Get().StartCoroutine(Run(method, path, json, auth, done));
        }

        private static IEnumerator Run(string method, string path, string json, bool auth, Action<Reply> done)
        {
            // The account is captured when the request starts, so the 401 check below can tell
            // whether it is still the current one.
            var signedIn = auth ? Account : null;
            // Without an account no request is sent: a made-up 401 with an error body lets callers
            // show the sign-in message through Reply.Error or map it to SignedOut.
            if (auth && signedIn == null) { done(new Reply { Code = 401, Text = "{\"error\":\"Sign in to play online.\"}" }); yield break; }

            using (var request = new UnityWebRequest(Server + "/api/v1/desktop/" + path, method))
            {
                // GET calls pass null json and so send no body or content type.
                if (json != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = TimeoutSeconds;
                if (signedIn != null) request.SetRequestHeader("Authorization", "Bearer " + signedIn.token);

                yield return request.SendWebRequest();

                // Only a connection error becomes code 0 (not reached); other failures keep the
                // HTTP status the server sent.
                var reply = new Reply
                {
                    Code = request.result == UnityWebRequest.Result.ConnectionError ? 0 : request.responseCode,
                    Text = request.downloadHandler != null ? request.downloadHandler.text : "",
                };
                // Forget this one token only: a request's old 401 must not delete a newer credential.
                if (auth && reply.Code == 401 && account == signedIn) Remember(null);
                // The callback runs inside the using block, before the request is disposed; it
                // receives only the copied code and text.
                done(reply);
            }
        }

        [Serializable] private class OkReply { public bool ok; }
        [Serializable] private class StatusReply { public string status; }
        [Serializable] private class ErrorReply { public string error; }

        private struct Reply
        {
            public long Code;
            public string Text;

            /// <summary>0 when the request never reached the server at all.</summary>
            public bool Reached => Code != 0;
            /// <summary>
            /// Any 2xx counts as success; 3xx and above do not.
            /// </summary>
            public bool Ok => Code >= 200 && Code < 300;

            /// <summary>
            /// Prefers the server's own error message, then falls back to a generic text with the
            /// status code; a body that is not JSON lands in the fallback.
            /// </summary>
            public string Error
            {
                get
                {
                    if (!Reached) return "Can't reach " + Server + ". Check your connection.";
                    try
                    {
                        var body = JsonUtility.FromJson<ErrorReply>(Text);
                        if (body != null && !string.IsNullOrEmpty(body.error)) return body.error;
                    }
                    catch (Exception) { /* not JSON */ }
                    return "The server answered with an error (" + Code + ").";
                }
            }
        }
    }

    // Carries coroutine-shaped async work when the caller has no MonoBehaviour of its own.
    internal sealed class OnlineRunner : MonoBehaviour
    {
        private static OnlineRunner instance;

        /// <summary>
        /// Created on first use on a hidden object kept across scene loads; later calls reuse it
        /// while it exists.
        /// </summary>
        public static OnlineRunner Get()
        {
            if (instance != null) return instance;
            var host = new GameObject("Online");
            host.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(host);
            return instance = host.AddComponent<OnlineRunner>();
        }
    }
}
