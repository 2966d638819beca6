/*
 * Draws the strip along the bottom of the screen for the selected unit or building, using Unity's
 * immediate-mode GUI, so every method here runs once per GUI pass. Draw is the entry point: it
 * builds the shared styles on first use, records ScreenRect for click tests, then either hands off
 * to the TakHud scaled layout or draws the classic pixel layout over a per-race banner. A unit
 * that is alive always wins over the building. State shared between calls is static: lazily built
 * GUIStyles, a banner texture cache indexed by race, and a cached SelectionManager lookup. The
 * procedural banner is laid out in the same units as the classic strip, so Width, ClassicHeight
 * and DividerX shape both the panel and its fallback art.
 */
using TAKSuccessor.Buildings;
using TAKSuccessor.Economy;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// The strip along the bottom of the screen when one unit is selected:
    /// the banner, its portrait, the name, and both bars.
    ///
    /// The health text is "current / max". A type that has no personal mana
    /// shows an empty, dimmed bar labelled as such.
    /// </summary>
    public static class UnitInfoPanel
    {
        /// <summary>
        /// Strip height when TakHud is inactive; the procedural banner also uses it to darken the
        /// field toward its far edge.
        /// </summary>
        public const float ClassicHeight = 42f;
        /// <summary>
        /// Minimum classic strip width, even when the side panel starts further left; the
        /// procedural banner uses it to measure distance along its v = 0 edge.
        /// </summary>
        public const float Width = 430f;

        /// <summary>Height of the strip.</summary>
        public static float Height => TakHud.Active ? TakHud.BarHeight : ClassicHeight;

        /// <summary>Where the panel is, for telling whether a click was on it.
        /// Set by Draw().</summary>
        public static Rect ScreenRect { get; private set; }

        /// <summary>
        /// Upper limit on the second column's width, applied as min(panel.xMax - rx - 8, 260).
        /// </summary>
        private const float MaxRightColumn = 260f;
        /// <summary>Fixed left and right caps of the banner, in screen pixels;
        /// the band between them is repeated to fill the strip.</summary>
        public const float LeftCap = 262f;
        public const float RightCap = 60f;
        /// <summary>
        /// Ensure builds these styles, except yieldStyle, which Draw builds the first time it needs
        /// one. Bar changes barTextStyle's text colour on every call, so these styles are mutable
        /// shared state.
        /// </summary>
        private static GUIStyle nameStyle, barTextStyle, captionStyle,
                                emptyStyle, smallCaptionStyle, yieldStyle;
        /// <summary>
        /// Dark fill drawn under each bar's coloured portion, so the empty part of a bar stays
        /// visible.
        /// </summary>
        private static readonly Color BarBack = new Color(0.12f, 0.13f, 0.15f, 1f);
        private static readonly Color ManaFill = new Color(0.22f, 0.50f, 1.00f);
        // Construction progress, and the colour of the bar while a site decays.
        private static readonly Color BuildFill = new Color(1.0f, 0.8f, 0.25f);
        private static readonly Color FadeFill = new Color(0.9f, 0.4f, 0.3f);
        /// <summary>Training progress and the thing being trained.</summary>
        public static readonly Color TrainFill = new Color(0.35f, 0.80f, 1.00f);

        /// <summary>Distance from the panel's left edge to its contents.</summary>
        private const float Inset = 3f;

        /// <summary>Per-race art from Races.LoadImage, else the shared
        /// resource at this path, else the procedural fallback. Cached per race.</summary>
        public const string BannerResourcePath = "UI/InfoPanelBanner";
        /// <summary>
        /// One slot per race, indexed by (int)race. A null array or a null slot means the banner
        /// still has to be loaded. ReloadBanners drops the whole array.
        /// </summary>
        private static Texture2D[] banners;

        /// <summary>
        /// SelectionManager found on first use. If none exists, the field stays null and the search
        /// runs again on the next call.
        /// </summary>
        private static SelectionManager viewer;

        /// <summary>X of the two-column divider: right of the portrait and the name column.</summary>
        private static float DividerX => 7f + (Height - 8f) + 8f + 170f + 7f;

        /// <summary>
        /// Faction of the local player, read from the cached SelectionManager, or 0 when there is
        /// none; it picks which race's banner the classic strip shows.
        /// </summary>
        private static int LocalFaction()
        {
            if (viewer == null)
                viewer = Object.FindFirstObjectByType<SelectionManager>();
            return viewer != null ? viewer.localFaction : 0;
        }

        /// <summary>
        /// Tries three sources in order: the race's own image, then the shared resource, then the
        /// generated 860x84 texture. The first one found is stored for that race, so the per-pixel
        /// generation runs at most once per race between reloads.
        /// </summary>
        private static Texture2D BannerFor(Race race)
        {
            int i = (int)race;
            // The array is sized to Races.Count on first use, so (int)race must be below that
            // count.
            if (banners == null) banners = new Texture2D[Races.Count];
            if (banners[i] == null)
                banners[i] = Races.LoadImage(BannerResourcePath, race)
                    ?? Resources.Load<Texture2D>(BannerResourcePath)
                    ?? ProceduralBanner(race);
            return banners[i];
        }

        /// <summary>Drop the banner cache so the next frame loads the art again.</summary>
        public static void ReloadBanners() { banners = null; }

        /// <summary>
        /// Draws one frame of the panel. A live unit takes precedence. The building is shown only
        /// when the unit is null or dead and the building is alive. When neither is alive, only the
        /// empty banner is drawn.
        /// </summary>
        public static void Draw(Unit unit, Building building = null)
        {
            // Must come first, because Bar and every label below rely on styles it creates.
            Ensure();
            // In the scaled layout, DrawTak does all the work, including setting ScreenRect.
            if (TakHud.Active) { DrawTak(unit, building); return; }
            // The strip reaches the side panel's left edge, but is never
            // narrower than Width.
            float left = SidePanel.Left;
            // The strip runs from x = 0 to the side panel. For example, SidePanel.Left = 300 gives
            // width max(430, 300) = 430, and SidePanel.Left = 900 gives 900.
            var panel = new Rect(0, Screen.height - Height,
                Mathf.Max(Width, left), Height);
            // Recorded before the inset below, so click tests cover the whole banner and not just
            // its contents.
            ScreenRect = panel;
            GUI.color = Color.white;
            // The banner follows the local player's race, not the race of whoever owns the
            // selection.
            DrawBanner(panel, BannerFor(Races.OfFaction(LocalFaction())));
            // Contents are inset 3 px on each side and moved 2 px down. Every y offset below is
            // relative to this rect.
            panel = new Rect(panel.x + Inset, panel.y + 2, panel.width - 2 * Inset, panel.height);

            // With no live unit, the classic building view is drawn if there is one; either way
            // the builder column is skipped.
            if (unit == null || !unit.IsAlive)
            {
                if (building != null && building.IsAlive)
                    DrawBuilding(panel, building);
                return;
            }

            // Thumbnail returns the portrait rect, and the name column starts 8 px to its right.
            // At height 42 the portrait is 34 px square at x = 7, so tx = 49.
            var thumb = Thumbnail(panel, unit.faction, UnitPortraits.Get(unit));
            float tx = thumb.xMax + 8;
            // The same 170 px appears in DividerX, which keeps the name column and the banner's
            // divider aligned.
            const float nameW = 170f;

            GUI.Label(new Rect(tx, panel.y + 1, nameW, 15), unit.DisplayName, nameStyle);
            // Mana-producing units show their yield instead of veterancy. Both captions share the
            // name's rect but are right-aligned, so they sit at the end of the name row.
            if (unit.providesMana)
            {
                if (yieldStyle == null)
                    yieldStyle = new GUIStyle(captionStyle) { alignment = TextAnchor.UpperRight };
                GUI.Label(new Rect(tx, panel.y + 2, nameW, 14),
                    $"+{unit.poolManaRegen:0.##}/s  +{unit.poolManaCapacity:0} cap", yieldStyle);
            }
            else if (unit.ranks.Length > 0 || unit.Kills > 0 || unit.VeteranLevel > 0)
            {
                // Rank title, level and kills once a unit has any of them.
                if (yieldStyle == null)
                    yieldStyle = new GUIStyle(captionStyle) { alignment = TextAnchor.UpperRight };
                var vets = unit.GetComponent<Veterancy>();
                // The caption is built from level, rank title, kills and next threshold. For
                // example, level 2, title T, 3 kills and next threshold 5 read "Level 2 · T · 3
                // kills (next 5)". Without a Veterancy component, only the level and kills remain.
                string level = vets != null && vets.Current != null ? vets.Current.Title(vets.Rank) + " · " : "";
                if (unit.VeteranLevel > 0)
                    level = $"Level {unit.VeteranLevel} · " + level;
                string next = vets != null && vets.Next != null ? $" (next {vets.Next.kills})" : "";
                GUI.Label(new Rect(tx, panel.y + 2, nameW, 14),
                    $"{level}{unit.Kills} kill{(unit.Kills == 1 ? "" : "s")}{next}", yieldStyle);
            }

            // This fraction sets both the fill width and the colour band chosen by HealthColor.
            float hp = unit.health / (float)unit.maxHealth;
            Bar(new Rect(tx, panel.y + 17, nameW, 11), hp, HealthColor(hp),
                $"{unit.health} / {unit.maxHealth}");

            var manaBar = new Rect(tx, panel.y + 30, nameW, 9);
            // A type without personal mana gets an empty, dimmed bar rather than no bar, so the
            // layout stays the same for every unit.
            if (unit.HasPersonalMana)
                Bar(manaBar, unit.mana / unit.maxMana, ManaFill,
                    $"{Mathf.FloorToInt(unit.mana)} / {unit.maxMana:0}");
            else
                Bar(manaBar, 0, ManaFill, "No personal mana", dim: true);

            // The builder's column: what it is constructing or repairing, or
            // what it has picked and is walking to.
            var con = unit.GetComponent<Constructor>();
            // Only units with a Constructor get the second column.
            if (con == null)
                return;
            // With tx = 49, the column starts at 49 + 170 + 14 = 233.
            float rx = tx + nameW + 14;                        // second column
            // For example, a 430 px strip gives an inset panel ending at x = 427, so rw = min(427
            // - 233 - 8, 260) = 186.
            float rw = Mathf.Min(panel.xMax - rx - 8, MaxRightColumn);
            var site = con.Site;
            // With no live site, the builder is either walking to a chosen plan or idle. Each case
            // gets an empty, dimmed bar.
            if (site == null || !site.IsAlive)
            {
                if (con.Plan != null)
                {
                    // The caption is 40 px wider than the bar so longer plan names fit.
                    GUI.Label(new Rect(rx, panel.y + 2, rw + 40, 14),
                        $"{con.Plan.Name} (on the way)", captionStyle);
                    Bar(new Rect(rx, panel.y + 17, rw, 11), 0, BuildFill,
                        "Starts when the builder gets there", dim: true);
                    return;
                }
                GUI.Label(new Rect(rx, panel.y + 2, rw, 14), "Construction", captionStyle);
                Bar(new Rect(rx, panel.y + 17, rw, 11), 0, BuildFill, "Not constructing", dim: true);
                return;
            }
            // A finished site means repair work. The bar then shows the site's health, and
            // dividing by max(1, maxHealth) keeps a zero maximum from dividing by zero.
            if (site.IsComplete)
            {
                float hp2 = site.health / (float)Mathf.Max(1, site.maxHealth);
                GUI.Label(new Rect(rx, panel.y + 2, rw + 40, 14),
                    $"Repairing {site.DisplayName} ({(unit.IsWorking ? "working" : "on the way")})",
                    captionStyle);
                Bar(new Rect(rx, panel.y + 17, rw, 11), hp2, BuildFill,
                    $"{site.health} / {site.maxHealth}");
                return;
            }
            // On an unfinished site, decay is checked first, so a fading site reads "fading" even
            // while the unit is working.
            string what = site.IsDecaying ? "fading"
                : (unit.IsWorking ? "building" : "on the way");
            GUI.Label(new Rect(rx, panel.y + 2, rw, 14),
                $"{site.DisplayName} ({what})", captionStyle);
            // P0 turns the fraction into a whole percentage; for example, 0.456 shows as about 46
            // percent.
            Bar(new Rect(rx, panel.y + 17, rw, 11), site.Progress01,
                site.IsDecaying ? FadeFill : BuildFill, $"{site.Progress01:P0}");
        }

        /// <summary>
        /// The scaled layout. Every position is given in TakHud's design grid and mapped to the
        /// screen by TakHud.B, and s is the scale used for thicknesses that are not mapped that
        /// way.
        /// </summary>
        private static void DrawTak(Unit unit, Building building)
        {
            // Coordinates below are in the design grid; TakHud.B puts them on
            // the current screen.
            float s = TakHud.S;
            // Unlike the classic strip, this rect is not widened to Width; it ends exactly at the
            // side panel.
            ScreenRect = new Rect(0, TakHud.BarTop, SidePanel.Left, TakHud.BarHeight);
            GUI.color = Color.white;
            // The bar is drawn even when nothing is selected; the early return below leaves it
            // empty.
            TakHud.DrawBar();
            // Same precedence as the classic path: the building is shown only when no live unit
            // is.
            bool bld = (unit == null || !unit.IsAlive) && building != null && building.IsAlive;
            if (!bld && (unit == null || !unit.IsAlive))
                return;
            var txt = TakHud.Text;
            var small = TakHud.Small;
            // Owner of whichever object is shown; it picks the colour of the stripe under the
            // portrait.
            int owner = bld ? building.faction : unit.faction;

            // The portrait well, on a dark backing, with the owner's stripe under it.
            var well = TakHud.B(60f, 440f, 46f, 35f);
            // The black backing is one pixel larger on each side than the well, so it shows as a
            // border.
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.DrawTexture(new Rect(well.x - 1, well.y - 1, well.width + 2, well.height + 2), Texture2D.whiteTexture);
            GUI.color = new Color(0.10f, 0.12f, 0.16f);
            GUI.DrawTexture(well, Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Portraits are looked up for the unit or the building, whichever is displayed.
            Texture pic = bld ? UnitPortraits.Get(building) : UnitPortraits.Get(unit);
            if (pic != null)
                GUI.DrawTexture(well, pic, ScaleMode.ScaleAndCrop);
            // Clicking a unit's portrait opens its info page.
            if (!bld && GUI.Button(well, GUIContent.none, GUIStyle.none))
                TakMenus.ShowUnitInfo(unit);
            // A negative owner gets no stripe. The stripe's 2 * s height keeps its thickness
            // proportional to the HUD scale.
            if (owner >= 0)
            {
                GUI.color = Players.ColorOf(owner);
                GUI.DrawTexture(new Rect(well.x, well.yMax - 2 * s, well.width, 2 * s), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;

            // Name and the health and mana gauges.
            TakHud.Label(TakHud.B(114, 438, 104, 18), bld ? building.DisplayName : unit.DisplayName, txt);
            int hp = bld ? building.health : unit.health;
            // The maximum is at least 1, so the fraction below never divides by zero.
            int hpMax = Mathf.Max(1, bld ? building.maxHealth : unit.maxHealth);
            float hpFrac = hp / (float)hpMax;
            TakHud.Gauge(TakHud.B(110, 458, 106, 6), hpFrac, HealthColor(hpFrac));
            // The mana gauge is drawn only for units with personal mana; buildings and other units
            // leave that row empty.
            if (!bld && unit.HasPersonalMana)
                TakHud.Gauge(TakHud.B(110, 466, 106, 6), unit.mana / Mathf.Max(1f, unit.maxMana), ManaFill);
            // The value column in the middle of the panel.
            var line1 = TakHud.B(240, 438, 140, 16);
            var line2 = TakHud.B(240, 455, 140, 16);
            // Both value lines are narrowed by 6 design units, scaled by s, to leave a gap before
            // the right column.
            line1.width -= 6 * s;
            line2.width -= 6 * s;
            string stats = $"Health {hp} / {hpMax}";
            if (!bld && unit.HasPersonalMana)
                stats += $"    Mana {Mathf.FloorToInt(unit.mana)} / {unit.maxMana:0}";
            TakHud.Label(line1, stats, small, new Color(0.95f, 0.95f, 0.90f));
            // Buildings hand the second line and the right-hand gauge to DrawTakBuilding and skip
            // the veterancy and builder parts.
            if (bld)
            {
                DrawTakBuilding(building, line2);
                return;
            }
            // Veterancy marking from the first rank or level, and the kill count.
            var vets = unit.GetComponent<Veterancy>();
            // The higher of level and rank picks the band art: 1 maps to frame 0, 2 to frame 1,
            // and 3 or more to frame 2 through the clamp.
            int vetLevel = Mathf.Max(unit.VeteranLevel, unit.Rank);
            if (vetLevel > 0)
            {
                // TakHud.Tex may return nothing, in which case no band is drawn.
                var band = TakHud.Tex("guageselements", "UnitLevels", Mathf.Clamp(vetLevel - 1, 0, 2));
                if (band != null)
                    GUI.DrawTexture(TakHud.B(61, 452, 11, 22), band);
            }
            if (unit.Kills > 0)
            {
                // TakHud.Small is a shared style, so its alignment is restored after the centred
                // kill count; otherwise every later label would be centred too.
                var savedAlignment = small.alignment;
                small.alignment = TextAnchor.MiddleCenter;
                TakHud.Label(TakHud.B(216, 455, 26, 16), unit.Kills.ToString(), small, new Color(1f, 0.75f, 0.5f));
                small.alignment = savedAlignment;
            }
            string extra;
            // Mana sources list their yield instead of veterancy, as in the classic layout.
            if (unit.providesMana)
            {
                extra = $"Mana source: +{unit.poolManaRegen:0.##}/s, "
                      + $"+{unit.poolManaCapacity:0} storage";
            }
            else
            {
                string badge = vets != null && vets.Current != null
                    ? vets.Current.Title(vets.Rank) + " · " : "";
                string next = vets != null && vets.Next != null
                    ? $" (next rank at {vets.Next.kills})" : "";
                string lvl = unit.VeteranLevel > 0 ? $"Veteran level {unit.VeteranLevel} · " : "";
                // Experience still needed for the next level, when there is one.
                if (!unit.noVeteran && unit.experiencePoints > 0 && unit.VeteranLevel < Unit.MaxVeteranLevel && (unit.Kills > 0 || unit.Experience > 0))
                    next += $" · {unit.ExperienceToNext} xp to level {unit.VeteranLevel + 1}";
                // The line stays empty for a unit with no ranks, no kills and no experience, so
                // fresh units show only their health line.
                extra = unit.ranks.Length > 0 || unit.Kills > 0 || unit.Experience > 0
                    ? $"{lvl}{badge}{unit.Kills} kill{(unit.Kills == 1 ? "" : "s")}{next}"
                    : "";
            }
            TakHud.Label(line2, extra, small);
            // The right-hand column appears only for units with a Constructor.
            var builder = unit.GetComponent<Constructor>();
            if (builder == null)
                return;
            // The construction line and gauge on the right.
            var site = builder.Site;
            string csLine;
            float csFrac;
            Color csFill = BuildFill;
            // These branches follow the classic builder column: plan on the way, idle, repair by
            // health, or construction progress with the fade colour.
            if (site == null || !site.IsAlive)
            {
                if (builder.Plan != null)
                {
                    csLine = builder.Plan.Name + " (on the way)";
                    csFrac = 0;
                }
                else
                {
                    csLine = "Not constructing";
                    csFrac = 0;
                }
            }
            else if (site.IsComplete)
            {
                csLine = "Repairing " + site.DisplayName;
                csFrac = site.health / (float)Mathf.Max(1, site.maxHealth);
            }
            else
            {
                string what = site.IsDecaying ? "fading"
                    : (unit.IsWorking ? "building" : "on the way");
                // The percentage goes into the text here because the scaled gauges carry no
                // caption of their own.
                csLine = $"{site.DisplayName} ({what}) {site.Progress01:P0}";
                csFrac = site.Progress01;
                if (site.IsDecaying) csFill = FadeFill;
            }
            // The same rects as DrawTakBuilding's gauge, so units and buildings put this column in
            // the same place.
            TakHud.Label(TakHud.B(386, 438, 104, 18), csLine, small);
            TakHud.Gauge(TakHud.B(382, 458, 106, 6), csFrac, csFill);
        }

        /// <summary>The building's lines in the scaled layout: its state, the
        /// extractor's yield or the barracks queue, and a gauge for
        /// construction or training.</summary>
        private static void DrawTakBuilding(Building b, Rect line2)
        {
            var small = TakHud.Small;
            var barracks = b as Barracks;
            ManaPool pool = ManaPool.For(b.faction);
            // Status is chosen in order. An unfinished building is fading or under construction. A
            // finished one reports, in turn: being repaired, needing repair, the extractor's yield
            // (only when the faction has a mana pool), the barracks queue count, or nothing.
            string health = b.IsComplete
                ? (b.IsBeingRepaired ? "Being repaired"
                   : b.NeedsRepair ? "Damaged - builders can repair it"
                   : (barracks == null
                      ? (b is ManaExtractor m && pool != null
                         ? $"Yields +{m.RegenFor(pool):0.##} mana/s, +{m.CapacityFor(pool):0} storage"
                         : "")
                      : $"Queue {barracks.Queue.Count} / {barracks.maxQueue}"))
                : (b.IsDecaying ? "Abandoned - fading" : "Under construction");
            // Queue[0] is the unit in training. Up to three waiting units follow, and the rest are
            // counted: a queue of 6 lists items 1 to 3, then "+2".
            if (barracks != null && barracks.Queue.Count > 1)
            {
                // Who is waiting behind, not just how many.
                var list = new System.Text.StringBuilder(health + " · next: ");
                for (int i = 1; i < barracks.Queue.Count && i < 4; i++)
                {
                    if (i > 1) list.Append(", ");
                    list.Append(UnitCatalog.DisplayName(barracks.Queue[i]));
                }
                if (barracks.Queue.Count > 4)
                    list.Append($" +{barracks.Queue.Count - 4}");
                health = list.ToString();
            }
            TakHud.Label(line2, health, small);
            // The gauge: construction progress, or on a finished barracks the
            // unit in training.
            string what = null;
            float frac = 0f;
            Color fill = BuildFill;
            // Unfinished buildings show construction progress, turning to the fade colour while
            // they decay.
            if (!b.IsComplete)
            {
                what = $"Construction {b.Progress01:P0}";
                frac = b.Progress01;
                if (b.IsDecaying) fill = FadeFill;
            }
            else if (barracks != null)
            {
                fill = TrainFill;
                // An empty queue still draws a gauge, at zero, so the column does not vanish when
                // idle.
                if (barracks.Queue.Count == 0)
                    what = "Training: idle";
                else
                {
                    string kind = barracks.Queue[0];
                    // Below full efficiency the units come out slower; say so.
                    string eff = pool != null && pool.Stalled
                        ? $" ({pool.Efficiency:P0})" : "";
                    // A Monarch in the queue is a revival.
                    string verb = UnitCatalog.RoleOf(kind) == UnitType.Monarch
                        ? "Reviving" : "Training";
                    what = $"{verb} {UnitCatalog.DisplayName(kind)}" + eff;
                    frac = barracks.TrainProgress01;
                }
            }
            // A finished building that is not a barracks has nothing to show on the right.
            if (what == null)
                return;
            TakHud.Label(TakHud.B(386, 438, 104, 18), what, small);
            TakHud.Gauge(TakHud.B(382, 458, 106, 6), frac, fill);
        }

        // ---- Drawing helpers ------------------------------------------------------

        /// <summary>Draws a banner with fixed left and right caps around a middle
        /// band that is repeated to fill the strip; a strip too small for the
        /// caps gets the whole texture stretched.</summary>
        private static void DrawBanner(Rect r, Texture2D tex)
        {
            // Texture width scaled to the strip's height. The 860x84 procedural banner at height
            // 42 gives natW = 430, so the repeatable middle is 430 - 262 - 60 = 108 px.
            float natW = tex.width * Height / tex.height;
            float midSrc = natW - LeftCap - RightCap;
            float midDst = r.width - LeftCap - RightCap;
            // When either the texture or the strip has no room for a middle band, the whole
            // texture is stretched instead.
            if (midSrc <= 1f || midDst <= 0f)
            {
                GUI.DrawTexture(r, tex);
                return;
            }
            // Cap boundaries in texture u: 262 / 430 ≈ 0.609 and 370 / 430 ≈ 0.860 for the
            // procedural banner.
            float uCapL = LeftCap / natW;
            float uCapR = (natW - RightCap) / natW;
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, LeftCap, r.height), tex,
                new Rect(0, 0, uCapL, 1));
            GUI.DrawTextureWithTexCoords(new Rect(r.xMax - RightCap, r.y, RightCap, r.height), tex,
                new Rect(uCapR, 0, 1 - uCapR, 1));
            // The band is repeated a whole number of times and stretched to fit. A 700 px strip
            // gives midDst = 378 and 378 / 108 = 3.5, which Mathf.RoundToInt rounds to 4, so each
            // copy is 94.5 px wide.
            int reps = Mathf.Max(1, Mathf.RoundToInt(midDst / midSrc));
            float step = midDst / reps;
            for (int i = 0; i < reps; i++)
                GUI.DrawTextureWithTexCoords(new Rect(r.x + LeftCap + i * step, r.y, step + 0.5f, r.height),
                    tex, new Rect(uCapL, 0, uCapR - uCapL, 1));
        }

        /// <summary>
        /// Draws the framed portrait and returns its rect, so callers can place the name column
        /// beside it. The side is the strip height minus 8, for example 34 px at 42.
        /// </summary>
        private static Rect Thumbnail(Rect panel, int faction, Texture pic)
        {
            var white = Texture2D.whiteTexture;
            float side = Height - 8;
            var r = new Rect(panel.x + 4, panel.y + 4, side, side);

            GUI.color = TeamColor(faction);
            GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), white); // the frame
            GUI.color = new Color(0.10f, 0.12f, 0.16f);                                    // the well
            GUI.DrawTexture(r, white);
            GUI.color = Color.white;
            if (pic != null)
                GUI.DrawTexture(r, pic, ScaleMode.ScaleAndCrop);

            // The owner's player number on a tag in their colour.
            if (faction >= 0)
            {
                // The tag sits in the portrait's bottom-left corner and reads "P" plus the faction
                // number plus one, so faction 0 shows "P1".
                var tr = new Rect(r.x, r.yMax - 13f, 22f, 13f);   // bottom-left
                GUI.color = Players.ColorOf(faction);
                GUI.DrawTexture(tr, white);
                GUI.color = Color.white;
                if (tagStyle == null)
                    tagStyle = new GUIStyle(GUI.skin.label) {
                        fontSize = 9, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                        padding = new RectOffset(0, 0, 0, 0) };
                // Black on light colours, white on dark ones.
                var bg = Players.ColorOf(faction);
                // Weighted brightness of the tag colour, with a 0.55 threshold. Yellow (1, 1, 0)
                // scores 0.89 and gets black text; blue (0, 0, 1) scores 0.11 and gets white.
                tagStyle.normal.textColor = bg.r * 0.30f + bg.g * 0.59f + bg.b * 0.11f > 0.55f
                    ? Color.black : Color.white;
                GUI.Label(tr, $"P{faction + 1}", tagStyle);
            }
            return r;
        }
        /// <summary>
        /// Built on first use inside Thumbnail, separately from Ensure.
        /// </summary>
        private static GUIStyle tagStyle;

        /// <summary>The classic panel for a selected building.</summary>
        private static void DrawBuilding(Rect panel, Building b)
        {
            // Shares the unit layout: portrait, name and health bar in the first column, work in
            // the second.
            Rect t = Thumbnail(panel, b.faction, UnitPortraits.Get(b));
            float tx = t.xMax + 8;
            const float nameW = 170f;

            GUI.Label(new Rect(tx, panel.y + 1, nameW, 15), b.DisplayName, nameStyle);

            float hp = b.health / (float)Mathf.Max(1, b.maxHealth);
            Bar(new Rect(tx, panel.y + 17, nameW, 11), hp, HealthColor(hp),
                $"{b.health} / {b.maxHealth}");

            var barracks = b as Barracks;
            ManaPool pool = ManaPool.For(b.faction);
            // Same status rules as the scaled layout, except that an unfinished building always
            // reads "Under construction"; fading is shown in the right column instead.
            string health = b.IsComplete
                ? (b.IsBeingRepaired ? "Being repaired"
                   : b.NeedsRepair ? "Damaged - builders can repair it"
                   : (barracks == null
                      ? (b is ManaExtractor m && pool != null
                         ? $"Yields +{m.RegenFor(pool):0.##} mana/s, +{m.CapacityFor(pool):0} storage"
                         : "")
                      : $"Queue {barracks.Queue.Count} / {barracks.maxQueue}"))
                : "Under construction";
            // Placed at y + 29, where a unit's mana bar would be, in the smaller caption style.
            GUI.Label(new Rect(tx, panel.y + 29, nameW + 40, 12), health, smallCaptionStyle);

            float rx = tx + nameW + 14;                       // second column
            float rw = Mathf.Min(panel.xMax - rx - 8, MaxRightColumn);

            // Unfinished buildings show construction progress and stop there, even for a barracks
            // with a queue.
            if (!b.IsComplete)
            {
                GUI.Label(new Rect(rx, panel.y + 2, rw, 14),
                    b.IsDecaying ? "Construction (fading)" : "Construction", captionStyle);
                Bar(new Rect(rx, panel.y + 17, rw, 11), b.Progress01,
                    b.IsDecaying ? FadeFill : BuildFill, $"{b.Progress01:P0}");
                return;
            }
            // A finished building other than a barracks has nothing in progress, so the right
            // column stays blank.
            if (barracks == null)
                return;                                       // nothing being asked of it

            if (barracks.Queue.Count == 0)
            {
                GUI.Label(new Rect(rx, panel.y + 2, rw, 14), "Training", captionStyle);
                Bar(new Rect(rx, panel.y + 17, rw, 11), 0, TrainFill, "Idle", dim: true);
                return;
            }

            string kind = barracks.Queue[0];
            // Efficiency is shown only while the faction's pool is stalled.
            string eff = pool != null && pool.Stalled
                ? $"  ({pool.Efficiency:P0} speed)" : "";
            // A Monarch in the queue is a revival - 'Reviving', not 'Training'.
            string verb = UnitCatalog.RoleOf(kind) == UnitType.Monarch ? "Reviving" : "Training";
            GUI.Label(new Rect(rx, panel.y + 2, rw + 40, 14),
                $"{verb} {UnitCatalog.DisplayName(kind)}" + eff, captionStyle);
            Bar(new Rect(rx, panel.y + 17, rw, 11), barracks.TrainProgress01, TrainFill,
                $"{barracks.TrainProgress01:P0}");

            if (barracks.Queue.Count > 1)
            {
                // Who is waiting behind, not just how many.
                var list = new System.Text.StringBuilder("Next: ");
                // The classic layout has room for four waiting names. A queue of 7 lists items 1
                // to 4, then "+2".
                for (int i = 1; i < barracks.Queue.Count && i < 5; i++)
                {
                    if (i > 1) list.Append(", ");
                    list.Append(UnitCatalog.DisplayName(barracks.Queue[i]));
                }
                if (barracks.Queue.Count > 5)
                    list.Append($" +{barracks.Queue.Count - 5}");
                GUI.Label(new Rect(rx, panel.y + 29, rw + 40, 12), list.ToString(),
                    smallCaptionStyle);
            }
        }

        // ---- Procedural banner ----------------------------------------------------

        /// <summary>Fallback banner when no art is found: a gold-rimmed plate
        /// with chamfered top corners, a marbled and cross-hatched field, an
        /// embossed shield, studs along the bottom edge, and a gold divider
        /// with a gem in the race's accent colour.</summary>
        public static Texture2D ProceduralBanner(Race race)
        {
            // Built at twice the classic strip's size (430 x 42), so each pixel is halved into
            // panelX and panelY, and every constant below is in classic-panel units.
            const int W = 860, H = 84;
            var px = new Color32[W * H];
            const float gap = 12f;                            // chamfer size of the top corners
            Color gold = new Color(0.86f, 0.68f, 0.32f);
            Color box = new Color(0.03f, 0.02f, 0.015f);

            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // v counts rows from the end opposite to y. The rim, studs and chamfers are
                    // all measured from v = 0.
                    float v = H - 1 - y;                      // v=0 bottom (GUI y counts down)
                    float legL = x;
                    float legR = W - 1 - x;
                    // Multiplying by 0.7071 (about 1/√2) turns x + v - 12 into the perpendicular
                    // distance from the diagonal chamfer line. At x = 0, v = 0 it is -8.5, so that
                    // corner is cut away.
                    float foldL = (legL + v - gap) * 0.7071f;
                    float foldR = (legR + v - gap) * 0.7071f;
                    // Distance to the nearest border: left, right, the v = 0 edge, or a chamfer.
                    // The v = H - 1 edge is not included, so the rim runs along three sides only.
                    float dEdge = Mathf.Min(Mathf.Min(legL, legR), Mathf.Min(v, Mathf.Min(foldL, foldR)));
                    if (dEdge < 0f)
                    {
                        px[y * W + x] = new Color32(0, 0, 0, 0);   // off the plate: transparent
                        continue;
                    }
                    float panelX = x / 2f;                     // the art is drawn at half scale
                    float panelY = v / 2f;
                    float depth = dEdge / 2f;
                    // Position along the nearest border, used to thicken the rim near corners. A
                    // chamfer counts as 0, so its rim is always the thickest.
                    float along = dEdge == v ? Mathf.Min(panelX, Width - panelX)
                        : (dEdge == legL || dEdge == legR ? panelY : 0f);
                    // The rim is 2.8 wide when 18 or more units from a corner and grows to 4.6 at
                    // 13 or less.
                    float rim = 2.8f + 1.8f * Mathf.Clamp01((18f - along) / 5f);

                    Color outc;
                    // Layers from the border inward: a 0.6-wide dark line, the gold rim, a second
                    // 0.6-wide dark line, then the field.
                    if (depth < 0.6f)
                        outc = box;                           // outer dark line
                    else if (depth < rim)
                    {
                        // The gold rim, rounded across its width.
                        float t = (depth - 0.6f) / (rim - 0.6f);
                        // The sine across the rim gives a rounded bevel, and the second factor
                        // dims its inner side. At t = 0.5 the shade is 0.62 + 0.6 × 0.9 = 1.16.
                        float shade = 0.62f + 0.6f * Mathf.Sin(t * Mathf.PI) * (1.1f - 0.4f * t);
                        if (dEdge == foldL || dEdge == foldR)
                            shade *= 1.12f;
                        outc = gold * shade;
                    }
                    else if (depth < rim + 0.6f)
                        outc = box;                           // inner dark line
                    else
                    {
                        // Three noise layers whose weights sum to 1 keep jit near 0 to 1, blending
                        // between a dark and a lighter brown.
                        float jit = Mathf.PerlinNoise(panelX * 0.070f + 11f, panelY * 0.25f) * 0.55f
                                  + Mathf.PerlinNoise(panelX * 0.400f, panelY * 0.40f + 5f) * 0.20f
                                  + Mathf.PerlinNoise(panelX * 0.015f + 3f, panelY * 1.60f) * 0.25f;
                        outc = Color.Lerp(new Color(0.055f, 0.045f, 0.04f), new Color(0.19f, 0.135f, 0.09f), jit);
                        // Two diagonal hatch grids, 12 units apart. Pixels within 0.7 of a line
                        // are darkened, and the next 0.6 band is lightened, which makes each line
                        // look grooved.
                        float dg = Mathf.Repeat(panelX + panelY, 12f), db = Mathf.Repeat(panelX - panelY, 12f);
                        if (dg < 0.70f || db < 0.70f) outc *= 0.72f;
                        else if (dg < 1.30f || db < 1.30f) outc *= 1.12f;
                        // The field darkens near the rim: a factor of 0.55 at depth 3.4, rising to
                        // 1 at depth 10.4.
                        outc *= Mathf.Lerp(0.55f, 1.00f, Mathf.Clamp01((depth - 3.4f) / 7f));
                        outc *= Mathf.Lerp(0.80f, 1.00f, Mathf.Clamp01((ClassicHeight - panelY) / 8f));
                        if (depth < rim + 1.3f && dEdge == v)
                            outc = Color.Lerp(outc, gold, 0.18f);   // glint along the bottom rim
                        // The two-column divider: a rail with shade on its left.
                        float dPan = panelX - DividerX;
                        if (Mathf.Abs(dPan) < 1.3f && panelY > 9f)
                        {
                            // The rail fades in over panelY 9 to 13 and out over 35 to 40.
                            float railT = Mathf.Clamp01((panelY - 9f) / 4f) * Mathf.Clamp01((40f - panelY) / 5f);
                            // Left of the rail is a shadow, its centre is darkest, and its right
                            // side is tinted gold.
                            Color behind = dPan < -0.4f ? outc * 0.45f : (dPan < 0.5f ? outc * 0.25f : Color.Lerp(outc, gold, 0.35f));
                            outc = Color.Lerp(outc, behind, railT);
                        }
                        // The shield is embossed first and the cross second, so the cross is cut
                        // into the already darkened shield face.
                        outc = Emboss(outc, gold, panelX, panelY, false);   // the shield
                        outc = Emboss(outc, gold, panelX, panelY, true);    // the cross on it
                    }
                    outc.a = 1f;
                    // Four gold knobs: two near the corners of the v = 0 edge and two on the side
                    // borders at panelY 19.
                    Knob(ref outc, gold, box, panelX, panelY, 19f, 2.4f);
                    Knob(ref outc, gold, box, panelX, panelY, 411f, 2.4f);
                    Knob(ref outc, gold, box, panelX, panelY, 2.4f, 19f);
                    Knob(ref outc, gold, box, panelX, panelY, 427.6f, 19f);
                    // A row of studs along the bottom edge, every 36 px, clear of the divider.
                    if (panelY < 4f)
                    {
                        // Snaps to the nearest stud centre, at 8 + 36k. With the divider at 226,
                        // the centre at 224 is dropped for being too close, and those below 30 or
                        // above 400 are dropped too, leaving nine studs.
                        float cx = Mathf.Round((panelX - 8f) / 36f) * 36f + 8f;
                        if (cx > 30f && cx < 400f && Mathf.Abs(cx - DividerX) > 20f)
                        {
                            float rr = Mathf.Sqrt((panelX - cx) * (panelX - cx) + (panelY - 1.7f) * (panelY - 1.7f));
                            if (rr < 1.3f)
                                outc = rr < 0.9f ? gold * (1.4f - 0.4f * rr) : box;
                        }
                    }
                    // Tapering gold wings either side of the divider's gem.
                    float fromDivider = Mathf.Abs(panelX - DividerX);
                    // The wings are 1.6 half-thick at 5 units from the divider and taper to
                    // nothing at 13.
                    if (fromDivider > 5f && fromDivider < 13f)
                    {
                        float half = 1.6f * (1f - (fromDivider - 5f) / 8f);
                        float dv = Mathf.Abs(panelY - 3f);
                        if (dv < half + 0.5f)
                            outc = dv < half ? gold * (1.15f - 0.15f * dv) : box;
                    }
                    // The gem at the foot of the divider, in the race's accent colour.
                    float diamond = fromDivider + Mathf.Abs(panelY - 3.5f) * 1.1f;
                    if (diamond < 6.2f)
                    {
                        if (diamond > 5.5f) outc = box;
                        else if (diamond > 4.1f) outc = gold * (1.20f - 0.1f * (panelY - 3.5f));
                        else
                        {
                            float ex = panelX - DividerX + 1.2f, ey = panelY - 2.3f;
                            // A small highlight, 1.5 units in radius, offset from the gem's
                            // centre.
                            float pr = Mathf.Clamp01(1f - Mathf.Sqrt(ex * ex + ey * ey) / 1.5f);
                            Color accent = Races.Accent(race);
                            outc = Color.Lerp(accent * 0.40f, Color.Lerp(accent, Color.white, 0.25f),
                                1f - diamond / 4.1f);
                            outc = Color.Lerp(outc, Color.white, pr * 0.85f);   // highlight
                        }
                    }
                    outc.a = 1f;
                    px[y * W + x] = (Color32)outc;
                }
            }

            var tex2 = new Texture2D(W, H, TextureFormat.RGBA32, false);
            // Clamp wrapping keeps bilinear filtering at the texture's borders from sampling the
            // opposite edge when DrawBanner draws the caps and band by texture coordinates.
            tex2.wrapMode = TextureWrapMode.Clamp;
            tex2.filterMode = FilterMode.Bilinear;
            tex2.name = "InfoPanelBanner (procedural)";
            tex2.SetPixels32(px);
            // Applied without mipmaps, and the pixel data stays readable.
            tex2.Apply(false, false);
            return tex2;
        }

        private const float ShieldTop = 8f;
        private static float ShieldX { get { return 396f; } }

        /// <summary>
        /// The shield is centred at panelX 396 and spans panelY 8 to 35. It is 20 wide for its
        /// first 12 units, then tapers to a point. At v0 = 19.5 the half-width is about 10 × (1 -
        /// 0.5^1.6) ≈ 6.7.
        /// </summary>
        private static bool InShield(float u, float v, bool crossOnly)
        {
            float du = Mathf.Abs(u - ShieldX);
            float v0 = v - ShieldTop;
            if (v0 < 0f || v0 > 27f)
                return false;
            bool inside = v0 < 12f ? du < 10f
                : du < 10f * (1f - Mathf.Pow((v0 - 12f) / 15f, 1.6f));
            if (!crossOnly || !inside)
                return inside;
            // The cross is tested only inside the shield. It has a 2.6-wide vertical bar over v0 3
            // to 23 and a bar 13 wide at v0 = 10.
            return (du < 1.3f && v0 > 3f && v0 < 23f)          // vertical bar
                || (Mathf.Abs(v0 - 10f) < 1.3f && du < 6.5f);  // cross bar
        }

        /// <summary>
        /// Bevels a shape by sampling 0.8 units diagonally each way. If the sample toward lower u
        /// and v is outside, the pixel is a lit facet; if the sample the other way is outside, it
        /// is a shaded facet. The shield's interior is darkened to 0.82, while the cross's interior
        /// is left as it is.
        /// </summary>
        private static Color Emboss(Color c, Color gold, float u, float v, bool cross)
        {
            if (!InShield(u, v, cross))
                return c;
            if (!InShield(u - 0.8f, v - 0.8f, cross))
                return Color.Lerp(c, gold, 0.35f);             // lit facet
            if (!InShield(u + 0.8f, v + 0.8f, cross))
                return c * 0.4f;                               // shaded facet
            else if (cross)
                return c;
            return c * 0.82f;                                  // shield face
        }

        private static void Knob(ref Color c, Color gold, Color edge, float u, float v, float ku, float kv)
        {
            // A knob of radius 2.3: the outer band from 1.7 is edge colour, and inside it the gold
            // brightens toward the centre and toward lower v.
            float rr = Mathf.Sqrt((u - ku) * (u - ku) + (v - kv) * (v - kv));
            if (rr < 2.3f) c = rr > 1.7f ? edge
                : gold * (1.25f - 0.30f * rr - 0.12f * (v - kv));
        }

        /// <summary>
        /// Draws a framed bar: a black frame 1 px larger, the dark back, then the fill clamped to 0
        /// to 1. A fill of zero or less draws no fill, which is how the idle bars are made.
        /// </summary>
        private static void Bar(Rect r, float fill, Color c, string text, bool dim = false)
        {
            var white = Texture2D.whiteTexture;
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.DrawTexture(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), white);
            GUI.color = BarBack;
            GUI.DrawTexture(r, white);
            if (fill > 0f)
            {
                GUI.color = c;
                GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fill), r.height), white);
            }
            GUI.color = Color.white;
            // Text with a one-pixel shadow.
            barTextStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, barTextStyle);
            barTextStyle.normal.textColor = dim ? new Color(0.6f, 0.63f, 0.68f) : Color.white;
            GUI.Label(r, text, barTextStyle);
        }

        /// <summary>
        /// Green above two thirds, yellow above one third, red otherwise. Exactly 2/3 is yellow,
        /// and 0.2 is red.
        /// </summary>
        private static Color HealthColor(float hp)
        {
            if (hp > 2f / 3f) return new Color(0.3f, 0.85f, 0.3f);
            if (hp > 1f / 3f) return new Color(0.95f, 0.85f, 0.2f);
            return new Color(0.9f, 0.25f, 0.2f);
        }

        private static Color TeamColor(int faction)
        {
            return Players.ColorOf(faction);
        }

        /// <summary>
        /// Runs its body only once, using nameStyle as the marker. GUI.skin is available only
        /// during a GUI pass, so this must be called from OnGUI.
        /// </summary>
        private static void Ensure()
        {
            if (nameStyle != null)
                return;
            nameStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 12, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0) };
            nameStyle.normal.textColor = new Color(1f, 0.9f, 0.6f);
            barTextStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 9, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
            captionStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 11, clipping = TextClipping.Overflow, padding = new RectOffset(0, 0, 0, 0) };
            captionStyle.normal.textColor = new Color(0.85f, 0.88f, 0.92f);
            smallCaptionStyle = new GUIStyle(captionStyle) { fontSize = 9 };
            smallCaptionStyle.normal.textColor = new Color(0.7f, 0.74f, 0.8f);
            emptyStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 12, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleCenter };
            emptyStyle.normal.textColor = new Color(0.55f, 0.58f, 0.62f);
        }
    }
}
