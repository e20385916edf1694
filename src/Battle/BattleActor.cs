/*
 * Create builds the actor as a parent object with a child "Sprite" that carries the renderer and
 * animator, so the lunge can move the child while the parent keeps its stage position. Setup
 * resets every timer and flag, so one actor can be reused across battles. The Play methods start
 * one-shot animations that return to the idle loop, and Update advances the lunge and flash timers
 * each frame. Once dead is set, all three Play methods do nothing until the next Setup.
 */
using UnityEngine;
using LastReliquary.Art;

namespace LastReliquary.Battle
{
    // One fighter on the stage: an idle sprite, a short lunge toward the foe when it attacks,
    // a tinted flash when it is hurt, and a death pose. Values and timing stay in the controller;
    // this only performs them.
    public sealed class BattleActor : MonoBehaviour
    {
        const float LungeSeconds = 0.25f;
        const float LungeDistance = 0.75f;
        const float FlashSeconds = 0.15f;
        static readonly Color HurtTint = new Color(1f, 0.45f, 0.45f, 1f);

        SpriteAnimator anim;
        Transform body;
        Vector2 lungeDirection;
        float lungeTimer;
        float flashTimer;
        bool dead;

        public bool IsDead { get { return dead; } }
        public bool DeathFinished { get; private set; }
        // Where floating numbers anchor, above the head.
        public Vector3 OverheadPoint { get { return transform.position + Vector3.up * 1.4f; } }

        public static BattleActor Create(Transform parent, string actorName, int sortingOrder)
        {
            var go = new GameObject(actorName);
            go.transform.SetParent(parent, false);
            var actor = go.AddComponent<BattleActor>();
            var spriteGo = new GameObject("Sprite");
            spriteGo.transform.SetParent(go.transform, false);
            var renderer = spriteGo.AddComponent<SpriteRenderer>();
            renderer.sortingOrder = sortingOrder;
            actor.body = spriteGo.transform;
            actor.anim = spriteGo.AddComponent<SpriteAnimator>();
            return actor;
        }

        public void Setup(CharacterArt art, Vector2 position, Facing facing, Vector2 towardFoe)
        {
            transform.position = position;
            lungeDirection = towardFoe.normalized;
            dead = false;
            DeathFinished = false;
            lungeTimer = 0f;
            flashTimer = 0f;
            body.localPosition = Vector3.zero;
            anim.SetArt(art);
            anim.SetFacing(facing);
            anim.Renderer.color = Color.white;
            // Sorting follows height: y = 2 gives 100 - 16 = 84, so a fighter lower on screen
            // draws in front; this replaces the order passed to Create.
            anim.Renderer.sortingOrder = 100 - Mathf.RoundToInt(position.y * 8f);
            gameObject.SetActive(true);
        }

        // Points the lunge toward the given foe position.
        public void FaceFoe(Vector2 foePosition)
        {
            Vector2 delta = foePosition - (Vector2)transform.position;
            // A foe closer than 0.01 units gives no usable direction, so the previous direction is
            // kept.
            if (delta.sqrMagnitude > 0.0001f) lungeDirection = delta.normalized;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void PlayAttack()
        {
            if (dead) return;
            anim.Play(AnimKind.Attack, false, BackToIdle, true);
            lungeTimer = LungeSeconds;
        }

        public void PlayHurt()
        {
            if (dead) return;
            flashTimer = FlashSeconds;
            // The flash still starts during an attack, but the attack animation is not cut short
            // by the hurt one.
            if (anim.Current != AnimKind.Attack)
                anim.Play(AnimKind.Hurt, false, BackToIdle, true);
        }

        public void PlayDie()
        {
            if (dead) return;
            dead = true;
            // Clearing the lunge and the body offset makes the death pose play at the stage
            // position rather than mid-lunge.
            lungeTimer = 0f;
            body.localPosition = Vector3.zero;
            anim.Play(AnimKind.Die, false, () => DeathFinished = true, true);
        }

        void BackToIdle()
        {
            // The dead check keeps an Idle loop from replacing the death pose if this runs after
            // PlayDie.
            if (!dead) anim.Play(AnimKind.Idle, true, null, true);
        }

        void Update()
        {
            if (lungeTimer > 0f)
            {
                lungeTimer = Mathf.Max(0f, lungeTimer - Time.deltaTime);
                // t runs from 0 to 1, so sin(t·π) peaks halfway through at the full 0.75 offset
                // and falls back to zero; a component of 0.45 rounds to 0.5 on the 1/8 grid.
                float t = 1f - lungeTimer / LungeSeconds;
                Vector2 offset = lungeDirection * Mathf.Sin(t * Mathf.PI) * LungeDistance;
                offset.x = Mathf.Round(offset.x * 8f) / 8f;
                offset.y = Mathf.Round(offset.y * 8f) / 8f;
                body.localPosition = offset;
            }
            if (flashTimer > 0f)
            {
                flashTimer -= Time.deltaTime;
                // On the frame the timer crosses zero the tint resets to white, and after that
                // this branch is skipped.
                anim.Renderer.color = flashTimer > 0f ? HurtTint : Color.white;
            }
        }
    }
}
