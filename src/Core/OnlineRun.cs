using System;
using System.Collections;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.Core
{
    /// <summary>
    /// The account lock of a play session: no other device may play the slot while this one
    /// holds it. Only the newest save waits to be sent, at most one is in flight, and an
    /// unreachable server is retried until one lands.
    /// </summary>
    public sealed class OnlineRun : MonoBehaviour
    {
        private const float HeartbeatSeconds = 10f;
        private const float RetrySeconds = 5f;
        private const float FinishSeconds = 8f; // how long ending waits for queued saves
        private const float ReleaseSeconds = 3f;

        public bool Active { get; private set; }
        public bool Ending { get; private set; }

        /// <summary>True while the server can't be reached.</summary>
        public bool Offline { get; private set; }

        public bool LastEndSaved { get; private set; } = true;

        public int Slot { get; private set; }
        public event Action<string> Lost;

        private string lockToken;
        private string pending; // queued, not yet accepted by the server
        private bool sending;
        private float retryAt;
        private float heartbeatAt;
        private bool quitting;
        private bool quitAllowed;

        private void Awake() => Application.wantsToQuit += WantsToQuit;
        private void OnDestroy() => Application.wantsToQuit -= WantsToQuit;

        public void Begin(int slot, string token)
        {
            Active = true;
            Ending = false;
            Offline = false;
            Slot = slot;
            lockToken = token;
            pending = null;
            sending = false;
            retryAt = 0f;
            // The first heartbeat goes out HeartbeatSeconds after Begin, not immediately.
            heartbeatAt = Time.unscaledTime + HeartbeatSeconds;
        }

        /// <summary>Replaces anything queued — only the newest state is worth sending.</summary>
        public void Queue(string json)
        {
            if (!Active) return;
            pending = json;
            Pump();
        }

        private void Update()
        {
            if (!Active) return;
            Pump();
            if (Time.unscaledTime < heartbeatAt) return;

            heartbeatAt = Time.unscaledTime + HeartbeatSeconds;
            // The captured token lets a reply be dropped if Begin or Lose replaced the lock while
            // it was in flight.
            var token = lockToken;
            Online.Heartbeat(Slot, token, outcome =>
            {
                if (!Active || token != lockToken) return; // torn down, or re-acquired meanwhile
                Handle(outcome);
            });
        }

        private void Pump()
        {
            // At most one save is in flight. retryAt only holds sends back after an unreachable
            // failure.
            if (sending || pending == null || !Active || Time.unscaledTime < retryAt) return;

            var json = pending;
            var token = lockToken;
            // Cleared before sending, so anything queued during the send is a newer state and goes
            // next.
            pending = null;
            sending = true;
            Online.Save(Slot, token, json, outcome =>
            {
                // A stale reply leaves sending to the session now holding the lock; Begin resets it.
                if (token == lockToken) sending = false;
                if (!Active || token != lockToken) return;
                if (outcome == SaveOutcome.Unreachable)
                {
                    if (pending == null) pending = json; // don't clobber anything queued meanwhile
                    retryAt = Time.unscaledTime + RetrySeconds;
                }
                Handle(outcome);
                // Sends whatever was queued meanwhile; after an Unreachable, retryAt holds it
                // back.
                Pump();
            });
        }

        private void Handle(SaveOutcome outcome)
        {
            switch (outcome)
            {
                case SaveOutcome.Saved:
                    Offline = false;
                    break;
                case SaveOutcome.Unreachable:
                    Offline = true;
                    break;
                case SaveOutcome.LockLost:
                    Lose("This hero was opened on another computer, so this one stopped saving it.");
                    break;
                case SaveOutcome.SignedOut:
                    Lose("You were signed out, so this hero stopped saving. Sign in again to keep playing online.");
                    break;
            }
        }

        private void Lose(string reason)
        {
            // The lock is not released here: the server already refused this token or the sign-in.
            Active = false;
            pending = null;
            lockToken = null;
            Offline = false;
            LastEndSaved = false; // what is queued now or later is never sent
            Lost?.Invoke(reason);
        }

        // --- leaving ---

        /// <summary>
        /// Sends what is still queued, then frees the slot; LastEndSaved tells whether the last
        /// save landed.
        /// </summary>
        public void End(Action done)
        {
            // With no session holding the slot, the last result stands: saved, or unsaved after a
            // Lost.
            if (!Active) { done?.Invoke(); return; }
            StartCoroutine(Finish(done));
        }

        private IEnumerator Finish(Action done)
        {
            Ending = true;
            retryAt = 0f; // the wait for each reply below is what spaces attempts out

            // Send whatever is still unsent, for a limited time.
            var giveUp = Time.unscaledTime + FinishSeconds;
            // Ends early when a LockLost or SignedOut reply deactivates the session mid-flush.
            while (Active && (pending != null || sending) && Time.unscaledTime < giveUp)
            {
                Pump();
                yield return null;
            }
            // False if the session was lost, or if FinishSeconds ran out with a save still queued
            // or unanswered.
            LastEndSaved = Active && pending == null && !sending;

            if (Active)
            {
                // Cleared before releasing, so heartbeat and save replies that arrive later are
                // ignored.
                Active = false;
                var released = false;
                Online.Release(Slot, lockToken, () => released = true);
                var wait = Time.unscaledTime + ReleaseSeconds;
                while (!released && Time.unscaledTime < wait) yield return null;
            }

            lockToken = null;
            pending = null;
            Offline = false;
            Ending = false;
            done?.Invoke();
        }

        // Quitting the application goes through the same door as every other exit.
        private bool WantsToQuit()
        {
            // Returning false cancels this quit. End's callback sets quitAllowed and calls Quit
            // again, which then passes.
            if (quitAllowed || !Active) return true;
            if (quitting) return false; // already on our way out
            quitting = true;

            // Runs before End, so anything it queues is part of the final flush.
            if (GameManager.Instance != null) GameManager.Instance.SaveBeforeQuit();
            End(() => { quitAllowed = true; Application.Quit(); });
            return false;
        }
    }
}
