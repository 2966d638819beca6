using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Rotates its own GameObject about world up at a constant rate
    /// (<see cref="Speed"/>) for spinning ring effects. <see cref="Show"/> adds it on demand,
    /// so a ring needs no prefab setup.
    /// </summary>
    public class RingSpinner : MonoBehaviour
    {
        /// <summary>Degrees per second.</summary>
        public static float Speed = 60f;

        void Update()
        {
            // Unscaled time keeps rings turning while the game is paused; rotating in world space
            // keeps the axis vertical however the ring is tilted.
            transform.Rotate(0f, Speed * Time.unscaledDeltaTime, 0f, Space.World);
        }

        /// <summary>Adds the spinner on first show, then activates or deactivates the ring.</summary>
        public static void Show(GameObject ring, bool on)
        {
            if (ring == null)
                return;
            // The spinner is added only when showing; hiding a ring never adds one.
            if (on && ring.GetComponent<RingSpinner>() == null)
                ring.AddComponent<RingSpinner>();
            ring.SetActive(on);
        }
    }
}
