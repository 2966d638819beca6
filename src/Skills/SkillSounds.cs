using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    /// <summary>
    /// Procedural one-shot sounds for skill effects, pooled through a single
    /// AudioSource (no per-cast allocations after the first of each type).
    /// </summary>
    public static class SkillSounds
    {
        private const int Rate = 22050;
        private static readonly Dictionary<SkillSound, AudioClip> clips = new Dictionary<SkillSound, AudioClip>();
        private static AudioSource source;
        private static float lastPlay;
        private static SkillSound lastSound;

        /// <summary>Event-audio volume 0-1 (multiplies the skill volume).</summary>
        public static float Volume = 0.55f;

        /// <summary>Skill Sound Requested - emitted for every skill sound attempt (file or procedural) so the
        /// skill sound phase logger can record what actually played.</summary>
        public static event System.Action<string, string, Vector3, bool> Requested;

        /// <summary>Plays a data-driven skill sound at a world position: a file-backed clip under
        /// Resources/SkillSounds/&lt;soundFile&gt; when the skill has one (and it loaded), otherwise the built-in
        /// procedural approximation of sound type.</summary>
        public static void Play(SkillDef def, Vector3 at, float vol = 1f)
        {
            if (def == null) return;
            string file = def.soundFile;
            if (!string.IsNullOrEmpty(file) && file.IndexOf('|') >= 0)
            {
                // A pool of variants - a different one each cast.
                string[] pool = file.Split('|');
                // Each '|'-separated entry is equally likely; Random.Range with int bounds
                // excludes the upper bound, so the index stays within the pool. An empty entry
                // yields an empty name, which FileClip turns into the procedural fallback.
                file = pool[Random.Range(0, pool.Length)].Trim();
            }
            var clip = FileClip(file);
            // Raised before the visibility and de-dupe checks, so the logger records attempts,
            // including ones that end up silent.
            Requested?.Invoke(file, def.sound.ToString(), at, clip != null);
            if (clip == null) { Play(def.sound, at, vol); return; }
            if (!SkillVfx.Visible(at)) return;
            // De-dupe only repeats of the same sound (any type), so distinct sounds can stack.
            if (def.soundFile == lastFile && Time.time - lastPlay < 0.08f) return;
            // Resetting lastSound keeps a procedural sound of the previously played type from
            // being suppressed right after a file sound; the procedural path clears lastFile
            // likewise.
            lastFile = def.soundFile; lastSound = SkillSound.None; lastPlay = Time.time;
            Output(at, clip, vol);
            FilesPlayed++;
        }

        /// <summary>Cached loaded clips per file name; a missing file logs once and caches null (procedural
        /// fallback) so the Resources lookup happens once per sound, not per cast.</summary>
        private static readonly Dictionary<string, AudioClip> files = new Dictionary<string, AudioClip>();
        public const string FileFolder = "SkillSounds"; // Assets/Resources/SkillSounds/<name>

        public static AudioClip FileClip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (files.TryGetValue(name, out var cached)) return cached;
            // Only the bare file name is used: any folder part and the extension are dropped, so
            // "fx/boom.wav" loads SkillSounds/boom.
            var clip = Resources.Load<AudioClip>(FileFolder + "/" + System.IO.Path.GetFileNameWithoutExtension(name));
            if (clip == null) Debug.LogWarning($"[Skills] Sound file '{name}' not found in Assets/Resources/{FileFolder} - using the built-in sound.");
            // A null result is cached too, so a missing file is looked up and warned about only
            // once per name.
            files[name] = clip;
            return clip;
        }

        public static void Play(SkillSound s, Vector3 at, float vol = 1f)
        {
            // Procedural sounds at positions SkillVfx does not consider visible are skipped
            // entirely, unlike the off-screen attenuation in Output.
            if (s == SkillSound.None || !SkillVfx.Visible(at)) return;
            if (s == lastSound && Time.time - lastPlay < 0.08f) return;
            lastSound = s; lastFile = null; lastPlay = Time.time;
            Output(at, Clip(s), vol);
            Played++;
        }

        private static void Output(Vector3 at, AudioClip clip, float vol)
        {
            if (source == null)
            {
                // One persistent source created lazily and kept across scene loads; spatialBlend 0
                // makes it 2D, so distance never changes loudness and only the viewport check
                // does.
                var go = new GameObject(FileFolder); Object.DontDestroyOnLoad(go);
                source = go.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 0f;
            }
            // Off-screen sounds stay audible but subdued - ears attract attention but don't give away
            // exactly where the source is.
            var cam = Camera.main;
            if (cam != null)
            {
                var v = cam.WorldToViewportPoint(at);
                // A 10% margin around the viewport still counts as on-screen; z < 0 means the
                // point is behind the camera. Example: vol 1 off-screen gives 0.45 * 0.55 = 0.2475
                // at the default Volume.
                if (v.z < 0 || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f) vol *= 0.45f;
            }
            source.PlayOneShot(clip, vol * Volume);
        }
        private static string lastFile;
        /// <summary>Skill sounds played this session (diagnostic).</summary>
        public static int Played;

        /// <summary>Skill sounds played from a loaded file (vs the procedural fallback) this session - diagnostic.</summary>
        public static int FilesPlayed;

        private static AudioClip Clip(SkillSound s)
        {
            // The truthiness check also rebuilds a clip that Unity has destroyed while the
            // dictionary still holds the reference.
            if (clips.TryGetValue(s, out var c) && c) return c;
            // Fixed seed per type, so each procedural sound is identical every session and after
            // every rebuild.
            var rng = new System.Random(31 + (int)s);
            float[] data;
            switch (s)
            {
                case SkillSound.Rumble: data = Rumble(rng); break;
                case SkillSound.Whoosh: data = Whoosh(rng); break;
                case SkillSound.Crackle: data = Crackle(rng); break;
                case SkillSound.Chime: data = Chime(); break;
                default: data = Thunder(rng); break; // Thunder / Nuke
            }
            // Normalize peaks so effects share a consistent loudness.
            float peak = 0f;
            for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            // Scales so the loudest sample is 0.9, leaving headroom below clipping; an all-zero
            // buffer is left as it is to avoid dividing by zero.
            if (peak > 0f) for (int i = 0; i < data.Length; i++) data[i] *= 0.9f / peak;
            c = AudioClip.Create("Skill_" + s, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            clips[s] = c;
            return c;
        }

        // ---------- synthesis ----------

        private static float[] Buf(float secs) => new float[Mathf.CeilToInt(secs * Rate)];

        /// <summary>One-pole low-pass filter over noise; env is amplitude over t.</summary>
        private static void Noise(float[] b, System.Random rng, float cutoffHz, System.Func<float, float> env, System.Func<float, float> cutoffMul = null)
        {
            float s1 = 0f, s2 = 0f; // cascaded one-pole -> ~12 dB/oct
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float fc = cutoffHz * (cutoffMul != null ? cutoffMul(t) : 1f);
                // Coefficient of a one-pole low-pass at fc; at 900 Hz, a = 1 - exp(-2π·900/22050)
                // ≈ 0.226. It is recomputed per sample because cutoffMul can sweep fc.
                float a = 1f - Mathf.Exp(-2f * Mathf.PI * fc / Rate);
                float x = (float)(rng.NextDouble() * 2 - 1);
                s1 += a * (x - s1);
                s2 += a * (s1 - s2);
                b[i] += s2 * env(t);
            }
        }

        private static float[] Rumble(System.Random rng)
        {
            var b = Buf(1.6f);
            Noise(b, rng, 140f, t => Mathf.Clamp01(t / 0.05f) * Mathf.Exp(-t / 0.55f) * 3f);
            for (int i = 0; i < b.Length; i++) // low sweeping growl
            {
                float t = i / (float)Rate;
                // Instantaneous frequency falls from 48 Hz; the phase term uses (48 - 12t)·t, so
                // the actual pitch drops at twice the nominal 12 Hz/s.
                b[i] += 0.5f * Mathf.Sin(2 * Mathf.PI * (48f - 12f * t) * t) * Mathf.Exp(-t / 0.4f);
            }
            return b;
        }

        private static float[] Whoosh(System.Random rng)
        {
            var b = Buf(1.1f);
            // Filtered noise sweeping down with a summoning swell.
            Noise(b, rng, 900f, t => Mathf.Sin(Mathf.Clamp01(t / 1.1f) * Mathf.PI) * 2.5f,
                t => 0.4f + 1.4f * Mathf.Sin(Mathf.Clamp01(t / 1.1f) * Mathf.PI));
            return b;
        }

        private static float[] Crackle(System.Random rng)
        {
            var b = Buf(1.0f);
            // A bed of fast ticks + a low electric hum.
            Noise(b, rng, 2500f, t => 0.25f * Mathf.Exp(-t / 0.5f));
            for (int burst = 0; burst < 38; burst++)
            {
                // Leaving 900 samples of room keeps each 300-sample burst inside the buffer; this
                // needs the buffer to exceed 900 samples (1 s gives 22050).
                int start = (int)(rng.NextDouble() * (b.Length - 900));
                float amp = 0.4f + (float)rng.NextDouble() * 0.6f;
                for (int i = 0; i < 300; i++)
                    b[start + i] += amp * (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-i / 40f) *
                                    Mathf.Exp(-start / (float)Rate / 0.6f);
            }
            return b;
        }

        private static float[] Chime()
        {
            var b = Buf(1.8f);
            float[] freqs = { 1318.5f, 1975.5f, 2637f, 3951f }; // E6 bell partials
            float[] amps = { 1f, 0.55f, 0.35f, 0.18f };
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)Rate;
                float v = 0f;
                for (int p = 0; p < freqs.Length; p++)
                {
                    float start = p * 0.07f; // slight arpeggio
                    if (t < start) continue;
                    float tt = t - start;
                    v += amps[p] * Mathf.Sin(2 * Mathf.PI * freqs[p] * tt) *
                         Mathf.Exp(-tt / (0.6f - p * 0.08f)) * Mathf.Clamp01(tt / 0.003f);
                }
                b[i] = v;
            }
            return b;
        }

        private static float[] Thunder(System.Random rng)
        {
            var b = Buf(2.2f);
            // Both layers share one rng, so the boom's noise depends on the crack having consumed
            // its samples first; reordering changes the sound.
            Noise(b, rng, 3500f, t => t < 0.12f ? 2f * Mathf.Exp(-t / 0.03f) : 0f); // crack
            Noise(b, rng, 180f, t => Mathf.Clamp01((t - 0.05f) / 0.15f) * Mathf.Exp(-t / 0.7f) *
                                 (1f + 0.5f * Mathf.Sin(t * 13f)) * 3.5f);          // rolling boom
            return b;
        }
    }
}
