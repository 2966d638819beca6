using TAKSuccessor.Buildings;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Fog of war over a square grid of cells. Every few frames each side, together with its
    /// allies, sees the cells within the sight range of its living units and buildings; cells the
    /// local side has seen once stay explored. For the local side it shows and hides enemy units
    /// and buildings (their SetVisible), marks the buildings it has seen
    /// (<see cref="Building.seenByLocal"/>) and keeps cloaked enemy units hidden until they are
    /// revealed. With no FogOfWar in the scene the users count everything as visible.
    /// </summary>
    public class FogOfWar : MonoBehaviour
    {
        public static FogOfWar Instance { get; private set; }

        /// <summary>The side whose view is shown (set by NetSync).</summary>
        public int localFaction;
        /// <summary>A watcher: the local view sees and has explored everything.</summary>
        public bool revealAll;

        [Header("Grid (MapLoader sets it from the map)")]
        [Tooltip("Cells along each side of the square grid.")]
        public int resolution = 128;
        [Tooltip("Side of one cell in metres.")]
        public float cellSize = 1f;
        [Tooltip("World x and z of the grid's lower corner (y is world z).")]
        public Vector2 worldMin = new Vector2(-64f, -64f);
        [Tooltip("Frames between two updates of what is in sight.")]
        public int updateEvery = 4;

        /// <summary>Cells along each side: the same value as <see cref="resolution"/>.</summary>
        public int Resolution => resolution;

        // Which teams see each cell now, one bit per team (bit t-1 for team t), and the cells
        // the local side has ever seen. Both are resolution x resolution, row z at z * resolution.
        byte[] sight;
        bool[] explored;
        int localBit;
        int wait;

        void Awake() { Instance = this; }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            // Counted in frames, so the view still follows while the game is paused.
            if (--wait > 0) return;
            wait = Mathf.Max(1, updateEvery);
            Recompute();
        }

        /// <summary>True when <paramref name="faction"/> and its allies see the point now.</summary>
        public bool IsVisible(int faction, Vector3 p)
        {
            // Reveal-all opens only the local view; other sides keep their own sight.
            if (revealAll && faction == localFaction) return true;
            return Cell(p, out int i) && (sight[i] & TeamBit(faction)) != 0;
        }

        /// <summary>True when the local side has ever seen the point.</summary>
        public bool IsExplored(Vector3 p) => revealAll || (Cell(p, out int i) && explored[i]);

        /// <summary>True when the local side sees the cell now.</summary>
        public bool IsVisibleCell(int x, int z) => revealAll || (Index(x, z, out int i) && (sight[i] & localBit) != 0);

        /// <summary>True when the local side has ever seen the cell.</summary>
        public bool IsExploredCell(int x, int z) => revealAll || (Index(x, z, out int i) && explored[i]);

        /// <summary>The team's bit in a cell (0 for a negative faction, which has no team).</summary>
        static int TeamBit(int faction) => faction < 0 ? 0 : 1 << (Players.TeamOf(faction) - 1);

        /// <summary>Makes the grids match the resolution (a new size starts unexplored).</summary>
        void Grid()
        {
            int n = Mathf.Max(0, resolution) * Mathf.Max(0, resolution);
            if (sight != null && sight.Length == n) return;
            sight = new byte[n];
            explored = new bool[n];
        }

        bool Index(int x, int z, out int i)
        {
            Grid();
            i = z * resolution + x;
            return x >= 0 && z >= 0 && x < resolution && z < resolution;
        }

        bool Cell(Vector3 p, out int i) => Index(Mathf.FloorToInt((p.x - worldMin.x) / cellSize),
                                                 Mathf.FloorToInt((p.z - worldMin.y) / cellSize), out i);

        void Recompute()
        {
            Grid();
            System.Array.Clear(sight, 0, sight.Length);
            localBit = TeamBit(localFaction);
            foreach (var u in Unit.All)
                if (u && u.IsAlive) Stamp(u.transform.position, u.sightRange, TeamBit(u.faction));
            foreach (var b in Building.AllBuildings)
                if (b && b.IsAlive) Stamp(b.transform.position, b.sightRange, TeamBit(b.faction));

            // The local view: allies always show, enemies while in sight, cloaked enemies only
            // once revealed (Unit.Cloaked is false then).
            foreach (var u in Unit.All)
                if (u) u.SetVisible(revealAll || Players.AreAllies(u.faction, localFaction)
                                    || (!u.Cloaked && IsVisible(localFaction, u.transform.position)));
            foreach (var b in Building.AllBuildings)
            {
                if (!b) continue;
                // Any edge of the footprint in sight shows the whole building.
                Vector3 p = b.transform.position;
                float r = b.footprintRadius;
                bool seen = revealAll || Players.AreAllies(b.faction, localFaction)
                            || IsVisible(localFaction, p)
                            || IsVisible(localFaction, p + new Vector3(r, 0f, 0f)) || IsVisible(localFaction, p - new Vector3(r, 0f, 0f))
                            || IsVisible(localFaction, p + new Vector3(0f, 0f, r)) || IsVisible(localFaction, p - new Vector3(0f, 0f, r));
                if (seen) b.seenByLocal = true;
                b.SetVisible(seen);
            }
        }

        /// <summary>Marks the cells whose centres lie within <paramref name="range"/> of the
        /// point as seen by the team bit, row by row (cells in sight, not the whole grid).</summary>
        void Stamp(Vector3 p, float range, int bit)
        {
            if (bit == 0 || range <= 0f) return;
            bool local = (bit & localBit) != 0;
            // In cell units, measured from the centre of cell 0.
            float fx = (p.x - worldMin.x) / cellSize - 0.5f, fz = (p.z - worldMin.y) / cellSize - 0.5f;
            float rc = range / cellSize;
            int z0 = Mathf.Max(0, Mathf.CeilToInt(fz - rc)), z1 = Mathf.Min(resolution - 1, Mathf.FloorToInt(fz + rc));
            for (int z = z0; z <= z1; z++)
            {
                float dz = z - fz, half = Mathf.Sqrt(Mathf.Max(0f, rc * rc - dz * dz));
                int x0 = Mathf.Max(0, Mathf.CeilToInt(fx - half)), x1 = Mathf.Min(resolution - 1, Mathf.FloorToInt(fx + half));
                for (int i = z * resolution + x0, end = z * resolution + x1; i <= end; i++)
                {
                    sight[i] |= (byte)bit;
                    if (local) explored[i] = true;
                }
            }
        }
    }
}
