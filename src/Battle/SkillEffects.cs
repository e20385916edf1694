/*
 * Maps each skill to a colour and shape and plays it as generated sprites on the battle stage.
 * Play looks up the style, emits one effect per listed enemy for area skills or one on the caster
 * or target otherwise, and Emit builds a GameObject using a sprite cached per shape. Update grows
 * and fades each effect over 0.65 seconds and then destroys it; Clear removes them all at once.
 * OnDestroy frees the generated sprites and their textures.
 */
using System.Collections.Generic;
using UnityEngine;
using LastReliquary.Rules;

namespace LastReliquary.Battle
{
    /// <summary>Shape of a skill's stage-effect sprite.</summary>
    public enum SkillEffectShape { Slash, Ring, Rune, Smoke }

    /// <summary>
    /// The stage colour and shape a skill flares.
    /// </summary>
    public sealed class SkillEffectStyle
    {
        public SkillEffectShape Shape;
        public Color Color;
        /// <summary>
        /// Self places the effect on the caster instead of the target; Area overrides it with one
        /// effect per listed enemy.
        /// </summary>
        public bool Self;
        public bool Area;

        /// <summary>
        /// Every skill not listed throws, so a new SkillId needs a case here before its effect can
        /// play.
        /// </summary>
        public static SkillEffectStyle For(SkillId skill)
        {
            switch (skill)
            {
                case SkillId.Cleave:
                    return Style(SkillEffectShape.Slash, new Color(1f, 0.8f, 0.3f), self: false, area: true);
                case SkillId.WarCry:
                    return Style(SkillEffectShape.Ring, new Color(1f, 0.4f, 0.15f), self: true);
                case SkillId.Executioner:
                    return Style(SkillEffectShape.Slash, Color.red);

                case SkillId.IronGuard:
                    return Style(SkillEffectShape.Rune, new Color(0.6f, 0.8f, 1f), self: true);
                case SkillId.Hex:
                    return Style(SkillEffectShape.Rune, new Color(0.8f, 0.3f, 1f));
                case SkillId.PlagueNova:
                    return Style(SkillEffectShape.Ring, new Color(0.3f, 1f, 0.2f), area: true);
                case SkillId.ManaSurge:
                    return Style(SkillEffectShape.Ring, Color.cyan);
                case SkillId.BloodDrain:
                    return Style(SkillEffectShape.Rune, new Color(1f, 0.2f, 0.4f));

                case SkillId.ShadowStep:
                    return Style(SkillEffectShape.Smoke, new Color(0.6f, 0.3f, 1f), self: true);
                case SkillId.Backstab:
                    return Style(SkillEffectShape.Slash, new Color(0.8f, 0.6f, 1f));
                case SkillId.PoisonStrike:
                    return Style(SkillEffectShape.Slash, Color.green);
                case SkillId.SmokeBomb:
                    return Style(SkillEffectShape.Smoke, new Color(0.7f, 0.75f, 0.8f), self: true);

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(skill));
            }
        }

