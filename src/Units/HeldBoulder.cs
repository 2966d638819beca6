using UnityEngine;
using TAKSuccessor.Skills;

namespace TAKSuccessor.Units
{
    /// <summary>
    /// The boulder in the thrower's hands: it appears `pickUp` seconds into a ranged
    /// attack, turns between both hands until shortly after the release, and is hidden
    /// otherwise. The throwing skill takes its position via <see cref="TakeBoulder"/>,
    /// so the thrown boulder starts where the held one was drawn.
    /// </summary>
    public class HeldBoulder : MonoBehaviour
    {
        [Tooltip("Seconds into the attack when the boulder appears in the hands.")]
        public float pickUp;
        public string handA = "arml3";
        public string handB = "armr3";

        [Tooltip("Boulder diameter in metres (the thrown boulder keeps it).")]
        public float size = 0.9f;

        public Color stone = new Color(0.45f, 0.44f, 0.41f);

        [Tooltip("A burning boulder: glowing stone wrapped in flames, in the hands and in flight.")]
        public bool onFire = true;
        public Color fireTint = new Color(1f, 0.45f, 0.08f);

        private Unit unit;
        private Renderer handARend, handBRend, body;
        private GameObject rock;
        /// <summary>
        /// Both materials are static and shared by every boulder, so the first boulder to build one
        /// fixes its colours for all later ones.
        /// </summary>
        private static Material mat;
        private static Material fireMat;
        /// <summary>
        /// With from at MaxValue and until at -1 the hold window is empty, so no rock is shown
        /// before the first attack.
        /// </summary>
        private float from = float.MaxValue;
        private float until = -1f;

        public Material StoneMaterial()
        {
            if (onFire)
            {
                if (fireMat == null)
                {
                    fireMat = new Material(Shader.Find("Universal Render Pipeline/Lit")
                                           ?? Shader.Find("Standard"));
                    // The colour is 20% of the way from stone to fire tint, then darkened to 30%
                    // brightness. Alpha is reset because the multiply also scaled it.
                    Color c = Color.Lerp(stone, fireTint, 0.2f) * 0.3f; // a hot, dark fire-dyed rock
                    c.a = 1f;
                    fireMat.color = c;
                    if (fireMat.HasProperty("_BaseColor")) fireMat.SetColor("_BaseColor", c);
                    if (fireMat.HasProperty("_EmissionColor")) // glows, and catches the bloom
                    {
                        fireMat.EnableKeyword("_EMISSION");
                        fireMat.SetColor("_EmissionColor", fireTint * 0.55f);
                    }
                }
                return fireMat;
            }
            if (mat == null)
            {
                mat = new Material(Shader.Find("Universal Render Pipeline/Lit")
                                   ?? Shader.Find("Standard"));
                mat.color = stone;
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", stone);
            }
            return mat;
        }

        /// <summary>Light a rock: a fire trail along its path and flames on it.
        /// No-op when not burning or when there is no rock.</summary>
        public void SetAlight(Transform boulder)
        {
            if (!onFire || boulder == null) return;
            // Effect sizes scale with the boulder, but never drop below 0.6. A 0.9 m boulder gets
            // a 2.16 m trail.
            SkillVfx.Trail(VfxPreset.Fire, boulder, fireTint, Mathf.Max(0.6f, size * 2.4f));
            SkillVfx.Flame(boulder, fireTint, Mathf.Max(0.6f, size * 2.8f));
        }

        private void Awake()
        {
            unit = GetComponent<Unit>();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (r.name == handA) handARend = r;
                else if (r.name == handB) handBRend = r;
                // The first renderer other than the selection ring is taken as the body.
                if (body == null && r.name != "SelectionRing") body = r;
            }
        }

        private void OnEnable()
        {
            if (unit != null) unit.Attacked += OnAttack;
        }

        private void OnDisable()
        {
            if (unit != null) unit.Attacked -= OnAttack;
            if (rock) rock.SetActive(false);
        }

        private void OnAttack()
        {
            if (unit == null || !unit.IsRanged) return;
            from = Time.time + pickUp;
            // The hold ends 0.1 s after the release, so with a 0.5 s release delay it ends 0.6 s
            // after the attack. The release delay is floored at 0.05 s.
            until = Time.time + Mathf.Max(0.05f, unit.rangedReleaseDelay) + 0.1f;
        }

        /// <summary>
        /// Without both hands, a point 2 m above the unit's pivot is used.
        /// </summary>
        public Vector3 Point => handARend != null && handBRend != null
            ? (handARend.bounds.center + handBRend.bounds.center) * 0.5f
            : transform.position + Vector3.up * 2f;

        /// <summary>Hands out where the boulder is and whether it is currently held,
        /// then ends the hold and hides the held rock.</summary>
        public bool TakeBoulder(out Vector3 at)
        {
            at = Point;
            bool inHands = handARend != null && handBRend != null
                           && Time.time >= from && Time.time <= until;
            // Clearing the window hands the boulder over to the thrown one, and the held rock
            // stays hidden until the next attack.
            until = -1f;
            from = float.MaxValue;
            if (rock) rock.SetActive(false);
            return inHands;
        }

        private void LateUpdate()
        {
            if (unit == null || !unit.IsAlive || Time.time < from || Time.time > until
                || handARend == null || handBRend == null || (body != null && !body.enabled))
            {
                if (rock && rock.activeSelf) rock.SetActive(false);
                return;
            }
            if (rock == null)
            {
                rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the prop can't block or be hit.
                Destroy(rock.GetComponent<Collider>());
                rock.name = "HeldBoulder";
                rock.transform.SetParent(transform, true); // leaves with him when he dies
                rock.GetComponent<Renderer>().sharedMaterial = StoneMaterial();
                // Dividing by the parent's scale keeps the world diameter at `size`. At unit scale
                // 2, a 0.9 m boulder gets local scale 0.45.
                rock.transform.localScale = Vector3.one * size
                                            / Mathf.Max(0.01f, transform.lossyScale.x);
                SetAlight(rock.transform);
            }
            if (!rock.activeSelf) rock.SetActive(true);
            rock.transform.position = Point;
            rock.transform.Rotate(Vector3.up, 40f * Time.deltaTime, Space.World); // sat turning
        }
    }
}
