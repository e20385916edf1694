using UnityEngine;

namespace LastReliquary.World
{
    /// <summary>Remembers a hero who slipped out of sight for a few seconds, at the place she
    /// was last seen.</summary>
    public sealed class MobPursuit
    {
        public const float MemorySeconds = 3f;
        float remaining;

        public Vector2 Target { get; private set; }

        public void Clear() { remaining = 0f; }

        /// <summary>
        /// Sight refreshes the target and the 3 s memory; without sight the memory runs down while
        /// the target stays put. Returns whether to keep pursuing.
        /// </summary>
        public bool Update(bool seesHero, Vector2 heroPosition, float dt)
        {
            if (seesHero)
            {
                Target = heroPosition;
                remaining = MemorySeconds;
            }
            else
            {
                remaining = Mathf.Max(0f, remaining - dt);
            }
            return remaining > 0f;
        }
    }
}
