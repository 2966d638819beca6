using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// A unit's spoken lines (greeting, joining, dying). Looked up by name in
    /// Resources/UnitSounds, so a unit without an entry is silent rather than
    /// broken.
    ///
    /// Spoken lines play on the local AudioListener, with nothing about the
    /// unit's own position.
    /// </summary>
    public static class UnitVoice
    {
        public const string Folder = "UnitSounds";
        public static int Played;
        public static string LastPlayed;

        static AudioSource source;
        static float lastTime;

        public static float Volume = 0.8f;

        static readonly Dictionary<string, AudioClip> clips = new();

        /// <summary>
        /// Loaded on first ask and held for good -- these are a handful of short
        /// voice lines, and holding even the null answer stops a line that is not
        /// imported yet from hitting the disk on every death in a battle.
        /// </summary>
        public static AudioClip Clip(string name)
        {
            // Blank names return null without being cached or logged.
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            if (clips.TryGetValue(name, out var hit)) return hit;
            // Only the file name without extension is used, so a path or an extension in the data
            // still finds the clip in Folder.
            hit = Resources.Load<AudioClip>(Folder + "/" + System.IO.Path.GetFileNameWithoutExtension(name));
            if (hit == null) Debug.LogWarning($"[Sounds] '{name}' not found in Assets/Resources/{Folder}.");
            // A failed lookup is cached as null, so the warning shows once per name.
            clips[name] = hit;
            return hit;
        }

        /// <summary>True when at least one of the pair was imported.</summary>
        public static bool Has(string a, string b) => Clip(a) != null || Clip(b) != null;

        /// <summary>
        /// Plays one of `a`/`b` on the local listener, picked at random when both
        /// exist. True when there was a clip to play.
        /// </summary>
        public static bool Play(string a, string b)
        {
            var ca = Clip(a); var cb = Clip(b);
            if (ca == null && cb == null) return false;
            var clip = ca == null ? cb : cb == null ? ca : (Random.value < 0.5f ? ca : cb);
            if (clip == null) return false;

            // The same clip asked for again within 0.08s is not restarted but still counts as
            // played, so callers do not fall back to another sound.
            if (Time.unscaledTime - lastTime < 0.08f && LastPlayed == clip.name) return true;
            if (source == null)
            {
                var go = new GameObject("UnitVoice");
                Object.DontDestroyOnLoad(go);
                source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.ignoreListenerPause = true;
            }
            // A single source means a new line cuts off the previous one instead of overlapping
            // it.
            source.Stop();
            source.clip = clip;
            source.volume = Volume;
            source.Play();
            lastTime = Time.unscaledTime;
            LastPlayed = clip.name;
            Played++;
            return true;
        }

        // ------------------------------------------------------------------
        // Battle sounds.
        //
        // Voices, hits and deaths inside a battle, heard only where the camera
        // can see them and quieter when they are off screen.

        public static int BattlePlayed;
        static AudioSource battleSource;
        public static float BattleVolume = 0.6f;

        /// <summary>
        /// Fires with the pair, the position and whether it resolved to a clip,
        /// for every request.
        /// </summary>
        public static event System.Action<string, string, Vector3, bool> Requested;

        /// <summary>
        /// Picks between the two like Play does, and will not stack the same
        /// clip on top of itself -- a squad of ten dying together is one groan,
        /// not ten.
        /// </summary>
        public static bool PlayAt(string a, string b, Vector3 at)
        {
            var ca = Clip(a); var cb = Clip(b);
            // Fired before the visibility check, so listeners see requests that end up unheard
            // too.
            Requested?.Invoke(a, b, at, ca != null || cb != null);
            if (ca == null && cb == null) return false;
            // A sound at a point the camera does not show is dropped completely; the volume drop
            // below applies only to points that pass this check.
            if (!TAKSuccessor.Skills.SkillVfx.Visible(at)) return false;
            var clip = ca == null ? cb : cb == null ? ca : (Random.value < 0.5f ? ca : cb);
            // The same clip within 0.15s is dropped rather than stacked.
            if (lastBattle.TryGetValue(clip, out var t) && Time.time - t < 0.15f)
                return false;
            lastBattle[clip] = Time.time;

            if (battleSource == null)
            {
                var go = new GameObject("UnitBattleSounds");
                Object.DontDestroyOnLoad(go);
                battleSource = go.AddComponent<AudioSource>();
                // 2D, like the spoken lines; the volume is set from the view below.
                battleSource.playOnAwake = false;
                battleSource.spatialBlend = 0f;
            }
            // Quieter off to the edge of the view: the action you are
            // attached to is the one on screen, not the one behind you.
            float volume = BattleVolume;
            var cam = Camera.main;
            if (cam != null)
            {
                var view = cam.WorldToViewportPoint(at);
                // The view is allowed a 10% margin past each edge before the volume drops; z < 0
                // means the point is behind the camera.
                if (view.z < 0f || view.x < -0.1f || view.x > 1.1f || view.y < -0.1f || view.y > 1.1f)
                    volume *= 0.45f;
            }
            battleSource.PlayOneShot(clip, volume);
            BattlePlayed++;
            return true;
        }

        static readonly Dictionary<AudioClip, float> lastBattle = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetBattle() { lastBattle.Clear(); BattlePlayed = 0; }
    }
}
