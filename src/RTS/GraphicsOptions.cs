using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The player's graphics choices, shown and set by the settings pages (MatchSettings, TakScreens).
    /// Each value is an index into its names; a change applies to the engine's quality settings at
    /// once and is kept in PlayerPrefs, and the kept choices apply again at the next start.
    /// </summary>
    public static class GraphicsOptions
    {
        public static readonly string[] MsaaNames = { "Off", "2x", "4x", "8x" };
        public static readonly string[] ShadowNames = { "Short", "Medium", "Long" };
        public static readonly string[] DetailNames = { "Low", "Medium", "High" };
        public static readonly string[] OnOff = { "Off", "On" };

        /// <summary>Sample counts, shadow distances (m) and LOD biases, parallel to the names.</summary>
        static readonly int[] samples = { 0, 2, 4, 8 };
        static readonly float[] shadowDistances = { 40f, 80f, 150f };
        static readonly float[] lodBiases = { 0.5f, 1f, 2f };

        /// <summary>Edge smoothing: multisampling, an index into <see cref="MsaaNames"/>.</summary>
        public static int Msaa { get => Get("Msaa", 2, MsaaNames.Length); set => Set("Msaa", value); }

        /// <summary>Extra smoothing (post-process). Only kept: the quality settings have no switch for it.</summary>
        public static bool Smaa { get => Get("Smaa", 0, OnOff.Length) == 1; set => Set("Smaa", value ? 1 : 0); }

        /// <summary>How far shadows are drawn, an index into <see cref="ShadowNames"/>.</summary>
        public static int Shadows { get => Get("Shadows", 1, ShadowNames.Length); set => Set("Shadows", value); }

        /// <summary>Model detail (LOD bias), an index into <see cref="DetailNames"/>.</summary>
        public static int Detail { get => Get("Detail", 1, DetailNames.Length); set => Set("Detail", value); }

        /// <summary>A kept choice; one out of range takes the nearest.</summary>
        static int Get(string key, int def, int count) => Mathf.Clamp(PlayerPrefs.GetInt("TAK.Gfx." + key, def), 0, count - 1);

        static void Set(string key, int value)
        {
            PlayerPrefs.SetInt("TAK.Gfx." + key, value);
            PlayerPrefs.Save();
            Apply();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            QualitySettings.antiAliasing = samples[Msaa];
            QualitySettings.shadowDistance = shadowDistances[Shadows];
            QualitySettings.lodBias = lodBiases[Detail];
        }
    }
}
