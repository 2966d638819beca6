// Stand-in for the UnityEngine core module (engine runtime, scene and object model): Object,
// GameObject, Component, Transform, MonoBehaviour, the player loop, Time, Random, PlayerPrefs,
// JsonUtility, Resources, Application, Screen, Camera and UnityEngine.SceneManagement.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // ---------------------------------------------------------------- object model

    /// <summary>Base of everything the engine owns. A destroyed object equals null and is false.</summary>
    public class Object
    {
        static int ids;
        readonly int id = Interlocked.Increment(ref ids);
        string n = "";
        internal bool dead;

        public HideFlags hideFlags { get; set; }
        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get => this is Component c ? c.go?.name : n;
            set { if (this is Component c) c.go.name = value; else n = value; }
        }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && dead;
        public override string ToString() => dead ? "null" : $"{name} ({GetType().FullName})";

        static bool Gone(Object o) => o is null || o.dead;
        public static bool operator ==(Object a, Object b) { bool x = Gone(a), y = Gone(b); return x || y ? x && y : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);

        /// <summary>Destroys at the end of this frame, or of the first frame t seconds (scaled) from now.</summary>
        public static void Destroy(Object obj, float t = 0f) => Player.QueueDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => Player.Kill(obj);
        /// <summary>A root GameObject so marked survives SceneManager.LoadScene.</summary>
        public static void DontDestroyOnLoad(Object target) { var g = target as GameObject ?? (target as Component)?.go; if (g is not null) g.keep = true; }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Player.Find<T>(false, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Player.Find<T>(findObjectsInactive == FindObjectsInactive.Include, false).ToArray();
        /// <summary>First live scene object of type T on an active GameObject (disabled components count), or null.</summary>
        public static T FindFirstObjectByType<T>() where T : Object { var l = Player.Find<T>(false, true); return l.Count > 0 ? l[0] : null; }

        /// <summary>Copies the GameObject tree at the original's world pose (see Cloner).</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, default, default);
        /// <summary>Copies the tree under parent, keeping the original's local pose.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
    }

    /// <summary>A node of the scene: name, active state, components and a Transform.</summary>
    public partial class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool self = true, asset, keep, dying;
        internal int seq, actVer = -1;
        bool act;
        readonly Transform tr;
        static readonly Dictionary<Type, (Type[] req, Type once)> rules = new Dictionary<Type, (Type[], Type)>();

        public GameObject(string name) { this.name = name; seq = Player.NextSeq(); tr = (Transform)Player.Create(typeof(Transform), this); Player.objects.Add(this); }

        public Transform transform => tr;
        /// <summary>Host-facing: Camera.main looks for the tag "MainCamera".</summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf => self;
        /// <summary>Active itself and all its parents, and not a prefab asset.</summary>
        public bool activeInHierarchy
        {
            get
            {
                if (actVer == Player.hierVer) return act;
                act = self && (tr.p is null ? !asset : tr.p.go.activeInHierarchy);
                actVer = Player.hierVer;
                return act;
            }
        }
        /// <summary>Active in its own tree, prefab asset or not (what GetComponent*InChildren look at).</summary>
        internal bool ActiveInTree { get { for (var t = tr; t is not null; t = t.p) if (!t.go.self) return false; return true; } }
        internal GameObject Root { get { var t = tr; while (t.p is not null) t = t.p; return t.go; } }

        /// <summary>OnEnable/OnDisable (and a first Awake) follow at once for the whole tree.</summary>
        public void SetActive(bool value) { if (self == value || dead) return; self = value; Player.SyncTree(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Adds missing [RequireComponent]s first; refuses a second [DisallowMultipleComponent].</summary>
        internal Component AddComponent(Type t)
        {
            if (dead || dying) return null;
            if (!rules.TryGetValue(t, out var r))
            {
                var req = t.GetCustomAttributes<RequireComponent>(true).Select(a => a.m_Type0).Where(x => x != null).Distinct().ToArray();
                Type once = null;
                for (var k = t; k != null && once == null; k = k.BaseType) if (k.IsDefined(typeof(DisallowMultipleComponent), false)) once = k;
                rules[t] = r = (req, once);
            }
            if (r.once != null && comps.Exists(c => r.once.IsInstanceOfType(c)))
            {
                Debug.LogWarning($"Can't add component '{t.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (var q in r.req) if (!comps.Exists(c => q.IsInstanceOfType(c))) AddComponent(q);
            var made = Player.Create(t, this);
            Player.Sync(made);
            return made;
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T x) return x; return default; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in comps) if (c is T x) l.Add(x); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => includeInactive || ActiveInTree ? First<T>(tr, includeInactive) : default;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            if (includeInactive || ActiveInTree) Gather(tr, l, includeInactive);
            return l.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = tr; t is not null; t = t.p)
                if (t.go.ActiveInTree) foreach (var c in t.go.comps) if (c is T x) return x;
            return default;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        static T First<T>(Transform t, bool inactive)
        {
            foreach (var c in t.go.comps) if (c is T x) return x;
            foreach (var k in t.kids) if (inactive || k.go.self) { var r = First<T>(k, inactive); if (r != null) return r; }
            return default;
        }
        static void Gather<T>(Transform t, List<T> l, bool inactive)
        {
            foreach (var c in t.go.comps) if (c is T x) l.Add(x);
            foreach (var k in t.kids) if (inactive || k.go.self) Gather(k, l, inactive);
        }

        /// <summary>The first active scene GameObject with this name, or null.</summary>
        public static GameObject Find(string name)
        {
            foreach (var g in Player.objects) if (!g.dead && !g.dying && g.name == name && g.activeInHierarchy) return g;
            return null;
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject go;
        internal int seq;
        /// <summary>The GameObject is known already while the constructor runs, as in AddComponent.</summary>
        public Component() { go = Player.pendingGo; }

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
    }

    /// <summary>A component that can be switched off.</summary>
    public class Behaviour : Component
    {
        internal bool en = true;
        /// <summary>Setting it runs OnEnable/OnDisable when the object is active.</summary>
        public bool enabled { get => en; set { if (en == value) return; en = value; Player.Sync(this); } }
        public bool isActiveAndEnabled => en && !dead && go is not null && go.activeInHierarchy;
    }

    /// <summary>A game script: its message methods are found by name and called by the loop.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal Msgs ti;
        internal bool awoken, live, started, queued, wasActive;
        internal int coGen, guiDepth;
        /// <summary>Runs the routine to its first yield now; it dies with the object or when the object goes inactive.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCo(this, routine);
    }

    /// <summary>A data asset; lives outside the scene.</summary>
    public class ScriptableObject : Object
    {
        internal static void Wake(ScriptableObject s) { var m = Msgs.For(s.GetType()); Player.Call(m.awake, s); Player.Call(m.onEnable, s); }
    }

    /// <summary>A text file asset.</summary>
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public class YieldInstruction { }
    /// <summary>A running routine (see Player).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal int gen, wakeFrame;
        internal double wake;
        internal bool real, done;
        internal Coroutine waitFor;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
    }
    /// <summary>Waits in scaled time.</summary>
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float s; public WaitForSeconds(float seconds) { s = seconds; } }
    /// <summary>Waits in unscaled time.</summary>
    public sealed class WaitForSecondsRealtime { internal readonly float s; public WaitForSecondsRealtime(float time) { s = time; } }

    /// <summary>Engine components that act each frame (called after Update while active and enabled).</summary>
    internal interface IStandInTick { void Tick(); }

    // ---------------------------------------------------------------- transform

    /// <summary>Position, rotation and scale in a parent-child hierarchy.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform p;
        internal readonly List<Transform> kids = new List<Transform>();
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        protected Transform() { }

        public Transform parent { get => p; set => SetParent(value); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        /// <summary>Keeps the world pose (or the local one); an inactive parent deactivates the child.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, p) || dead || (parent is not null && parent.IsChildOf(this))) return;
            Vector3 wp = position, sc = lossyScale; Quaternion wr = rotation;
            p?.kids.Remove(this);
            p = parent;
            p?.kids.Add(this);
            Player.hierVer++;
            if (worldPositionStays) { position = wp; rotation = wr; ls = p is null ? sc : Vector3.Scale(sc, Inv(p.lossyScale)); }
            Player.SyncTree(go);
        }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => p is null ? lp : p.TransformPoint(lp); set => lp = p is null ? value : p.InverseTransformPoint(value); }
        public Quaternion rotation { get => p is null ? lr : p.rotation * lr; set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>Parent scales times own, ignoring rotation (as the engine approximates it).</summary>
        public Vector3 lossyScale => p is null ? ls : Vector3.Scale(p.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(lp, lr, ls); return p is null ? m : p.localToWorldMatrix * m; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 v) { for (var t = this; t is not null; t = t.p) v = t.lr * Vector3.Scale(t.ls, v) + t.lp; return v; }
        public Vector3 InverseTransformPoint(Vector3 v) { if (p is not null) v = p.InverseTransformPoint(v); return Vector3.Scale(Inv(ls), Quaternion.Inverse(lr) * (v - lp)); }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformVector(Vector3 vector) { if (p is not null) vector = p.InverseTransformVector(vector); return Vector3.Scale(Inv(ls), Quaternion.Inverse(lr) * vector); }
        static Vector3 Inv(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, Vector3.up); }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo) => Turn(Quaternion.Euler(eulers), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo) => Turn(Quaternion.AngleAxis(angle, axis), relativeTo);
        void Turn(Quaternion q, Space s) { if (s == Space.Self) lr = lr * q; else rotation = q * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        /// <summary>A child by name, or by a path of names "a/b" below this one; inactive ones too.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var k in t.kids) if (k.go.name == part) { hit = k; break; }
                if (hit is null) return null;
                t = hit;
            }
            return t;
        }
        /// <summary>True for the parent itself and everything below it.</summary>
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.p) if (ReferenceEquals(t, parent)) return true; return false; }
        public IEnumerator GetEnumerator() { for (int i = 0; i < kids.Count; i++) yield return kids[i]; }
    }

    // ---------------------------------------------------------------- the loop

    /// <summary>Message methods of one script type, as delegates, and its execution order.</summary>
    internal sealed class Msgs
    {
        static readonly Dictionary<Type, Msgs> cache = new Dictionary<Type, Msgs>();
        internal Action<object> awake, onEnable, start, update, late, gui, onDisable, onDestroy, quit;
        internal int order;

        internal static Msgs For(Type t)
        {
            if (cache.TryGetValue(t, out var m)) return m;
            m = new Msgs
            {
                awake = Find(t, "Awake"), onEnable = Find(t, "OnEnable"), start = Find(t, "Start"), update = Find(t, "Update"),
                late = Find(t, "LateUpdate"), gui = Find(t, "OnGUI"), onDisable = Find(t, "OnDisable"), onDestroy = Find(t, "OnDestroy"),
                quit = Find(t, "OnApplicationQuit"), order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            return cache[t] = m;
        }

        /// <summary>The most derived parameterless instance method of that name, private or public.</summary>
        static Action<object> Find(Type t, string name)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(Object); k = k.BaseType)
            {
                var mi = k.GetMethod(name, all, null, Type.EmptyTypes, null);
                if (mi == null || mi.IsAbstract || mi.ReturnType != typeof(void)) continue;
                return (Action<object>)typeof(Msgs).GetMethod(nameof(Wrap), BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(k).Invoke(null, new object[] { mi });
            }
            return null;
        }
        static Action<object> Wrap<T>(MethodInfo mi) { var d = (Action<T>)mi.CreateDelegate(typeof(Action<T>)); return o => d((T)o); }
    }

    /// <summary>
    /// The player loop the start program drives (host-facing): Boot builds the scene, Frame runs one
    /// frame, MarkPrefab turns a built hierarchy into an asset, QuitRequested tells when to stop.
    /// </summary>
    public static class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> fresh = new List<MonoBehaviour>(), updates = new List<MonoBehaviour>(), lates = new List<MonoBehaviour>(),
            guis = new List<MonoBehaviour>(), starting = new List<MonoBehaviour>();
        static readonly List<Component> ticks = new List<Component>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object o, double due)> doomed = new List<(Object, double)>();
        static readonly Comparison<MonoBehaviour> byOrder = (a, b) => a.ti.order != b.ti.order ? a.ti.order.CompareTo(b.ti.order) : a.seq.CompareTo(b.seq);
        [ThreadStatic] internal static GameObject pendingGo;
        internal static int hierVer;
        static int seq;
        static bool booted, anyDead, inFrame, loadPending, shutDown;
        static Action build;
        static List<(MethodInfo m, RuntimeInitializeLoadType when)> inits = new List<(MethodInfo, RuntimeInitializeLoadType)>();

        /// <summary>Set by Application.Quit once every wantsToQuit handler agreed; the loop has shut down then.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>
        /// Starts play: clears what an earlier Boot left, then runs SubsystemRegistration and
        /// BeforeSceneLoad methods of the game assemblies, buildScene (objects wake as they are
        /// made), AfterSceneLoad methods, and raises SceneManager.sceneLoaded.
        /// </summary>
        public static void Boot(Action buildScene, params Assembly[] game)
        {
            Reset();
            build = buildScene;
            inits = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var a in game ?? Array.Empty<Assembly>())
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!m.ContainsGenericParameters && m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } at) inits.Add((m, at.loadType));
            }
            RunInits(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInits(RuntimeInitializeLoadType.BeforeSceneLoad);
            buildScene?.Invoke();
            RunInits(RuntimeInitializeLoadType.AfterSceneLoad);
            SceneManager.Raise();
        }

        /// <summary>
        /// One frame: input, time (1/30 s unscaled), Start, Update, engine ticks, coroutines,
        /// LateUpdate, the GUI passes, end-of-frame destroys; then a quit or a pending scene load.
        /// </summary>
        public static void Frame()
        {
            if (shutDown) return;
            inFrame = true;
            try
            {
                InputSystem.InputFeed.BeginFrame();
                Time.frames++; Time.ut += Time.Step; Time.t += Time.deltaTime;
                Merge();
                RunStarts();
                for (int i = 0, n = updates.Count; i < n; i++) { var m = updates[i]; if (m.live && m.started) Call(m.ti.update, m); }
                for (int i = 0, n = ticks.Count; i < n; i++)
                {
                    var c = ticks[i];
                    if (!c.dead && (c is Behaviour b ? b.isActiveAndEnabled : c.go.activeInHierarchy))
                        try { ((IStandInTick)c).Tick(); } catch (Exception e) { Debug.LogException(e); }
                }
                RunRoutines();
                for (int i = 0, n = lates.Count; i < n; i++) { var m = lates[i]; if (m.live && m.started) Call(m.ti.late, m); }
                GuiFrame.Run(CallOnGui);
                RunDestroys();
                Cleanup();
            }
            finally { inFrame = false; }
            if (QuitRequested) Shutdown();
            else if (loadPending) LoadNow();
        }

        /// <summary>
        /// Makes a built hierarchy a prefab asset: out of the scene (no messages, not found, not
        /// destroyed by LoadScene), stored as active; Instantiate makes live copies of it.
        /// </summary>
        public static void MarkPrefab(GameObject go)
        {
            go.asset = true; go.self = true; go.keep = false;
            hierVer++;
            SyncTree(go);
        }

        internal static int NextSeq() => ++seq;

        /// <summary>Makes a component on g without waking it.</summary>
        internal static Component Create(Type t, GameObject g)
        {
            var prev = pendingGo;
            pendingGo = g;
            Component c;
            try { c = (Component)Activator.CreateInstance(t, true); }
            finally { pendingGo = prev; }
            c.go = g; c.seq = ++seq;
            g.comps.Add(c);
            if (c is MonoBehaviour m)
            {
                m.ti = Msgs.For(t);
                if (m.ti.update != null || m.ti.late != null || m.ti.gui != null) fresh.Add(m);
            }
            if (c is IStandInTick) ticks.Add(c);
            return c;
        }

        /// <summary>Brings a script in line with its object's state: Awake on first activity, then OnEnable/OnDisable.</summary>
        internal static void Sync(Component c)
        {
            if (c is not MonoBehaviour m || m.dead || m.go.dying) return;
            bool act = m.go.activeInHierarchy;
            if (!act) { if (m.wasActive) { m.wasActive = false; m.coGen++; } }
            else
            {
                m.wasActive = true;
                if (!m.awoken) { m.awoken = true; Call(m.ti.awake, m); if (m.dead) return; act = m.go.activeInHierarchy; }
            }
            bool want = act && m.en;
            if (want && !m.live)
            {
                m.live = true;
                if (!m.started && !m.queued) { m.queued = true; starting.Add(m); }
                Call(m.ti.onEnable, m);
            }
            else if (!want && m.live) { m.live = false; Call(m.ti.onDisable, m); }
        }

        internal static void SyncTree(GameObject g)
        {
            hierVer++;
            if (g.dead || g.dying) return;
            foreach (var c in g.comps.ToArray()) Sync(c);
            foreach (var k in g.transform.kids.ToArray()) SyncTree(k.go);
        }

        internal static void Call(Action<object> a, object o)
        {
            if (a == null) return;
            try { a(o); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static List<T> Find<T>(bool inactive, bool first) where T : Object
        {
            var r = new List<T>();
            for (int i = 0; i < objects.Count; i++)
            {
                var g = objects[i];
                if (g.dead || g.dying || (inactive ? g.Root.asset : !g.activeInHierarchy)) continue;
                if (g is T x) { r.Add(x); if (first) break; }
                foreach (var c in g.comps) if (c is T y) { r.Add(y); if (first) return r; }
            }
            return r;
        }

        // ---- lifetime

        internal static void QueueDestroy(Object o, float t) { if (o is not null && !o.dead) doomed.Add((o, Time.t + Math.Max(0f, t))); }

        internal static void Kill(Object o)
        {
            if (o is null || o.dead) return;
            if (o is GameObject g) KillGo(g);
            else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c) KillComp(c);
            else o.dead = true;
        }

        static void KillComp(Component c)
        {
            if (c.go.dying) return;
            if (c is MonoBehaviour m)
            {
                if (m.live) { m.live = false; Call(m.ti.onDisable, m); }
                if (m.awoken) Call(m.ti.onDestroy, m);
                m.coGen++;
            }
            c.dead = true;
            c.go.comps.Remove(c);
            anyDead = true;
        }

        /// <summary>OnDisable on the whole tree, then OnDestroy, then it is gone.</summary>
        static void KillGo(GameObject g)
        {
            if (g.dying) return;
            var all = new List<GameObject>();
            void Collect(Transform t) { all.Add(t.go); foreach (var k in t.kids) Collect(k); }
            Collect(g.transform);
            foreach (var x in all) x.dying = true;
            foreach (var x in all) foreach (var c in x.comps) if (c is MonoBehaviour m && m.live) { m.live = false; Call(m.ti.onDisable, m); }
            foreach (var x in all) foreach (var c in x.comps) if (c is MonoBehaviour m && m.awoken) Call(m.ti.onDestroy, m);
            foreach (var x in all)
            {
                x.dead = true;
                foreach (var c in x.comps) { c.dead = true; if (c is MonoBehaviour m) m.coGen++; }
            }
            var t0 = g.transform;
            t0.p?.kids.Remove(t0);
            t0.p = null;
            hierVer++;
            anyDead = true;
        }

        static void RunDestroys()
        {
            if (doomed.Count == 0) return;
            double now = Time.t;
            var due = doomed.FindAll(d => d.due <= now);
            doomed.RemoveAll(d => d.due <= now);
            foreach (var d in due) Kill(d.o);
        }

        static void Cleanup()
        {
            if (!anyDead) return;
            anyDead = false;
            objects.RemoveAll(g => g.dead);
            updates.RemoveAll(m => m.dead); lates.RemoveAll(m => m.dead); guis.RemoveAll(m => m.dead);
            fresh.RemoveAll(m => m.dead); starting.RemoveAll(m => m.dead); ticks.RemoveAll(c => c.dead);
            Camera.all.RemoveAll(c => c.dead);
        }

        // ---- phases

        static void Merge()
        {
            if (fresh.Count == 0) return;
            bool u = false, l = false, g = false;
            foreach (var m in fresh)
            {
                if (m.dead) continue;
                if (m.ti.update != null) { updates.Add(m); u = true; }
                if (m.ti.late != null) { lates.Add(m); l = true; }
                if (m.ti.gui != null) { guis.Add(m); g = true; }
            }
            fresh.Clear();
            if (u) updates.Sort(byOrder);
            if (l) lates.Sort(byOrder);
            if (g) guis.Sort(byOrder);
        }

        static void RunStarts()
        {
            if (starting.Count == 0) return;
            var batch = starting.ToArray();
            starting.Clear();
            Array.Sort(batch, byOrder);
            foreach (var m in batch)
            {
                m.queued = false;
                if (m.dead || m.started || !m.live) continue;
                m.started = true;
                Call(m.ti.start, m);
            }
        }

        /// <summary>
        /// Each script keeps the GUI.depth it set; lower depth is on top, so it is offered events
        /// first (equal depths keep execution order). Every pass, Repaint too, runs in that one
        /// order, because control ids (focus, pressed buttons) count the controls of a pass.
        /// </summary>
        static void CallOnGui()
        {
            foreach (var m in guis.Where(x => x.live && x.started).OrderBy(x => x.guiDepth).ToList())
                if (m.live) { GUI.depth = m.guiDepth; Call(m.ti.gui, m); m.guiDepth = GUI.depth; }
        }

        internal static Coroutine StartCo(MonoBehaviour m, IEnumerator e)
        {
            if (e == null) throw new NullReferenceException("routine is null");
            if (!m.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{m.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = m, gen = m.coGen };
            c.stack.Push(e);
            routines.Add(c);
            Step(c);
            return c;
        }

        /// <summary>Runs a routine to its next yield; a yielded IEnumerator runs nested at once.</summary>
        static void Step(Coroutine c)
        {
            while (true)
            {
                var e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Debug.LogException(x); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; return; }
                    continue;
                }
                c.wakeFrame = Time.frames + 1; c.wake = double.MinValue; c.real = false;
                switch (e.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.wake = Time.t + w.s; break;
                    case WaitForSecondsRealtime r: c.real = true; c.wake = Time.ut + r.s; break;
                    case Coroutine other: c.waitFor = other; break;
                }
                return;
            }
        }

        static void RunRoutines()
        {
            bool any = false;
            for (int i = 0, n = routines.Count; i < n; i++)
            {
                var c = routines[i];
                if (!c.done && (c.owner.dead || c.owner.coGen != c.gen)) c.done = true;
                if (c.done) { any = true; continue; }
                if (c.waitFor != null) { if (!c.waitFor.done) continue; c.waitFor = null; }
                else if (Time.frames < c.wakeFrame || (c.real ? Time.ut : Time.t) < c.wake) continue;
                Step(c);
                any |= c.done;
            }
            if (any) routines.RemoveAll(c => c.done);
        }

        static void RunInits(RuntimeInitializeLoadType when)
        {
            foreach (var (m, w) in inits)
                if (w == when)
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // ---- scenes, quitting, resets

        internal static void RequestLoad() => loadPending = true;

        /// <summary>Destroys the scene but DontDestroyOnLoad/DontSave roots and assets, builds it again, raises sceneLoaded.</summary>
        static void LoadNow()
        {
            loadPending = false;
            foreach (var g in objects.ToArray())
                if (!g.dead && g.transform.p is null && !g.asset && !g.keep && (g.hideFlags & HideFlags.DontSave) != HideFlags.DontSave) KillGo(g);
            Cleanup();
            Time.levelT = Time.t;
            build?.Invoke();
            SceneManager.Raise();
        }

        internal static void RequestQuit() { QuitRequested = true; if (!inFrame) Shutdown(); }

        /// <summary>OnApplicationQuit to every awake script, PlayerPrefs saved, then everything destroyed.</summary>
        static void Shutdown()
        {
            if (shutDown) return;
            shutDown = true;
            foreach (var g in objects.ToArray())
                if (!g.dead && !g.dying && g.activeInHierarchy)
                    foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour m && m.awoken && !m.dead) Call(m.ti.quit, m);
            PlayerPrefs.Save();
            foreach (var g in objects.ToArray()) if (!g.dead && g.transform.p is null && !g.asset) KillGo(g);
            Cleanup();
        }

        /// <summary>A fresh start: the scene of an earlier Boot (all but prefab assets) is destroyed; engine state goes back to its defaults.</summary>
        static void Reset()
        {
            if (booted) foreach (var g in objects.ToArray()) if (!g.dead && g.transform.p is null && !g.asset) KillGo(g);
            booted = true;
            Cleanup();
            routines.Clear(); doomed.Clear();
            Time.t = Time.ut = Time.levelT = 0; Time.frames = 0; Time.timeScale = 1f;
            Random.InitState(Random.DefaultSeed);
            QuitRequested = false; shutDown = false; loadPending = false; anyDead = false;
            SceneManager.Reset(); Application.Reset(); PlayerPrefs.Reset(); Resources.Reset();
        }
    }

    // ---------------------------------------------------------------- copying and serialization

    /// <summary>Which fields the engine serializes, and Instantiate's copy of a GameObject tree.</summary>
    internal static class Cloner
    {
        internal static readonly Assembly Ours = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> copyFields = new Dictionary<Type, FieldInfo[]>(), jsonFields = new Dictionary<Type, FieldInfo[]>(),
            allFields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> refs = new Dictionary<Type, bool>();
        static readonly Func<object, object> memberwise = (Func<object, object>)typeof(object)
            .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(typeof(Func<object, object>));

        static bool Stop(Type k) => k == null || k == typeof(object) || k == typeof(ValueType) || k == typeof(Object) || k == typeof(Component)
            || k == typeof(Behaviour) || k == typeof(MonoBehaviour) || k == typeof(ScriptableObject);

        /// <summary>
        /// Serialized fields, base classes first. Game types: public or [SerializeField], not static,
        /// readonly or [NonSerialized], of a serializable type. Engine (stand-in) types: every
        /// instance field for copying; for JSON, every non-readonly one.
        /// </summary>
        internal static FieldInfo[] Fields(Type t, bool copy)
        {
            var cache = copy ? copyFields : jsonFields;
            if (cache.TryGetValue(t, out var r)) return r;
            var chain = new List<Type>();
            for (var k = t; !Stop(k); k = k.BaseType) chain.Insert(0, k);
            var l = new List<FieldInfo>();
            foreach (var k in chain)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (k.Assembly == Ours) { if (copy || !f.IsInitOnly) l.Add(f); }
                    else if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType, false)) l.Add(f);
                }
            return cache[t] = l.ToArray();
        }

        internal static bool Serializable(Type t, bool inner)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.Assembly == Ours) return !typeof(Delegate).IsAssignableFrom(t) && !t.IsInterface;
            if (ListOf(t, out var e)) return !inner && Serializable(e, true);
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)
                && !(t.Namespace ?? "").StartsWith("System");
        }

        /// <summary>T[] or List&lt;T&gt;, with its element type.</summary>
        internal static bool ListOf(Type t, out Type e)
        {
            e = t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
                : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            return e != null;
        }

        internal static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        }

        /// <summary>
        /// The copy: the same tree with fresh components (constructors and field initialisers run),
        /// serialized fields copied, references into the tree pointing at the copy; it wakes when active.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 pos, Quaternion rot)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            // Only GameObjects and components can be copied here; any other Object, such as a
            // ScriptableObject, throws NotSupportedException. Unity's Instantiate copies those
            // too.
            var src = original as GameObject ?? (original as Component)?.go
                ?? throw new NotSupportedException($"Instantiate of a {original.GetType().Name} is not supported by the stand-in.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component a, Component b)>();
            var root = Make(src, map, pairs);
            root.name = src.name + "(Clone)";
            var memo = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var (a, b) in pairs)
            {
                if (a is Behaviour ba) ((Behaviour)b).en = ba.en;
                foreach (var f in Fields(a.GetType(), true))
                    f.SetValue(b, f.DeclaringType.Assembly == Ours ? CopyAll(f.GetValue(a), map, memo) : CopySer(f.GetValue(a), f.FieldType, map, memo, 0));
            }
            var t = root.transform;
            if (parent is not null) { t.p = parent; parent.kids.Add(t); }
            else if (placed) { t.lp = pos; t.lr = rot; }
            else { t.lp = src.transform.position; t.lr = src.transform.rotation; }
            Player.SyncTree(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject Make(GameObject s, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(s.name) { tag = s.tag, layer = s.layer, isStatic = s.isStatic, hideFlags = s.hideFlags };
            g.self = s.self;
            Transform st = s.transform, gt = g.transform;
            map[s] = g; map[st] = gt;
            gt.lp = st.lp; gt.lr = st.lr; gt.ls = st.ls;
            foreach (var c in s.comps) if (c is not Transform) { var d = Player.Create(c.GetType(), g); map[c] = d; pairs.Add((c, d)); }
            foreach (var k in st.kids) { var kt = Make(k.go, map, pairs).transform; kt.p = gt; gt.kids.Add(kt); }
            return g;
        }

        /// <summary>A serialized value as the engine's serializer would round-trip it (nulls become empty).</summary>
        static object CopySer(object v, Type t, Dictionary<Object, Object> map, Dictionary<object, object> memo, int depth)
        {
            if (t == typeof(string)) return v ?? "";
            if (t.IsPrimitive || t.IsEnum) return v;
            if (typeof(Object).IsAssignableFrom(t)) return v is Object o && map.TryGetValue(o, out var m) ? m : v;
            if (t.Assembly == Ours) return CopyAll(v, map, memo);
            if (ListOf(t, out var e))
            {
                var items = v as IList;
                int n = items?.Count ?? 0;
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(e, n);
                    for (int i = 0; i < n; i++) a.SetValue(CopySer(items[i], e, map, memo, depth), i);
                    return a;
                }
                var l = (IList)Activator.CreateInstance(t);
                for (int i = 0; i < n; i++) l.Add(CopySer(items[i], e, map, memo, depth));
                return l;
            }
            if (depth > 10) return t.IsValueType ? Activator.CreateInstance(t) : null;
            var r = New(t);
            if (v != null) foreach (var f in Fields(t, true)) f.SetValue(r, CopySer(f.GetValue(v), f.FieldType, map, memo, depth + 1));
            return r;
        }

        /// <summary>A deep copy of an engine value: its own classes, arrays and generic collections copied, Objects remapped.</summary>
        static object CopyAll(object v, Dictionary<Object, Object> map, Dictionary<object, object> memo)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string or Delegate or MemberInfo: return v;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (t.IsValueType)
            {
                if (!HasRefs(t)) return v;
                foreach (var f in All(t)) f.SetValue(v, CopyAll(f.GetValue(v), map, memo));
                return v;
            }
            if (memo.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                memo[v] = c;
                var et = t.GetElementType();
                if (a.Rank == 1 && !(et.IsPrimitive || et.IsEnum || et == typeof(string) || (et.IsValueType && !HasRefs(et))))
                    for (int i = 0; i < c.Length; i++) c.SetValue(CopyAll(c.GetValue(i), map, memo), i);
                return c;
            }
            if (t.Assembly == Ours || t.Namespace == "System.Collections.Generic")
            {
                var c = memberwise(v);
                memo[v] = c;
                foreach (var f in All(t)) f.SetValue(c, CopyAll(f.GetValue(v), map, memo));
                return c;
            }
            return v;
        }

        static FieldInfo[] All(Type t)
        {
            if (allFields.TryGetValue(t, out var r)) return r;
            var l = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                l.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return allFields[t] = l.ToArray();
        }

        static bool HasRefs(Type t)
        {
            if (refs.TryGetValue(t, out var r)) return r;
            refs[t] = false;
            r = All(t).Any(f => !(f.FieldType.IsPrimitive || f.FieldType.IsEnum || (f.FieldType.IsValueType && !HasRefs(f.FieldType))));
            return refs[t] = r;
        }
    }

    /// <summary>The engine's JSON: serialized fields by name, enums as numbers, Objects as {"instanceID":n}.</summary>
    public static class JsonUtility
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        static readonly Dictionary<int, Object> written = new Dictionary<int, Object>();
        static readonly Dictionary<Type, Dictionary<string, FieldInfo>> names = new Dictionary<Type, Dictionary<string, FieldInfo>>();

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            var o = Cloner.New(typeof(T));
            FromJsonOverwrite(json, o);
            return (T)o;
        }

        /// <summary>Sets the fields named in the JSON (or by [FormerlySerializedAs]); the others keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using var d = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            Into(d.RootElement, objectToOverwrite);
        }

        static string Key(FieldInfo f) { var n = f.Name; return n.StartsWith("<") && n.EndsWith(">k__BackingField") ? n.Substring(1, n.Length - 17) : n; }

        static void Line(StringBuilder sb, bool pretty, int depth) { if (pretty) sb.Append('\n').Append(' ', depth * 4); }

        static void WriteObject(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            sb.Append('{');
            if (depth > 10) { sb.Append('}'); return; }
            v ??= Cloner.New(t);
            bool first = true;
            foreach (var f in Cloner.Fields(t, false))
            {
                if (!first) sb.Append(',');
                first = false;
                Line(sb, pretty, depth + 1);
                Str(sb, Key(f));
                sb.Append(pretty ? ": " : ":");
                Write(sb, f.GetValue(v), f.FieldType, pretty, depth + 1);
            }
            if (!first) Line(sb, pretty, depth);
            sb.Append('}');
        }

        static void Write(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) Str(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, CI).ToString(CI));
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v, CI);
                if (double.IsFinite(d)) sb.Append(t == typeof(float) ? ((float)v).ToString("R", CI) : d.ToString("R", CI)); else Str(sb, d.ToString(CI));
            }
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, CI));
            else if (typeof(Object).IsAssignableFrom(t))
            {
                var o = v as Object;
                int id = o ? o.GetInstanceID() : 0;
                if (o) { if (written.Count > 4096) written.Clear(); written[id] = o; }
                sb.Append("{\"instanceID\":").Append(id).Append('}');
            }
            else if (Cloner.ListOf(t, out var e))
            {
                sb.Append('[');
                var items = v as IList;
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Line(sb, pretty, depth + 1);
                    Write(sb, items[i], e, pretty, depth + 1);
                }
                if (items != null && items.Count > 0) Line(sb, pretty, depth);
                sb.Append(']');
            }
            else WriteObject(sb, v, t, pretty, depth);
        }

        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        static void Into(JsonElement e, object target)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            var t = target.GetType();
            if (!names.TryGetValue(t, out var map))
            {
                map = new Dictionary<string, FieldInfo>();
                foreach (var f in Cloner.Fields(t, false)) map[Key(f)] = f;
                foreach (var f in Cloner.Fields(t, false))
                    foreach (var old in f.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>()) map.TryAdd(old.oldName, f);
                names[t] = map;
            }
            foreach (var p in e.EnumerateObject())
                if (map.TryGetValue(p.Name, out var f)) f.SetValue(target, Read(p.Value, f.FieldType, f.GetValue(target)));
        }

        /// <summary>A JSON value as type t; cur is the field's present value (nested objects are filled in place).</summary>
        static object Read(JsonElement e, Type t, object cur)
        {
            var k = e.ValueKind;
            if (t == typeof(string)) return k == JsonValueKind.String ? e.GetString() : k == JsonValueKind.Null ? null : e.GetRawText();
            if (t == typeof(bool)) return k == JsonValueKind.True || (k == JsonValueKind.Number && e.GetDouble() != 0);
            if (t.IsEnum) return k == JsonValueKind.String ? Enum.Parse(t, e.GetString(), true) : Enum.ToObject(t, (long)Num(e));
            if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(Num(e), t, CI);
            if (t == typeof(char)) return (char)(int)Num(e);
            if (t.IsPrimitive) return k == JsonValueKind.Number && e.TryGetInt64(out long l) ? Convert.ChangeType(l, t, CI) : Convert.ChangeType(Num(e), t, CI);
            if (typeof(Object).IsAssignableFrom(t))
            {
                // A string names a Resources path: how shipped data refers to assets.
                if (k == JsonValueKind.String) return Resources.Load(e.GetString(), t);
                if (k != JsonValueKind.Object || !e.TryGetProperty("instanceID", out var idEl)) return null;
                int id = idEl.GetInt32();
                if (id == 0) return null;
                if (written.TryGetValue(id, out var o) && t.IsInstanceOfType(o)) return o;
                foreach (var g in Player.objects)
                {
                    if (g.GetInstanceID() == id && t.IsInstanceOfType(g)) return g;
                    foreach (var c in g.comps) if (c.GetInstanceID() == id && t.IsInstanceOfType(c)) return c;
                }
                return null;
            }
            if (Cloner.ListOf(t, out var et))
            {
                if (k != JsonValueKind.Array) return k == JsonValueKind.Null ? null : cur;
                var items = e.EnumerateArray().Select(x => Read(x, et, null)).ToList();
                if (t.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var x in items) list.Add(x);
                return list;
            }
            if (k != JsonValueKind.Object) return k == JsonValueKind.Null && !t.IsValueType ? null : cur;
            var target = cur ?? Cloner.New(t);
            Into(e, target);
            return target;
        }

        static double Num(JsonElement e) =>
            e.ValueKind == JsonValueKind.Number ? e.GetDouble()
            : e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CI, out double d) ? d
            : e.ValueKind == JsonValueKind.True ? 1 : 0;
    }

    // ---------------------------------------------------------------- engine services

    /// <summary>A fixed clock: each frame advances 1/30 s unscaled, so runs repeat.</summary>
    public static class Time
    {
        /// <summary>
        /// Time here advances a fixed 1/30 s per Player.Frame, whatever the wall clock does. Unity
        /// measures real time between frames instead, so deltaTime, time and frameCount repeat
        /// exactly from run to run here. For example, after 30 frames at timeScale 1, time is 1.0.
        /// </summary>
        internal const float Step = 1f / 30f;
        internal static double t, ut, levelT;
        internal static int frames;
        public static float deltaTime => Step * timeScale;
        public static float unscaledDeltaTime => Step;
        public static float time => (float)t;
        public static float unscaledTime => (float)ut;
        /// <summary>
        /// This gives the summed unscaled frame steps, not wall-clock seconds as in Unity. A frame
        /// that takes long to run still adds only 1/30 s.
        /// </summary>
        public static float realtimeSinceStartup => (float)ut;
        public static float timeSinceLevelLoad => (float)(t - levelT);
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => frames;
    }

    /// <summary>Deterministic random numbers (xorshift128, seeded at every Boot).</summary>
    public static class Random
    {
        /// <summary>
        /// Every Boot reseeds with this fixed value, so the same calls give the same numbers on
        /// every run. Unity seeds its generator differently at each start-up unless InitState is
        /// called.
        /// </summary>
        internal const int DefaultSeed = 12345;
        static uint x, y, z, w;
        static Random() => InitState(DefaultSeed);
        internal static void InitState(int seed) { x = (uint)seed; y = x * 1812433253u + 1; z = y * 1812433253u + 1; w = z * 1812433253u + 1; }
        static uint Next() { uint t = x ^ (x << 11); x = y; y = z; z = w; return w = w ^ (w >> 19) ^ t ^ (t >> 8); }

        /// <summary>0..1, both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;
        /// <summary>min..max-1; min when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? (int)(minInclusive + (long)(Next() % (ulong)((long)maxExclusive - minInclusive))) : minInclusive;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Vector2 insideUnitCircle { get { float a = value * 2f * MathF.PI, r = MathF.Sqrt(value); return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r); } }
        public static Vector3 onUnitSphere
        {
            get { float h = value * 2f - 1f, a = value * 2f * MathF.PI, r = MathF.Sqrt(MathF.Max(0f, 1f - h * h)); return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), h); }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
        /// <summary>Uniform over all rotations (a uniform direction and a uniform roll about it).</summary>
        public static Quaternion rotation { get { var f = onUnitSphere; return Quaternion.AngleAxis(value * 360f, f) * Quaternion.LookRotation(f); } }
    }

    /// <summary>Log lines on standard output.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Error: " + exception);
    }

    /// <summary>Paths and settings of the running player; the host sets the paths.</summary>
    public static class Application
    {
        static string pdp, cpi;
        /// <summary>Created on use.</summary>
        public static string persistentDataPath { get { Directory.CreateDirectory(pdp); return pdp; } set => pdp = value; }
        public static string streamingAssetsPath { get; set; }
        public static string dataPath { get; set; }
        public static string cloudProjectId { get => cpi ?? Environment.GetEnvironmentVariable("STANDIN_CLOUD_PROJECT_ID") ?? ""; set => cpi = value; }
        public static string version { get; set; } = "1.0";
        public static bool isEditor { get; set; }
        public static bool isPlaying => true;
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Nothing reads this value here; the host calls Player.Frame at its own pace. In Unity it
        /// caps how often frames run.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>Asked by Quit; any false cancels.</summary>
        public static event Func<bool> wantsToQuit;

        public static void Quit()
        {
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            Player.RequestQuit();
        }
        internal static void Reset() => wantsToQuit = null;
    }

    /// <summary>Small settings kept in persistentDataPath/PlayerPrefs.json (read again when that path changes).</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, int> ints;
        static Dictionary<string, string> strings;
        static string from;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static void Load()
        {
            if (ints != null && from == FilePath) return;
            from = FilePath;
            ints = new Dictionary<string, int>(); strings = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(FilePath)) return;
                using var d = JsonDocument.Parse(File.ReadAllText(FilePath));
                if (d.RootElement.TryGetProperty("int", out var i)) foreach (var p in i.EnumerateObject()) ints[p.Name] = p.Value.GetInt32();
                if (d.RootElement.TryGetProperty("string", out var s)) foreach (var p in s.EnumerateObject()) strings[p.Name] = p.Value.GetString();
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs unreadable: " + e.Message); }
        }

        public static int GetInt(string key, int defaultValue = 0) { Load(); return ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { Load(); return strings.TryGetValue(key, out var v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Load(); strings.Remove(key); ints[key] = value; }
        public static void SetString(string key, string value) { Load(); ints.Remove(key); strings[key] = value; }

        public static void Save()
        {
            if (ints == null) return;
            Load();
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WriteStartObject("int"); foreach (var p in ints.OrderBy(p => p.Key, StringComparer.Ordinal)) w.WriteNumber(p.Key, p.Value); w.WriteEndObject();
                w.WriteStartObject("string"); foreach (var p in strings.OrderBy(p => p.Key, StringComparer.Ordinal)) w.WriteString(p.Key, p.Value); w.WriteEndObject();
                w.WriteEndObject();
            }
            File.WriteAllBytes(FilePath, ms.ToArray());
        }
        internal static void Reset() { ints = null; strings = null; }
    }

    /// <summary>
    /// Assets by path: objects the host registers, else files under Root: .json (a ScriptableObject
    /// filled by JsonUtility, or a TextAsset), .txt/.bytes (TextAsset), .png (Texture2D).
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> registered = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        static string Norm(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        /// <summary>Host-facing: makes obj loadable at path (replacing one of the same type there).</summary>
        public static void Register(string path, Object obj)
        {
            path = Norm(path);
            if (!registered.TryGetValue(path, out var l)) registered[path] = l = new List<Object>();
            l.RemoveAll(o => o is null || o.GetType() == obj.GetType());
            l.Add(obj);
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        internal static Object Load(string path, Type t)
        {
            path = Norm(path);
            if (registered.TryGetValue(path, out var l))
                foreach (var o in l)
                {
                    if (o && t.IsInstanceOfType(o)) return o;
                    // A component type asked of a prefab answers with the prefab's component.
                    if (o is GameObject g && g) foreach (var c in g.comps) if (t.IsInstanceOfType(c)) return c;
                }
            string b = Path.Combine(Root, path);
            if (typeof(ScriptableObject).IsAssignableFrom(t) && !t.IsAbstract && File.Exists(b + ".json"))
                return Cached(b + ".json", t, f =>
                {
                    var s = (ScriptableObject)Cloner.New(t);
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(f), s);
                    ScriptableObject.Wake(s);
                    return s;
                });
            if (t.IsAssignableFrom(typeof(TextAsset)))
                foreach (var ext in new[] { ".json", ".txt", ".bytes" })
                    if (File.Exists(b + ext)) return Cached(b + ext, typeof(TextAsset), f => new TextAsset(File.ReadAllText(f)));
            if (t.IsAssignableFrom(typeof(Texture2D)) && File.Exists(b + ".png"))
                return Cached(b + ".png", typeof(Texture2D), f => { var x = new Texture2D(2, 2); return ImageConversion.LoadImage(x, File.ReadAllBytes(f)) ? x : null; });
            return null;
        }

        static Object Cached(string file, Type t, Func<string, Object> make)
        {
            string key = file + "|" + t.FullName;
            if (loaded.TryGetValue(key, out var o) && o) return o;
            o = make(file);
            if (o is not null) { o.name = Path.GetFileNameWithoutExtension(file); loaded[key] = o; }
            return o;
        }

        /// <summary>Every T registered at or below the folder, then every such file below it.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = Norm(path);
            var r = new List<T>();
            foreach (var kv in registered)
                if (path.Length == 0 || kv.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || kv.Key.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
                    foreach (var o in kv.Value) if (o is T x && x && !r.Contains(x)) r.Add(x);
            var dir = Path.Combine(Root, path);
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext is not (".json" or ".txt" or ".bytes" or ".png")) continue;
                    var rel = Path.GetRelativePath(Root, f);
                    if (Load(rel.Substring(0, rel.Length - ext.Length), typeof(T)) is T x && !r.Contains(x)) r.Add(x);
                }
            return r.ToArray();
        }
        internal static void Reset() => loaded.Clear();
    }

    /// <summary>The window: 1280 x 720.</summary>
    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1280 x 720 and dpi at 96. Unity reports the real window or display,
        /// and its values change when the window is resized.
        /// </summary>
        static int w = 1280, h = 720;
        public static int width => w;
        public static int height => h;
        public static float dpi => 96f;
    }

    /// <summary>
    /// Setting lockState has no effect here beyond storing the value. In Unity it locks or confines
    /// the system cursor.
    /// </summary>
    public static class Cursor { public static CursorLockMode lockState { get; set; } }

    /// <summary>A perspective camera: projection between world, viewport (0..1) and screen (pixels, origin bottom-left).</summary>
    public class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }

        /// <summary>The first active, enabled camera on a GameObject tagged "MainCamera".</summary>
        public static Camera main { get { foreach (var c in all) if (c.isActiveAndEnabled && c.go.tag == "MainCamera") return c; return null; } }
        /// <summary>Vertical, in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>The viewport part, 0..1.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Render does nothing in this stub. In Unity it draws the camera's view at once, into
        /// targetTexture when one is set.
        /// </summary>
        public void Render() { }

        /// <summary>rect in pixels of the screen (or of the target texture).</summary>
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }
        float TanHalf => MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float Aspect { get { var r = pixelRect; return r.height > 0f ? r.width / r.height : 1f; } }

        /// <summary>x, y in 0..1 across the view; z is the distance along the view direction.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var d = Quaternion.Inverse(t.rotation) * (position - t.position);
            float th = TanHalf;
            return new Vector3(0.5f + 0.5f * d.x / (d.z * th * Aspect), 0.5f + 0.5f * d.y / (d.z * th), d.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        /// <summary>From the near plane through the screen point (pixels, origin bottom-left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var r = pixelRect;
            float nx = (pos.x - r.x) / r.width * 2f - 1f, ny = (pos.y - r.y) / r.height * 2f - 1f, th = TanHalf;
            var t = transform;
            var dir = t.rotation * new Vector3(nx * th * Aspect, ny * th, 1f);
            return new Ray(t.position + dir * nearClipPlane, dir);
        }
    }

    // ---------------------------------------------------------------- attributes and enums

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    public class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    /// <summary>Serializes a private field.</summary>
    public sealed class SerializeField : Attribute { }
    public sealed class HideInInspector : Attribute { }
    /// <summary>AddComponent adds the required type first when it is missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }
    /// <summary>AddComponent refuses a second one.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
    /// <summary>Lower runs earlier; 0 by default.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }
    /// <summary>A static method the player runs at start-up (see Player.Boot).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, SubsystemRegistration = 4 }
    public enum Space { World = 0, Self = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum CursorLockMode { None = 0, Confined = 2 }
}

namespace UnityEngine.Serialization
{
    /// <summary>An earlier name of the field, still read from JSON.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute { public string oldName { get; } public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; } }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }
    /// <summary>The one scene: build index 0.</summary>
    public struct Scene { public int buildIndex => 0; }

    /// <summary>One scene, rebuilt by the host's buildScene on LoadScene.</summary>
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>
        /// GetActiveScene always gives the single scene, whose buildIndex is 0. LoadScene ignores
        /// its index and rebuilds that scene through the host's buildScene. Unity keeps a scene for
        /// each build index and loads the one asked for.
        /// </summary>
        public static Scene GetActiveScene() => default;
        /// <summary>Carried out after the current frame (see Player).</summary>
        public static void LoadScene(int sceneBuildIndex) => Player.RequestLoad();

        internal static void Raise()
        {
            if (sceneLoaded == null) return;
            foreach (Action<Scene, LoadSceneMode> h in sceneLoaded.GetInvocationList())
                try { h(GetActiveScene(), LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void Reset() => sceneLoaded = null;
    }
}
