using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using System.Linq;
using TAKSuccessor.Buildings;
using TAKSuccessor.Units;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Selection and commands: the building command panel, plus the state and tables selection works with.
    /// </summary>
    public partial class SelectionManager : MonoBehaviour
    {
        public float dragThreshold = 8f;     // pixels before a click becomes a box-select
        public float formationSpacing = 1.4f;
        public Color[] factionColors = { new Color(0.30f, 0.55f, 1.00f), new Color(1.00f, 0.30f, 0.25f) };

        readonly List<Unit> selected = new(); //selected units
        readonly List<Building> selectedBuildings = new(); // selected buildings
        bool skillInRange = true;
        bool skillTargetOk = true;
        readonly Dictionary<string, GameObject> ghosts = new();
        Quaternion placeRotation = Quaternion.identity;

        enum PlaceKind { None, Extractor, Barracks, Stable, SiegeWorkshop, Unit, Custom }

        /// The size of one button in the bottom-left selection panel, scaled with the screen height.
        static Vector2 ButtonSize
        {
            get
            {
                // Never below 1.5, so on screens shorter than 1080 pixels buttons stay at 96 by
                // 72; at 1440 pixels high the scale is 2 and a button is 128 by 96.
                float s = Mathf.Max(1.5f, Screen.height / 720f);
                return new Vector2(Mathf.Round(64f * s), Mathf.Round(48f * s));
            }
        }

        /// Starts a panel of the given slot count; returns how many columns fit. Rows wrap; the panel grows up.
        int ButtonPanel(int slots)
        {
            Vector2 size = ButtonSize;
            slots = Mathf.Max(1, slots);
            float maxWidth = Mathf.Max(size.x + 2 * ButtonPad, Screen.width * 0.6f);
            // Columns fit in 60% of the screen width but at least one button wide, with 4 pixels
            // padding each side and a 3-pixel gap between buttons. Clamping to the slot count
            // keeps a short panel from being wider than its buttons.
            int cols = Mathf.Clamp(Mathf.FloorToInt((maxWidth - 2 * ButtonPad + ButtonGap) / (size.x + ButtonGap)), 1, slots);
            // Ceiling division: 9 slots in 4 columns gives 3 rows.
            int rows = (slots + cols - 1) / cols;
            float width = 2 * ButtonPad + cols * size.x + (cols - 1) * ButtonGap;
            float height = 2 * ButtonPad + rows * size.y + (rows - 1) * ButtonGap;
            // The panel sits flush left, its bottom on top of the unit info panel, so more rows
            // push it upward. SlotRect reads this rectangle, so ButtonPanel must run before any
            // SlotRect call in the same panel.
            panelRect = new Rect(0f, Screen.height - UnitInfoPanel.Height - height, width, height);

            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(panelRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            return cols;
        }

        /// Where slot i goes inside the panel.
        Rect SlotRect(int i, int cols)
        {
            Vector2 size = ButtonSize;
            // Slots fill left to right, then wrap to the next row; the 4-pixel offset is half the
            // 8 pixels of padding ButtonPanel added.
            return new Rect(panelRect.x + ButtonPad + (i % cols) * (size.x + ButtonGap),
                            panelRect.y + ButtonPad + (i / cols) * (size.y + ButtonGap), size.x, size.y);
        }

        /// A button showing a unit prefab's picture, with a hotkey corner and a counter corner.
        bool IconButton(Rect r, Unit prefab, string hotkey, int queued, bool gold) =>
            IconButton(r, prefab ? BuildPics.Picture(prefab) : null, hotkey, queued, gold);

        bool IconButton(Rect r, Texture pic, string hotkey, int queued, bool gold) =>
            IconButton(r, pic, hotkey, queued > 0 ? queued.ToString() : "", gold);

        /// A button with a hotkey corner and a counter corner; `badge` appears in the counter corner (an infinity sign
        /// for repeat, or a count).
        bool IconButton(Rect r, Texture pic, string hotkey, string badge, bool gold)
        {
            bool hit = GUI.Button(r, GUIContent.none, iconButtonStyle);
            Rect inner = new(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f);
            // Disabled buttons draw their picture at 35% alpha so they read as unavailable.
            Color tint = GUI.enabled ? Color.white : new Color(1f, 1f, 1f, 0.35f);

            if (pic != null) { GUI.color = tint; GUI.DrawTexture(inner, pic, ScaleMode.ScaleAndCrop); }
            if (gold)
            {
                GUI.color = MonarchColor;
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 2f, r.width, 2f), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;

            // The shared label style is changed on every call, so each label sets its own
            // alignment and colour first and relies on nothing left from the previous one.
            iconKeyStyle.alignment = TextAnchor.UpperLeft;
            iconKeyStyle.normal.textColor = new Color(0, 0, 0, 0.9f);
            // Each label is drawn twice, a dark copy offset by one pixel and then the coloured one
            // over it, as a drop shadow that stays readable over any picture.
            GUI.Label(new Rect(r.x + 3f, r.y + 2f, 14f, 12f), hotkey, iconKeyStyle);
            iconKeyStyle.normal.textColor = new Color(1f, 0.92f, 0.55f);
            GUI.Label(new Rect(r.x + 2f, r.y + 1f, 14f, 12f), hotkey, iconKeyStyle);

            if (!string.IsNullOrEmpty(badge))
            {
                iconKeyStyle.alignment = TextAnchor.LowerRight;
                iconKeyStyle.normal.textColor = new Color(0, 0, 0, 0.9f);
                GUI.Label(new Rect(r.xMax - 17f, r.yMax - 13f, 16f, 12f), badge, iconKeyStyle);
                iconKeyStyle.normal.textColor = UnitInfoPanel.TrainFill;
                GUI.Label(new Rect(r.xMax - 18f, r.yMax - 14f, 16f, 12f), badge, iconKeyStyle);
            }
            return hit;
        }

        /// The building command panel: its TAKs, its Monarch (gold-edged, when it revives one), and cancel last.
        /// Ctrl sets a slot as standing production; shift queues a batch; right-click takes one back.
        void DrawBarracksPanel(Barracks b)
        {
            BuildingRegistry reg = BuildingRegistry.Instance;
            if (reg == null) return;

            // Under construction a building can do nothing.
            if (!b.IsComplete) { panelRect = Rect.zero; return; }

            // The revive slot shows only when this building revives, the match allows the Monarch
            // to die, and this faction currently has none.
            bool showMonarch = b.RevivesMonarch && MatchSettings.MonarchExpendable &&
                               Monarch.For(b.faction) == null;     // dead: offer to revive
            string[] trainable = b.Trainable;
            // At most 8 training slots are shown; more trainable entries are left out of the
            // panel.
            int trainSlots = Mathf.Min(trainable.Length, MaxTrainIcons);
            // The extra slots are the revive button when shown, and the cancel button, which is
            // always there.
            int cols = ButtonPanel(trainSlots + (showMonarch ? 1 : 0) + 1);   // + Monarch + cancel
            int i = 0;

            bool shift = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
            Vector2 mouse = Event.current.mousePosition;
            TrainingSelectedCount();

            for (int t = 0; t < trainSlots; t++)
            {
                string id = trainable[t];
                Rect r = SlotRect(i++, cols);

                // Right click takes one away.
                if (RightClicked(r)) CancelSelected(id);

                bool repeating = b.RepeatId == id;
                int queued = b.CountQueued(id);
                Unit prefab = reg.UnitPrefab(b.faction, id);
                // Only the first three slots get the Z, X and C hotkey labels. A repeating slot
                // shows the infinity badge and a gold edge in place of its queue count.
                if (IconButton(r, prefab ? BuildPics.Picture(prefab) : null,
                    t < 3 ? "ZXC"[t].ToString() : "",
                    repeating ? "∞" : queued > 0 ? queued.ToString() : "", repeating))
                {
                    // Ctrl-click toggles training without end; shift queues 5; plain click queues one.
                    if (CtrlHeld) RepeatSelected(id);
                    else TrainSelected(id, shift ? 5 : 1);
                }
                if (r.Contains(mouse)) ManaGlobe.ShowInfo(UnitCatalog.DisplayName(id),
                    $"{reg.UnitCost(id):0} mana  (Ctrl = train without end, right-click = one less)");
            }

            // the Monarch: the gold-edged icon after the TAK row, bound to V
            if (showMonarch)
            {
                Rect r = SlotRect(i++, cols);
                string id = b.MonarchId;
                int monarchQueued = b.CountQueued(UnitType.Monarch);
                GUI.enabled = b.CanTrain(id);
                // The badge reads 1 if any Monarch is queued, however many there are. Clicks train
                // on this building only, not on the whole selection as the unit slots do.
                if (IconButton(r, reg.UnitPrefab(b.faction, id),
                    "V", monarchQueued > 0 ? 1 : 0, gold: true)) Train(b, id, 1);
                GUI.enabled = true;
                if (r.Contains(mouse)) ManaGlobe.ShowInfo(UnitCatalog.DisplayName(id), $"{reg.UnitCost(id):0} mana");
            }

            // Cancel the most recently queued unit (the right end of the queue bar).
            Rect r2 = SlotRect(i++, cols);
            // Cancel is greyed out while the queue is empty; GUI.enabled is reset after each
            // button so the disabled state does not carry into later controls.
            GUI.enabled = b.Queue.Count > 0;
            if (GUI.Button(r2, "×", iconButtonStyle)) Cmd.CancelLast(b);
            GUI.enabled = true;
            if (r2.Contains(mouse)) ManaGlobe.ShowInfo("Cancel last", "");
            GUI.color = Color.white;
        }

        float markerTime = -10f;
        float messageTime = -10f;

        readonly List<Unit>[] groups = new List<Unit>[10];
        readonly List<Building>[] groupBuildings = new List<Building>[10];
        /// <summary>
        /// Starts each group's last tap at -10 seconds, far enough back that the first tap of a
        /// session cannot count as a double tap.
        /// </summary>
        readonly float[] lastGroupTap = new float[10] { -10, -10, -10, -10, -10, -10, -10, -10, -10, -10 };
        int lastGroupTapped = -1;

        readonly List<Popup> popups = new();
        readonly HashSet<UnityEngine.Object> heardSelected = new();
        readonly Dictionary<GameObject, float> ringRadius = new();   // source object -> its ring radius
        static readonly Color MoveColor = new Color(0.3f, 1f, 0.4f, 0.9f);
        static readonly Color AttackMoveColor = new Color(1f, 0.6f, 0.1f, 0.95f);
        static readonly Color AttackColor = new Color(1f, 0.2f, 0.2f, 0.95f);
        static readonly Color ManaColor = new Color(0.25f, 0.85f, 1f, 1f);
        static readonly Color BuildColor = new Color(1f, 0.85f, 0.3f, 1f);
        static readonly string[] TowerKeys = { "T", "Y", "U", "I", "O" };
        static readonly Color CastColor = new Color(1f, 0.55f, 0.15f, 1f);
        static readonly Color ChargeColor = new Color(1f, 0.86f, 0.25f, 1f);
        static readonly Color MonarchColor = new Color(1f, 0.82f, 0.3f, 1f);
        static readonly Color PatrolColor = new Color(0.55f, 0.85f, 1f);

        // Attack behaviour per unit: chase on sight / hold their spot and return / never on their own.
        static readonly (UnitStance stance, string title, string help, Color tint)[] Stances =
        {
            (UnitStance.Aggressive, "Aggressive", "Seek out and chase enemies they see.", new Color(0.95f, 0.45f, 0.35f)),
            (UnitStance.Defensive, "Defensive", "Hold their spot: fight enemies that come within sight, then return to it.", new Color(0.45f, 0.70f, 1f)),
            (UnitStance.Passive, "Passive", "Never attack on their own, not even when hit - only when ordered to.", new Color(0.7f, 0.85f, 0.6f)),
        };
        static readonly Color WaypointColor = new Color(0.82f, 0.82f, 0.82f, 0.85f);
        static readonly string[] TakWeapon = { "WPrimaryButton", "WSecondaryButton", "WSpecialButton" };
        static readonly string[] TakStance = { "AgOffensiveButton", "AgDefensiveButton", "AgPassiveButton" };
        static readonly Color HealthGreen = new Color(0.3f, 0.9f, 0.3f);
        static readonly Color HealthYellow = new Color(1f, 0.85f, 0.2f);
        static readonly Color HealthRed = new Color(0.95f, 0.22f, 0.18f);
        struct Popup
        {
            public Vector3 pos;
            public string text;
            public Color color;
            public float t0;
        }
    }
}
