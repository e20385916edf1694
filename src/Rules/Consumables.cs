/*
 * Describes the single-use battle items and keeps the hero's carried stacks in hero.consumables.
 * ConsumableDef is a fixed record whose Kind and Amount decide the effect that BattleSimulation
 * applies. Consumables holds the catalogue, the shop price curve and the stack operations used by
 * shops and battle: Add caps each stack at MaxCarried, and TakeOne removes one item and drops an
 * emptied stack.
 */
using System;
using System.Collections.Generic;

namespace LastReliquary.Rules
{
    /// <summary>
    /// Single-use items carried into battle. Healing Draught drinks instantly;
    /// Healing Tonic keeps healing over time.
    /// </summary>
    public sealed class ConsumableDef
    {
        public readonly string Id, Name;
        public readonly ConsumableKind Kind;
        /// <summary>Amount: heal%/mana% (0..1), or 0 for the elixir.</summary>
        public readonly float Amount;
        /// <summary>Seconds for over-time kinds; 0 for instant ones.</summary>
        public readonly float Duration;
        /// <summary>Shop price on the first map; grows with depth.</summary>
        public readonly int BasePrice;

        /// <summary>
        /// Only the cooldown reset is limited to one use per fight.
        /// </summary>
        public bool OncePerFight => Kind == ConsumableKind.ResetCooldowns;
        /// <summary>
        /// True for the two tonics, which have a Duration of 8 s.
        /// </summary>
        public bool OverTime => Duration > 0f;

        public string Description
        {
            get
            {
                // Amount 0.45 gives 45. The reset has Amount 0, but its text does not use it.
                int pct = (int)Math.Round(Amount * 100f);
                switch (Kind)
                {
                    case ConsumableKind.HealInstant: return "Restores " + pct + "% of max HP at once.";
                    case ConsumableKind.HealOverTime: return "Restores " + pct + "% of max HP over " + Duration + " seconds.";
                    case ConsumableKind.ManaInstant: return "Restores " + pct + "% of max mana at once.";
                    case ConsumableKind.ManaOverTime: return "Restores " + pct + "% of max mana over " + Duration + " seconds.";
                    case ConsumableKind.ResetCooldowns: return "Every skill is ready again. Once per fight.";
                    default: return "";
                }
            }
        }

        public ConsumableDef(string id, string name, ConsumableKind kind,
                             float amount, float duration, int basePrice)
        {
            Id = id; Name = name; Kind = kind;
            Amount = amount; Duration = duration; BasePrice = basePrice;
        }
    }

    /// <summary>One carried stack of a consumable.</summary>
    [System.Serializable]
    public class ConsumableStack
    {
        public string id;
        public int count;
    }

    public static class Consumables
    {
        /// <summary>
        /// Cap per stack, not for all consumables together.
        /// </summary>
        public const int MaxCarried = 10;

        /// <summary>Cooldown between drinks so a tonic cannot be spammed.</summary>
        public const float DrinkCooldown = 1.5f;

        /// <summary>
        /// Instant kinds have Duration 0; over-time kinds spread Amount over Duration seconds.
        /// </summary>
        public static readonly ConsumableDef[] All =
        {
            new ConsumableDef("healing_draught", "Healing Draught", ConsumableKind.HealInstant, 0.25f, 0f, 12),
            new ConsumableDef("healing_tonic",   "Healing Tonic", ConsumableKind.HealOverTime, 0.45f, 8f, 16),
            new ConsumableDef("mana_draught",    "Mana Draught",  ConsumableKind.ManaInstant, 0.30f, 0f, 10),
            new ConsumableDef("mana_tonic",      "Mana Tonic",    ConsumableKind.ManaOverTime, 0.55f, 8f, 14),
            new ConsumableDef("hourglass_elixir","Hourglass Elixir", ConsumableKind.ResetCooldowns, 0f, 0f, 45),
        };

        public static ConsumableDef Get(string id)
        {
            // Linear search; an unknown id returns null.
            foreach (ConsumableDef d in All) if (d.Id == id) return d;
            return null;
        }

        /// <summary>Shop price once you have reached <paramref name="highestZone"/>.</summary>
        public static int Price(ConsumableDef def, int highestZone)
            => Math.Max(1, (int)Math.Round(def.BasePrice * Math.Pow(1.18, Math.Max(0, highestZone - 1))));

        public static int Count(Hero hero, string id)
        {
            if (hero == null || hero.consumables == null) return 0;
            // Returns the count of the first stack with that id.
            foreach (ConsumableStack s in hero.consumables) if (s.id == id) return s.count;
            return 0;
        }

        /// <summary>Add items, capped per stack. Returns how many were accepted.</summary>
        public static int Add(Hero hero, string id, int amount)
        {
            if (hero.consumables == null) hero.consumables = new List<ConsumableStack>();
            ConsumableStack stack = null;
            // If several stacks match, the last one receives the items.
            foreach (ConsumableStack s in hero.consumables) if (s.id == id) stack = s;
            if (stack == null)
            {
                stack = new ConsumableStack { id = id, count = 0 };
                hero.consumables.Add(stack);
            }
            // Accepts only what fits: count 8 with amount 5 accepts 2, and a negative amount
            // accepts 0.
            int accepted = Math.Max(0, Math.Min(amount, MaxCarried - stack.count));
            stack.count += accepted;
            return accepted;
        }

        public static bool TakeOne(Hero hero, string id)
        {
            if (hero.consumables == null) return false;
            foreach (ConsumableStack s in hero.consumables)
            {
                if (s.id != id || s.count <= 0) continue;
                s.count--;
                // Removing during the foreach is followed at once by return, so the loop never
                // advances over the changed list.
                if (s.count == 0) hero.consumables.Remove(s);
                return true;
            }
            return false;
        }
    }
}
