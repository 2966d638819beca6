using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Networking;

namespace TAKSuccessor.Units
{

/// <summary>A unit that can carry others. Its capacity comes from the table below; AddIfTransport
/// gives a unit with a capacity its Transport component. Carried units are hidden while aboard and
/// dropped on the ground around the transport when it unloads.</summary>
[DisallowMultipleComponent]
public class Transport : MonoBehaviour
{
    // How many units each carrier can hold
    static readonly Dictionary<string, int> capacities = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "ZONROCS", 15 }, { "ZONTRI", 16 }, { "ZONDTURTLE", 4 }, { "ZONBARRA", 2 },
        { "VERBALLDIR", 4 }, { "VERHARP", 4 }, { "VERMAN", 8 }, { "VERRIXX", 12 },
        { "VERNAUT", 4 }, { "VERTRANS", 32 }, { "VERTWHA", 4 },
        { "TARUMBARGALLY", 4 }, { "TARSHIPG", 10 }, { "TARCSHIP", 18 }, { "TARBOTL", 18 }, { "ARAWARMAN", 18 },
        { "ARAAOWDSHIP", 4 }, { "ARAAIRSHIP", 18 }, { "CREAERIAL", 24 }, { "CREIRONX", 6 },
        { "CREIRONJ", 4 }, { "CREIRON", 12 }, { "CREGUN", 4 }, { "CRESTER", 20 }, { "CRESTEA", 10 }, { "CRETRI", 16 },
        { "NPCRIXX", 12 }
    };
    // Units that never board a transport.
    static readonly HashSet<string> neverCarried = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    { "ARABOAR", "ARACENTAUR", "ARAMONARCH", "ARATGOD", "CREICEG", "CREIRONJ", "CRENDRONE", "CRESENT",
      "TARCMON", "TARFAM", "TARLOC", "TARLORD", "TARMIND", "TARMUM", "TARTGOD", "VERMANC", "VERMON",
      "VERTGOD", "VERWATER", "ZONGBK", "ZONGIANT", "ZONGOBKAR", "ZONHURT", "ZONDTURTLE", "VERTWHA" };

    /// <summary>
    /// Ids missing from the table, and null or empty ids, have capacity 0, which is what marks a
    /// unit as not a transport.
    /// </summary>
    public static int CapacityOf(string id)
    {
        return !string.IsNullOrEmpty(id) && capacities.TryGetValue(id, out int c) ? c : 0;
    }

    public static void AddIfTransport(Unit u)
    {
        // Buildings never get a Transport, even when their id is in the capacity table.
        if (u == null || u.stationary) return;
        int cap = CapacityOf(u.Id);
        // A second Transport is never added, so calling this again on the same unit is harmless.
        if (cap <= 0 || u.GetComponent<Transport>() != null) return;
        var t = u.gameObject.AddComponent<Transport>();
        t.capacity = cap;
    }

    public static Transport Of(Component c)
    {
        return c != null ? c.GetComponent<Transport>() : null;
    }

    public int capacity = 1;
    readonly List<Unit> cargo = new List<Unit>();
    readonly List<Unit> coming = new List<Unit>();
    Unit unit;
    bool unloadPending;
    Vector3 unloadAt;
    float unloadGiveUp;

    public IReadOnlyList<Unit> Cargo => cargo;
    public int Count => cargo.Count;
    /// <summary>
    /// Units still walking over count against room, so the transport is never promised to more
    /// units than it can hold.
    /// </summary>
    public int Room => capacity - cargo.Count - coming.Count;
    public Unit Unit => unit;
    /// <summary>
    /// The boarding distance grows with the transport's body, with a floor of 3.2 when there is no
    /// Unit.
    /// </summary>
    public float Reach => (unit ? unit.bodyRadius : 1f) + 2.2f;

    void Awake()
    {
        unit = GetComponent<Unit>();
        if (unit != null) unit.Died += OnTransportDied;
    }

    // Whether a unit may climb in: the transport is alive, same faction, a unit that can ride,
    // not already aboard, and either already on its way or there is room.
    public bool Accepts(Unit p)
    {
        // A unit already on its way is accepted even when room is 0, because its seat was counted
        // when it was called.
        return p != null && unit != null && unit.IsAlive && p != unit && p.faction == unit.faction &&
               CanRide(p) && !cargo.Contains(p) && (coming.Contains(p) || Room > 0);
    }

    // Only living land units ride: not buildings, not fliers, not catapults or monarchs, not
    // water units, not other transports and none of the never-carried units.
    public static bool CanRide(Unit u)
    {
        if (u == null || !u.IsAlive || u.stationary || u.flying) return false;
        if (u.unitType == UnitType.Catapult || u.unitType == UnitType.Monarch) return false;
        // Other transports are refused here because they have a capacity, which also rules out
        // transports inside transports.
        return !(MoveClass.IsWaterUnit(u.Id) || CapacityOf(u.Id) > 0 || neverCarried.Contains(u.Id));
    }

    // Send a unit to board. Returns false if it cannot.
    public bool Call(Unit p)
    {
        if (!Accepts(p)) return false;
        // The Boarding component is reused when present, so calling again only retargets the walk.
        var b = p.GetComponent<Boarding>() ?? p.gameObject.AddComponent<Boarding>();
        if (!coming.Contains(p)) coming.Add(p);
        b.Begin(this);
        return true;
    }

    internal void NotComing(Unit p) { coming.Remove(p); }

    internal void TakeAboard(Unit p)
    {
        // The unit leaves the coming list even when it is refused below, so a failed boarding
        // frees its seat.
        coming.Remove(p);
        // Capacity is checked again on arrival because cargo may have filled since the call.
        if (p == null || !p.IsAlive || cargo.Count >= capacity || unit == null || !unit.IsAlive) return;
        p.Stop(); p.SetSelected(false);
        var a = p.GetComponent<UnityEngine.AI.NavMeshAgent>();
        // The path is cleared before the object is deactivated so the agent does not resume an old
        // route on unload.
        if (a && a.enabled && a.isOnNavMesh) a.ResetPath();
        cargo.Add(p);
        // The clients are told before the object is deactivated here.
        NetSync.Boarded(p, unit, true);
        p.gameObject.SetActive(false);
        RTS.UnitVoice.PlayAt(unit.selectSound1, unit.selectSound2, transform.position);
    }

    // Move to a spot and drop everyone there on arrival, or once the transport stops or gives up.
    public void UnloadAt(Vector3 spot)
    {
        if (cargo.Count == 0 || unit == null) return;
        // The unload is dropped after 90 seconds even if the transport never arrives.
        unloadAt = spot; unloadPending = true; unloadGiveUp = Time.time + 90f;
        unit.MoveTo(spot);
        // MoveTo raises OrderIssued, which runs OnOrder and clears the flag, so it has to be set
        // again after the call.
        unloadPending = true;                              // MoveTo cleared it
    }

    void OnEnable() { if (unit != null) unit.OrderIssued += OnOrder; }
    void OnDisable() { if (unit != null) unit.OrderIssued -= OnOrder; }
    void OnOrder() { unloadPending = false; }              // a new order pre-empts the unload

    void Update()
    {
        // Only the authority decides when to unload. Puppets follow through NetBoarded.
        if (Networking.Net.Puppet) return;
        coming.RemoveAll(c => c == null || !c.IsAlive);
        if (!unloadPending || unit == null || !unit.IsAlive) return;
        Vector3 d = unloadAt - transform.position; d.y = 0f;
        // The unload fires on arrival, on stopping (idle and nearly still), or on timeout,
        // whichever comes first.
        if (d.magnitude < 3f + unit.bodyRadius || unit.IsIdle && unit.MoveVelocity.sqrMagnitude < 0.01f ||
            Time.time > unloadGiveUp)
        { unloadPending = false; UnloadHere(); }
    }

    // Everyone aboard, on the ground around here.
    public int UnloadHere()
    {
        if (cargo.Count == 0) return 0;
        Vector3 c = transform.position;
        // If there is no walkable ground under the transport, as for a boat, the drop centre moves
        // to the nearest land within 14 units.
        if (!MoveClass.SampleGround(new Vector3(c.x, Maps.MapGround.HeightAt(c), c.z), out var at, 2f))
        {
            // Off the ground: climb out onto the nearest land
            if (!NearestLand(c, 14f, out var land))
            { RTS.SelectionManager.Notify(unit.faction, "The " + unit.DisplayName + " has to be next to land to unload"); return 0; }
            at.position = land;
        }
        int dropped = 0;
        // Example: bodyRadius 2 gives a first ring of 2.2, holding Max(6, round(7.7)) = 8 spots.
        float ring = (unit ? unit.bodyRadius : 1f) * 0.5f + 1.2f;
        int k = 0;
        var spots = new List<Vector3>();          // reachable drop points around the transport
        // The search stops at 200 probes so a spot hemmed in by water cannot loop forever.
        for (int scan = 0; spots.Count < cargo.Count && scan < 200; scan++)
        {
            int onRing = Mathf.Max(6, Mathf.RoundToInt(ring * 3.5f));
            // Adding ring to the angle offsets each ring's starting point, so the spots on
            // successive rings do not line up.
            float a = k % onRing * Mathf.PI * 2f / onRing + ring;
            if (MoveClass.SampleGround(at.position + new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring), out var spot, 1.2f))
                spots.Add(spot.position);
            k++;
            // After each full ring the radius grows by 1.3 and the next ring gets more spots.
            if (k % onRing == 0) ring += 1.3f;
        }
        // If no spot around the centre is walkable, everyone is dropped on the centre itself.
        if (spots.Count == 0) spots.Add(at.position);
        // The loop walks backwards so RemoveAt does not shift the entries still to come.
        for (int j = cargo.Count - 1; j >= 0; j--)
        {
            var p = cargo[j]; cargo.RemoveAt(j);
            if (p == null) continue;
            // When there are fewer spots than passengers, the spots are shared round-robin.
            Vector3 spot = spots[dropped % spots.Count];
            p.transform.position = spot;
            p.gameObject.SetActive(true);
            var a = p.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // The agent is warped because moving the transform alone would leave it at its old
            // place on the navmesh.
            if (a && a.enabled) a.Warp(spot);
            NetSync.Boarded(p, unit, false);
            dropped++;
        }
        return dropped;
    }

    // The nearest ground a unit could stand on.
    static bool NearestLand(Vector3 c, float reach, out Vector3 land)
    {
        land = c;
        for (float r = 1f; r <= reach; r += 1f)
        {
            // Each ring has at least 8 probes and about 2 per unit of radius. Rings run from
            // radius 1 up to reach, 1 apart.
            int n = Mathf.Max(8, Mathf.RoundToInt(r * 2f));
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var p = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                p.y = Maps.MapGround.HeightAt(p);
                if (!Maps.MapGround.InDeepWater(p) && MoveClass.SampleGround(p, out var h, 1f))
                { land = h.position; return true; }
            }
        }
        return false;
    }

    void OnTransportDied()
    {
        unloadPending = false;
        // Passengers go down with the transport and are destroyed rather than released.
        foreach (var p in cargo) if (p != null) Object.Destroy(p.gameObject);
        cargo.Clear(); coming.Clear();
    }

    // What a client does when passengers board or come out
    public static void NetBoarded(Unit p, Unit transport, bool aboard)
    {
        if (p == null) return;
        if (aboard) { p.SetSelected(false); p.gameObject.SetActive(false); }
        else
        {
            // Clients put the passenger at the transport itself. The exact drop spot is left to
            // later sync.
            if (transport != null) p.transform.position = transport.transform.position;
            p.gameObject.SetActive(true);
        }
    }
}

