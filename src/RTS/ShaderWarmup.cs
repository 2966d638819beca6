using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TAKSuccessor.Buildings;
using TAKSuccessor.Units;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Compiles the game's shaders before the first frame that needs them shows up.
    ///
    /// <para>Shaders compile lazily: the first time something needs a variant, the game stops short to build it.
    /// A GraphicsStateCollection recorded with the -gsctrace flag names every state exactly; this class loads the
    /// recordings for the current graphics API from StreamingAssets and prepares them at start-up.</para>
    /// </summary>
    public class ShaderWarmup : MonoBehaviour
    {
        /// <summary>The folder under StreamingAssets that holds the recordings.</summary>
        public const string Folder = "ShaderWarmup";

        static ShaderWarmup inst;
        int current;
        int doneBefore;
        JobHandle job;
        readonly List<GraphicsStateCollection> collections = new();
        private bool warming;
        private bool tracing;
        int done;
        int total;
        float startedAt;
        private bool scheduled;
        string traceStatus = "";
        /// <summary>True while the recorded shader states are being prepared.</summary>
        public static bool Busy => inst && inst.warming;

        /// <summary>How far through the whole set (0 to 1); 1 when there is nothing to prepare.</summary>
        public static float Progress => !inst || inst.total <= 0 ? 1f : Mathf.Clamp01((float)inst.done / inst.total);

        float traceProgress;

        /// <summary>The collection being prepared, or null when they're all done (or there were none).</summary>
        GraphicsStateCollection collection => current < collections.Count ? collections[current] : null;

        static string FileFor(GraphicsDeviceType api) =>
            System.IO.Path.Combine(Application.streamingAssetsPath, Folder, api + ".graphicsstate");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (inst) return;
            // Made once after the first scene loads and kept across scene changes; inst stops a
            // second copy from being made.
            GameObject go = new ("TA:K Shader Warmup");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<ShaderWarmup>();
        }

        void Start()
        {
            // A tracing run records instead of preparing and quits when it ends, so it never warms
            // up as well.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-gsctrace") >= 0)
            {
                StartCoroutine(Trace());
                return;
            }
            if (Application.isEditor) return;   // the editor compiles a shader once and keeps it
            string dir = System.IO.Path.Combine(Application.streamingAssetsPath, Folder);
            GraphicsDeviceType api = SystemInfo.graphicsDeviceType;   // fixed for the session

            if (System.IO.Directory.Exists(dir))
                foreach (string file in System.IO.Directory.GetFiles(dir, "*.graphicsstate"))
                {
                    // Only recordings made for this graphics API are read.
                    string name = System.IO.Path.GetFileNameWithoutExtension(file);
                    // Takes files named exactly after the API, or the API name followed by an
                    // underscore and any suffix, so several lists can exist for one API.
                    if (name != api.ToString() && !name.StartsWith(api + "_")) continue;
                    GraphicsStateCollection c = new ();
                    if (!c.LoadFromFile(file))
                    {
                        Debug.LogWarning($"[Warmup] Couldn't read {file}");
                        continue;
                    }
                    // Empty lists are dropped so the count and progress only cover real work.
                    if (c.totalGraphicsStateCount > 0) { collections.Add(c); total += c.totalGraphicsStateCount; }
                }

            if (total <= 0)
            {
                Debug.Log($"[Warmup] No shader list for {api}.");  // shaders will compile as things first appear
                return;
            }
            warming = true;
            startedAt = Time.realtimeSinceStartup;
            Debug.Log($"[Warmup] Preparing {total} shader states from {collections.Count} list(s).");
        }

        void Update()
        {
            if (!warming) return;
            // At most one batch is in flight; Update does nothing until it finishes, then calls
            // Complete to close the job handle before looking at progress.
            if (scheduled && !job.IsCompleted) return;   // wait for the batch in flight
            if (scheduled) job.Complete();

            GraphicsStateCollection c = collection;
            // done is the states of every finished list plus the progress inside the current one.
            done = doneBefore + (c ? c.completedWarmupCount : 0);
            if (c && (c.isWarmedUp || c.completedWarmupCount >= c.totalGraphicsStateCount))
            { doneBefore += c.totalGraphicsStateCount; current++; scheduled = false; c = collection; }

            if (c == null)
            {
                done = total;
                warming = false;
                Debug.Log($"[Warmup] Done: {total} shader states in {Time.realtimeSinceStartup - startedAt:0.0} s.");
                return;
            }
            // Each batch prepares at most 24 states, so work is spread over many frames and the
            // progress screen keeps drawing.
            job = c.WarmUpProgressively(24);
            scheduled = true;
        }
        /// <summary>
        /// Any value of 0 or more shows the progress screen with that fill, whatever the warmup is
        /// doing.
        /// </summary>
        public static float PreviewAt = -1f;

        void OnGUI()
        {
            bool preview = PreviewAt >= 0f;
            if (!warming && !tracing && !preview) return;
            // a moment's grace keeps a fast start from showing a bar at all
            if (warming && !preview && Time.realtimeSinceStartup - startedAt < 0.4f) return;
            // A low depth draws this screen above the game's other IMGUI.
            GUI.depth = -1000;
            Event e = Event.current;
            if (e.isMouse || e.isKey || e.type == EventType.ScrollWheel) e.Use();   // nothing else gets a click meanwhile

            // The screen layout uses fixed coordinates; the TakScreens helpers place them on the
            // real screen.
            TakScreens.ResetShift();
            TakScreens.Black();
            if (TakScreens.Available)
            {
                TakScreens.Image("mainscreen", "MainBG");
                TakScreens.Dark(0.55f);
                TakScreens.Image("genericdialogue", "GenericSmallBG", 0, 188f, 150f);
            }

            string what = tracing ? "Recording shaders" : "Preparing the battlefield";
            TakScreens.Text(208f, 176f, 224f, 22f, what, TakScreens.InkTitle, TextAnchor.MiddleCenter, true, false, 1f);

            // The progress bar.
            float p = preview ? PreviewAt : tracing ? traceProgress : Progress;
            TakScreens.Fill(230f, 210f, 180f, 18f, new Color(0.08f, 0.06f, 0.03f, 1f));
            TakScreens.Fill(232f, 212f, 176f, 14f, new Color(0.22f, 0.17f, 0.09f, 1f));
            // The filled part is the full 176-pixel inner width times progress, with a lighter
            // 3-pixel strip along its top.
            TakScreens.Fill(232f, 212f, 176f * p, 14f, new Color(0.78f, 0.58f, 0.2f, 1f));
            TakScreens.Fill(232f, 212f, 176f * p, 3f, new Color(1.0f, 0.86f, 0.5f, 1f));

            string say = tracing ? traceStatus : $"Compiling shaders  {Mathf.RoundToInt(p * 100)}%";
            TakScreens.Text(208f, 232f, 224f, 18f, say, TakScreens.Ink, TextAnchor.MiddleCenter, true, false, 1f);
            TakScreens.Text(208f, 254f, 224f, 40f, tracing ? "Every unit, building and spell is being shown once."
                                                            : "This is quicker after the first time.", TakScreens.Ink,
                                                            TextAnchor.UpperCenter, false, true, 1f);
        }

        System.Collections.IEnumerator Trace()
        {
            tracing = true;
            // Keeps recording even when the window loses focus, since the run is unattended.
            Application.runInBackground = true;
            // The real-time wait gives the scene and its camera time to load before recording
            // starts.
            yield return new WaitForSecondsRealtime(3f);
            GraphicsStateCollection gsc = new ();
            gsc.BeginTrace();

            Camera cam = Camera.main;
            List<GameObject> prefabs = new ();
            // Two prefabs per catalog entry are taken, one for each faction index; entries without
            // a prefab are skipped.
            if (UnitCatalog.Instance != null)
                foreach (UnitCatalog.Entry e in UnitCatalog.Instance.units)
                    for (int f = 0; f < 2; f++) { Unit u = e.Prefab(f); if (u) prefabs.Add(u.gameObject); }
            if (BuildingCatalog.Instance != null)
                foreach (BuildingCatalog.Entry e in BuildingCatalog.Instance.buildings)
                    for (int f = 0; f < 2; f++) { Building b = e.Prefab(f); if (b) prefabs.Add(b.gameObject); }
            // skill effects, which the unit and building catalogs don't include
            foreach (GameObject p in Resources.LoadAll<GameObject>("SkillLooks"))
                prefabs.Add(p);
            List<GameObject> unique = new ();
            // Removes duplicates, so a prefab shared by both factions or by two entries is shown
            // only once.
            foreach (GameObject p in prefabs) if (!unique.Contains(p)) unique.Add(p);
            Debug.Log($"[Warmup] Recording: {unique.Count} things to show.");

            // Twelve at a time, four frames apiece, then gone again: enough for every draw call to happen once.
            // This game's behaviours and the navmesh agents are switched off right after Awake, so nothing moves
            // or acts while recording.
            for (int i = 0; i < unique.Count;)
            {
                cam = cam ? cam : Camera.main;   // the camera may only appear later
                List<GameObject> made = new ();
                for (int n = 0; n < 12 && i + n < unique.Count; n++)
                {
                    GameObject src = unique[i + n];
                    // Lays the twelve out in a 4-by-3 grid 30 units in front of the camera, 7
                    // apart across and 6 apart up; without a camera they go in a row along the X
                    // axis.
                    Vector3 at = cam ? cam.transform.position + cam.transform.forward * 30f +
                                  cam.transform.right * ((n % 4) - 1.5f) * 7f + cam.transform.up * ((n / 4) - 1f) * 6f
                                  : new Vector3(n * 6f, 0f, 0f);
                    GameObject o = null;
                    // A prefab that throws while being made is logged and skipped, so one bad
                    // prefab does not end the recording.
                    try { o = Instantiate(src, at, Quaternion.Euler(0f, 180f, 0f)); }      // Instantiate runs Awake
                    catch (Exception ex) { Debug.LogWarning($"[Warmup] {src.name}: {ex.Message}"); }
                    if (o == null) continue;
                    foreach (MonoBehaviour m in o.GetComponentsInChildren<MonoBehaviour>())   // right after Awake: no frame of
                        if (m.GetType().Namespace != null && m.GetType().Namespace.StartsWith("TAKSuccessor"))  // this game's thinking
                            m.enabled = false;
                    foreach (NavMeshAgent a in o.GetComponentsInChildren<NavMeshAgent>()) a.enabled = false;   // no wandering off
                    Building bld = o.GetComponent<Building>();
                    if (bld != null) BuildMagic.On(o, o.transform, 2f, 3f, true);                  // the half-finished look and its wash
                    else if (n % 2 == 0)                                                            // half the figures, built as they go up
                    {
                        BuildGhost g = o.AddComponent<BuildGhost>();   // its shader's variants shouldn't surface later either
                        g.Apply(o.transform);
                        g.SetProgress(0.5f);
                    }
                    made.Add(o);
                }
                // Four frames on screen before the batch is removed.
                for (int f = 0; f < 4; f++) yield return null;
                foreach (GameObject o in made) if (o) Destroy(o);
                // The last batch can run past the end of the list, so the progress is clamped and
                // the shown count is capped at the total.
                traceProgress = Mathf.Clamp01((i + 12f) / unique.Count);
                traceStatus = $"{Mathf.Min(i + 12, unique.Count)} of {unique.Count}";
                yield return null;
                i += 12;
            }

            gsc.EndTrace();
            string dir = System.IO.Path.Combine(Application.persistentDataPath, Folder);
            System.IO.Directory.CreateDirectory(dir);
            // Saved to the persistent data folder, not StreamingAssets, under the same API-named
            // file name the loader looks for.
            string path = System.IO.Path.Combine(dir, SystemInfo.graphicsDeviceType + ".graphicsstate");
            bool saved = gsc.SaveToFile(path);
            Debug.Log($"[Warmup] Recorded {gsc.totalGraphicsStateCount} shader states ({gsc.variantCount} variants) -> {path}: {saved}");
            tracing = false;
            // The one-second wait lets the log line be written before the application quits.
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }
}
