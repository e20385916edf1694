/*
 * Runs one battle on a stage placed far from the rest of the world. Begin builds a
 * BattleSimulation, lays out the hero and enemies and enters Intro; each Update advances the
 * current phase, and every batch of BattleEvents the simulation returns goes through Present for
 * animation, sound and floating numbers. CheckEnd sends a won or lost fight into Ending and a fled
 * one straight to Finish, which hides everything and passes outcome and rewards to Begin's
 * callback. Phase and phaseTime are shared by all steps, and SetPhase resets the timer on every
 * change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LastReliquary.Art;
using LastReliquary.Core;
using LastReliquary.Rules;

namespace LastReliquary.Battle
{
    /// <summary>
    /// The fight itself. Owns the simulation, both fighters, the floating numbers and
    /// stage effects; steps through Intro, Fighting, Ending and Result, granting
    /// rewards on a win.
    /// </summary>
    public sealed class BattleStage : MonoBehaviour
    {
        private const float IntroSeconds = 0.6f;
        private const float ResultInputDelay = 0.4f;
        private const float EndingHold = 0.5f;
        /// <summary>
        /// Caps the wait for death animations, so Result is reached even if they never report
        /// finished.
        /// </summary>
        private const float EndingMaxSeconds = 3.5f;

        /// <summary>Placed well away from the rest of the world.</summary>
        private static readonly Vector2 Origin = new Vector2(500, 0);
        /// <summary>
        /// Hero's foot position relative to Origin; the one-enemy formation mirrors it at (3.5,
        /// -1.8).
        /// </summary>
        private static readonly Vector2 HeroOffset = new Vector2(-3.5f, -1.8f);
        /// <summary>Enemy foot positions by head-count, right of the hero.</summary>
        private static readonly Vector2[][] Formations = new[]
        {
            new[] { new Vector2(3.5f, -1.8f) },
            new[] { new Vector2(3f, -1f), new Vector2(4.3f, -2.6f) },
            new[] { new Vector2(2.8f, -0.6f), new Vector2(4.4f, -1.6f), new Vector2(3f, -2.8f) },
            new[] { new Vector2(2.6f, -0.4f), new Vector2(4.4f, -1f), new Vector2(3f, -2.2f), new Vector2(4.6f, -3f) }
        };

        private static readonly Color DamageColor = new Color(1f, 0.95f, 0.85f);
        private static readonly Color CritColor = new Color(1f, 0.78f, 0.2f);
        private static readonly Color HurtColor = new Color(1f, 0.4f, 0.4f);
        private static readonly Color HealColor = new Color(0.45f, 1f, 0.55f);
        private static readonly Color ManaColor = new Color(0.5f, 0.7f, 1f);
        private static readonly Color MissColor = new Color(0.75f, 0.75f, 0.8f);

        /// <summary>
        /// One actor per possible enemy slot, created once in Build and reused by every fight;
        /// slots beyond the current enemy count are hidden.
        /// </summary>
        private readonly BattleActor[] enemyActors = new BattleActor[BattleSimulation.MaxEnemies];

        private BattleActor heroActor;
        private FloatingTextLayer floats;
        private SkillEffects effects;
        private Action<BattleOutcome, RewardSummary> onEnded;
        /// <summary>
        /// Seconds since the last SetPhase; it times Intro, Ending and the Result input delay.
        /// </summary>
        private float phaseTime;
        /// <summary>
        /// phaseTime at which death animations were first seen finished during Ending, or -1 while
        /// still waiting.
        /// </summary>
        private float deathsDoneAt = -1f;

        /// <summary>The stage decorates itself for every zone and keeps what it drew.</summary>
        private readonly Texture2D[] backdropTextures = new Texture2D[BattleBackdrop.Count];
        private readonly Sprite[] backdropSprites = new Sprite[BattleBackdrop.Count];
        private SpriteRenderer backdropRenderer;

        public BattlePhase Phase { get; private set; }
        public BattleSimulation Sim { get; private set; }
        public RewardSummary Rewards { get; private set; }

        /// <summary>Where the duel sits in world space — the camera frames it while fighting.</summary>
        public Vector2 CameraFocus => Origin + new Vector2(0f, -0.5f);
        /// <summary>
        /// Continue is ignored for the first 0.4 seconds of Result.
        /// </summary>
        public bool CanContinue => Phase == BattlePhase.Result && phaseTime >= ResultInputDelay;

        /// <summary>
        /// The stage must come from here, because Build creates the backdrop renderer, actors,
        /// floating text and effects that Begin and Update use.
        /// </summary>
        public static BattleStage Create(Transform parent)
        {
            var go = new GameObject("BattleStage");
            go.transform.SetParent(parent, false);
            go.transform.position = Origin;
            var stage = go.AddComponent<BattleStage>();
            stage.Build();
            return stage;
        }

        private void Build()
        {
            var back = new GameObject("Backdrop");
            back.transform.SetParent(transform, false);
            var rend = back.AddComponent<SpriteRenderer>();
            backdropRenderer = rend;
            // Shows zone 1's ground before any fight; Begin swaps in the fight's own zone.
            ShowBackdrop(1);
            // The grey tint dims the ground, and sorting order -10 keeps it behind the actors (10)
            // and skill effects (500).
            rend.color = new Color(0.7f, 0.7f, 0.75f);
            rend.sortingOrder = -10;

            heroActor = BattleActor.Create(transform, "Hero", 10);
            heroActor.Hide();
            for (int i = 0; i < enemyActors.Length; i++)
            {
                enemyActors[i] = BattleActor.Create(transform, "Enemy" + i, 10);
                enemyActors[i].Hide();
            }
            // Floating text and skill effects live on the stage's own GameObject, so they are
            // destroyed with it.
            floats = gameObject.AddComponent<FloatingTextLayer>();
            effects = gameObject.AddComponent<SkillEffects>();
        }

        private void OnDestroy()
        {
            // Backdrops built at runtime belong to the stage and are destroyed with it, sprites
            // before the textures they use.
            foreach (var sprite in backdropSprites)
                if (sprite != null) Destroy(sprite);
            foreach (var texture in backdropTextures)
                if (texture != null) Destroy(texture);
        }

        /// <summary>Swap the stage to <paramref name="zone"/>'s ground, building it on first use.</summary>
        private void ShowBackdrop(int zone)
        {
            // Each backdrop slot is built once on first use and then reused by later fights.
            int i = BattleBackdrop.IndexFor(zone);
            if (backdropSprites[i] == null)
            {
                backdropTextures[i] = BattleBackdrop.Create(zone);
                var t = backdropTextures[i];
                // Cropping the full texture gives a centre-pivoted sprite, unlike Whole, which
                // pivots at the top-left.
                backdropSprites[i] = SpriteSheet.Crop(t, 0, 0, t.width, t.height);
            }
            backdropRenderer.sprite = backdropSprites[i];
        }

        /// <summary>Start a fight: enemies fill a formation facing the hero.</summary>
        public void Begin(Hero hero, IList<EnemyDef> foes, int zone, CharacterArt heroArt, Action<BattleOutcome, RewardSummary> onEnd)
        {
            ShowBackdrop(zone);
            Sim = new BattleSimulation(hero, foes, zone);
            // Rewards is only set again on victory, so a lost or fled fight reports null rewards
            // to the callback.
            Rewards = null;
            onEnded = onEnd;
            floats.Clear();
            effects.Clear();
            // Rebinds to Camera.main each fight, because the floating text projects through this
            // camera.
            floats.Bind(Camera.main);

            Vector2 heroPos = Origin + HeroOffset;
            int count = Sim.Enemies.Count;
            // Picks the layout by enemy count: 3 enemies use Formations[2], and a count of 0 still
            // selects the one-enemy layout.
            var formation = Formations[Mathf.Clamp(count, 1, Formations.Length) - 1];
            for (int i = 0; i < enemyActors.Length; i++)
            {
                if (i >= count)
                {
                    enemyActors[i].Hide();
                    continue;
                }
                Vector2 foe = Origin + formation[i];
                // Each enemy faces FrontLeft, given the direction from its own feet to the hero.
                enemyActors[i].Setup(CharacterArtLibrary.Get(Sim.Enemies[i].Def.ArtId),
                    foe, Facing.FrontLeft, heroPos - foe);
            }
            // Set up after the enemy loop, so EnemyPosition(0) reads slot 0 after its Setup call
            // and the hero faces the first enemy.
            heroActor.Setup(heroArt, heroPos, Facing.FrontRight, EnemyPosition(0) - heroPos);
            SetPhase(BattlePhase.Intro);
        }

        public Vector2 EnemyPosition(int index) => enemyActors[index].transform.position;
        public Vector3 EnemyOverhead(int index) => enemyActors[index].OverheadPoint;

        /// <summary>Play each battle event's animation, sound and floating number.</summary>
        private void Present(IReadOnlyList<BattleEvent> events)
        {
            foreach (var e in events)
            {
                // An event whose enemy index is outside the actor slots, such as a negative one,
                // gets a null foe, and cases that need a foe skip that part.
                var foe = (e.Enemy >= 0 && e.Enemy < enemyActors.Length) ? enemyActors[e.Enemy] : null;
                switch (e.Type)
                {
                    case BattleEventType.HeroHit:
                        if (foe == null) break;
                        heroActor.FaceFoe(foe.transform.position);
                        // Skill hits skip the swing, since CastSkill has already played the hero's
                        // attack.
                        if (!e.FromSkill)
                        {
                            heroActor.PlayAttack();
                            AudioManager.Play(Sfx.Swing);
                        }
                        AudioManager.Play(e.Crit ? Sfx.Crit : Sfx.Hit);
                        foe.PlayHurt();
                        // Crits get an exclamation mark, e.g. 42 becomes "42!"; crits and skill
                        // hits use the large type.
                        floats.Add((e.Crit ? e.Amount + "!" : e.Amount.ToString()), foe.OverheadPoint,
                            e.Crit ? CritColor : DamageColor, big: e.Crit || e.FromSkill);
                        break;
                    case BattleEventType.EnemyHit:
                        if (foe != null) foe.PlayAttack();
                        heroActor.PlayHurt();
                        AudioManager.Play(Sfx.HeroHurt);
                        floats.Add(e.Amount.ToString(), heroActor.OverheadPoint, HurtColor);
                        break;
                    case BattleEventType.HeroDodged:
                        if (foe != null) foe.PlayAttack();
                        floats.Add("MISS", heroActor.OverheadPoint, MissColor);
                        AudioManager.Play(Sfx.Miss);
                        break;
                    case BattleEventType.Thorns:
                        if (foe != null)
                            floats.Add(e.Amount.ToString(), foe.OverheadPoint, DamageColor);
                        break;
                    case BattleEventType.HeroHealed:
                        floats.Add("+" + e.Amount, heroActor.OverheadPoint, HealColor);
                        AudioManager.Play(Sfx.Heal);
                        break;
                    case BattleEventType.ManaRestored:
                        floats.Add("+" + e.Amount + " MP", heroActor.OverheadPoint, ManaColor);
                        AudioManager.Play(Sfx.Heal, 1.2f);
                        break;
                    case BattleEventType.SkillCast:
                        // Gathers only enemies whose actors are not dead, so area effects do not
                        // flare over fallen foes.
                        var living = new List<Vector2>();
                        for (int i = 0; i < Sim.Enemies.Count; i++)
                            if (!enemyActors[i].IsDead) living.Add(EnemyPosition(i));
                        effects.Play(e.Skill, heroActor.transform.position, EnemyPosition(e.Enemy), living);
                        floats.Add(e.Text, heroActor.OverheadPoint + Vector3.up * 0.8f,
                            CritColor, big: true);
                        AudioManager.Play(Sfx.Spell);
                        break;
                    case BattleEventType.EnemyEnraged:
                        if (foe != null)
                            floats.Add(e.Text, foe.OverheadPoint + Vector3.up * 0.8f,
                                HurtColor, big: true);
                        AudioManager.Play(Sfx.Enrage);
                        break;
                    case BattleEventType.EnemyDied:
                        if (foe != null) foe.PlayDie();
                        // The death voice plays only when the index is inside the simulation's
                        // enemy list.
                        if (e.Enemy >= 0 && e.Enemy < Sim.Enemies.Count)
                            AudioManager.Voice(Sim.Enemies[e.Enemy].Def.ArtId, 0.75f);
                        break;
                    case BattleEventType.ConsumableUsed:
                        floats.Add(e.Text, heroActor.OverheadPoint + Vector3.up * 0.8f, HealColor, big: true);
                        AudioManager.Play(Sfx.Heal, 0.9f);
                        break;
                    case BattleEventType.HeroDied:
                        heroActor.PlayDie();
                        AudioManager.Play(Sfx.Defeat);
                        break;
                }
            }
        }

        // --- fighting ---

        public void CastSkill(int slot)
        {
            // Turns the hero toward the current target and plays the attack before the simulation
            // resolves the cast; the returned hit events carry FromSkill and so do not swing
            // again.
            if (Phase != BattlePhase.Fighting || !Sim.CanCast(slot)) return;
            heroActor.FaceFoe(EnemyPosition(Sim.TargetIndex));
            heroActor.PlayAttack();
            Present(Sim.Cast(slot));
            CheckEnd();
        }

        public void UseConsumable(int index)
        {
            // The index selects from Consumables.All, and an index outside it is ignored.
            if (Phase != BattlePhase.Fighting || index < 0 || index >= Consumables.All.Length) return;
            ConsumableDef def = Consumables.All[index];
            if (!Sim.CanUse(def))
            {
                // Only an item the hero actually carries signals the refusal.
                if (Consumables.Count(Sim.Hero, def.Id) > 0) AudioManager.Play(Sfx.Denied);
                return;
            }
            Present(Sim.UseConsumable(def));
            CheckEnd();
        }

        public void SelectTarget(int index)
        {
            // Targets can also be chosen during Intro, before any blow lands.
            if (Phase == BattlePhase.Fighting || Phase == BattlePhase.Intro)
                Sim.SetTarget(index);
        }

        public void Flee()
        {
            // A failed flee leaves the fight running; a successful one goes straight to Finish,
            // skipping Ending and Result.
            if (Phase != BattlePhase.Fighting || !Sim.TryFlee()) return;
            Finish();
        }

        /// <summary>Acknowledge the result panel.</summary>
        public void Continue()
        {
            if (CanContinue) Finish();
        }

        private void Update()
        {
            if (Phase == BattlePhase.Idle) return;
            phaseTime += Time.deltaTime;

            switch (Phase)
            {
                case BattlePhase.Intro:
                    // Intro handles only target cycling until its 0.6 seconds have passed.
                    if (InputReader.Pressed(KeyCode.Tab)) Sim.CycleTarget();
                    if (phaseTime >= IntroSeconds) SetPhase(BattlePhase.Fighting);
                    break;
                case BattlePhase.Fighting:
                    ReadKeys();
                    // A key read above may already have ended the fight.
                    if (Phase == BattlePhase.Fighting)
                    {
                        // Advances the simulation by this frame's time and presents whatever
                        // happened.
                        Present(Sim.Step(Time.deltaTime));
                        CheckEnd();
                    }
                    break;
                case BattlePhase.Ending:
                    UpdateEnding();
                    break;
                case BattlePhase.Result:
                    // Space, Return or E acknowledge the result, subject to the delay in
                    // CanContinue.
                    if (InputReader.Pressed(KeyCode.Space) || InputReader.Pressed(KeyCode.Return) || InputReader.Pressed(KeyCode.E))
                        Continue();
                    break;
            }
        }

        private void ReadKeys()
        {
            // Keys 1–4 cast skill slots 0–3, F flees, and keys 5–9 use consumables 0–4. Each
            // handler checks Phase itself, so a key read after an earlier key has ended the fight
            // in the same frame does nothing.
            if (InputReader.Pressed(KeyCode.Tab)) Sim.CycleTarget();
            if (InputReader.Pressed(KeyCode.Alpha1)) CastSkill(0);
            if (InputReader.Pressed(KeyCode.Alpha2)) CastSkill(1);
            if (InputReader.Pressed(KeyCode.Alpha3)) CastSkill(2);
            if (InputReader.Pressed(KeyCode.Alpha4)) CastSkill(3);
            if (InputReader.Pressed(KeyCode.F)) Flee();
            if (InputReader.Pressed(KeyCode.Alpha5)) UseConsumable(0);
            if (InputReader.Pressed(KeyCode.Alpha6)) UseConsumable(1);
            if (InputReader.Pressed(KeyCode.Alpha7)) UseConsumable(2);
            if (InputReader.Pressed(KeyCode.Alpha8)) UseConsumable(3);
            if (InputReader.Pressed(KeyCode.Alpha9)) UseConsumable(4);
        }

        // --- consequences ---

        private void CheckEnd()
        {
            // Runs after every cast, consumable and step; returns while the fight goes on or once
            // Result is showing.
            if (!Sim.IsOver || Phase == BattlePhase.Result) return;

            // A flee skips the Ending and Result phases entirely.
            if (Sim.Outcome == BattleOutcome.Fled)
            {
                Finish();
                return;
            }
            // Stops rewards from being granted a second time if this runs again after Ending has
            // begun.
            if (Phase == BattlePhase.Ending) return;

            // Grant the instant the fight is won.
            if (Sim.Outcome == BattleOutcome.Victory)
                Rewards = BattleRewards.Grant(Sim.Hero, Sim.Enemies, Sim.Zone);

            // Clears the marker so Ending waits for this fight's death animations.
            deathsDoneAt = -1f;
            SetPhase(BattlePhase.Ending);
        }

        private void UpdateEnding()
        {
            // Records the first moment the relevant death animations are done.
            if (deathsDoneAt < 0f && DeathsFinished())
                deathsDoneAt = phaseTime;

            // If deaths finish at 1.2 seconds, the result shows at 1.7; if they never finish, it
            // shows at 3.5.
            bool settled = deathsDoneAt >= 0f && phaseTime - deathsDoneAt >= EndingHold;
            if (!settled && phaseTime < EndingMaxSeconds) return;

            SetPhase(BattlePhase.Result);
            // Victory sounds play only when rewards were granted, with loot and level-up cues only
            // when there were drops or levels.
            if (Sim.Outcome == BattleOutcome.Victory && Rewards != null)
            {
                AudioManager.Play(Sfx.Victory);
                AudioManager.Play(Sfx.Coins);
                if (Rewards.Drops.Count > 0) AudioManager.Play(Sfx.Loot);
                if (Rewards.LevelsGained > 0) AudioManager.Play(Sfx.LevelUp);
            }
        }

        private bool DeathsFinished()
        {
            // On defeat only the hero's death animation counts; otherwise every enemy actor marked
            // dead must have finished, and living ones are ignored.
            if (Sim.Outcome == BattleOutcome.Defeat)
                return heroActor.DeathFinished;
            for (int i = 0; i < Sim.Enemies.Count; i++)
                if (enemyActors[i].IsDead && !enemyActors[i].DeathFinished) return false;
            return true;
        }

        private void Finish()
        {
            var outcome = Sim.Outcome;
            SetPhase(BattlePhase.Idle);

            heroActor.Hide();
            foreach (var e in enemyActors) e.Hide();
            floats.Clear();
            effects.Clear();

            // Clears the callback before invoking it, so a callback that calls Begin keeps its new
            // handler and the old one cannot fire twice.
            var callback = onEnded;
            onEnded = null;
            callback?.Invoke(outcome, Rewards);
        }

        private void SetPhase(BattlePhase phase)
        {
            Phase = phase;
            // Every phase change restarts the phase timer.
            phaseTime = 0f;
        }
    }
}
