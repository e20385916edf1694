/*
 * Runs one fight between a hero and up to four enemies as a clock driven by the caller. The caller
 * calls Step with elapsed seconds and, between steps, may call Cast, UseConsumable, SetTarget,
 * CycleTarget or TryFlee. Each of these clears one shared event list, refills it and returns it,
 * so a caller that keeps the events must copy them before the next call. A step re-derives hero
 * stats, ticks cooldowns, regen and tonics, runs the hero's auto-swings, then runs each living
 * enemy's enrage and attack, and finally settles deaths into Outcome. Timed effects are absolute
 * deadlines on the battle clock compared against Time. EnemyState holds each monster's scaled
 * stats and statuses, and BossChallenge supplies the multipliers applied when bosses are
 * empowered.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    /// <summary>
    /// The auto-battle rule set. Hero skills spend mana and hit the enemies.
    /// Enemies strike on their own timers, and the hero may dodge those strikes.
    /// Pure data-in / events-out so it is directly testable.
    /// </summary>
    public sealed class BattleSimulation
    {
        /// <summary>Most monsters a zone throws at the hero at once.</summary>
        public const int MaxEnemies = 4;

        /// <summary>
        /// Hero hp, mana and hitCount are changed in place during the fight, so the damage, healing
        /// and hit count stay on the hero object after the fight ends.
        /// </summary>
        public readonly Hero Hero;
        public readonly List<EnemyState> Enemies = new List<EnemyState>();
        /// <summary>
        /// Passed to Hero.Derive on every step and to each EnemyState so that monster stats scale
        /// with the zone.
        /// </summary>
        public readonly int Zone;

        /// <summary>
        /// One countdown per skill slot 0..3. Cast sets it to the skill's full cooldown, and Step
        /// counts it down faster when Cdr is above zero.
        /// </summary>
        private readonly float[] cooldowns = new float[4];
        /// <summary>
        /// Single reusable buffer. Every public action clears it first, so an early return hands
        /// back an empty list.
        /// </summary>
        private readonly List<BattleEvent> events = new List<BattleEvent>();

        /// <summary>
        /// Seconds until the next hero swing. It may go negative inside a step, and the catch-up
        /// loop then adds whole intervals.
        /// </summary>
        private float heroAttackTimer;

        // Status windows (seconds on the battle clock; -1 = inactive).
        private float warCryUntil = -1f;
        private float ironGuardUntil = -1f;
        private float shadowStepUntil = -1f;
        private float smokeBombUntil = -1f;

        // Consumables (Healing/Mana Tonic ticking heal-regen).
        private float drinkCooldown;
        /// <summary>
        /// Tonic deadlines on the battle clock. -1 (never drunk) gives no overlap with any step.
        /// </summary>
        private float healUntil = -1f;
        private float manaUntil = -1f;
        /// <summary>
        /// Rate set when a tonic is drunk. A second tonic replaces the rate and the deadline rather
        /// than stacking.
        /// </summary>
        private float healPerSecond;
        /// <summary>
        /// HP actually gained (after the max-HP cap) since the last report. The fractional rest
        /// carries over to the next report.
        /// </summary>
        private float healShown;
        private float manaPerSecond;
        private float manaShown;
        /// <summary>
        /// Seconds since the last over-time report.
        /// </summary>
        private float overTimeTick;
        /// <summary>
        /// Set by the cooldown reset and never cleared in this object, which limits that consumable
        /// to one use per fight.
        /// </summary>
        private bool cooldownResetUsed;

        /// <summary>
        /// Replaced at the start of every Step. Cast and consumables use the value from the last
        /// Step or from the constructor.
        /// </summary>
        public DerivedStats Derived { get; private set; }
        public BattleOutcome Outcome { get; private set; }

        /// <summary>Battle timer in seconds (raw delta; never warped).</summary>
        public float Time { get; private set; }

        /// <summary>Index of the monster the hero currently hits.</summary>
        public int TargetIndex { get; private set; }

        /// <summary>
        /// Foes past MaxEnemies are dropped: six foes give the first four. With no foes, the first
        /// Step finds zero alive and ends in Victory.
        /// </summary>
        public BattleSimulation(Hero hero, IList<EnemyDef> foes, int zone)
        {
            Hero = hero;
            Zone = zone;
            for (int i = 0; i < foes.Count && i < MaxEnemies; i++)
                Enemies.Add(new EnemyState(foes[i], zone));
            Derived = hero.Derive(zone);
            // Derived stats can drop between fights; HP/mana are per-fight
            // state, so whatever the hero carries in is clamped to this
            // fight's real maximums.
            hero.ClampVitals(Derived);
            // First swing comes after half an interval: with 1.10 s the first hit lands at 0.55 s.
            heroAttackTimer = Derived.AttackInterval * 0.5f;
            Outcome = BattleOutcome.Ongoing;
        }

        /// <summary>Apply the boss-challenge toughness bump to bosses in this fight.</summary>
        public void EmpowerBosses(int floorsSkipped)
        {
            foreach (EnemyState e in Enemies)
                if (e.IsBoss) e.Empower(floorsSkipped);
        }

        public bool IsOver => Outcome != BattleOutcome.Ongoing;

        /// <summary>
        /// Indexes with TargetIndex without checking death, so it can point at a dead monster until
        /// EnsureLiveTarget runs.
        /// </summary>
        public EnemyState Target => Enemies[TargetIndex];

        public bool HasBoss
        {
            // Counts dead bosses too, so a fallen boss still reports true.
            get { foreach (EnemyState e in Enemies) if (e.IsBoss) return true; return false; }
        }

        public int AliveCount
        {
            get { int n = 0; foreach (EnemyState e in Enemies) if (!e.IsDead) n++; return n; }
        }

        public bool SetTarget(int index)
        {
            // Out-of-range or dead indices are rejected and leave the target unchanged.
            if (index < 0 || index >= Enemies.Count || Enemies[index].IsDead) return false;
            TargetIndex = index;
            return true;
        }

        /// <summary>Select the next living monster (wraps).</summary>
        public void CycleTarget()
        {
            // Tries offsets 1..Count, and the last offset lands back on the current index.
            // Example: four enemies, target 2, enemy 3 dead: it tries 3, then picks 0. If none is
            // alive, nothing changes, and an empty list never reaches the modulo.
            for (int step = 1; step <= Enemies.Count; step++)
            {
                int idx = (TargetIndex + step) % Enemies.Count;
                if (SetTarget(idx)) break;
            }
        }

        /// <summary>Hero auto-strike progress 0..1 for the swing bar.</summary>
        public float HeroAttackProgress
        {
            get
            {
                // Halves the interval during Shadow Step, matching StepHeroAttacks.
                float interval = Derived.AttackInterval
                                 / (Time < shadowStepUntil ? 2f : 1f);
                // The negated test also returns 0 when the interval is NaN.
                if (!(interval > 0f)) return 0f;
                // The timer counts down from the interval, so interval 1.0 with timer 0.25 gives
                // 0.75. The clamp covers a negative timer and a timer longer than the current
                // interval.
                return Math.Max(0f, Math.Min(1f, 1f - heroAttackTimer / interval));
            }
        }

        /// <summary>Enemy wind-up progress 0..1 (1 = attacking now).</summary>
        public float EnemyAttackProgress(int index)
        {
            EnemyState e = Enemies[index];
            if (e.IsDead || e.AttackInterval <= 0f) return 0f;
            return Math.Max(0f, Math.Min(1f, 1f - e.AttackTimer / e.AttackInterval));
        }

        /// <summary>
        /// No range check here; slot must be 0..3.
        /// </summary>
        public SkillId SkillAt(int slot) => Hero.Class.Skills[slot];

        public float CooldownRemaining(int slot) => cooldowns[slot];

        /// <summary>True while a timed effect on the hero (buff) or the target
        /// (debuff) is active. Shown as a status strip over each skill button.</summary>
        public bool IsBuffActive(SkillId id)
        {
            switch (id)
            {
                case SkillId.WarCry: return Time < warCryUntil;
                case SkillId.IronGuard: return Time < ironGuardUntil;
                // Hex and Poison read the current target's deadlines, so the strip changes when
                // the target changes.
                case SkillId.Hex: return Time < Target.HexUntil;
                case SkillId.PoisonStrike: return Time < Target.PoisonUntil;
                case SkillId.ShadowStep: return Time < shadowStepUntil;
                case SkillId.SmokeBomb: return Time < smokeBombUntil;
                default: return false;
            }
        }

        public bool CanCast(int slot)
        {
            if (IsOver || slot < 0 || slot >= 4) return false;
            if (!Hero.IsSkillUnlocked(slot) || cooldowns[slot] > 0f) return false;
            // ManaFree skips the mana check entirely.
            return Derived.ManaFree || Hero.mana >= Skills.Get(SkillAt(slot)).ManaCost;
        }

        /// <summary>
        /// Fleeing abandons the zone, so bosses cannot be fled from. Returns
        /// false (and keeps fighting) when a boss is on the field.
        /// </summary>
        public bool TryFlee()
        {
            // Because HasBoss counts dead bosses, any boss in the line-up blocks fleeing for the
            // whole fight.
            if (IsOver || HasBoss) return false;
            Outcome = BattleOutcome.Fled;
            return true;
        }

        /// <summary>Advance the fight by dt seconds (raw delta, never warped).</summary>
        public IReadOnlyList<BattleEvent> Step(float dt)
        {
            events.Clear();
            // Zero or negative dt is ignored, so the clock never runs backwards.
            if (IsOver || dt <= 0f) return events;

            // Re-derive every step so a freshly equipped item takes effect.
            Derived = Hero.Derive(Zone);
            Time += dt;

            // Cdr is a percent that speeds the countdown: Cdr 25 gives scale 1.25, so a 10 s
            // cooldown lasts 8 s.
            float cdrScale = 1f + Derived.Cdr / 100f;
            for (int i = 0; i < cooldowns.Length; i++)
                cooldowns[i] = Math.Max(0f, cooldowns[i] - dt * cdrScale);

            // Base regen is 5 mana per second plus ManaRegen, capped at MaxMana: ManaRegen 3 with
            // dt 0.5 adds 4.
            Hero.mana = Math.Min(Derived.MaxMana, Hero.mana + (5f + Derived.ManaRegen) * dt);
            // MaxHp 200 with dt 0.5 heals 1.
            Hero.hp = Math.Min(Derived.MaxHp, Hero.hp + Derived.MaxHp * 0.01f * dt); // 1% max hp / sec

            StepConsumables(dt);
            // The hero swings before the enemies, and the enemy loop checks IsDead afterwards, so
            // a monster killed this step does not strike back.
            StepHeroAttacks(dt);
            for (int i = 0; i < Enemies.Count; i++)
                if (!Enemies[i].IsDead) { StepEnrage(i, dt); StepEnemyAttack(i, dt); }

            // Victory is checked before defeat, so if the last enemy dies in the same step the
            // hero reaches 0 HP, the fight is won.
            ResolveDeaths();
            return events;
        }

        /// <summary>
        /// Cast the skill in slot 0..3. Returns the events it produced.
        /// Empty if not castable.
        /// </summary>
        public IReadOnlyList<BattleEvent> Cast(int slot)
        {
            events.Clear();
            // A skill that cannot be cast spends nothing and returns an empty list.
            if (!CanCast(slot)) return events;
            // Moves the target off a dead monster before Target is read below.
            EnsureLiveTarget();

            SkillDef def = Skills.Get(SkillAt(slot));
            // The full base cooldown is stored; Cdr only speeds its countdown in Step.
            cooldowns[slot] = def.Cooldown;
            if (!Derived.ManaFree) Hero.mana -= def.ManaCost;
            // The SkillCast event is added before any hit events this skill produces.
            var cast = BattleEvent.Of(BattleEventType.SkillCast, 0, false, def.CastLabel, false, TargetIndex);
            cast.Skill = def.Id;
            events.Add(cast);

            EnemyState t = Target;
            bool crit;
            int dmg;
            switch (def.Id)
            {
                // Each living enemy gets its own 3.5x roll. Skill hits go through HitEnemy, which
                // adds none of the Hex, Poison or War Cry multipliers.
                case SkillId.Cleave:
                    for (int i = 0; i < Enemies.Count; i++)
                        if (!Enemies[i].IsDead)
                            HitEnemy(i, StatCalculator.RollAttack(Derived, 3.5f, out crit), crit);
                    break;
                case SkillId.WarCry:
                    // War Cry gives +60% through DamageTakenMultiplier, which only auto-swings
                    // use.
                    warCryUntil = Time + 6f;
                    break;
                case SkillId.Executioner:
                    // Damage grows with the target's missing HP: at 25 of 100 HP, missing is 0.75
                    // and the multiplier is 5 × 1.75 = 8.75. A zero MaxHp counts as nothing
                    // missing.
                    float missing = t.MaxHp > 0 ? 1f - t.Hp / t.MaxHp : 0f;
                    HitTarget(StatCalculator.RollAttack(Derived, 5f * (1f + missing), out crit), crit);
                    break;
                case SkillId.IronGuard:
                    ironGuardUntil = Time + 5f;
                    break;
                case SkillId.Hex:
                    // Overwrites the target's hex deadline with six seconds from now.
                    t.HexUntil = Time + 6f;
                    break;
                case SkillId.PlagueNova:
                    for (int i = 0; i < Enemies.Count; i++)
                    {
                        EnemyState e = Enemies[i];
                        if (e.IsDead) continue;
                        HitEnemy(i, StatCalculator.RollAttack(Derived, 3f, out crit), crit);
                        // Math.Max keeps a longer hex already on the enemy instead of cutting it
                        // to three seconds.
                        e.HexUntil = Math.Max(e.HexUntil, Time + 3f);
                    }
                    break;
                case SkillId.ManaSurge:
                    HitTarget(StatCalculator.RollAttack(Derived, 2f, out crit), crit);
                    Hero.mana = Math.Min(Derived.MaxMana, Hero.mana + 40f);
                    events.Add(BattleEvent.Of(BattleEventType.ManaRestored, 40));
                    break;
                case SkillId.BloodDrain:
                    int drainDmg = StatCalculator.RollAttack(Derived, 2.5f, out crit);
                    HitTarget(drainDmg, crit);
                    // Heals half of the damage rolled, passed through GameRandom.Round, whatever
                    // HP the target had left.
                    Heal(GameRandom.Round(drainDmg * 0.5f));
                    break;
                case SkillId.ShadowStep:
                    shadowStepUntil = Time + 5f;
                    break;
                case SkillId.Backstab:
                    // Bypasses RollAttack and always counts as a crit: Damage 10, CritDamage 1.5
                    // and a random factor of 1.0 give 60. The result is at least 1.
                    dmg = Math.Max(1, GameRandom.Round(
                            Derived.Damage * 4f * Derived.CritDamage
                            * (0.9f + GameRandom.Value() * 0.2f)));
                    HitTarget(dmg, true);
                    break;
                case SkillId.PoisonStrike:
                    HitTarget(StatCalculator.RollAttack(Derived, 1.5f, out crit), crit);
                    // The poison deadline is set after the hit, so this cast's own damage is not
                    // raised by it.
                    t.PoisonUntil = Time + 5f;
                    break;
                case SkillId.SmokeBomb:
                    smokeBombUntil = Time + 5f;
                    break;
            }

            ResolveDeaths();
            return events;
        }

        // ---- consumables ------------------------------------------------

        public float DrinkCooldownRemaining => drinkCooldown;
        /// <summary>
        /// Clamps at zero because deadlines are -1 or already past once a tonic ends.
        /// </summary>
        public float HealOverTimeRemaining => Math.Max(0f, healUntil - Time);
        public float ManaOverTimeRemaining => Math.Max(0f, manaUntil - Time);
        public bool CooldownResetUsed => cooldownResetUsed;

        /// <summary>Why a consumable cannot be used right now (null = usable).</summary>
        public string CannotUse(ConsumableDef def)
        {
            // A non-null result blocks use, so a finished fight or a missing def cannot be used
            // even though no reason text is given.
            if (IsOver || def == null) return "";
            // Checks run in order, and the first failing one supplies the message.
            if (Consumables.Count(Hero, def.Id) <= 0) return "None left";
            if (drinkCooldown > 0f) return "Wait " + drinkCooldown.ToString("0.0") + "s";
            switch (def.Kind)
            {
                case ConsumableKind.HealInstant:
                case ConsumableKind.HealOverTime:
                    if (Hero.hp >= Derived.MaxHp) return "HP is full";
                    break;
                case ConsumableKind.ManaInstant:
                case ConsumableKind.ManaOverTime:
                    if (Hero.mana >= Derived.MaxMana) return "Mana is full";
                    break;
                // The elixir needs both an unused reset and at least one slot still cooling.
                case ConsumableKind.ResetCooldowns:
                    if (cooldownResetUsed) return "Once per fight";
                    bool anyCooling = false;
                    for (int i = 0; i < cooldowns.Length; i++)
                        if (cooldowns[i] > 0f) anyCooling = true;
                    if (!anyCooling) return "No skill is cooling down";
                    break;
            }
            // Null is the only result that CanUse treats as usable.
            return null;
        }

        public bool CanUse(ConsumableDef def) => CannotUse(def) == null;

        public IReadOnlyList<BattleEvent> UseConsumable(ConsumableDef def)
        {
            events.Clear();
            // Rechecks every rule before the item is taken.
            if (!CanUse(def)) return events;
            if (!Consumables.TakeOne(Hero, def.Id)) return events;
            // One drink cooldown is shared by every consumable kind.
            drinkCooldown = Consumables.DrinkCooldown;
            events.Add(BattleEvent.Of(BattleEventType.ConsumableUsed, 0, false, def.Name));
            switch (def.Kind)
            {
                case ConsumableKind.HealInstant:
                    // Amount is a fraction of MaxHp: a Draught at 0.25 with MaxHp 120 heals 30.
                    Heal(GameRandom.Round(Derived.MaxHp * def.Amount));
                    break;
                case ConsumableKind.ManaInstant:
                    RestoreMana(GameRandom.Round(Derived.MaxMana * def.Amount));
                    break;
                case ConsumableKind.HealOverTime:
                    // Spreads the total over Duration: 0.45 × 120 / 8 s gives 6.75 HP per second,
                    // 54 in all.
                    healPerSecond = Derived.MaxHp * def.Amount / def.Duration;
                    healUntil = Time + def.Duration;
                    break;
                case ConsumableKind.ManaOverTime:
                    manaPerSecond = Derived.MaxMana * def.Amount / def.Duration;
                    manaUntil = Time + def.Duration;
                    break;
                case ConsumableKind.ResetCooldowns:
                    // Clears all four slots at once.
                    for (int i = 0; i < cooldowns.Length; i++) cooldowns[i] = 0f;
                    cooldownResetUsed = true;
                    break;
            }
            return events;
        }

        private void StepConsumables(float dt)
        {
            drinkCooldown = Math.Max(0f, drinkCooldown - dt);
            // Overlap of this step, [Time − dt, Time], with the window ending at healUntil. Time
            // has already advanced in Step. Example: healUntil 10, Time 9.8 to 10.3 gives 0.2 s of
            // healing; an inactive window gives a negative value, clamped to 0.
            float healTicking = Math.Max(0f, Math.Min(dt, healUntil - (Time - dt)));
            float manaTicking = Math.Max(0f, Math.Min(dt, manaUntil - (Time - dt)));
            if (healTicking > 0f)
            {
                float before = Hero.hp;
                Hero.hp = Math.Min(Derived.MaxHp, Hero.hp + healPerSecond * healTicking);
                // Adds the gain after the cap, so the popup shows what was really healed.
                healShown += (Hero.hp - before);
            }
            if (manaTicking > 0f)
            {
                float before = Hero.mana;
                Hero.mana = Math.Min(Derived.MaxMana, Hero.mana + manaPerSecond * manaTicking);
                manaShown += (Hero.mana - before);
            }
            // One floating number per second instead of per tick, so the
            // screen does not drown in heal pops.
            overTimeTick += dt;
            // Also true when no tonic was ever drunk, which flushes whole amounts at once instead
            // of waiting a second.
            bool finished = Time >= healUntil && Time >= manaUntil;
            if (overTimeTick < 1f && !finished) return;
            overTimeTick = 0f;
            // Truncates to whole numbers: 6.75 shown emits 6 and carries 0.75.
            int healWhole = (int)healShown, manaWhole = (int)manaShown;
            if (healWhole > 0) { events.Add(BattleEvent.Of(BattleEventType.HeroHealed, healWhole)); healShown -= healWhole; }
            if (manaWhole > 0) { events.Add(BattleEvent.Of(BattleEventType.ManaRestored, manaWhole)); manaShown -= manaWhole; }
        }

        // ---- internals --------------------------------------------------

        private void RestoreMana(int amount)
        {
            // Zero or negative amounts change nothing and add no event.
            if (amount <= 0) return;
            Hero.mana = Math.Min(Derived.MaxMana, Hero.mana + amount);
            events.Add(BattleEvent.Of(BattleEventType.ManaRestored, amount));
        }

        private void StepHeroAttacks(float dt)
        {
            // Shadow Step doubles the swing rate for its window.
            float rate = Time < shadowStepUntil ? 2f : 1f;
            float interval = Derived.AttackInterval / rate;

            heroAttackTimer -= dt;
            // At most ten swings per step. If the guard runs out, the timer stays negative and the
            // rest of the catch-up happens next step.
            int guard = 10; // bounded catch-up if a frame was badly late
            while (heroAttackTimer <= 0f && AliveCount > 0 && guard-- > 0)
            {
                EnsureLiveTarget();
                EnemyState t = Target;
                // hitCount lives on Hero, so the every-Nth-hit count carries over between fights.
                Hero.hitCount++;
                float mult = DamageTakenMultiplier(t);
                // With EveryNthHit 3, hits 3, 6, 9 and so on get EveryNthHitMult.
                if (Derived.EveryNthHit > 0 && Hero.hitCount % Derived.EveryNthHit == 0)
                    mult *= Derived.EveryNthHitMult;

                bool crit;
                int dmg = StatCalculator.RollAttack(Derived, mult, out crit);
                // Hp may go below zero here; ReportNewDeaths clamps it.
                t.Hp -= dmg;
                events.Add(BattleEvent.Of(BattleEventType.HeroHit, dmg, crit, null, false, TargetIndex));
                // Only auto-swings call lifesteal; skill hits do not.
                ApplyLifesteal(dmg);
                // Deaths are reported inside the loop so the next catch-up swing retargets to a
                // living monster.
                ReportNewDeaths();
                // Adding the interval keeps the overshoot: interval 1.0 with the timer at −0.2
                // gives 0.8.
                heroAttackTimer += interval;
            }
        }

        /// <summary>A boss still standing after its minute turns reckless.</summary>
        private void StepEnrage(int index, float dt)
        {
            EnemyState e = Enemies[index];
            // Non-bosses carry −1 and are skipped, as are bosses that have already enraged.
            if (!e.IsBoss || e.Enraged || e.EnrageTimer < 0f) return;
            e.EnrageTimer -= dt;
            if (e.EnrageTimer > 0f) return;
            e.Enraged = true;
            e.EnrageTimer = 0f;
            // Damage 15 becomes 30. An interval of 1.5 becomes 1.0 and never drops below 0.3.
            e.Damage = GameRandom.Round(e.Damage * 2f);
            e.AttackInterval = Math.Max(0.3f, e.AttackInterval / 1.5f);
            // Caps the pending wind-up so the first enraged strike is not slower than the new
            // interval.
            e.AttackTimer = Math.Min(e.AttackTimer, e.AttackInterval);
            events.Add(BattleEvent.Of(BattleEventType.EnemyEnraged, 0, false, e.Def.Name + " ENRAGES!", false, index));
        }

        private void StepEnemyAttack(int index, float dt)
        {
            EnemyState e = Enemies[index];
            e.AttackTimer -= dt;
            if (e.AttackTimer > 0f) return;
            // At most one strike per enemy per step. If dt exceeds the interval, the timer stays
            // at or below zero and the enemy strikes again next step.
            e.AttackTimer += e.AttackInterval;

            float smokeBonus = Time < smokeBombUntil ? 0.5f : 0f;
            // Smoke Bomb adds 0.5 to the dodge chance, capped at 0.95: Dodge 0.10 becomes 0.60.
            if (GameRandom.Value() < Math.Min(0.95f, Derived.Dodge + smokeBonus))
            {
                events.Add(BattleEvent.Of(BattleEventType.HeroDodged, 0, false, null, false, index));
                return;
            }

            float guardMult = Time < ironGuardUntil ? 0.4f : 1f;
            float reductionMult = 1f - Derived.DamageReduction;
            // Example: Damage 20, random factor 1.0, Iron Guard 0.4, DamageReduction 0.25 (×0.75)
            // and IncomingDamageMult 1 give 6. Every landed hit deals at least 1.
            int taken = Math.Max(1, GameRandom.Round(
                    e.Damage * (0.9f + GameRandom.Value() * 0.2f)
                    * guardMult * reductionMult * Derived.IncomingDamageMult));
            Hero.hp -= taken;
            events.Add(BattleEvent.Of(BattleEventType.EnemyHit, taken, false, null, false, index));

            // Thorns only follow a landed, undodged hit on an enemy still alive.
            if (Derived.Thorns > 0f && !e.IsDead)
            {
                int reflected = GameRandom.Round(Derived.Thorns);
                e.Hp -= reflected;
                events.Add(BattleEvent.Of(BattleEventType.Thorns, reflected, false, null, false, index));
            }
        }

        /// <summary>
        /// Effects multiply together: all three active give 1.5 × 1.35 × 1.6 = 3.24.
        /// </summary>
        private float DamageTakenMultiplier(EnemyState target)
        {
            float m = 1f;
            if (Time < target.HexUntil) m *= 1.5f;
            if (Time < target.PoisonUntil) m *= 1.35f;
            if (Time < warCryUntil) m *= 1.6f;
            return m;
        }

        private void HitTarget(int dmg, bool crit) => HitEnemy(TargetIndex, dmg, crit);

        /// <summary>
        /// Does not report deaths; every caller ends with ResolveDeaths.
        /// </summary>
        private void HitEnemy(int index, int dmg, bool crit)
        {
            Enemies[index].Hp -= dmg;
            events.Add(BattleEvent.Of(BattleEventType.HeroHit, dmg, crit, null, true, index));
        }

        private void ApplyLifesteal(int dmg)
        {
            // No heal at full HP. Otherwise at least 1: 5% of a 10-damage hit rounds up to the
            // minimum of 1.
            if (Derived.Lifesteal <= 0f || Hero.hp >= Derived.MaxHp) return;
            Heal(Math.Max(1, GameRandom.Round(dmg * (Derived.Lifesteal / 100f))));
        }

        private void Heal(int amount)
        {
            if (amount <= 0) return;
            Hero.hp = Math.Min(Derived.MaxHp, Hero.hp + amount);
            events.Add(BattleEvent.Of(BattleEventType.HeroHealed, amount));
        }

        /// <summary>Keep the swing aimed at a living monster.</summary>
        private void EnsureLiveTarget()
        {
            // If every monster is dead, TargetIndex is left as it was.
            if (!Target.IsDead) return;
            for (int i = 0; i < Enemies.Count; i++)
                if (!Enemies[i].IsDead) { TargetIndex = i; return; }
        }

        /// <summary>Emit a one-shot EnemyDied event for each monster that fell.</summary>
        private void ReportNewDeaths()
        {
            for (int i = 0; i < Enemies.Count; i++)
            {
                EnemyState e = Enemies[i];
                if (e.IsDead && !e.DeathReported)
                {
                    e.DeathReported = true;
                    // DeathReported makes the event fire once, and zeroing Hp hides any overkill.
                    e.Hp = 0f;
                    events.Add(BattleEvent.Of(BattleEventType.EnemyDied, 0, false, null, false, i));
                }
            }
            // Retargets after deaths so the swing loop and skills aim at a living monster.
            EnsureLiveTarget();
        }

        private void ResolveDeaths()
        {
            // Once the fight has ended, the outcome never changes.
            if (IsOver) return;
            ReportNewDeaths();
            if (AliveCount == 0)
            {
                Outcome = BattleOutcome.Victory;
                return;
            }
            // Only defeat adds an event here; Victory adds none.
            if (Hero.hp <= 0f)
            {
                Hero.hp = 0f;
                Outcome = BattleOutcome.Defeat;
                events.Add(BattleEvent.Of(BattleEventType.HeroDied));
            }
        }
    }

    /// <summary>
    /// Mutable per-fight copy of one monster, scaled for the zone and changed by enrage and
    /// Empower.
    /// </summary>
    public sealed class EnemyState
    {
        /// <summary>A boss still alive after this many seconds enrages.</summary>
        public const float BossEnrageSeconds = 60f;

        public readonly EnemyDef Def;
        public float Hp;
        /// <summary>
        /// Changed by enrage and by Empower, so it can differ from the zone table.
        /// </summary>
        public int Damage;
        public float AttackInterval;
        public float AttackTimer;
        public int MaxHp { get; private set; }
        public int GoldReward { get; private set; }
        public int XpReward { get; private set; }

        /// <summary>
        /// Deadlines on the BattleSimulation clock; −1 means inactive.
        /// </summary>
        public float HexUntil = -1f;
        public float PoisonUntil = -1f;

        /// <summary>Seconds until a living boss enrages (-1: not a boss).</summary>
        public float EnrageTimer;
        public bool Enraged;
        public bool DeathReported;

        // Boss challenge: skipping floors of a tier fights the tier's boss
        // sooner, tougher and more generous.
        public int BonusDrops;
        public int ItemLevelBonus;
        /// <summary>
        /// Stays −1 unless Empower sets it.
        /// </summary>
        public int MinRarity = -1;

        /// <summary>
        /// The timer starts at a full interval, so enemies first strike after a whole interval,
        /// while the hero swings after half of one.
        /// </summary>
        public EnemyState(EnemyDef def, int zone)
        {
            Def = def;
            EnemyStats stats = Enemies.ForZone(zone, def.Kind);
            MaxHp = stats.Hp;
            Hp = stats.Hp;
            Damage = stats.Damage;
            AttackInterval = stats.AttackInterval;
            AttackTimer = stats.AttackInterval;
            GoldReward = stats.Gold;
            XpReward = stats.Xp;
            EnrageTimer = def.Kind == EnemyKind.Boss ? BossEnrageSeconds : -1f;
        }

        /// <summary>
        /// A boss the hero asked for early (boss challenge). Skipping more
        /// floors means a tougher, better-paying boss.
        /// </summary>
        public void Empower(int floorsSkipped)
        {
            // Zero or negative skips leave the boss unchanged.
            if (floorsSkipped <= 0) return;
            float statMult = BossChallenge.StatMult(floorsSkipped);
            float rewardMult = BossChallenge.RewardMult(floorsSkipped);
            // Three floors give StatMult 1.6, so HP 500 becomes 800 and the boss is healed to
            // full. RewardMult is 2.5, so gold 40 becomes 100. AttackInterval is not scaled.
            MaxHp = (int)Math.Round(MaxHp * statMult);
            Hp = MaxHp;
            Damage = (int)Math.Round(Damage * statMult);
            GoldReward = (int)Math.Round(GoldReward * rewardMult);
            XpReward = (int)Math.Round(XpReward * rewardMult);
            BonusDrops = BossChallenge.BonusDrops(floorsSkipped);
            ItemLevelBonus = BossChallenge.ItemLevelBonus(floorsSkipped);
            MinRarity = BossChallenge.MinRarity(floorsSkipped);
        }

        public bool IsBoss => Def.Kind == EnemyKind.Boss;
        public bool IsDead => Hp <= 0f;

        /// <summary>
        /// A zero MaxHp gives 0. The value is not capped at 1.
        /// </summary>
        public float HpFraction => MaxHp <= 0 ? 0f : Math.Max(0f, Hp / MaxHp);
    }

    /// <summary>Boss-skip rules shared by the map and the battle.</summary>
    public static class BossChallenge
    {
        /// <summary>Floors until the boss from a zone inside a tier (0 on a boss floor).</summary>
        public static int FloorsLeft(int zone)
            => Zones.IsBossFloor(zone) ? 0 : Zones.FloorsPerTier - Zones.FloorInTier(zone);

        /// <summary>The boss floor the challenge jumps to from <paramref name="zone"/>.</summary>
        public static int BossZone(int zone) => zone + FloorsLeft(zone);

        // Deliberately gentle: a full 9-floor skip is ~2.8x HP for ~5.5x gold.
        // A challenge, not a cash machine.
        /// <summary>Boss HP and damage multiplier for skipping <paramref name="skipped"/> floors (+20%/floor).</summary>
        public static float StatMult(int skipped) => 1f + 0.2f * Math.Max(0, skipped);

        /// <summary>Boss gold/xp multiplier for skipping <paramref name="skipped"/> floors (+50%/floor).</summary>
        public static float RewardMult(int skipped) => 1f + 0.5f * Math.Max(0, skipped);

        /// <summary>Every second skipped floor adds a guaranteed boss drop.</summary>
        public static int BonusDrops(int skipped) => Math.Max(0, skipped) / 2;

        /// <summary>
        /// One item level per skipped floor; a negative skip counts as 0.
        /// </summary>
        public static int ItemLevelBonus(int skipped) => Math.Max(0, skipped);

        /// <summary>Big skips (5+ floors) raise the minimum drop rarity.</summary>
        public static int MinRarity(int skipped) => skipped >= 5 ? 4 : 3;
    }
}
