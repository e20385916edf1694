using UnityEngine;

namespace LastReliquary.Core
{
    /// <summary>
    /// Scene background music: the menu theme on the title, battle music in battle, and the
    /// exploring theme everywhere else. Two sources cross-fade between moods.
    /// </summary>
    public sealed class MusicPlayer : MonoBehaviour
    {
        private const string VolumeKey = "lr_music_volume";
        private const float FadeSeconds = 1.2f;
        // The slider sets the ceiling; this keeps music quieter than it.
        private const float Headroom = 0.6f;

        /// <summary>
        /// None means there is no GameManager; switching to it fades all music out.
        /// </summary>
        private enum Mood { None, Menu, Explore, Battle }

        private static MusicPlayer instance;

        /// <summary>0-1; takes effect immediately, no scene reload.</summary>
        public static float Volume { get; private set; }

        private AudioSource current;
        private AudioSource fading;
        private Mood mood;

        public static void SetVolume(float volume)
        {
            Volume = Mathf.Clamp01(volume);
            PlayerPrefs.SetFloat(VolumeKey, Volume);
        }

        private void Awake()
        {
            instance = this;
            // With no stored value, the slider starts at 0.6.
            Volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, Headroom));
            current = MakeSource();
            fading = MakeSource();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private AudioSource MakeSource()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0f;
            return source;
        }

        private void Update()
        {
            var next = MoodFor(GameManager.Instance);
            if (next != mood) Switch(next);

            // The slider sets the ceiling.
            float ceiling = Volume * Headroom;

            // Unscaled time keeps fades running while the game is paused. The rate scales with the
            // ceiling, so a full fade takes about FadeSeconds at any volume, e.g. ceiling 0.6
            // rises 0.5 per second. The 0.05 floor keeps a near-silent ceiling from fading almost
            // not at all.
            float step = Time.unscaledDeltaTime / FadeSeconds;
            // A lowered ceiling takes effect at once; only rises and fade-outs below it are eased.
            current.volume = Mathf.MoveTowards(Mathf.Min(current.volume, ceiling), current.clip != null ? ceiling : 0f,
                step * Mathf.Max(ceiling, 0.05f));
            fading.volume = Mathf.MoveTowards(Mathf.Min(fading.volume, ceiling), 0f, step * Mathf.Max(ceiling, 0.05f));
            // A source that is playing but silent is stopped, so it is idle when Switch next
            // reuses it.
            if (fading.isPlaying && fading.volume <= 0f) fading.Stop();
        }

        private static Mood MoodFor(GameManager game)
        {
            if (game == null) return Mood.None;
            switch (game.State)
            {
                case GameState.Title: return Mood.Menu;
                case GameState.Battle: return Mood.Battle;
                default: return Mood.Explore;
            }
        }

        private void Switch(Mood next)
        {
            mood = next;

            // Loads Resources/Music/menu, explore or battle. A missing clip loads as null, and the
            // new source stays silent while the old one fades.
            AudioClip clip = next == Mood.None ? null : Resources.Load<AudioClip>("Music/" + next.ToString().ToLowerInvariant());
            // The mood's clip is already the one rising: nothing to switch.
            if (clip != null && current.clip == clip) return;

            // The source that was fading is restarted from zero, so any clip still audible on it
            // is cut at once. This happens on quick back-to-back switches.
            var swap = current; // the one rising, which becomes the one falling
            current = fading;
            fading = swap;

            current.Stop();
            current.clip = clip;
            current.volume = 0f;
            if (clip != null) current.Play();
        }
    }
}
