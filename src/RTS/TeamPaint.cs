using UnityEngine;
using TAKSuccessor.Units;
using TAKSuccessor.Buildings;

namespace TAKSuccessor.RTS {
    // Retints team-coloured surfaces to a player's allegiance colour.
    //
    // Materials whose name starts with "TAK_" get a complete finished team texture from
    // Resources (TAKTeamHD for larger base maps, TAKTeam otherwise) instead of a tint.
    // Other team materials, and the parts a prefab declares, get a multiply tint on their
    // base colour.
    public static class TeamPaint {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

        // Cache per source material and colour, so a material already retinted for
        // another player is repainted (never double-tinted), while a mesh whose materials are
        // shared between players' instances gets a distinct copy each.
        private static readonly System.Collections.Generic.Dictionary<(Material, int), Material>
            tinted = new();
        // Reverse map: a tinted copy back to its original, so repainting starts from the
        // original instead of stacking copies.
        private static readonly System.Collections.Generic.Dictionary<Material, Material>
            original = new();
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D>
            teamTextures = new();

        public static bool IsTeamMaterial(Material m) {
            if (m == null) return false;
            string n = m.name;
            // This is a name-only test. Any material whose name starts with "Team", or contains
            // "M_Team" or "Team_", counts as team paint.
            return n.StartsWith("Team") || n.Contains("M_Team") || n.Contains("Team_");
        }

        // Paint every marked team material on `go` with `faction`'s colour, and (re)place
        // or remove a player marker. SAFE TO CALL WHENEVER: idempotent per player, and the
        // marker couples to "something was actually painted", so calling it before the
        // visuals exist simply marks nothing, and a later call once they do will.
        public static void Apply(GameObject go, int faction) {
            // Factions outside 0 to 7 are ignored without painting or touching the marker.
            if (go == null || faction < 0 || faction >= Players.MaxPlayers) return;
            Unit unit = go.GetComponent<Unit>();
            Building building = unit == null ? go.GetComponent<Building>() : null;
            // A thin per-prefab declaration, like `parts`: which objects are the real
            // allegiance colour, so the marker counts those, not some other painted bit.
            string[] colorParts = unit != null ? unit.teamColorParts
                : building != null ? building.teamColorParts : null;
            PlayerMarkerMode mode = unit != null ? unit.playerMarker
                : building != null ? building.playerMarker : PlayerMarkerMode.Never;
            bool colored = Paint(go, faction, colorParts);
            // The marker is shown only when the object has a Unit or Building. It shows for
            // Always, or for Auto when nothing was coloured.
            if (unit != null || building != null)
                PlayerMarker.Show(unit != null ? (Component)unit : building, faction,
                    mode == PlayerMarkerMode.Always
                    || (mode == PlayerMarkerMode.Auto && !colored));
        }

        // A unit's team-coloured object names (e.g. "Boar"/"Tusks" on the boar, whose
        // variants differ per model), for painting a portrait to match the in-game unit.
        public static string[] PartsOf(Component owner) {
            return owner is Unit u ? u.teamColorParts
                : owner is Building b ? b.teamColorParts : null;
        }

