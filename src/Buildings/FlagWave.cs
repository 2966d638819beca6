using UnityEngine;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// Makes a flag blow in the wind by moving its mesh vertices — no animation, no
    /// extra geometry. Attached to a flag's cloth mesh at build time (so every flag
    /// shape gets it), it needs the mesh readable, which the build enables, and it
    /// detects the flag's axes from the mesh bounds and its own rotation. The wave
    /// peaks at the free end and dies off at the pole.
    /// </summary>
    [RequireComponent(typeof(MeshFilter))]
    public class FlagWave : MonoBehaviour
    {
        [Tooltip("Sideways flutter at the free end (metres).")]
        public float amplitude = 0.13f;
        [Tooltip("How fast the ripples travel.")]
        public float speed = 5.5f;
        [Tooltip("Number of ripples along the flag.")]
        public float waveNumber = 7f;
        [Tooltip("How much the free end sags under its own weight.")]
        public float droop = 0.05f;

        private Mesh mesh;
        private Vector3[] baseVerts, verts;
        private float[] along;             // 0 at the pole .. 1 at the free end
        private int normalAxis, upAxis, alongAxis;   // in the mesh's local axes
        private float upSign = 1f, phase;
        private Renderer rend;

        private void Awake()
        {
            rend = GetComponent<Renderer>();
            MeshFilter mf = GetComponent<MeshFilter>();
            // Without a readable mesh the vertices cannot be read back, so the script switches
            // itself off instead of throwing.
            if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) { enabled = false; return; }
            // mf.mesh gives this renderer its own copy, so moving vertices does not touch other
            // flags sharing the asset.
            mesh = mf.mesh;
            mesh.MarkDynamic();
            baseVerts = mesh.vertices;
            verts = new Vector3[baseVerts.Length];

            // The smallest bounds extent is the flag's thickness, so it is the normal
            // (the axis the cloth moves on). The rest: the one more aligned with world
            // up is the height axis, the other the length axis.
            Vector3 b = mesh.bounds.size;
            // Ties go to x before y before z; a flag made in a plane with zero thickness still
            // finds its normal.
            normalAxis = b.x <= b.y && b.x <= b.z ? 0 : (b.y <= b.z ? 1 : 2);
            int a1 = (normalAxis + 1) % 3, a2 = (normalAxis + 2) % 3;
            float up1 = transform.TransformDirection(Axis(a1)).y, up2 = transform.TransformDirection(Axis(a2)).y;
            // upSign keeps the droop pointing down in the world even when the mesh's height axis
            // is flipped.
            if (Mathf.Abs(up1) >= Mathf.Abs(up2)) { upAxis = a1; alongAxis = a2; upSign = Mathf.Sign(up1); }
            else { upAxis = a2; alongAxis = a1; upSign = Mathf.Sign(up2); }

            // 0 at the pole, 1 at the outermost vertex along the length.
            float outer = 0.0001f;
            foreach (Vector3 v in baseVerts) outer = Mathf.Max(outer, Mathf.Abs(v[alongAxis]));
            along = new float[baseVerts.Length];
            // This assumes the pole stands at the mesh origin along the length axis; vertices on
            // either side count as equally far out.
            for (int i = 0; i < baseVerts.Length; i++) along[i] = Mathf.Abs(baseVerts[i][alongAxis]) / outer;
            phase = Random.value * 10f;
        }

        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);

        private void Update()
        {
            // Off-screen flags skip the per-vertex work and the normal recalculation.
            if (mesh == null || (rend != null && !rend.isVisible)) return;
            float t = Time.time * speed + phase;
            for (int i = 0; i < baseVerts.Length; i++)
            {
                Vector3 v = baseVerts[i];
                float f = along[i];                       // how far along the flag
                float w = t - f * waveNumber + v[upAxis] * 1.3f;
                float s = Mathf.Sin(w);
                // The power 1.3 of f keeps the pole end still: with f = 0 the offset is 0, and
                // with f = 1 it reaches the full amplitude.
                v[normalAxis] += amplitude * Mathf.Pow(f, 1.3f) * (s + 0.35f * Mathf.Sin(w * 1.9f + 1.3f));
                v[upAxis] -= upSign * droop * f * f * (1.2f + Mathf.Sin(w * 0.5f));   // the free end sags
                v[alongAxis] *= 1f - 0.03f * f * (1f + s);       // the cloth shortens as it blows back
                verts[i] = v;
            }
            mesh.vertices = verts;
            mesh.RecalculateNormals();
            // Bounds must follow the moved vertices or the flag could be culled while its tip is
            // still on screen.
            mesh.RecalculateBounds();
        }
    }
}
