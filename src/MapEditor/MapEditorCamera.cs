/*
 * Orbits the camera around a ground-level pivot described by yaw, pitch and distance. Each
 * LateUpdate turns mouse and keyboard input into changes of those values, clamps the pivot to the
 * map rectangle, eases its height toward the terrain under it, then calls Apply to place the
 * camera. Zoom and FrameMap only change the orbit values, so the camera moves when Apply runs
 * next. The pointerOverUI and typing flags are set from outside to block mouse drags and keyboard
 * control.
 */
using TAKSuccessor.Maps;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TAKSuccessor.MapEditor
{
    /// StarCraft-style map-editor camera: WASD/arrows pan along the ground plane,
    /// Q/E rotate, Z/X tilt, the wheel zooms toward the cursor (FreeLook pivot style),
    /// RMB drag rotates, MMB drag pans, F frames the map. Clamped to the map bounds.
    public class MapEditorCamera : MonoBehaviour
    {
        public Vector3 pivot;
        public float yaw;
        public float pitch = 52f;
        public float distance = 70f;
        public float minDistance = 6f;
        public float maxDistance = 600f;

        /// <summary>
        /// Half extents around the origin: the pivot is kept within ±mapHalfSize on x and
        /// ±mapHalfLength on z.
        /// </summary>
        public float mapHalfSize = 96f;
        public float mapHalfLength = 96f;

        [System.NonSerialized] public bool pointerOverUI;
        [System.NonSerialized] public bool typing;

        private bool rotating, panning;
        private Vector2 lastMouse;
        private float groundY;

        private void LateUpdate()
        {
            var m = Mouse.current;
            var kb = Keyboard.current;
            // Unscaled time keeps the camera moving even when the time scale is zero.
            float dt = Time.unscaledDeltaTime;

            if (m != null)
            {
                // lastMouse updates every frame, so a new drag starts from the current cursor and
                // does not jump.
                Vector2 mp = m.position.ReadValue();
                Vector2 delta = mp - lastMouse;
                lastMouse = mp;

                // A drag can only start outside UI, but it ends on release wherever the cursor is.
                if (m.rightButton.wasPressedThisFrame && !pointerOverUI) rotating = true;
                if (!m.rightButton.isPressed) rotating = false;
                if (m.middleButton.wasPressedThisFrame && !pointerOverUI) panning = true;
                if (!m.middleButton.isPressed) panning = false;

                if (rotating)
                {
                    yaw += delta.x * 0.25f;
                    pitch = Mathf.Clamp(pitch - delta.y * 0.2f, 15f, 89f);
                }
                if (panning)
                {
                    // Pan step grows with distance: at 70 units k is 0.112, so a 100 px drag moves
                    // the pivot 11.2 units.
                    float k = distance * 0.0016f;
                    Quaternion yawRotation = Quaternion.Euler(0f, yaw, 0f);
                    pivot -= yawRotation * new Vector3(delta.x * k, 0f, delta.y * k);
                }

                float scroll = m.scroll.ReadValue().y;
                // Scrolling up multiplies distance by 0.85 (70 to 59.5); scrolling down divides by
                // it (70 to about 82.4).
                if (!pointerOverUI && Mathf.Abs(scroll) > 0.01f)
                    Zoom(scroll > 0 ? 0.85f : 1f / 0.85f, mp);
            }

            if (kb != null && !typing && !kb.ctrlKey.isPressed)
            {
                var mv = Vector2.zero;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) mv.y += 1;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) mv.y -= 1;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) mv.x += 1;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) mv.x -= 1;
                // At distance 70 the speed is 63 units per second, or 157.5 with Shift; below
                // about 11 units it stays at 10.
                float speed = Mathf.Max(10f, distance * 0.9f) * (kb.shiftKey.isPressed ? 2.5f : 1f);
                Vector3 move = Quaternion.Euler(0f, yaw, 0f) * new Vector3(mv.x, 0f, mv.y);
                pivot += move * speed * dt;

                if (kb.qKey.isPressed) yaw += 90f * dt;
                if (kb.eKey.isPressed) yaw -= 90f * dt;
                if (kb.zKey.isPressed || kb.pageDownKey.isPressed) pitch = Mathf.Clamp(pitch - 50f * dt, 15f, 89f);
                if (kb.xKey.isPressed || kb.pageUpKey.isPressed) pitch = Mathf.Clamp(pitch + 50f * dt, 15f, 89f);
                if (kb.fKey.wasPressedThisFrame) FrameMap();
            }

            pivot.x = Mathf.Clamp(pivot.x, -mapHalfSize, mapHalfSize);
            pivot.z = Mathf.Clamp(pivot.z, -mapHalfLength, mapHalfLength);
            float target = MapGround.HeightAt(pivot);
            // Exponential easing that does not depend on frame rate; at 60 fps each frame covers
            // about 12.5% of the gap.
            groundY = Mathf.Lerp(groundY, target, 1f - Mathf.Exp(-8f * dt));
            pivot.y = groundY;
            Apply();
        }

        private void Zoom(float factor, Vector2 screenPos)
        {
            float old = distance;
            distance = Mathf.Clamp(distance * factor, minDistance, maxDistance);
            // Only zooming in moves the pivot; zooming out keeps it in place.
            if (factor < 1f)
            {
                var ray = GetComponent<Camera>().ScreenPointToRay(screenPos);
                var plane = new Plane(Vector3.up, new Vector3(0f, groundY, 0f));
                if (plane.Raycast(ray, out float t))
                {
                    var hit = ray.GetPoint(t);
                    // 70 to 59.5 gives 0.15, so the pivot moves 15% of the way toward the ground
                    // point under the cursor.
                    float shift = 1f - distance / old;
                    pivot += new Vector3(hit.x - pivot.x, 0f, hit.z - pivot.z) * shift;
                }
            }
        }

        public void FrameMap()
        {
            pivot = Vector3.zero;
            yaw = 0f;
            pitch = 55f;
            // With both half extents at 96 this gives 220.8, which is inside the default 6 to 600
            // range.
            distance = Mathf.Clamp(Mathf.Max(mapHalfSize, mapHalfLength) * 2.3f, minDistance, maxDistance);
        }

        public void Apply()
        {
            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits distance units back along its view direction from the pivot.
            transform.SetPositionAndRotation(pivot - rot * Vector3.forward * distance, rot);
            // The pivot-derived camera position can dive under the floor against high
            // ground (deep face, low angles) - lift it so the shell never shows through.
            float floor = MapGround.HeightAt(transform.position) + 1.5f;
            if (transform.position.y < floor)
                transform.position = new Vector3(transform.position.x, floor, transform.position.z);
        }
    }
}