        // Retint `go`'s team parts for `faction`; true when such a part was present.
        // Accepts Unit, Building, or a prefab + an explicit part list (the portraits).
        public static bool Paint(GameObject go, int faction, string[] parts) {
            if (go == null || faction < 0 || faction >= Players.MaxPlayers) return false;
            // A stored colour outside the palette is clamped to its nearest end instead of
            // indexing past it.
            int color = Mathf.Clamp(Players.Slot(faction).color,
                0, Players.Palette.Length - 1);
            bool painted = false;
            // Inactive children are included, so parts that are hidden now are already coloured
            // when they are shown.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) {
                // Only mesh and skinned mesh renderers are painted. Particle, line and sprite
                // renderers keep their materials.
                if (r is not MeshRenderer && r is not SkinnedMeshRenderer) continue;
                // Leave repaintable parts alone: the selection ring is a sibling recoloured in
                // place as a state indicator, and the player marker is a factory-owned sibling
                // pinned above the unit. Both already wear the right per-faction colour.
                if (r.name.Contains("SelectionRing") || IsMarker(r.transform)) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++) {
                    Material src = mats[i];
                    if (src == null) continue;
                    // The shared materials may still hold a copy tinted by an earlier call:
                    // map back to the original, so copies never stack.
                    Material before = original.TryGetValue(src, out Material orig) && orig != null
                        ? orig : src;
                    // A complete finished texture already carries the exact design paint. Do NOT
                    // multiply it again by the neutral mask, and do NOT replace it with a flat colour.
                    Texture2D team = TakTeamTexture(before, color);
                    if (team != null) {
                        painted = true;
                        var framed = Framed(before, team, color);
                        // Materials are only reassigned when the copy differs, so repainting with
                        // the same colour leaves the renderer untouched.
                        if (framed != src) { mats[i] = framed; changed = true; }
                        continue;
                    }
                    // Parts are tested against the original's name, not the copy's, so a copy
                    // renamed with a colour suffix still matches on repaint.
                    if (!IsTeamMaterial(before) && !IsPart(before, parts)) continue;
                    painted = true;
                    Material m = Tinted(before, color);
                    if (m != src) { mats[i] = m; changed = true; }
                }
                // Writing sharedMaterials back once per renderer keeps every slot change in one
                // assignment. Changing an element of the returned array alone does not affect the
                // renderer.
                if (changed) r.sharedMaterials = mats;
            }
            return painted;
        }

        private static bool IsPart(Material m, string[] parts) {
            if (parts == null || parts.Length == 0) return false;
            // Unity appends " (Instance)" to material copies, so it is removed before comparing
            // with the declared names.
            string n = m.name.Replace(" (Instance)", "");
            foreach (string part in parts)
                if (!string.IsNullOrEmpty(part) && part == n) return true;
            return false;
        }

        private static bool IsMarker(Transform t) {
            // The check walks up through the parents, so any child under a "PlayerMarker" object
            // is skipped as well.
            for (; t != null; t = t.parent)
                if (t.name == "PlayerMarker") return true;
            return false;
        }
        // -------------------------------------------------------- Complete finished TAK team paint

        private static Texture2D TakTeamTexture(Material m, int color) {
            string n = m.name.Replace(" (Instance)", "");
            if (!n.StartsWith("TAK_")) return null;
            // The token joins the name after "TAK_" in lower case with the colour's frame as two
            // digits. For "TAK_Hull" and frame 3 it is "hull_03".
            string token = n.Substring(4).ToLowerInvariant() + "_" + Players.TakFrame(color).ToString("00");
            var tex = m.HasProperty(BaseMapId) ? m.GetTexture(BaseMapId) : m.mainTexture;
            string full;
            // Larger base maps look for a finished texture in the HD palette first, and fall
            // back to the regular finished palette.
            if (tex != null && tex.width > 64) {
                full = "TAKTeamHD/" + token;
                if (!teamTextures.TryGetValue(full, out var fullFinal)) {
                    // Misses are cached as null too, so a texture that is absent is looked up in
                    // Resources only once per path.
                    fullFinal = Resources.Load<Texture2D>(full); teamTextures[full] = fullFinal;
                }
                if (fullFinal != null) return fullFinal;
            }
            string finalName = "TAKTeam/" + token;
            if (!teamTextures.TryGetValue(finalName, out var final)) {
                final = Resources.Load<Texture2D>(finalName); teamTextures[finalName] = final;
            }
            return final;
        }

        private static Material Framed(Material src, Texture2D tex, int color) {
            // The cache is keyed by the original material and colour index, so every object of one
            // player shares a single framed copy per source material. A copy that was destroyed
            // reads as null and is rebuilt.
            if (tinted.TryGetValue((src, color), out var existing) && existing != null) return existing;
            var m = new Material(src) { name = src.name + " (" + Players.Palette[color].name + ")" };
            m.mainTexture = tex;
            if (m.HasProperty(BaseMapId)) m.SetTexture(BaseMapId, tex);
            tinted[(src, color)] = m;
            original[m] = src;
            return m;
        }
        private static Material Tinted(Material src, int color) {
            if (tinted.TryGetValue((src, color), out var existing) && existing != null)
                return existing;
            var m = new Material(src) { name = src.name + " (" + Players.Palette[color].name + ")" };
            var tint = Players.Palette[color].color;
            if (m.HasProperty(BaseColorId)) m.SetColor(BaseColorId, tint);
            if (m.HasProperty(ColorId)) m.SetColor(ColorId, tint);
            tinted[(src, color)] = m;
            original[m] = src;
            return m;
        }


        // Repaint every live object through the public Apply path. Applying the same value
        // returns the cached texture/material instance, so this is not repaint-prone.
        public static void RepaintAll() {
            foreach (var u in Unit.All) if (u) Apply(u.gameObject, u.faction);
            foreach (var b in Building.AllBuildings)
                if (b) Apply(b.gameObject, b.faction);
            // Cached portraits were painted with the old colours, so they are dropped to be
            // rebuilt.
            UnitPortraits.Forget();
        }
    }

}
