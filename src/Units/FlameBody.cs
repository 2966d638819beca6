using System.Collections.Generic;
using TAKSuccessor.Skills;
using UnityEngine;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// Lights flames on a model at its emitter children: every child transform whose name starts
    /// with emitterPrefix and that has no renderer of its own gets a torch flame or a fire trail.
    /// Optionally a column of stacked fires is added below the emitters' centre.
    /// </summary>
    public class FlameBody : MonoBehaviour
    {
        public string emitterPrefix = "emitfire";
        [Tooltip("A torch-like flame (tongue of fire) instead of the drifting fire of a burning body.")]
        public bool torch = false;
        public Color tint = new Color(1f, 0.45f, 0.08f);          // fire colour
        public float size = 2.6f;                                 // fire size
        public bool column = false;                               // stack fires below the centre
        private bool made;

        private void Start() { Make(); }

        private void Make()
        {
            if (made) return;
            made = true;
            var emitters = new List<Transform>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith(emitterPrefix) && t.GetComponent<Renderer>() == null) emitters.Add(t);
            // With no emitters there is no centre and no column.
            if (emitters.Count == 0) return;
            Vector3 centre = Vector3.zero;
            foreach (var t in emitters)
            {
                if (torch) SkillVfx.Flame(t, tint, size);
                else SkillVfx.Trail(VfxPreset.Fire, t, tint, size);
                centre += t.position;
            }
            centre /= emitters.Count;
            if (!column) return;
            // the column: three levels of fewer, smaller fires stepping down from the centre
            float h = centre.y - transform.position.y;
            var parent = emitters[0].parent;
            for (int lvl = 1; lvl <= 3; lvl++)
            {
                // Level 1 sits at 3/4 of the height with 3 fires at 0.78 of size, level 3 at 1/4
                // with 1 fire at 0.34.
                float f = lvl / 4f;
                int n = 4 - lvl;
                for (int i = 0; i < n; i++)
                {
                    // Each level turns by a further 0.17 of a circle, so fires do not line up
                    // between levels.
                    float a = (i / (float)n + lvl * 0.17f) * Mathf.PI * 2f;
                    float rad = 0.35f * (1f - f);
                    var e = new GameObject("FlameColumn");
                    // Parented to the first emitter's parent, so the column moves with the model.
                    e.transform.SetParent(parent, true);
                    e.transform.position = new Vector3(centre.x, transform.position.y + h * (1f - f), centre.z)
                        + transform.rotation * new Vector3(Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad);
                    SkillVfx.Trail(VfxPreset.Fire, e.transform, tint, size * (1f - lvl * 0.22f));
                }
            }
        }
    }
}
