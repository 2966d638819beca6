using TAKSuccessor.Maps;
using TAKSuccessor.Units;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The command camera. The overview pans with the arrow keys and the screen edges, zooms
    /// with the wheel toward the point under the pointer, turns with Q/E and rides the height
    /// of the ground it looks at. Tab (or the on-screen button) switches to the <b>ground view</b>:
    /// a close orbit around a point — or the first living selected unit, which it then follows —
    /// walked with the arrow keys, turned with Q/E or the middle mouse, tilted with the middle
    /// mouse, its distance set by the wheel. Tab again takes the overview back with the angle
    /// and distance it had.
    ///
    /// The overview works in the ground plane y = groundY:
    ///   - pan moves along the camera's horizontal axes;
    ///   - zoom steps along the view ray under the pointer, so the point under the pointer is
    ///     what you fly toward;
    ///   - rotation is about the point the screen centre hits.
    /// </summary>
    public class RTSCameraController : MonoBehaviour
    {
        public float panSpeed = 25f;      // metres per second
        public bool edgeScroll = true;    // pan when the pointer is at the screen edge
        public float edgeSize = 12f;      // screen edge band in pixels (reference height, scales)
        public float zoomStep = 3f;       // per wheel notch, along the viewing line
        public float minHeight = 8f;      // metres above the ground the camera may come down to
        public float maxHeight = 45f;     // metres above the ground it may rise to
        public float rotateSpeed = 90f;   // degrees per second around the screen-centre point
        public Vector2 boundsMin = new Vector2(-50f, -65f);
        public Vector2 boundsMax = new Vector2(50f, 50f);

        [Header("Ground view")]
        [Tooltip("How high above the ground the spot the ground view looks at is (about a man's chest).")]
        public float groundEye = 1.4f;
        public float groundMinDistance = 2.5f;  // closest the wheel brings the ground view in
        public float groundMaxDistance = 25f;   // farthest
        [Tooltip("Walking speed of the ground view (arrow keys), metres per second.")]
        public float groundMoveSpeed = 12f;

        bool mouseHasMoved;
        Vector2 edgePan;                    // edge-scroll pan, ramped in and out
        float groundY;                      // height of the ground under the point the camera looks at
        bool groundKnown;                   // ... false until first measured
        bool groundView;
        float gvYaw, gvPitch = 14f;         // ground view: viewing angle, gvPitch above the horizontal
        float gvDist = 9f;
        Vector3 gvFocus;
        Unit gvFollow;                      // the selected unit it follows; null = free
        float savedPitch, savedDist;        // overview viewing angle we left (the camera position itself
                                            // is whatever the world did during the ground view)
        float savedFar;                     // overview far clip, restored on exit
        Vector2 lastMouse;

        void Update()
        {
            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (kb != null && kb.tabKey.wasPressedThisFrame && !MatchSettings.InSetup && !TakMenus.Open)
                ToggleGroundView();
            if (groundView)
            {
                UpdateGroundView(kb, mouse);
                return;
            }
            Vector3 fwd = transform.forward;
            fwd.y = 0;
            fwd.Normalize();
            Vector3 right = transform.right;
            right.y = 0;
            right.Normalize();

            // Keyboard pan
            Vector2 input = Vector2.zero;
            if (kb != null)
            {
                if (kb.upArrowKey.isPressed)
                    input.y += 1;
                if (kb.downArrowKey.isPressed)
                    input.y -= 1;
                if (kb.rightArrowKey.isPressed)
                    input.x += 1;
                if (kb.leftArrowKey.isPressed)
                    input.x -= 1;
            }

            // Edge scroll only starts once the mouse has been moved at least once
            if (mouse != null)
            {
                if (mouse.delta.ReadValue().sqrMagnitude > 0f)
                    mouseHasMoved = true;
            }

            if (Application.isEditor==false)
                Cursor.lockState = Application.isFocused && MatchSettings.InSetup==false ? CursorLockMode.Confined : CursorLockMode.None;
            Vector2 edgeTarget = Vector2.zero;
            if (edgeScroll && mouse != null && mouseHasMoved && EdgeScrollAllowed())
            {
                Vector2 p = mouse.position.ReadValue();
                float sw = Screen.width, sh = Screen.height;
                // A pointer outside the window, beyond a one-pixel slack, produces no edge pan.
                if (p.x >= -1f && p.y >= -1f && p.x <= sw + 1f && p.y <= sh + 1f) // pointer on this window
                {
                    // The band scales with screen height and is at least 4 px: 12 at 1080 high
                    // gives 12 px, at 540 high it gives 6.
                    float e = Mathf.Max(4f, edgeSize * sh / 1080f);
                    if (p.x <= e) edgeTarget.x -= 1;
                    if (p.x >= sw - 1f - e) edgeTarget.x += 1;
                    if (p.y <= e) edgeTarget.y -= 1;
                    if (p.y >= sh - 1f - e) edgeTarget.y += 1;
                }
            }
            // The edge pan ramps from 0 to full over about 0.12 s, so touching the edge briefly
            // gives no jerk.
            edgePan = Vector2.MoveTowards(edgePan, edgeTarget, Time.unscaledDeltaTime / 0.12f);
            input += edgePan;
            Vector3 dir = fwd * input.y + right * input.x;
            // Only diagonals longer than 1 are shortened; a partial ramp keeps its smaller speed.
            if (dir.sqrMagnitude > 1f)
                dir.Normalize();

            // Panning speed scales with height, so the world slides a similar distance on screen
            // however close or far the camera.
            float scale = Mathf.Max(0.5f, transform.position.y / 20f);
            // Unscaled time keeps the camera moving while the game is paused or slowed.
            transform.position += dir * panSpeed * scale * Time.unscaledDeltaTime;

            // Scroll wheel: up flies toward the point under the pointer, down backs away.
            if (mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                if (wheel > 0.01f)
                    ZoomInTowardPointer(mouse.position.ReadValue());
                else if (wheel < -0.01f)
                {
                    // Stepping back along the full forward also raises the camera; the step is
                    // refused if it would leave the height band.
                    Vector3 zoomOut = transform.position - transform.forward * zoomStep;  // back along the full forward
                    if (zoomOut.y - groundY >= minHeight && zoomOut.y - groundY <= maxHeight)
                        transform.position = zoomOut;
                }
            }

            // Q/E rotate the world about the centre point
            if (kb != null)
            {
                float turn = 0f;
                if (kb.qKey.isPressed) turn += 1;
                if (kb.eKey.isPressed) turn -= 1;
                if (turn != 0f)
                    transform.RotateAround(GroundFocusPoint(), Vector3.up, turn * rotateSpeed * Time.unscaledDeltaTime);
            }

            // Bounds in ground coordinates
            Vector3 p0 = transform.position;
            // Bounds clamp only x and z; height is left to FollowGround.
            p0.x = Mathf.Clamp(p0.x, boundsMin.x, boundsMax.x);
            p0.z = Mathf.Clamp(p0.z, boundsMin.y, boundsMax.y);
            transform.position = p0;

            // Runs last so the height correction sees the final panned, rotated and clamped
            // position.
            FollowGround();
        }

        /// <summary>
        /// Keeps the camera above the ground while the ground moves under it: every frame the
        /// camera rides the height of the point it looks at (smoothed, so a rolling ridge never
        /// jolts the view), and a floor under wherever it stands stops it passing through the
        /// surface.
        /// </summary>
        void FollowGround()
        {
            if (MapGround.Terrain == null)
                return;
            // Over water the surface level is the floor, so the camera rides the water rather than
            // the lake bed.
            float ground = Mathf.Max(MapGround.HeightAt(GroundFocusPoint()), MapGround.HasWater ? MapGround.WaterLevel : float.MinValue);
            // Exponential smoothing, frame-rate independent: about 1 - e^-5 ≈ 99% of the gap
            // closes per second.
            float goal = groundKnown ? Mathf.Lerp(groundY, ground, 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime)) : ground;
            if (!groundKnown)
            {
                // Starting from 0 makes the first frame lift the camera by the full ground height
                // in one step.
                groundY = 0f; // the first measurement lifts the camera from the zero plane onto the ground
                groundKnown = true;
            }
            transform.position += Vector3.up * (goal - groundY);
            groundY = goal;
            // A floor 3 m above the ground directly below stops a hill under the camera cutting
            // through it.
            float under = MapGround.HeightAt(transform.position) + 3f;
            if (transform.position.y < under)
                transform.position = new Vector3(transform.position.x, under, transform.position.z);
        }

        /// <summary>Steps toward the point under the pointer along its view ray, down to minHeight above the ground.</summary>
        void ZoomInTowardPointer(Vector2 screenPos)
        {
            Camera cam = GetComponent<Camera>() ?? Camera.main;

            // The height lost per step; it shrinks as the view flattens.
            float step = zoomStep * Mathf.Max(0.05f, -transform.forward.y);
            // Clamping here means the last step lands exactly on minHeight rather than
            // overshooting.
            step = Mathf.Min(step, transform.position.y - groundY - minHeight); // only until minheight
            if (step <= 0.001f)
                return;

            Vector3 fwd = transform.forward;
            if (cam != null && cam.pixelRect.Contains(screenPos))
            {
                Vector3 pointerDir = cam.ScreenPointToRay(screenPos).direction;
                // A pointer ray that does not point clearly downward is not used.
                if (pointerDir.y < -0.05f)
                    fwd = pointerDir;
            }

            if (fwd.y > -0.05f)
                return; // the view ray never meets the ground — no point to fly toward
            // Divide by the downward part so each step loses exactly step metres of height,
            // however slanted the ray.
            transform.position += fwd * (step / -fwd.y);
        }

        /// <summary>Edge scrolling only while the application window is in focus.</summary>
        static bool EdgeScrollAllowed()
        {
            return Application.isFocused;
        }

        // ---------------- Ground view -----------------------------------------------------

        public bool GroundView { get { return groundView; } }

        /// <summary>The screen rect of the ground-view button — layout code keeps clear of it.</summary>
        public static Rect ButtonRect { get; private set; }

        public void ToggleGroundView()
        {
            if (groundView)
                ExitGroundView();
            else
                EnterGroundView();
        }

        void EnterGroundView()
        {
            Camera cam = GetComponent<Camera>() ?? Camera.main;
            Vector3 g = GroundFocusPoint();
            // Only pitch and distance are kept; the heading on return is the ground view's yaw.
            savedPitch = transform.eulerAngles.x;               // restored when coming back
            savedDist = Vector3.Distance(transform.position, g);
            gvFollow = null;
            // A selected unit is what you came here for: the view walks with it.
            SelectionManager sel = Object.FindFirstObjectByType<SelectionManager>();
            if (sel != null)
                foreach (Unit u in sel.Selected)
                {
                    if (u != null && u.IsAlive)
                    {
                        gvFollow = u;
                        break;
                    }
                }
            gvFocus = gvFollow != null ? gvFollow.transform.position : g;
            gvYaw = transform.eulerAngles.y;                    // keep the heading: both view the same way
            gvPitch = 14f;
            gvDist = 9f;
            if (cam != null)
            {
                savedFar = cam.farClipPlane;
                // Looking along the ground needs a longer view distance than looking down.
                cam.farClipPlane = Mathf.Max(cam.farClipPlane, 600f);
            }
            groundView = true;
            PlaceGroundCamera(true);
        }

        void ExitGroundView()
        {
            // The overview keeps the angle and distance it had, around the point the ground view
            // ended at; its far clip comes back, and the ground height is sampled now.
            groundView = false;
            Camera cam = GetComponent<Camera>() ?? Camera.main;
            // savedFar stays 0 until a ground view with a camera is entered, so a zero is never
            // applied.
            if (cam != null && savedFar > 0f)
                cam.farClipPlane = savedFar;
            float ground = MapGround.Terrain != null ? MapGround.HeightAt(gvFocus) : 0f;
            Quaternion rot = Quaternion.Euler(savedPitch, gvYaw, 0f);
            // Backing off from the ground point along the saved angle rebuilds the overview around
            // where the ground view ended.
            Vector3 pos = new Vector3(gvFocus.x, ground, gvFocus.z) - rot * Vector3.forward * savedDist;
            pos.x = Mathf.Clamp(pos.x, boundsMin.x, boundsMax.x);
            pos.z = Mathf.Clamp(pos.z, boundsMin.y, boundsMax.y);
            transform.SetPositionAndRotation(pos, rot);
            // The ground height is set directly so FollowGround does not glide in from a stale
            // height.
            groundY = ground;
            groundKnown = true;
        }

        void UpdateGroundView(Keyboard kb, Mouse mouse)
        {
            float dt = Time.unscaledDeltaTime;
            // Arrows walk the camera (and stop following the unit); Q/E turn it.
            Vector2 walk = Vector2.zero;
            if (kb != null)
            {
                if (kb.upArrowKey.isPressed) walk.y += 1;
                if (kb.downArrowKey.isPressed) walk.y -= 1;
                if (kb.rightArrowKey.isPressed) walk.x += 1;
                if (kb.leftArrowKey.isPressed) walk.x -= 1;
            }
            if (walk.sqrMagnitude > 0f)
            {
                gvFollow = null;
                Vector3 dir = Quaternion.Euler(0, gvYaw, 0) * new Vector3(walk.x, 0, walk.y);
                if (dir.sqrMagnitude > 1f) dir.Normalize();
                float speed = groundMoveSpeed * (kb != null && kb.shiftKey.isPressed ? 2.5f : 1f);
                gvFocus += dir * speed * dt;
                gvFocus.x = Mathf.Clamp(gvFocus.x, boundsMin.x, boundsMax.x);
                gvFocus.z = Mathf.Clamp(gvFocus.z, boundsMin.y, boundsMax.y);
            }
            if (gvFollow != null)
            {
                // The implicit bool check catches a destroyed Unit object that still compares
                // unequal to null.
                if (!gvFollow || !gvFollow.IsAlive)
                    gvFollow = null; // the unit died: the view stays where it stood
                else
                    gvFocus = Vector3.Lerp(gvFocus, gvFollow.transform.position, 1f - Mathf.Exp(-8f * dt));
            }
            if (kb != null)
            {
                if (kb.qKey.isPressed) gvYaw += rotateSpeed * dt;
                if (kb.eKey.isPressed) gvYaw -= rotateSpeed * dt;
            }
            // Middle drag turns and tilts; the wheel sets the distance (up brings it closer).
            if (mouse != null)
            {
                Vector2 m = mouse.position.ReadValue();
                // The first pressed frame only records the position, so a stale lastMouse never
                // jumps the view.
                if (mouse.middleButton.isPressed && !mouse.middleButton.wasPressedThisFrame)
                {
                    Vector2 d = m - lastMouse;
                    gvYaw += d.x * 0.25f;
                    // Pitch stays between 10° below and 70° above the horizontal.
                    gvPitch = Mathf.Clamp(gvPitch - d.y * 0.2f, -10f, 70f);
                }
                lastMouse = m;
                float wheel = mouse.scroll.ReadValue().y;
                if (wheel > 0.01f)
                    gvDist = Mathf.Max(groundMinDistance, gvDist * 0.85f);
                else if (wheel < -0.01f)
                    gvDist = Mathf.Min(groundMaxDistance, gvDist / 0.85f);
            }
            PlaceGroundCamera(false);
        }

        /// <summary>Camera at the focus point's eye height minus the orbit offset; the terrain and the water level keep it above the surface.</summary>
        void PlaceGroundCamera(bool snap)
        {
            float terrain = MapGround.Terrain != null ? MapGround.HeightAt(gvFocus) : 0f;
            float floor = terrain;
            if (MapGround.HasWater)
                floor = Mathf.Max(floor, MapGround.WaterLevel);
            Vector3 look = new Vector3(gvFocus.x, floor + groundEye, gvFocus.z);
            Quaternion rot = Quaternion.Euler(gvPitch, gvYaw, 0f);
            Vector3 pos = look - rot * Vector3.forward * gvDist;
            // Sample the ground at the eye too, not just the pivot, and lift the camera until it
            // clears the surface.
            float floorAtEye = (MapGround.Terrain != null ? MapGround.HeightAt(pos) : 0f) + 0.7f;
            if (MapGround.HasWater)
                floorAtEye = Mathf.Max(floorAtEye, MapGround.WaterLevel + 0.7f);
            if (pos.y < floorAtEye)
                pos.y = floorAtEye;
            transform.position = snap ? pos : Vector3.Lerp(transform.position, pos, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
            // Looking from the smoothed position keeps the pivot centred while the position still
            // catches up.
            transform.rotation = Quaternion.LookRotation(look - transform.position);
        }

        void OnGUI()
        {
            if (MatchSettings.InSetup)
            {
                // A zero rect tells layout code there is no button to avoid.
                ButtonRect = Rect.zero;
                return; // the setup screen has its own buttons
            }
            Rect r = new Rect(12f, 32f, 168f, 24f);
            ButtonRect = r;
            if (GUI.Button(r, groundView ? "Overhead view  [Tab]" : "Ground view  [Tab]"))
                ToggleGroundView();
            if (groundView)
            {
                // Plain text, no box.
                if (hintStyle == null)
                {
                    hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 11 };
                    hintStyle.normal.textColor = new Color(0.9f, 0.9f, 0.85f);
                }
                GUI.Label(new Rect(12, 58, 560, 20),
                    (gvFollow != null ? "Following " + gvFollow.DisplayName + ". " : "") +
                    "Q/E or middle mouse: turn · middle mouse: tilt · wheel: closer / farther · arrows: walk", hintStyle);
            }
        }

        GUIStyle hintStyle;

        /// <summary>Snap the pivot point to a world position, re-centering the view there.</summary>
        public void CenterOn(Vector3 worldPoint)
        {
            if (groundView)
            {
                // A jump overrides following, or the next frame would glide back to the unit.
                gvFollow = null; // a jump to somewhere is an order to GO there
                gvFocus = worldPoint;
                PlaceGroundCamera(true);
                return;
            }
            // The offset from pivot to camera is kept, so angle and distance survive the jump.
            Vector3 offset = transform.position - GroundFocusPoint();
            float underTarget = MapGround.Terrain != null ? MapGround.HeightAt(worldPoint) : 0f;
            Vector3 newPos = new Vector3(worldPoint.x, underTarget, worldPoint.z) + offset;
            newPos.x = Mathf.Clamp(newPos.x, boundsMin.x, boundsMax.x);
            newPos.z = Mathf.Clamp(newPos.z, boundsMin.y, boundsMax.y);
            transform.position = newPos;
            groundY = underTarget;  // the ground estimate jumps with the camera, so the
            groundKnown = true;     // follow does not glide from the old height
        }

        Vector3 GroundFocusPoint()
        {
            // Intersect the view ray with the ground plane (y = groundY)
            Ray ray = new Ray(transform.position, transform.forward);
            Plane plane = new Plane(Vector3.up, new Vector3(0, groundY, 0));
            if (plane.Raycast(ray, out float enter))
                return ray.GetPoint(enter);
            // A view that never meets the plane returns the camera's own position as the pivot.
            return transform.position;
        }
    }
}
