using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace TAKSuccessor.Units
{

/// <summary>Points a unit's weapon at its target: yaw of its turret bone plus, where it has a barrel,
/// a pitch on the barrel so shots arc onto the target. Rotates in LateUpdate - after the animator -
/// so the aim sits on top of the animated pose. Models with no "root" bone are looked up by unit id
/// in `TakAim`, which names the bones to turn and the barrel to tilt.</summary>
public class TurretAim : MonoBehaviour
{
    // Unit id -> the bones that turn (the first is the main one) and the barrel bone, if any
    static readonly Dictionary<string, (string[] bones, string barrel)>
      TakAim = new Dictionary<string, (string[], string)>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "ARAATWT", (new[] { "hip1", "hip2" }, null) },
        { "ARADELBOTOWL", (new[] { "turret" }, "cannon") },
        { "ARADELFORI", (new[] { "torso", "rider" }, null) },
        { "ARASSHOLD", (new[] { "turret" }, "cannon") },
        { "ARATREB", (new[] { "turret" }, null) },
        { "CREAEGIS", (new[] { "turret" }, "cannon") },
        { "CREGATL", (new[] { "turret" }, "wheel") },
        { "CRESTAT", (new[] { "cannon" }, null) },
        { "CREWTWR", (new[] { "spinner" }, "spinner") },
        { "TARSH", (new[] { "hip" }, null) },
        { "TARZAP", (new[] { "spinner" }, "spinner") },
        { "TAROOBI", (new[] { "crystal" }, "crystal") },
        { "TARCAGE", (new[] { "body" }, null) },
        { "VERAT", (new[] { "hip1", "hip2" }, null) },
        { "VERMORTAR", (new[] { "baserot" }, "mortar") },
        { "VERHGUN", (new[] { "turret" }, "cannon") },
        { "ZONSPIDE", (new[] { "thorax_rot" }, null) },
        { "ZONTOTEM", (new[] { "spinner" }, "spinner") },
        { "ZONDESTOTEM", (new[] { "spinner" }, "spinner") },
        { "ZONSTONE", (new[] { "spinner" }, "spinner") },
        { "ZONCTOWSKEL", (new[] { "spinner" }, "spinner") },
        { "VERORA", (new[] { "pillar1" }, "pillar1") },
        { "VERFLAK", (new[] { "turret" }, "turret") },
        { "VERFLTWR", (new[] { "turret" }, "catapult") },
        { "VERTOWER", (new[] { "turret" }, "cannon") },
        { "ZONBAS", (new[] { "base" }, null) },
    };
    /// <summary>
    /// This list is empty, so yawOffset is always 0 and no model is treated as facing backward.
    /// </summary>
    static readonly string[] TakAimBackward = new string[0];

    public const string BoneName = "root";
    public const string BarrelName = "barrel";
    // Where projectiles leave the barrel.
    public const string MuzzleName = "muzzle";
    [Tooltip("Degrees per second the turret (or the defender) turns.")]
    public float turnSpeed = 300f;
    [Tooltip("Degrees per second the barrel tilts.")]
    public float pitchSpeed = 90f;
    [Tooltip("Lowest barrel angle (degrees below level) - how close under the tower it can still hit.")]
    public float minPitch = -55f;
    [Tooltip("Highest barrel angle (degrees above level).")]
    public float maxPitch = 60f;
    [Tooltip("Cannonball muzzle speed (m/s). High = fast, flat, nearly straight shots; lower = lobbed arcs (the barrel lifts more for far shots).")]
    public float shotSpeed = 60f;

    // The owner's own projectile speed where it fires cannonballs, otherwise `shotSpeed`.
    public float ShotSpeed {
        get { return owner != null && owner.Weapon != null && owner.Weapon.type == Skills.WeaponType.Cannonball
            ? owner.Weapon.Speed : shotSpeed; }
    }

    Transform bone;            // turret ring: yaw
    Transform[] extraBones = new Transform[0];    // other turret rings, to be turned the same way
    Transform barrel;          // barrel bone if separate, else same as bone (tilted after yaw)
    Transform muzzle;          // tip of the barrel, where shots visually emerge
    Unit owner;
    public Transform Muzzle { get { return muzzle; } }
    public bool HasBarrel { get { return barrel != null; } }
    public float Pitch { get { return pitch; } }
    bool barrelIsBone;         // barrel is the turret bone itself: pitch it together with the yaw
    bool takModel;             // model looked up in TakAim
    float yaw;                 // applied yaw (lags behind target)
    float targetYaw = 0f;
    float pitch;
    float targetPitch;
    Quaternion lastSet;            // turret bone's rotation exactly as LateUpdate left it...
    Quaternion lastBase;           // ...and what it must be made of, next frame
    Quaternion lastSetB, lastBaseB;  // the same, for the separate barrel
    bool applied, appliedB;

    // The matching extra bones, with what each of them must be made of
    Quaternion[] lastSetX = new Quaternion[0];
    Quaternion[] lastBaseX = new Quaternion[0];

    // 180 for models listed in TakAimBackward, whose turret faces away from the bearing it is turned to
    float yawOffset;

    public static TurretAim For(Unit u)
    {
        var modelTf = u.transform.Find("Model");
        var model = modelTf ? modelTf : u.transform;    // find the mesh root
        var bone = FindDeep(model, BoneName);
        // Models with no "root" bone: turn the bones listed for the unit
        Transform[] extra = new Transform[0];
        Transform explicitBarrel = null;
        bool hasExplicit = false;
        // The table is only used when the model has no "root" bone.
        if (bone == null && u.Id != null && TakAim.TryGetValue(u.Id, out var t))
        {
            var seen = new List<Transform>();
            foreach (var nm in t.bones) { var b = FindDeepCI(model, nm); if (b && !seen.Contains(b)) seen.Add(b); }
            // The component is not added if none of the listed bones exist.
            if (seen.Count == 0) return null;
            // The first bone found becomes the main bone and any others become extra bones.
            // Duplicate names that resolve to the same transform are kept only once.
            bone = seen[0]; seen.RemoveAt(0); extra = seen.ToArray();
            explicitBarrel = t.barrel != null ? FindDeepCI(model, t.barrel) : null;
            hasExplicit = true;
        }
        if (bone == null) return null;
        var tc = u.GetComponent<TurretAim>();
        if (tc == null) tc = u.gameObject.AddComponent<TurretAim>();
        tc.bone = bone;
        tc.owner = u;
        tc.extraBones = extra;
        tc.lastSetX = new Quaternion[extra.Length];
        tc.lastBaseX = new Quaternion[extra.Length];
        tc.barrel = hasExplicit ? explicitBarrel : FindDeep(model, BarrelName);
        tc.barrelIsBone = tc.barrel != null && tc.barrel == bone;
        tc.takModel = hasExplicit;
        // The 180 degree offset only applies to models looked up in TakAim.
        tc.yawOffset = hasExplicit && System.Array.IndexOf(TakAimBackward, u.Id.ToUpperInvariant()) >= 0 ? 180f : 0f;
        tc.muzzle = FindDeep(model, MuzzleName);
        // Turn speed is 150 with a barrel. Without one it is 60 for ARATREB, 45 with a muzzle, and
        // otherwise turnSpeed is left as it is.
        if (tc.barrel != null) tc.turnSpeed = 150f; else
            if (u.Id != null && u.Id.ToUpperInvariant() == "ARATREB") tc.turnSpeed = 60f; else
            if (tc.muzzle != null) tc.turnSpeed = 45f;
        return tc;
    }

    static Transform FindDeepCI(Transform t, string name)
    {
        if (string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase)) return t;
        foreach (Transform c in t) { var f = FindDeepCI(c, name); if (f) return f; }
        return null;
    }

    static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform c in t) { var f = FindDeep(c, name); if (f) return f; }
        return null;
    }

    /// <summary>Sets the yaw (and, with a barrel, the pitch) to turn towards a world point.</summary>
    public void Aim(Vector3 point)
    {
        Vector3 d = point - transform.position;
        d.y = 0;
        // Points almost straight above or below give no bearing, so the previous aim is kept.
        if (d.sqrMagnitude < 1e-4f) return;
        // world target bearing relative to model forward, wrapped to -180..180 so the
        // MoveTowardsAngle below takes the short way round instead of unrolling a full turn.
        targetYaw = Mathf.DeltaAngle(0, Vector3.SignedAngle(transform.forward, d, Vector3.up) + yawOffset);
        if (barrel == null) return;
        var a = muzzle ? muzzle.position : barrel.position;
        var dd = point - a;
        // the barrel lifts as far as the muzzle speed needs to cover the distance
        targetPitch = Mathf.Clamp(BallisticAngle(new Vector2(dd.x, dd.z).magnitude, dd.y, ShotSpeed), minPitch, maxPitch);
    }

    /// <summary>Elevation in degrees for a shot to a target x away and y up with muzzle speed v:
    /// the low solution of the ballistic quadratic. A target the speed cannot reach is aimed at
    /// with the slowest speed that would reach it.</summary>
    public static float BallisticAngle(float x, float y, float v)
    {
        // The minimum on x avoids a division by zero for a target directly overhead.
        x = Mathf.Max(0.01f, x);
        // Raising v to the reach speed keeps the discriminant at or above zero. Example: x=100,
        // y=0 gives a reach speed of sqrt(981)*1.01 ≈ 31.6.
        v = Mathf.Max(v, ReachSpeed(x, y));
        float v2 = v * v;
        // The Max on the discriminant absorbs rounding below zero.
        float disc = Mathf.Max(0f, v2 * v2 - 9.81f * (9.81f * x * x + 2f * y * v2));
        return Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (9.81f * x)) * Mathf.Rad2Deg;
    }

    /// <summary>The slowest muzzle speed that reaches (x, y), with 1% in hand</summary>
    public static float ReachSpeed(float x, float y)
    {
        x = Mathf.Max(0.01f, x);
        // This is the minimum-speed trajectory, v² = g(y + √(x²+y²)), with 1% added so the
        // quadratic stays solvable.
        return Mathf.Sqrt(9.81f * (y + Mathf.Sqrt(x * x + y * y))) * 1.01f;
    }

    /// <summary>True once the turret is within 6 degrees of its target bearing and, where there is
    /// a barrel, within 4 degrees of its target pitch.</summary>
    public bool OnTarget {
        get { return Mathf.Abs(Mathf.DeltaAngle(yaw, targetYaw)) < 6f
            && (barrel == null || Mathf.Abs(pitch - targetPitch) < 4f); }
    }

    void LateUpdate()
    {
        // The animator writes the bone; we turn it on top of the animated pose every frame.
        if (bone == null) return;
        yaw = Mathf.MoveTowardsAngle(yaw, targetYaw, turnSpeed * Time.deltaTime);
        // If the animator did not write the bone since last frame, start again from the pose
        // it had before our turn rather than turning on top of our own result.
        var shipped = bone.localRotation;
        // If the bone still holds exactly our own result from last frame, the animator did not
        // write it, so the stored base pose is reused. This stops the yaw from compounding.
        var baseShipped = applied && shipped == lastSet ? lastBase : shipped;
        lastBase = baseShipped;
        var outer = bone.parent ? bone.parent.rotation : Quaternion.identity;
        // The yaw is applied in world space about up, so it works whatever the bone's local axes
        // are.
        bone.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * (outer * baseShipped);
        // the extra bones turn by the same yaw
        for (int i = 0; i < extraBones.Length; i++)
        {
            var x = extraBones[i];
            if (!x) continue;
            var prev = x.localRotation;
            var basePose = applied && prev == lastSetX[i] ? lastBaseX[i] : prev;
            lastBaseX[i] = basePose;
            var ox = x.parent ? x.parent.rotation : Quaternion.identity;
            x.rotation = Quaternion.AngleAxis(yaw, Vector3.up) * (ox * basePose);
            // The extra bones store their own local result for the same comparison next frame.
            lastSetX[i] = x.localRotation;
        }
        // a barrel that is the turret bone itself pitches around the horizontal axis across its yaw
        if (barrel != null && barrelIsBone)
        {
            pitch = Mathf.MoveTowards(pitch, targetPitch, pitchSpeed * Time.deltaTime);
            var pitchAxis = Quaternion.AngleAxis(yaw, Vector3.up) * (transform.rotation * Vector3.right);
            // The sign of the pitch flips for backward-facing models.
            bone.rotation = Quaternion.AngleAxis(yawOffset != 0 ? pitch : -pitch, pitchAxis) * bone.rotation;
        }
        // This is recorded after the pitch, so next frame's comparison matches the combined
        // rotation.
        lastSet = bone.localRotation;
        applied = true;
        if (barrel == null || barrelIsBone) return;
        // Tilt (pitch) a separate barrel around the horizontal axis perpendicular to aim.
        pitch = Mathf.MoveTowards(pitch, targetPitch, pitchSpeed * Time.deltaTime);
        var shippedB = barrel.localRotation;
        var baseShippedB = appliedB && shippedB == lastSetB ? lastBaseB : shippedB;
        lastBaseB = baseShippedB;
        // The barrel is reset to its base pose first, then the measured current elevation is
        // rotated to the target pitch.
        barrel.localRotation = baseShippedB;
        // the direction the barrel currently points: towards its muzzle, else along the aim
        Vector3 axis = muzzle ? muzzle.position - barrel.position
            : takModel ? Quaternion.AngleAxis(yaw, Vector3.up) * transform.forward
            : barrel.parent.forward;
        Vector3 horiz = new Vector3(axis.x, 0, axis.z);
        if (horiz.sqrMagnitude > 1e-4f)
        {
            float from = Mathf.Atan2(axis.y, horiz.magnitude) * Mathf.Rad2Deg;
            Vector3 tilt = Vector3.Cross(Vector3.up, horiz.normalized);
            // Rotating by the difference between target and current elevation makes the tilt
            // independent of how the bone was modelled.
            barrel.rotation = Quaternion.AngleAxis(-(pitch - from), tilt) * barrel.rotation;
        }
        lastSetB = barrel.localRotation;
        appliedB = true;
    }
}
}
