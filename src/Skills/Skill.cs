/*
 * Serializable settings for how a skill or weapon looks. A LookSet groups five LookDef slots:
 * cast, projectile, impact, lasting and area. Each LookDef names a sprite sheet or other asset and
 * derives its frame count and cycle length from its grid and fps. A slot counts as set only when
 * its file name is non-empty, and the set counts when any slot is.
 */
using System;
using System.IO;
using UnityEngine;
using TAKSuccessor.Units;

namespace TAKSuccessor.Skills
{
    // Sprite placement for skill effects: a sheet in Assets/Resources/SkillLooks, frames left to right, top to
    // bottom. Per effect: Cast is played at the caster, and the rest are the projectile (missiles, zaps and
    // drops), where it goes off, the timed look on each unit it hit, and the area (tornado / aura).
    [Serializable]
    public class LookDef
    {
        [Tooltip("File name in Assets/Resources/SkillLooks (empty = the built-in look).")]
        public string file = "";
        [Tooltip("Sprite sheets: frames used (0 = every cell). Frames go left to right, top to bottom.")]
        public int frames;
        [Tooltip("Sprite sheets: frames across and down the image.")]
        public int columns = 1;
        [Tooltip("Sprite sheets: frames across and down the image.")]
        public int rows = 1;
        [Tooltip("Sprite sheets: frames per second.")]
        public float fps = 24f;
        [Tooltip("Sprite sheets: size in metres. Prefabs and models: scale (1 = as made).")]
        public float size = 1f;
        public LookFacing facing;
        public LookBlend blend;
        [Tooltip("Coloured by the skill's / weapon's tint.")]
        public bool useTint = true;
        [Tooltip("Keep playing while it lasts (a trail, flames on a burning unit, an aura). Off = plays once.")]
        public bool loop;
        [Tooltip("Seconds it stays when it plays once (0 = as long as its animation / particles take).")]
        public float lasts;
        [Tooltip("Metres above the ground / the unit's centre.")]
        public float height;
        [Tooltip("Sprite sheets: 1 = one image; more = several flipbooks spread out (a burst, or a stream while it lasts).")]
        public int copies = 1;

        public bool IsSet => !String.IsNullOrEmpty(file);
        /// <summary>
        /// Zero or negative columns or rows count as 1, so the grid always has at least one cell; 4
        /// columns by 0 rows gives 4.
        /// </summary>
        public int TotalCells => Mathf.Max(1, columns) * Mathf.Max(1, rows);
        /// <summary>
        /// Zero or negative frames means every cell, and more frames than cells is capped: frames
        /// 30 on a 4 by 4 sheet gives 16.
        /// </summary>
        public int FrameCount => frames <= 0 ? TotalCells : Mathf.Min(frames, TotalCells);
        /// <summary>
        /// Seconds for one pass through the frames, with fps floored at 1: 16 frames at 24 fps take
        /// about 0.67 s, and at fps 0 they take 16 s.
        /// </summary>
        public float Cycle => FrameCount / Mathf.Max(1f, fps);
    }

    [Serializable]
    public class LookSet
    {
        [Tooltip("Skills: on the caster while it casts. Weapons: as the shot leaves / the blow is swung.")]
        public LookDef cast = new LookDef();
        [Tooltip("What flies (bolt, seeking missile, drop from the sky; a weapon's arrow, bolt or boulder). Replaces the built-in one.")]
        public LookDef projectile = new LookDef();
        [Tooltip("Where it goes off / hits. Replaces the built-in burst.")]
        public LookDef impact = new LookDef();
        [Tooltip("On each unit it touches, while its longest timed effect lasts (flames on a burning unit).")]
        public LookDef lasting = new LookDef();
        [Tooltip("Skills: the moving area (tornado) or around a unit with the aura. Replaces the built-in one.")]
        public LookDef area = new LookDef();

        public bool Any => cast.IsSet || projectile.IsSet || impact.IsSet || lasting.IsSet || area.IsSet;
    }
}
