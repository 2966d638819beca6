using System.Collections.Generic;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Group orders: spreads a group over a block of spots around the clicked point, rows across
    /// the direction of travel, and sends every unit to its own spot. Units at the front of the
    /// group take the front row and keep their left-to-right order, so paths do not cross.
    /// </summary>
    public static class Formation
    {
        /// <summary>Move (or attack-move) the group to <paramref name="p"/>; with
        /// <paramref name="queue"/> the order waits behind the ones each unit already has.</summary>
        public static void Order(List<Unit> units, Vector3 p, bool attackMove, float spacing = 1.4f, bool queue = false)
        {
            foreach (var (u, spot) in Spots(units, p, spacing, queue))
            {
                if (queue) u.QueueMove(spot, attackMove);
                else if (attackMove) u.AttackMoveTo(spot);
                else u.MoveTo(spot);
            }
        }

        /// <summary>Patrol the group between where it is and its spots around <paramref name="p"/>;
        /// with <paramref name="queue"/> the spots become further legs of the patrol.</summary>
        public static void Patrol(List<Unit> units, Vector3 p, float spacing, bool queue)
        {
            foreach (var (u, spot) in Spots(units, p, spacing, queue))
            {
                if (queue) u.QueuePatrol(spot);
                else u.PatrolTo(spot);
            }
        }

        /// <summary>The middle of the group (the origin for an empty one).</summary>
        public static Vector3 Centroid(List<Unit> units)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (var u in units)
                if (u) { sum += u.transform.position; n++; }
            return n > 0 ? sum / n : Vector3.zero;
        }

        /// <summary>Each living unit with its spot: a block about as wide as deep, centred on
        /// <paramref name="p"/>, spots <paramref name="spacing"/> apart (never closer than the
        /// widest body). A queued order plans from where each unit will be once its queue is walked.</summary>
        static List<(Unit, Vector3)> Spots(List<Unit> units, Vector3 p, float spacing, bool queue)
        {
            var group = new List<(Unit u, Vector3 from)>();
            Vector3 mid = Vector3.zero;
            float step = spacing;
            foreach (var u in units)
            {
                if (!u || !u.IsAlive) continue;
                Vector3 from = queue ? u.LastPlannedPosition : u.transform.position;
                group.Add((u, from));
                mid += from;
                step = Mathf.Max(step, u.bodyRadius * 2f);
            }
            var spots = new List<(Unit, Vector3)>();
            if (group.Count == 0) return spots;
            if (group.Count == 1) { spots.Add((group[0].u, p)); return spots; }
            mid /= group.Count;

            // Facing: from the group towards the point (world forward when it stands on it).
            Vector3 fwd = p - mid; fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);

            int cols = Mathf.CeilToInt(Mathf.Sqrt(group.Count));
            int rows = Mathf.CeilToInt(group.Count / (float)cols);
            // Front row first, then each row left to right.
            group.Sort((a, b) => Vector3.Dot(b.from, fwd).CompareTo(Vector3.Dot(a.from, fwd)));
            for (int r = 0, k = 0; r < rows; r++)
            {
                int inRow = Mathf.Min(cols, group.Count - k);
                var row = group.GetRange(k, inRow);
                row.Sort((a, b) => Vector3.Dot(a.from, right).CompareTo(Vector3.Dot(b.from, right)));
                for (int c = 0; c < inRow; c++)
                {
                    // A short last row is centred like the others.
                    Vector3 off = right * ((c - (inRow - 1) * 0.5f) * step) - fwd * ((r - (rows - 1) * 0.5f) * step);
                    spots.Add((row[c].u, p + off));
                }
                k += inRow;
            }
            return spots;
        }
    }
}
