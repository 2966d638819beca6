/*
 * Loads the chosen map file at scene start and builds its world under one root object. If no map
 * is chosen, or the file is missing or can't be read, the scene's own test battlefield stays in
 * play. Awake resets the shared static state and loads the MapData, then Build creates the ground,
 * props and mana wells and adds not-walkable volumes. It moves units to their faction starts,
 * bakes the NavMesh and fits fog, minimap and camera to the map. Current is set only after Build
 * finishes, so until then the static start queries fall back to TestStarts.
 */
using System.Collections.Generic;
using System.IO;
using TAKSuccessor.RTS;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace TAKSuccessor.Maps
{
    /// <summary>Runs before everything else in the scene.</summary>
    [DefaultExecutionOrder(-1000)]
    public class MapLoader : MonoBehaviour
    {
        /// <summary>The map in play, or null for the built-in test battlefield.</summary>
        public static MapData Current { get; private set; }

        /// <summary>Parent of everything the map built.</summary>
        public static Transform Root { get; private set; }

        /// <summary>Where each faction starts on the test battlefield.</summary>
        public static readonly (Vector3 pos, float rotY)[] TestStarts = {
            (new Vector3(0, 0, -18), 0f), (new Vector3(0, 0, 18), 180f),
            (new Vector3(-36, 0, 0), 90f), (new Vector3(36, 0, 0), 270f),
            (new Vector3(-33, 0, -35), 45f), (new Vector3(33, 0, 35), 225f),
            (new Vector3(33, 0, -35), 315f), (new Vector3(-33, 0, 35), 135f)
        };

        /// <summary>
        /// A faction has a start when it lies in [0, Players.MaxPlayers) and either the loaded map
        /// defines a start for it or, with no map loaded, it indexes TestStarts.
        /// </summary>
        public static bool HasStart(int faction)
        {
            return faction >= 0 && faction < RTS.Players.MaxPlayers
                && (Current != null ? Current.StartOf(faction) != null : faction < TestStarts.Length);
        }

        /// <summary>The most players this battlefield supports.</summary>
        public static int MaxPlayers
        {
            // Returns one past the highest faction with a start, not the number of starts: a map
            // with starts only for factions 0 and 3 gives 4, because gaps are not skipped.
            get { int n = 0; for (int f = 0; f < RTS.Players.MaxPlayers; f++) if (HasStart(f)) n = f + 1; return n; }
        }

        public static Vector3 StartPosition(int faction)
        {
            // The fallback is the TestStarts position when the faction indexes that table, else
            // the origin; it is returned only when the loaded map has no start for this faction or
            // no map is loaded.
            Vector3 fallback = (faction >= 0 && faction < TestStarts.Length) ? TestStarts[faction].pos : Vector3.zero;
            return StartPosition(faction, fallback);
        }

        public static Quaternion StartRotation(int faction)
        {
            // Same fallback rule as the position: the TestStarts yaw, or 0° for factions outside
            // the table.
            Quaternion fallback = Quaternion.Euler(0, (faction >= 0 && faction < TestStarts.Length) ? TestStarts[faction].rotY : 0f, 0);
            return StartRotation(faction, fallback);
        }

        public static Vector3 StartPosition(int faction, Vector3 fallback)
        {
            // A map start always wins over the caller's fallback; its x and z go through
            // MapGround.Snap with y 0, so the height comes from that call, while the fallback is
            // returned unchanged.
            MapStart s = Current != null ? Current.StartOf(faction) : null;
            return s != null ? MapGround.Snap(new Vector3(s.x, 0, s.z)) : fallback;
        }

        public static Quaternion StartRotation(int faction, Quaternion fallback)
        {
            MapStart s = Current != null ? Current.StartOf(faction) : null;
            // Only the yaw comes from the map start; the fallback is returned unchanged.
            return s != null ? Quaternion.Euler(0, s.rot, 0) : fallback;
        }

        void Awake()
        {
            // Statics outlive a scene, so they are reset before any early return; an empty,
            // missing or unreadable map therefore leaves Current null and the test battlefield in
            // play.
            Current = null;
            Root = null;
            MapGround.Clear();
            Minimap.GroundColors = null;
            string path = MapLibrary.SelectedPath;
            if (string.IsNullOrEmpty(path))
            {
                // An empty selection means the test battlefield, and the scene is left as it is.
                return;
            }
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[Map] The chosen map '{MapLibrary.Selected}' is gone - playing the test battlefield.");
                // The stored selection is cleared before falling back to the test battlefield.
                MapLibrary.Selected = "";
                return;
            }

            MapData m;
            // A load exception is logged and Build never runs, so nothing is built from a file
            // that failed to read.
            try { m = MapData.Load(path); }
            catch (System.Exception e)
            {
                Debug.LogError($"[Map] Couldn't read {path}: {e.Message}");
                return;
            }

            // The timing covers Build only, not reading the file.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Build(m);
            Debug.Log($"[Map] Loaded '{m.name}' ({m.SizeText} m, {m.objects.Count} objects) in {sw.ElapsedMilliseconds} ms.");
        }

        void Build(MapData m)
        {
            // The scene object named Environment is deactivated rather than destroyed. When
            // MapAssets gives no prefab, its SacredStone, found even under inactive children,
            // becomes the mana-well template.
            GameObject staticEnv = GameObject.Find("Environment");
            GameObject stone = MapAssets.Instance != null ? MapAssets.Instance.manaWellPrefab : null;
            if (staticEnv != null)
            {
                if (stone == null)
                {
                    Buildings.SacredStone sacredStone = staticEnv.GetComponentInChildren<Buildings.SacredStone>(true);
                    if (sacredStone != null) stone = sacredStone.gameObject;
                }
                staticEnv.SetActive(false);
            }

            // Everything the map creates is parented under this new root so the NavMeshSurface
            // added below, which collects only its children, sees it all.
            Root = new GameObject("Map: " + m.name).transform;
            // MapGround receives the terrain, water flag and level here, before any wells, props
            // or units below are placed through MapGround.Snap or HeightAt.
            MapGround.Set(MapBuilder.CreateTerrain(m, Root), m.water, m.waterLevel);
            // Vector4.zero stands in when the map has no play area.
            MapGround.PlayArea = m.HasPlayArea ? m.playArea : Vector4.zero;
            if (m.water)
            {
                WaterSurface.Create(m, Root);
            }
            MapBuilder.CreateSkirt(m, Root);

            Transform props = new GameObject("Props").transform;
            props.SetParent(Root, false);
            Transform wells = new GameObject("Mana Wells").transform;
            wells.SetParent(Root, false);
            // Wells are numbered from 1 as they are made.
            int n = 0;
            foreach (MapObject o in m.objects)
            {
                if (o == null) continue;
                // Mana wells are skipped entirely when no template was found; every other object
                // kind goes to NatureMeshes.Spawn at the height from MapGround.HeightAt.
                if (o.kind == "manaWell")
                {
                    if (stone != null)
                    {
                        GameObject w = Instantiate(stone, wells);
                        w.name = $"ManaWell_{++n}";
                        w.transform.SetPositionAndRotation(MapGround.Snap(new Vector3(o.x, 0, o.z)), Quaternion.Euler(0, o.rot, 0));
                        // The instance is activated explicitly, since the template may come from
                        // the now-inactive Environment.
                        w.SetActive(true);
                    }
                    continue;
                }
                NatureMeshes.Spawn(o, props, MapGround.HeightAt(o.x, o.z), true);
            }
            // Both blocker sets are added under Root before the bake so their modifier volumes are
            // collected.
            AddWaterBlockers(m, Root);
            AddEdgeBlockers(m, Root);

            // Park the NavMeshAgents while the ground is built underneath them.
            Units.Unit[] units = FindObjectsByType<Units.Unit>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            // Only agents that were enabled are recorded, so agents that were already disabled
            // stay disabled afterwards.
            List<UnityEngine.AI.NavMeshAgent> parked = new List<UnityEngine.AI.NavMeshAgent>();
            foreach (Units.Unit u in units)
            {
                UnityEngine.AI.NavMeshAgent agent = u.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent != null && agent.enabled)
                {
                    // With the agent off, PlaceUnits moves each unit by its transform alone.
                    agent.enabled = false;
                    parked.Add(agent);
                }
            }

            PlaceUnits(m, units);

            // The bake uses the physics colliders of Root's children; the modifier volumes mark
            // deep water and map edges as not walkable.
            var surface = Root.gameObject.AddComponent<NavMeshSurface>();
            surface.collectObjects = CollectObjects.Children;
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            surface.BuildNavMesh();
            // MoveClass.Rebuild runs after the new NavMesh exists.
            Units.MoveClass.Rebuild();

            // Agents are re-enabled only after the bake, and each is passed to MoveClass.Settle.
            foreach (UnityEngine.AI.NavMeshAgent agent in parked)
            {
                if (agent != null)
                {
                    agent.enabled = true;
                    Units.MoveClass.Settle(agent);
                }
            }

            // Props are merged after the bake, and Current is set last, so start queries made
            // during Build see the fallbacks.
            CombineProps(props);
            ConfigureView(m);
            Current = m;
        }

        static void PlaceUnits(MapData m, Units.Unit[] units)
        {
            // The first Monarch found per faction fixes that faction's old home and facing.
            // FindObjectsSortMode.None gives no order, so if a faction has several Monarchs, any
            // one of them may be chosen.
            Dictionary<int, Vector3> monarch = new Dictionary<int, Vector3>();
            Dictionary<int, Quaternion> monarchRot = new Dictionary<int, Quaternion>();
            foreach (Units.Unit u in units)
            {
                if (u.GetComponent<Units.Monarch>() != null && !monarch.ContainsKey(u.faction))
                {
                    monarch[u.faction] = u.transform.position;
                    monarchRot[u.faction] = u.transform.rotation;
                }
            }
            foreach (Units.Unit u in units)
            {
                MapStart s = m.StartOf(u.faction);
                // Units whose faction has no start on this map stay where they are.
                if (s == null) continue;

                // Without a Monarch a unit's own position is its home, so its offset is zero and
                // every such unit lands on the start point itself.
                Vector3 oldHome = monarch.TryGetValue(u.faction, out Vector3 h) ? h : u.transform.position;
                Quaternion rot = Quaternion.Euler(0, s.rot, 0);
                Vector3 off = u.transform.position - oldHome;
                // The height is dropped here and comes back from MapGround.Snap.
                off.y = 0;
                // The offset is first undone by the Monarch's rotation and then turned by the
                // start rotation. A unit 3 m behind a Monarch facing 0° ends up 3 m behind it when
                // the start faces 180°, which is 3 m toward +z.
                Vector3 pos = MapGround.Snap(new Vector3(s.x, 0, s.z)
                    + rot * (Quaternion.Inverse(monarchRot.TryGetValue(u.faction, out Quaternion hr) ? hr : Quaternion.identity) * off));

                // Every unit of the faction takes the start's rotation, not its own rotation
                // turned by the same amount.
                u.transform.SetPositionAndRotation(pos, rot);
            }
        }

        static void AddEdgeBlockers(MapData m, Transform root)
        {
            if (!m.HasPlayArea)
            {
                return;
            }
            Transform holder = new GameObject("Map Edge (not walkable)").transform;
            holder.SetParent(root, false);
            // Area 1 is Unity's built-in Not Walkable area, used when no area by that name is
            // found.
            int notWalkable = NavMesh.GetAreaFromName("Not Walkable"); if (notWalkable < 0) notWalkable = 1;
            float b = m.HalfSize + 1f, c = m.HalfLength + 1f;  // safely beyond the world for the outer wall
            // playArea packs the bounds as x = west, y = south, z = east, w = north.
            float west = m.playArea.x, east = m.playArea.z, south = m.playArea.y, north = m.playArea.w;
            // The volumes reach from 2 m below the ground level to 2 m above the highest terrain.
            float bottom = -m.groundLevel - 2f, top = m.maxHeight - m.groundLevel + 2f;

            void Box(string name, float x0, float z0, float x1, float z1)
            {
                // Strips thinner than 1 cm are skipped, so a side where the play area fills the
                // map adds no box.
                if (x1 - x0 < 0.01f || z1 - z0 < 0.01f)
                {
                    return;
                }
                GameObject go = new GameObject(name);
                go.transform.SetParent(holder, false);
                go.transform.position = new Vector3((x0 + x1) / 2, (bottom + top) / 2, (z0 + z1) / 2);
                var v = go.AddComponent<NavMeshModifierVolume>();
                v.size = new Vector3(x1 - x0, top - bottom, z1 - z0);
                v.center = Vector3.zero;
                v.area = notWalkable;
            }

            // West and East run the full length, while South and North span only the play area's
            // width, so the four boxes don't overlap. With HalfSize 50 and west at -40, the West
            // box covers x from -51 to -40.
            Box("West", -b, -c, west, c);
            Box("East", east, -c, b, c);
            Box("South", west, -c, east, south);
            Box("North", west, north, east, c);
        }

        static void AddWaterBlockers(MapData m, Transform root)
        {
            if (!m.water)
            {
                return;
            }
            // Cells are 2 m on maps wider than 256 m, else 1 m; a 300 m width gives ceil(300 / 2)
            // = 150 columns.
            float step = m.Span > 256 ? 2f : 1f;
            int cellsX = Mathf.CeilToInt(m.Width / step);
            int cellsZ = Mathf.CeilToInt(m.Length / step);
            var deep = new bool[cellsZ, cellsX];
            bool any = false;
            for (int cz = 0; cz < cellsZ; cz++)
            {
                for (int cx = 0; cx < cellsX; cx++)
                {
                    // Each cell is sampled at its centre: column 0 with 1 m cells samples x =
                    // -HalfSize + 0.5.
                    float wx = -m.HalfSize + (cx + 0.5f) * step;
                    float wz = -m.HalfLength + (cz + 0.5f) * step;
                    // Water no deeper than WadeDepth over the terrain is not deep and stays
                    // walkable.
                    deep[cz, cx] = MapBuilder.HeightAt(m, wx, wz) < m.waterLevel - MapGround.WadeDepth;
                    any |= deep[cz, cx];
                }
            }
            // Without any deep cell, not even the holder object is created.
            if (!any)
            {
                return;
            }

            Transform holder = new GameObject("Deep Water (not walkable)").transform;
            holder.SetParent(root, false);
            int notWalkable = NavMesh.GetAreaFromName("Not Walkable");
            if (notWalkable < 0) notWalkable = 1;

            // Greedy row-by-row rectangles keep the modifier-volume count down.
            var done = new bool[cellsZ, cellsX];
            int made = 0;
            for (int z = 0; z < cellsZ; z++)
            {
                for (int x = 0; x < cellsX; x++)
                {
                    if (!deep[z, x] || done[z, x])
                    {
                        continue;
                    }
                    // width is the inclusive index of the last column, not a count.
                    int width = x;
                    while (width + 1 < cellsX && deep[z, width + 1] && !done[z, width + 1])
                    {
                        width++;
                    }
                    int height = z;
                    // The run grows into the next row only while every cell from x to width there
                    // is deep and unclaimed; a 2 by 3 block of deep cells becomes one volume.
                    while (height + 1 < cellsZ)
                    {
                        bool rowOk = true;
                        for (int i = x; i <= width && rowOk; i++)
                        {
                            rowOk = deep[height + 1, i] && !done[height + 1, i];
                        }
                        if (!rowOk)
                        {
                            break;
                        }
                        height++;
                    }
                    // The cells are marked done so later starts skip them and rectangles never
                    // overlap.
                    for (int zz = z; zz <= height; zz++)
                    {
                        for (int xx = x; xx <= width; xx++)
                        {
                            done[zz, xx] = true;
                        }
                    }

                    GameObject go = new GameObject("DeepWater");
                    go.transform.SetParent(holder, false);
                    var v = go.AddComponent<NavMeshModifierVolume>();
                    float spanX = (width - x + 1) * step, spanZ = (height - z + 1) * step;
                    // The volume reaches from maxHeight below the water level to 1 m above it.
                    float bottom = m.waterLevel - m.maxHeight, top = m.waterLevel + 1f;
                    go.transform.position = new Vector3(
                        -m.HalfSize + x * step + spanX / 2f, (bottom + top) / 2f,
                        -m.HalfLength + z * step + spanZ / 2f);
                    v.size = new Vector3(spanX, top - bottom, spanZ);
                    v.center = Vector3.zero;
                    v.area = notWalkable;
                    made++;
                }
            }
        }

        /// <summary>Joins the plants by the texture they share, into far fewer draw calls - and the
        /// renderer may cull the joined chunks per cluster.</summary>
        static void CombineProps(Transform props)
        {
            // Groups are keyed by a 32 m square cell and a material, so each merged mesh holds one
            // material from one cell.
            var groups = new Dictionary<(int cx, int cz, Material m), List<CombineInstance>>();
            var verts = new Dictionary<(int cx, int cz, Material m), int>();
            const int Chunk = 32;  // world metres per cluster

            foreach (MeshFilter mf in props.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer r = mf.GetComponent<MeshRenderer>();
                if (r == null || mf.sharedMesh == null)
                {
                    continue;
                }
                Vector3 p = mf.transform.position;
                // FloorToInt keeps negative positions in their own cells: x = -1 gives cell -1,
                // not 0.
                int ccx = Mathf.FloorToInt(p.x / Chunk), ccz = Mathf.FloorToInt(p.z / Chunk);
                Material[] mats = r.sharedMaterials;
                // Submeshes without a matching material, and materials without a submesh, are left
                // out.
                for (int i = 0; i < mf.sharedMesh.subMeshCount && i < mats.Length; i++)
                {
                    var key = (ccx, ccz, mats[i]);
                    if (!groups.TryGetValue(key, out List<CombineInstance> list))
                    {
                        list = new List<CombineInstance>();
                        groups[key] = list;
                        verts[key] = 0;
                    }
                    list.Add(new CombineInstance
                    {
                        mesh = mf.sharedMesh, subMeshIndex = i, transform = mf.transform.localToWorldMatrix
                    });
                    verts[key] += mf.sharedMesh.vertexCount;
                }
                r.enabled = false;  // the parent object stays: it lets us move/clear them later
            }

            Transform holder = new GameObject("Props (merged)").transform;
            // The merged holder sits beside the Props object under Root.
            holder.SetParent(props.parent, false);
            foreach (var kv in groups)
            {
                Mesh mesh = new Mesh { name = $"Props_{kv.Key.cx}_{kv.Key.cz}_{kv.Key.m.name}" };
                // A group over 65000 vertices switches to 32-bit indices, because 16-bit indices
                // can address at most 65536 vertices.
                if (verts[kv.Key] > 65000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                // The meshes are merged in world space, which matches because Root and this holder
                // sit at the origin with no rotation or scale.
                mesh.CombineMeshes(kv.Value.ToArray(), true, true);

                GameObject go = new GameObject(mesh.name);
                go.transform.SetParent(holder, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = kv.Key.m;
                go.isStatic = true;
            }
        }

        static void ConfigureView(MapData m)
        {
            FogOfWar fog = FindFirstObjectByType<FogOfWar>();
            if (fog != null)
            {
                // The fog uses the same cell rule as the water blockers: a Span of 300 gives 2 m
                // cells and a resolution of 150.
                fog.cellSize = m.Span > 256 ? 2f : 1f;
                fog.resolution = Mathf.CeilToInt(m.Span / fog.cellSize);
                // The fog grid is a square of side Span centred on the origin.
                fog.worldMin = new Vector2(-m.Span / 2f, -m.Span / 2f);
                Minimap.GroundColors = MapBuilder.GroundColors(m, fog.resolution);
            }
            Camera cam = Camera.main;
            if (cam != null)
            {
                // The far clip plane only ever grows, to at least one and a half times the Span.
                cam.farClipPlane = Mathf.Max(cam.farClipPlane, m.Span * 1.5f);
                RTSCameraController rig = cam.GetComponent<RTSCameraController>();
                if (rig != null)
                {
                    // The camera bounds allow 15 m beyond the southern edge.
                    rig.boundsMin = new Vector2(-m.HalfSize, -m.HalfLength - 15f);
                    rig.boundsMax = new Vector2(m.HalfSize, m.HalfLength);
                    // The view centres on the fog's local faction, or on faction 0 when there is
                    // no fog; with no start for that faction, the camera is not moved.
                    int me = fog != null ? fog.localFaction : 0;
                    MapStart here = m.StartOf(me);
                    if (here != null)
                    {
                        rig.CenterOn(MapGround.Snap(new Vector3(here.x, 0, here.z)));
                    }
                }
            }
        }
    }
}