/// <summary>Walks a unit over to its transport and waits for the door.</summary>
[DisallowMultipleComponent]
public class Boarding : MonoBehaviour
{
    Unit unit;
    Transport target;
    float nextMove;
    float giveUp;
    bool ordering;
    void Awake() { unit = GetComponent<Unit>(); }
    void OnEnable() { if (unit) unit.OrderIssued += Cancel; }
    void OnDisable() { if (unit) unit.OrderIssued -= Cancel; }

    public void Begin(Transport t)
    {
        // Switching to another transport releases the seat held on the old one.
        if (target != null && target != t) target.NotComing(unit);
        target = t; giveUp = Time.time + 60f; nextMove = 0f; enabled = true;
    }

    void Cancel()
    {
        // The unit's own MoveTo toward the transport raises OrderIssued, and that must not cancel
        // the boarding.
        if (ordering) return;                 // our own MoveTo
        if (target != null) target.NotComing(unit);
        target = null; enabled = false;
    }

    void Update()
    {
        // Any failure, including the 60 second timeout or the transport filling up, frees the seat
        // and stops boarding.
        if (target == null || unit == null || !unit.IsAlive || target.Unit == null || !target.Unit.IsAlive ||
            Time.time > giveUp || !target.Accepts(unit))
        { if (target != null) target.NotComing(unit); target = null; enabled = false; return; }

        Vector3 d = target.transform.position - transform.position; d.y = 0f;
        // The target is cleared before TakeAboard, because boarding deactivates this object.
        if (d.magnitude <= target.Reach) { var t = target; target = null; enabled = false; t.TakeAboard(unit); return; }
        if (Time.time >= nextMove)
        {
            // The move is reissued every 0.75 seconds so the unit follows a transport that is
            // moving.
            nextMove = Time.time + 0.75f;
            ordering = true; unit.MoveTo(target.transform.position); ordering = false;
        }
    }
}
}
