using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// A centred status line that fades out (see <see cref="Show"/>) — for outcome words such
    /// as a game-over notice and any other feedback worth fading rather than replacing.
    /// <para>
    /// Created on first use as its own GameObject, so any scene gets one without a hand-placed
    /// prefab.
    /// </para>
    /// </summary>
    public class ScreenMessage : MonoBehaviour
    {
        static ScreenMessage inst;

        string text;
        float until;        // the message is gone after this unscaled time
        float shownAt;
        GUIStyle style;
        GUIStyle shadow;

        /// <summary>Shows (or replaces) the message for a number of seconds, fading out over its last 600 ms.</summary>
        public static void Show(string text, float seconds = 2.5f)
        {
            // One instance is created lazily and reused; a destroyed one is recreated on the next
            // call.
            if (inst == null)
                inst = new GameObject("ScreenMessage").AddComponent<ScreenMessage>();
            inst.text = text;
            inst.shownAt = Time.unscaledTime;
            // A new call replaces the text and restarts the timer and fade.
            inst.until = Time.unscaledTime + seconds;
        }

        void OnGUI()
        {
            // Once the time has passed nothing is drawn, but the text stays until replaced.
            if (string.IsNullOrEmpty(text) || Time.unscaledTime > until)
                return;
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(18, Screen.height / 40),
                    fontStyle = FontStyle.Bold
                };
                // The shadow copies the style so only its colour differs.
                shadow = new GUIStyle(style);
            }
            // fade over the last 600 ms
            float alpha = Mathf.Clamp01((until - Time.unscaledTime) / 0.6f);
            Rect r = new Rect(0, Screen.height * 0.16f, Screen.width, style.fontSize * 2f);
            shadow.normal.textColor = new Color(0, 0, 0, 0.8f * alpha);
            style.normal.textColor = new Color(1.0f, 0.88f, 0.55f, alpha);
            // The shadow goes first, 2 px down and right, so the text draws over it.
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, shadow);
            GUI.Label(r, text, style);
        }
    }
}
