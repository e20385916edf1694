/*
 * Plays one-shot sound effects and per-character voice clips through a fixed pool of AudioSources
 * on one GameObject, and keeps a master volume saved in PlayerPrefs. The static Play and Voice
 * entry points forward to the single live instance that Awake registers, so they do nothing until
 * Create, or any other AddComponent, has run. Each request names a Resources folder. PlayFolder
 * throttles requests per folder, loads and caches that folder's clips, picks one at random and
 * hands it to the next source in round-robin order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LastReliquary.Core
{
    public sealed class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Size of the source pool; the round-robin index in PlayFolder wraps after this many
        /// sources.
        /// </summary>
        private const int Voices = 10;
        private const string MuteKey = "lr_muted";
        private const string VolumeKey = "lr_volume";

        private static AudioManager instance;

        private readonly AudioSource[] sources = new AudioSource[Voices];
        private readonly Dictionary<string, AudioClip[]> clips = new Dictionary<string, AudioClip[]>();
        /// <summary>
        /// Unscaled time at which each folder last started a clip, keyed by folder name, checked
        /// against that folder's minimum interval.
        /// </summary>
        private readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        /// <summary>
        /// Index of the source that the next PlayFolder call uses.
        /// </summary>
        private int next;

        public static float Volume { get; private set; }
        /// <summary>
        /// Each entry gives the Resources folder under Audio/, the volume relative to the master
        /// Volume, and the minimum seconds between plays of that folder. Play ignores any effect
        /// that has no entry here.
        /// </summary>
        private static readonly Dictionary<Sfx, Setting> settings = new Dictionary<Sfx, Setting>
        {
            { Sfx.UiClick,      new Setting("ui_click",      0.5f,  0.05f) },
            { Sfx.UiOpen,       new Setting("ui_open",       0.7f,  0.1f) },
            { Sfx.UiClose,      new Setting("ui_close",      0.6f,  0.1f) },
            { Sfx.Equip,        new Setting("equip",         0.7f,  0.1f) },
            { Sfx.Coins,        new Setting("coins",         0.6f,  0.1f) },
            { Sfx.Footstep,     new Setting("footstep",      0.25f, 0.1f) },
            { Sfx.Swing,        new Setting("swing",         0.45f, 0.05f) },
            { Sfx.Hit,          new Setting("hit",           0.6f,  0.05f) },
            { Sfx.Crit,         new Setting("crit",          0.6f,  0.1f) },
            { Sfx.HeroHurt,     new Setting("hero_hurt",     0.45f, 0.08f) },
            { Sfx.Miss,         new Setting("miss",          0.4f,  0.08f) },
            { Sfx.Spell,        new Setting("spell",         0.6f,  0.1f) },
            { Sfx.Heal,         new Setting("heal",          0.45f, 0.8f) },
            { Sfx.BattleStart,  new Setting("battle_start",  0.6f,  0.3f) },
            { Sfx.Victory,      new Setting("victory",       0.6f,  0.5f) },
            { Sfx.Defeat,       new Setting("defeat",        0.7f,  0.5f) },
            { Sfx.LevelUp,      new Setting("level_up",      0.7f,  0.5f) },
            { Sfx.Loot,         new Setting("loot",          0.6f,  0.2f) },
            { Sfx.Descend,      new Setting("descend",       0.7f,  0.5f) },
            { Sfx.Enrage,       new Setting("enrage",        0.8f,  0.5f) },
            { Sfx.Flee,         new Setting("flee",          0.6f,  0.3f) },
            { Sfx.Denied,       new Setting("denied",        0.5f,  0.5f) },
        };

        private struct Setting
        {
            public string Folder;
            public float Volume;
            public float MinInterval;

            public Setting(string folder, float volume, float minInterval)
            {
                Folder = folder;
                Volume = volume;
                MinInterval = minInterval;
            }
        }

        public static AudioManager Create(Transform parent)
        {
            var go = new GameObject("Audio");
            go.transform.SetParent(parent, false);
            return go.AddComponent<AudioManager>();
        }

        private void Awake()
        {
            instance = this;
            for (int i = 0; i < Voices; i++)
            {
                var s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                // Fully 2D, so the position of the sources has no effect on loudness.
                s.spatialBlend = 0f;
                sources[i] = s;
            }
            // Unmuted by default unless the old mute flag was set.
            float def = PlayerPrefs.GetInt(MuteKey, 0) == 1 ? 0f : 0.8f;
            // A stored volume takes precedence over this default, and the result is clamped to
            // 0..1 even if the stored value is out of range.
            Volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, def));
            // The listener stays at full volume; the master level is applied to each shot in
            // PlayFolder instead.
            AudioListener.volume = 1f;
            gameObject.AddComponent<MusicPlayer>();
        }

        private void OnDestroy()
        {
            // Clears the static reference only while it still points at this object, so a newer
            // manager is not unregistered.
            if (instance == this) instance = null;
        }

        /// <summary>Pause all audio while the window is unfocused.</summary>
        private void OnApplicationFocus(bool focused)
        {
            AudioListener.pause = !focused;
        }

        public static void SetVolume(float volume)
        {
            // Clamped to 0..1 and written to PlayerPrefs; it affects the next shot, not sounds
            // already playing.
            Volume = Mathf.Clamp01(volume);
            PlayerPrefs.SetFloat(VolumeKey, Volume);
        }

        public static void Play(Sfx sfx, float pitch = 1f)
        {
            Setting s;
            if (instance == null || !settings.TryGetValue(sfx, out s)) return;
            instance.PlayFolder(s.Folder, s.Volume, s.MinInterval, pitch);
        }

        /// <summary>Per-character grunt: one random voice_&lt;artId&gt; clip per hit.</summary>
        public static void Voice(string artId, float pitch = 1f)
        {
            if (instance == null || string.IsNullOrEmpty(artId)) return;
            // Each artId gets its own folder key and throttle entry, so different characters'
            // grunts do not block each other.
            instance.PlayFolder("voice_" + artId, 0.55f, 0.25f, pitch);
        }

        private void PlayFolder(string folder, float volume, float minInterval, float pitch)
        {
            float prev;
            // A repeat of the same folder within minInterval seconds is dropped. Unscaled time
            // keeps the throttle working when Time.timeScale changes. Example: Hit has 0.05, so
            // two hits 0.03 s apart play only once.
            if (lastPlayed.TryGetValue(folder, out prev) && Time.unscaledTime - prev < minInterval) return;
            AudioClip[] list = Load(folder);
            // An empty folder plays nothing and records no time.
            if (list.Length == 0) return;
            lastPlayed[folder] = Time.unscaledTime;

            AudioSource s = sources[next];
            next = (next + 1) % sources.Length;
            // Randomises the requested pitch by about ±6% so repeated clips vary; the pitch stays
            // set on that source.
            s.pitch = pitch * Random.Range(0.94f, 1.06f);
            // At zero master volume the throttle time and the source index still advance, but no
            // clip starts.
            if (Volume <= 0f) return;
            // Unity's integer Random.Range excludes its upper bound, so the index is always valid.
            // The final level is the effect volume times the master volume, for example Footstep
            // 0.25 × 0.8 = 0.2.
            s.PlayOneShot(list[Random.Range(0, list.Length)], volume * Volume);
        }

        private AudioClip[] Load(string folder)
        {
            AudioClip[] list;
            if (!clips.TryGetValue(folder, out list))
            {
                // Each folder is loaded once and cached, empty results included, so a folder with
                // no clips is not searched again.
                list = Resources.LoadAll<AudioClip>("Audio/" + folder);
                clips[folder] = list;
            }
            return list;
        }
    }
}
