using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// A pre-placed sacred stone in the scene: a bare plinth a mana extractor can
    /// be <b>built on</b>. The stone is always where the extractor ends up standing.
    /// </summary>
    public class SacredStone : MonoBehaviour
    {
        public static readonly List<SacredStone> All = new List<SacredStone>();

        public float radius = 1.1f;

        public float topHeight = 0.125f;

        [System.NonSerialized] public ManaExtractor occupant;
        public bool IsFree => occupant == null;
        public Vector3 TopPosition => transform.position + Vector3.up * topHeight;

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>Nearest free stone to a point, within <paramref name="maxDistance"/> of it.</summary>
        public static SacredStone FindNearestFree(Vector3 point, float maxDistance)
        {
            SacredStone best = null;
            // Only stones strictly inside maxDistance qualify, measured flat on the ground with
            // height ignored.
            float bestSqr = maxDistance * maxDistance;
            foreach (SacredStone s in All)
            {
                if (!s.IsFree) continue;
                Vector3 d = s.transform.position - point;
                d.y = 0;
                if (d.sqrMagnitude < bestSqr) { bestSqr = d.sqrMagnitude; best = s; }
            }
            return best;
        }
    }
}
