using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using TAKSuccessor.Maps;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Movement media over one map. Ground units walk the default mesh; ships
    /// use a water mesh laid on the surface wherever the sea is deep enough;
    /// flyers use an air sheet that follows the ground and the water surface.
    /// A unit's medium is read from Unit.flying / flyHeight and its id.
    ///
    /// The air sheet is terrain slope analysis: a height for every cell of the
    /// map, raised where it lies too far below a neighbour, so no slope on it is
    /// steeper than 35 degrees.
    /// </summary>
    public static class MoveClass
    {
        static readonly HashSet<string> waterUnits = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "VERFLAG","VERHARP","VERMAN","VERSCOUT",
            "VERRIXX","VERRIDER","VERNAUT","VERTRANS",
            "VERTRE",
            "TARUMBARGALLY","TARPIRAN","TARCSHIP","TARBOTL",
            "ZONKRAKEN","ZONTRI","ZONSAR","ZONELEM",
            "ZONBARRA",
            "ARAWARMAN",
            "ARAAOWDSHIP","ARAMORIARAM","ARAARK",
            "CREIRON","CREGUN","CRESUBM",
            "CRESTER","CRESTEA","CRETRI",
            "NPCBOTL","NPCRIXX","MONPIRAN",
            "MONELEM",
        };
        static readonly HashSet<string> waterBuilds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "VERFLTWR","VERMANASTONE" };

        /// <summary> Vessels and ship-borne things. </summary>
        public static bool IsWaterUnit(string id) { return !string.IsNullOrEmpty(id) && waterUnits.Contains(id); }
        public static bool IsWaterBuild(string id) { return !string.IsNullOrEmpty(id) && waterBuilds.Contains(id); }
        public static bool NeedsWater(string id) { return IsWaterUnit(id) || IsWaterBuild(id); }

        // ---- the classes ---------------------------------------------------

        static readonly Layer air = new Layer();
        static readonly Layer water = new Layer();

        /// <summary>Least depth of water a hull needs; also the ship agents' radius.</summary>
        public const float ShipDepth = 0.9f;

        /// <summary>How far a launched unit will put down from the spot it was sent to.</summary>
        public const float LaunchReach = 30f;

        /// <summary>Returned when a medium has no agent type of its own.</summary>
        public const int NoType = int.MinValue;
        public static MoveKind Of(Unit u)
        {
            // Stationary units always count as ground, whatever their id, so water buildings never
            // receive a water agent.
            if (u == null || u.stationary) return MoveKind.Ground;
            // A flyHeight of 0.01 or less makes a flying unit move by ground or water instead.
            if (u.flying && u.flyHeight > 0.01f) return MoveKind.Air;
            return IsWaterUnit(u.Id) ? MoveKind.Water : MoveKind.Ground;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Clear(air);
            Clear(water);
            builtFor = null;
            builtOnce = false;
        }

        static void Clear(Layer l)
        {
            if (l.instance.valid) NavMesh.RemoveNavMeshData(l.instance);
            if (l.hasType)
            {
                // RemoveSettings may throw for a type the engine no longer has. Clearing must
                // still finish, so the error is ignored.
                try { NavMesh.RemoveSettings(l.agentType); } catch (System.Exception) { }
            }
            l.instance = default;
            l.built = false;
            l.any = false;
            l.hasType = false;
        }

        /// <summary>One-line diagnostic.</summary>
        public static string Status
        {
            get { return "air type " + air.agentType + " built " + air.built + " any " + air.any
                + "; water type " + water.agentType + " built " + water.built + " any " + water.any; }
        }

        public static int AgentType(MoveKind k)
        {
            // Agent type 0 is the engine's default humanoid type, which the ground mesh is baked
            // for.
            if (k == MoveKind.Ground) return GroundType;     // the engine's own mesh, always there
            EnsureBuilt();
            Layer l = k == MoveKind.Air ? air : water;
            return l.hasType ? l.agentType : NoType;
        }

        static int GroundType { get { return 0; } }

        /// <summary>Ground mesh point near p.</summary>
        public static bool SampleGround(Vector3 p, out NavMeshHit hit, float maxDistance)
        {
            NavMeshQueryFilter f = new NavMeshQueryFilter { agentTypeID = GroundType, areaMask = ~0 };
            return NavMesh.SamplePosition(p, out hit, maxDistance, f);
        }

        // ---- the meshes ----------------------------------------------------

        static UnityEngine.Object builtFor;
        static bool builtOnce;

        public static void EnsureBuilt()
        {
            UnityEngine.Object terrain = MapGround.Terrain;
            // A rebuild is skipped only while the same terrain object is loaded and both media
            // have been baked. Loading a new map, or reloading it, forces both meshes to be
            // rebuilt.
            if (builtOnce && builtFor == terrain && air.built && water.built) return;
            Rebuild();
        }

        public static void Rebuild()
        {
            // These flags are set before the builds, so a bake that throws is not retried on every
            // call. Its layer keeps built false, though, so the next EnsureBuilt runs Rebuild
            // again.
            builtOnce = true;
            builtFor = MapGround.Terrain;
            try { BuildAir(); } catch (System.Exception e) { Debug.LogWarning("[MoveClass] Air mesh: " + e.Message); }
            try { BuildWater(); } catch (System.Exception e) { Debug.LogWarning("[MoveClass] Water mesh: " + e.Message); }
        }

        /// <summary>
        /// Build settings for a medium, creating its agent type the first time
        /// or when the one it had is gone.
        /// </summary>
        static NavMeshBuildSettings Settings(Layer l, float radius, float height, float slope, float climb, float voxel)
        {
            // An agent type id can disappear, for example when settings are removed. Asking for it
            // then returns settings with a different id, so a fresh type is created and this layer
            // takes its id.
            NavMeshBuildSettings s = l.hasType ? NavMesh.GetSettingsByID(l.agentType) : new NavMeshBuildSettings();
            if (!l.hasType || s.agentTypeID != l.agentType)
            {
                s = NavMesh.CreateSettings();
                l.agentType = s.agentTypeID;
                l.hasType = true;
            }
            s.agentRadius = radius;
            s.agentHeight = height;
            s.agentSlope = slope;
            s.agentClimb = climb;
            s.overrideVoxelSize = true;
            s.voxelSize = voxel;
            s.overrideTileSize = true;
            s.tileSize = 128;
            s.minRegionArea = 2f;
            return s;
        }

        static void Bake(Layer l, NavMeshBuildSettings s, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            // The old data is removed before the bake. If a bake finds no geometry, no stale mesh
            // is left behind, and built is still true, so EnsureBuilt does not loop.
            if (l.instance.valid) NavMesh.RemoveNavMeshData(l.instance);
            l.instance = default;
            l.built = true;
            l.any = false;
            // Modifier boxes alone produce no surface, so a list holding only edge strips is
            // treated as empty.
            bool geometry = false;
            foreach (NavMeshBuildSource src in sources)
                if (src.shape == NavMeshBuildSourceShape.Mesh || src.shape == NavMeshBuildSourceShape.Box)
                { geometry = true; break; }
            if (!geometry) return;                   // no ground of this medium, so nothing to stand on

            NavMeshData data = NavMeshBuilder.BuildNavMeshData(s, sources, bounds, Vector3.zero, Quaternion.identity);
            if (data == null) return;
            l.instance = NavMesh.AddNavMeshData(data);
            // The medium counts as having a mesh only if the engine accepted the data. WaterNear
            // uses this to refuse launches onto an empty sea.
            l.any = l.instance.valid;
        }

        /// <summary>Marks the strips between the play area and one metre past
        /// the map's edge as not walkable.</summary>
        static void AddEdges(List<NavMeshBuildSource> sources, float minY, float maxY)
        {
            Vector4 pa = MapGround.PlayArea;
            // PlayArea is read as (x0, z0, x1, z1). A zero-size or inverted rectangle means there
            // is no play area, so no edge strips are added.
            if (!(pa.z > pa.x && pa.w > pa.y)) return;       // no play area, no edges
            float ex0, ez0, ex1, ez1;
            if (!MapRect(out ex0, out ez0, out ex1, out ez1)) return;
            // When the project has no area by this name, area 1 is used instead, which is Unity's
            // built-in Not Walkable index.
            int notWalkable = NavMesh.GetAreaFromName("Not Walkable");
            if (notWalkable < 0) notWalkable = 1;

            void Box(float x0, float z0, float x1, float z1)
            {
                if (x1 - x0 < 0.01f || z1 - z0 < 0.01f) return;      // empty strip
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.ModifierBox,
                    transform = Matrix4x4.Translate(new Vector3((x0 + x1) * 0.5f, (minY + maxY) * 0.5f, (z0 + z1) * 0.5f)),
                    size = new Vector3(x1 - x0, maxY - minY, z1 - z0),
                    area = notWalkable,
                });
            }
            // four strips between the play area and the map's edge
            ex0 -= 1f; ez0 -= 1f; ex1 += 1f; ez1 += 1f;
            Box(ex0, ez0, pa.x, ez1);
            Box(pa.z, ez0, ex1, ez1);
            Box(pa.x, ez0, pa.z, pa.y);
            Box(pa.x, pa.w, pa.z, ez1);
        }

        /// <summary>The world rectangle a mesh must cover, so it ends where the map ends.</summary>
        static bool MapRect(out float ex0, out float ez0, out float ex1, out float ez1)
        {
            Terrain t = MapGround.Terrain;
            if (t != null && t.terrainData != null)
            {
                Vector3 o = t.transform.position;
                Vector3 sz = t.terrainData.size;
                ex0 = o.x; ez0 = o.z; ex1 = o.x + sz.x; ez1 = o.z + sz.z;
                return true;
            }
            ex0 = ez0 = -500f; ex1 = ez1 = 500f;             // no map: a 1000 m square round the origin
            return false;
        }

        /// <summary>What stands at a point: ground, or the water surface above it.</summary>
        static float SurfaceAt(float x, float z)
        {
            float ground = MapGround.HeightAt(x, z);
            return MapGround.HasWater ? Mathf.Max(ground, MapGround.WaterLevel) : ground;
        }

        // ---- air and water ---------------------------------------------------

        static void BuildAir()
        {
            NavMeshBuildSettings set = Settings(air, 0.5f, 2f, 45f, 1.2f, 0.5f);
            List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
            Bounds bounds;

            float mx0, mz0, mx1, mz1;
            if (MapRect(out mx0, out mz0, out mx1, out mz1))
            {
                // A height for every 2 metres of map (4 on maps over 300 m): the
                // ground, or the water surface where that lies higher.
                float cell = Mathf.Max(mx1 - mx0, mz1 - mz0) > 300f ? 4f : 2f;
                // Grid points sit cell apart from the map's lower corner, and the +1 puts the last
                // one on the far edge. A 250 m wide map with 2 m cells gives 126 columns; a 301 m
                // map with 4 m cells gives 77, the last clamped to the edge.
                int cols = Mathf.Max(2, Mathf.CeilToInt((mx1 - mx0) / cell) + 1);    // x
                int rows = Mathf.Max(2, Mathf.CeilToInt((mz1 - mz0) / cell) + 1);    // z

                float[] level = new float[rows * cols];
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                        level[j * cols + i] = SurfaceAt(Mathf.Min(mx0 + i * cell, mx1), Mathf.Min(mz0 + j * cell, mz1));

                // no cell may lie more than a 35 degree slope below a neighbour;
                // three passes, each sweeping both ways.
                float limit = Mathf.Tan(35f * Mathf.Deg2Rad) * cell;
                float limitDiag = limit * 1.41421f;
                // Heights only ever go up, so each pass can only lower the steepest slope. Three
                // passes bound the work; a raise that needs more round trips to settle is left as
                // the third pass leaves it.
                for (int pass = 0; pass < 3; pass++)
                {
                    for (int j = 0; j < rows; j++)                  // forward sweep
                        for (int i = 0; i < cols; i++)
                        {
                            int at = j * cols + i;
                            float h = level[at];
                            // The forward sweep reads neighbours above and to the left, which
                            // already hold this pass's values. The backward sweep reads the other
                            // four, so a raise can travel across the whole map in either
                            // direction.
                            if (i > 0) h = Mathf.Max(h, level[at - 1] - limit);
                            if (j > 0) h = Mathf.Max(h, level[at - cols] - limit);
                            if (i > 0 && j > 0) h = Mathf.Max(h, level[at - cols - 1] - limitDiag);
                            if (i < cols - 1 && j > 0) h = Mathf.Max(h, level[at - cols + 1] - limitDiag);
                            level[at] = h;
                        }
                    for (int j = rows - 1; j >= 0; j--)             // and backward
                        for (int i = cols - 1; i >= 0; i--)
                        {
                            int at = j * cols + i;
                            float h = level[at];
                            if (i < cols - 1) h = Mathf.Max(h, level[at + 1] - limit);
                            if (j < rows - 1) h = Mathf.Max(h, level[at + cols] - limit);
                            if (i < cols - 1 && j < rows - 1) h = Mathf.Max(h, level[at + cols + 1] - limitDiag);
                            if (i > 0 && j < rows - 1) h = Mathf.Max(h, level[at + cols - 1] - limitDiag);
                            level[at] = h;
                        }
                }

                // One vertex for every grid point, two triangles for every cell.
                Vector3[] point = new Vector3[rows * cols];
                float yMin = float.MaxValue, yMax = float.MinValue;
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                    {
                        float x = Mathf.Min(mx0 + i * cell, mx1), z = Mathf.Min(mz0 + j * cell, mz1);
                        // a hair upwards, with a slight ripple
                        float h = level[j * cols + i] + 0.010f * (1f + Mathf.Sin(x * 1.3f + z));
                        point[j * cols + i] = new Vector3(x, h, z);
                        yMin = Mathf.Min(yMin, h);
                        yMax = Mathf.Max(yMax, h);
                    }
                int[] tri = new int[(rows - 1) * (cols - 1) * 6];
                int ti = 0;
                for (int j = 0; j < rows - 1; j++)
                    for (int i = 0; i < cols - 1; i++)
                    {
                        int a = j * cols + i, b = a + 1, c = a + cols, d = c + 1;
                        // Winding a, c, b with c one row further along z makes each triangle face
                        // up (+y) under Unity's clockwise front face rule. The mesh is then
                        // walkable from above.
                        tri[ti++] = a; tri[ti++] = c; tri[ti++] = b;
                        tri[ti++] = b; tri[ti++] = c; tri[ti++] = d;
                    }
                Mesh sheet = new Mesh { name = "AirSheet" };
                // The default 16-bit index buffer addresses only 65535 vertices. A 4 m grid over a
                // 1000 m map already has about 63000 points, and larger maps need 32-bit indices.
                if (point.Length > 65000) sheet.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                sheet.vertices = point;
                sheet.triangles = tri;
                sheet.RecalculateBounds();
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Mesh,
                    sourceObject = sheet,
                    transform = Matrix4x4.identity,
                    area = 0,
                });

                AddEdges(sources, yMin - 5f, yMax + 5f);

                bounds = new Bounds(new Vector3((mx0 + mx1) * 0.5f, (yMin + yMax) * 0.5f, (mz0 + mz1) * 0.5f),
                    new Vector3(mx1 - mx0 + 2f, yMax - yMin + 10f, mz1 - mz0 + 2f));
            }
            else
            {
                // no map: a level sheet at height zero
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    transform = Matrix4x4.Translate(new Vector3(0f, -0.05f, 0f)),
                    size = new Vector3(mx1 - mx0, 0.1f, mz1 - mz0),
                    area = 0,
                });
                bounds = new Bounds(Vector3.zero, new Vector3(mx1 - mx0 + 2f, 10f, mz1 - mz0 + 2f));
            }

            Bake(air, set, sources, bounds);
        }

        /// <summary>Water mesh: flat boxes at the water surface wherever it is deeper than ShipDepth.</summary>
        static void BuildWater()
        {
            NavMeshBuildSettings set = Settings(water, ShipDepth, 2f, 10f, 0.3f, 0.4f);
            List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one);

            float mx0, mz0, mx1, mz1;
            if (MapGround.HasWater && MapRect(out mx0, out mz0, out mx1, out mz1))
            {
                float level = MapGround.WaterLevel;
                // A cell of 1 metre (2 on maps over 300 m) is deep enough when the
                // ground at its centre lies more than ShipDepth below the surface.
                float cell = Mathf.Max(mx1 - mx0, mz1 - mz0) > 300f ? 2f : 1f;
                // Unlike the air grid, this one counts cells rather than points. Each cell is
                // tested at its centre, so a 250 m map with 1 m cells gives 250 × 250 tests.
                int cols = Mathf.CeilToInt((mx1 - mx0) / cell);
                int rows = Mathf.CeilToInt((mz1 - mz0) / cell);
                bool[,] ok = new bool[rows, cols];
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                        ok[j, i] = MapGround.HeightAt(mx0 + (i + 0.5f) * cell, mz0 + (j + 0.5f) * cell) < level - ShipDepth;

                // greedy rectangles over the deep cells
                bool[,] done = new bool[rows, cols];
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                    {
                        if (!ok[j, i] || done[j, i]) continue;
                        int i1 = i;
                        while (i1 + 1 < cols && ok[j, i1 + 1] && !done[j, i1 + 1]) i1++;
                        int j1 = j;
                        while (j1 + 1 < rows)
                        {
                            bool row = true;
                            for (int x = i; x <= i1 && row; x++) row = ok[j1 + 1, x] && !done[j1 + 1, x];
                            if (!row) break;
                            j1++;
                        }
                        for (int y = j; y <= j1; y++)
                            for (int x = i; x <= i1; x++)
                                done[y, x] = true;
                        float w = (i1 - i + 1) * cell, d = (j1 - j + 1) * cell;
                        sources.Add(new NavMeshBuildSource
                        {
                            shape = NavMeshBuildSourceShape.Box,
                            transform = Matrix4x4.Translate(new Vector3(mx0 + i * cell + w * 0.5f, level - 0.05f,
                                mz0 + j * cell + d * 0.5f)),
                            size = new Vector3(w, 0.1f, d),
                            area = 0,
                        });
                    }

                AddEdges(sources, level - 5f, level + 5f);

                bounds = new Bounds(new Vector3((mx0 + mx1) * 0.5f, level, (mz0 + mz1) * 0.5f),
                    new Vector3(mx1 - mx0 + 2f, 10f, mz1 - mz0 + 2f));
            }

            Bake(water, set, sources, bounds);
        }

        // ---- the agents ------------------------------------------------------

        /// <summary>
        /// Point a unit's agent at the mesh of its own medium. The agent is
        /// disabled while its type changes and, if it was enabled, put back on
        /// the mesh afterwards.
        /// </summary>
        public static void Attach(Unit u, NavMeshAgent agent)
        {
            MoveKind k = Of(u);
            if (k == MoveKind.Ground || agent == null) return;
            int type = AgentType(k);
            if (type == NoType) return;                      // this medium has no mesh, stand on the ground
            bool wasOn = agent.enabled;
            // The agent type cannot be changed while the agent is on a mesh, so the agent is
            // turned off first. Re-enabling it places the agent on the nearest mesh of its new
            // type, and Settle then covers a miss.
            agent.enabled = false;
            agent.agentTypeID = type;
            if (k == MoveKind.Air)
            {
                // flyers do not avoid one another
                agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
                // Priority 99 is the least important, so ground agents never give way to flyers.
                agent.avoidancePriority = 99;
            }
            if (wasOn)
            {
                agent.enabled = true;
                Settle(agent);
            }
        }

        /// <summary>Seek out a point on the agent's own mesh, if it has one nearby.</summary>
        public static void Settle(NavMeshAgent agent)
        {
            if (agent == null || !agent.enabled || agent.isOnNavMesh) return;
            Vector3 at;
            if (Sample(agent.agentTypeID, agent.transform.position, 40f, out at))
                agent.Warp(at);
        }

        // ---- queries ---------------------------------------------------------

        /// <summary>Point on the class nearest p.</summary>
        public static bool Sample(int agentType, Vector3 p, float maxDistance, out Vector3 at)
        {
            NavMeshQueryFilter f = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = ~0 };
            NavMeshHit hit;
            if (NavMesh.SamplePosition(p, out hit, maxDistance, f)) { at = hit.position; return true; }
            at = p;
            return false;
        }

        /// <summary>
        /// A point on the water mesh for units launched at the sea: right below
        /// the spot if possible, else the nearest hit on rings of growing radius
        /// up to reach.
        /// </summary>
        public static bool WaterNear(Vector3 near, float reach, out Vector3 at)
        {
            at = near;
            int type = AgentType(MoveKind.Water);
            // Water must both have an agent type and have baked some surface. Sampling against a
            // type with no data would otherwise only fail after a long ring search.
            if (type == NoType || !water.any) return false;              // no sea, nothing to launch into
            float h = MapGround.WaterLevel;
            Vector3 sea = new Vector3(near.x, h, near.z);
            if (Sample(type, sea, 2f, out at)) return true;
            for (float ring = 2f; ring <= reach; ring += 2f)
            {
                // At least eight probes per ring, rising to about 1.5 per metre of radius. A 30 m
                // ring gets 45 probes, roughly one every 4 m of circumference.
                int rays = Mathf.Max(8, Mathf.RoundToInt(ring * 1.5f));
                float best = float.MaxValue;
                Vector3 bestAt = near;
                bool found = false;
                for (int i = 0; i < rays; i++)
                {
                    float heading = i * Mathf.PI * 2f / rays;
                    Vector3 probe = sea + new Vector3(Mathf.Cos(heading) * ring, 0f, Mathf.Sin(heading) * ring);
                    Vector3 got;
                    // The 1.5 m sample radius together with 2 m ring spacing leaves no gaps
                    // between rings. The nearest hit to the surface point wins, not the first one
                    // found.
                    if (Sample(type, probe, 1.5f, out got) && (got - sea).sqrMagnitude < best)
                    { best = (got - sea).sqrMagnitude; bestAt = got; found = true; }
                }
                if (found) { at = bestAt; return true; }
            }
            return false;
        }

        /// <summary>
        /// The sea, and deep enough to float: the ground at the centre lies more
        /// than ShipDepth below the water level, and eight points on the rim of
        /// radius r lie under water as well.
        /// </summary>
        public static bool IsOpenWater(Vector3 p, float r)
        {
            if (!MapGround.HasWater) return false;
            if (MapGround.HeightAt(p) > MapGround.WaterLevel - ShipDepth) return false;
            for (int i = 0; i < 8; i++)
            {
                float heading = i * Mathf.PI / 4f;
                if (MapGround.HeightAt(p + new Vector3(Mathf.Cos(heading) * r, 0f,
                        Mathf.Sin(heading) * r)) > MapGround.WaterLevel - 0.45f) return false;
            }
            return true;
        }

        /// <summary>
        /// A point a unit will put down at, for launches with no agent to ask.
        /// Ships onto the sea, anything else onto the ground at hand.
        /// </summary>
        public static bool LaunchPoint(string unitId, Vector3 spot, float reach, out Vector3 at)
        {
            if (IsWaterUnit(unitId))
                return WaterNear(spot, reach, out at);
            at = spot;
            NavMeshHit hit;
            if (SampleGround(spot, out hit, 3f))
                at = hit.position;
            // A failed ground sample still returns true with the unchanged spot, so callers never
            // get false for land units.
            return true;                       // ground always takes a unit, wherever it stands
        }

        /// <summary>
        /// The first ground mesh point found walking from the target back
        /// towards from, a metre at a time; from itself if there is none.
        /// </summary>
        public static Vector3 ShorePoint(Vector3 target, Vector3 from)
        {
            Vector3 dir = from - target;
            dir.y = 0f;
            float reach = dir.magnitude;
            // When target and from share x and z there is no direction to walk, so from is
            // returned as it is.
            if (reach < 0.01f) return from;
            dir /= reach;
            for (float back = 0f; back <= reach; back += 1f)
            {
                Vector3 probe = target + dir * back;
                probe.y = MapGround.HeightAt(probe);
                NavMeshHit hit;
                if (SampleGround(probe, out hit, 1.2f)) return hit.position;
            }
            return from;
        }

        class Layer
        {
            public int agentType;
            public bool hasType;
            public NavMeshDataInstance instance;
            public bool built;
            public bool any;
        }
    }
}
