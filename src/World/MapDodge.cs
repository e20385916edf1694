using UnityEngine;
using LastReliquary.Rules;

namespace LastReliquary.World
{
    /// <summary>The hero's dodge roll on the map: a short burst in one direction, then a
    /// cooldown that depends on the hero's class.</summary>
    public sealed class MapDodge
    {
        public const float Duration = 0.2f;
        /// <summary>
        /// A full burst covers 0.2 s × 12 = 2.4 units.
        /// </summary>
        public const float Speed = 12f;

        /// <summary>
        /// Seconds counted from the start of the roll, so the 0.2 s burst runs inside it.
        /// </summary>
        public static float Cooldown(ClassId heroClass)
        {
            switch (heroClass)
            {
                case ClassId.Duelist: return 3f;
                case ClassId.Nightstalker: return 2f;
                default: return 4f;
            }
        }

        public float Remaining { get; private set; }
        public float ActiveRemaining { get; private set; }
        public Vector2 Direction { get; private set; }

        public bool Active { get { return ActiveRemaining > 0f; } }

        public bool TryStart(ClassId heroClass, Vector2 direction)
        {
            // Directions shorter than 0.1 are refused, so a resting stick never rolls; a refused
            // roll leaves the cooldown untouched.
            if (Remaining > 0f || direction.sqrMagnitude < 0.01f)
            {
                return false;
            }
            Direction = direction.normalized;
            ActiveRemaining = Duration;
            Remaining = Cooldown(heroClass);
            return true;
        }

        /// <summary>Advances, returns the seconds actually inside the burst this frame so a
        /// long frame cannot carry the burst past Duration.</summary>
        public float Step(float dt)
        {
            // Example: 0.05 s of burst left and a 0.1 s frame returns 0.05.
            float spent = Mathf.Min(ActiveRemaining, dt);
            ActiveRemaining = Mathf.Max(0f, ActiveRemaining - dt);
            Remaining = Mathf.Max(0f, Remaining - dt);
            return spent;
        }

        /// <summary>Restores a saved cooldown, with no roll in progress.</summary>
        public void Restore(float cooldown)
        {
            ActiveRemaining = 0f;
            Remaining = Mathf.Max(0f, cooldown);
        }
    }
}