        private static SkillEffectStyle Style(SkillEffectShape shape, Color color, bool self = false, bool area = false)
        {
            return new SkillEffectStyle { Shape = shape, Color = color, Self = self, Area = area };
        }
    }

    /// <summary>
    /// Skill flourishes on the stage: a short-lived sprite that swells and fades, placed
    /// on whoever was struck by the skill (or, for self-skills, on the caster).
    /// Sprites are generated on first use and cached per shape.
    /// </summary>
    public sealed class SkillEffects : MonoBehaviour
    {
        private sealed class Effect
        {
            public SpriteRenderer Renderer;
            public float Age;
            public Color Color;
            public bool Smoke;
        }

        private const float Duration = 0.65f;

        /// <summary>
        /// Running effects, each owning the GameObject created for it in Emit.
        /// </summary>
        private readonly List<Effect> active = new List<Effect>();
        /// <summary>
        /// One generated sprite per shape, made on first use and shared by every effect of that
        /// shape.
        /// </summary>
        private readonly Dictionary<SkillEffectShape, Sprite> sprites = new Dictionary<SkillEffectShape, Sprite>();

        public int ActiveCount => active.Count;

        /// <param name="enemies">Only the living — the dead have left the stage.</param>
        public void Play(SkillId skill, Vector2 hero, Vector2 target, IList<Vector2> enemies)
        {
            var style = SkillEffectStyle.For(skill);
            // Area wins over Self, and an empty enemy list emits nothing.
            if (style.Area)
            {
                foreach (var p in enemies)
                    Emit(style, p);
            }
            else
            {
                Emit(style, style.Self ? hero : target);
            }

            // Blood Drain and Mana Surge read on both parties: the target flares, and the
            // caster gets a flourish of his own.
            if (skill == SkillId.BloodDrain || skill == SkillId.ManaSurge)
            {
                // The caster's flourish borrows WarCry's ring for Blood Drain and IronGuard's rune
                // for Mana Surge.
                var beat = skill == SkillId.BloodDrain ? SkillId.WarCry : SkillId.IronGuard;
                Emit(SkillEffectStyle.For(beat), hero);
            }
        }

        private void Emit(SkillEffectStyle style, Vector2 feet)
        {
            if (!sprites.TryGetValue(style.Shape, out var sprite))
            {
                sprite = MakeSprite(style.Shape);
                sprites.Add(style.Shape, sprite);
            }

            var go = new GameObject("SkillEffect");
            go.transform.SetParent(transform, false);
            // Raised 0.7 units so the flare sits on the body rather than at the feet.
            go.transform.position = feet + Vector2.up * 0.7f;
            var rend = go.AddComponent<SpriteRenderer>();
            rend.sprite = sprite;
            // Order 500 draws above the backdrop and the actors.
            rend.sortingOrder = 500;
            rend.color = style.Color;

            // The base colour is stored because Update rewrites the renderer's alpha every frame.
            active.Add(new Effect { Renderer = rend, Color = style.Color, Smoke = style.Shape == SkillEffectShape.Smoke });
        }

        private void Update()
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var e = active[i];
                e.Age += Time.deltaTime;
                float t = e.Age / Duration;
                if (t >= 1f)
                {
                    Destroy(e.Renderer.gameObject);
                    active.RemoveAt(i);
                    continue;
                }
                // Grows from 0.45 scale; halfway through, a smoke puff is at 1.125 and other
                // shapes at 0.85.
                float scale = Mathf.Lerp(0.45f, e.Smoke ? 1.8f : 1.25f, t);
                e.Renderer.transform.localScale = Vector3.one * scale;
                var c = e.Color;
                // Opaque for the first half, then fading linearly: at t = 0.75 alpha is 0.5.
                c.a = Mathf.Min(1f, (1f - t) * 2f);
                e.Renderer.color = c;
            }
        }

        public void Clear()
        {
            foreach (var e in active)
            {
                // Hidden at once because Destroy takes effect only at the end of the frame.
                e.Renderer.enabled = false;
                Destroy(e.Renderer.gameObject);
            }
            active.Clear();
        }

        private void OnDestroy()
        {
            foreach (var sprite in sprites.Values)
            {
                // Each sprite has its own texture from MakeSprite, so both are destroyed.
                Destroy(sprite.texture);
                Destroy(sprite);
            }
        }

        #region Sprite generation

        private static Sprite MakeSprite(SkillEffectShape shape)
        {
            // Pixels default to transparent; only the shape is set opaque white, so the renderer
            // colour tints it.
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Measured from 15.5, so the 32-pixel grid is symmetric about its centre.
                    float dx = x - 15.5f, dy = y - 15.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    bool on;
                    switch (shape)
                    {
                        case SkillEffectShape.Slash:
                            // A band within 1.8 pixels of the line dy = 0.7·dx, cut off at radius
                            // 14.
                            on = Mathf.Abs(dy - dx * 0.7f) < 1.8f && r < 14f;
                            break;
                        case SkillEffectShape.Ring:
                            // A ring between radius 11 and 14.
                            on = r > 11f && r < 14f;
                            break;
                        case SkillEffectShape.Rune:
                            // A diamond outline where |dx| + |dy| is near 13, plus a short
                            // vertical bar in the middle.
                            on = Mathf.Abs(Mathf.Abs(dx) + Mathf.Abs(dy) - 13f) < 1.5f ||
                                 (Mathf.Abs(dx) < 1.5f && Mathf.Abs(dy) < 7f);
                            break;
                        default: // Smoke
                            // A disc of radius 13 with 3×3 blocks left out where (x/3 + y/3) % 3
                            // is 0, giving a broken, patchy look.
                            on = r < 13f && ((x / 3 + y / 3) % 3) != 0;
                            break;
                    }
                    if (on) pixels[y * 32 + x] = new Color32(255, 255, 255, 255);
                }
            }
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            tex.SetPixels32(pixels);
            tex.Apply();
            // At 16 pixels per unit the 32-pixel sprite spans 2 world units before scaling.
            return Sprite.Create(tex, new Rect(0, 0, 32, 32), Vector2.one * 0.5f, 16f);
        }

        #endregion
    }
}
