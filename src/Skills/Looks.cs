/*
 * Plain serializable data for ring looks: a RingLook holds a list of RingArt sprite sheets along
 * with counts and timings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TAKSuccessor.Skills
{
    // Sprite-sheet art for ring looks.
    [Serializable]
    public class RingArt
    {
        public int frames;
        public string file = "";
        public int columns = 1;
        public int rows = 1;
        public float fps = 15f;
        [Tooltip("Size of each sprite in metres.")]
        public float size = 1f;
    }

    [Serializable]
    public class RingLook
    {
        public List<RingArt> art = new List<RingArt>();
        public int count = 3;
        public float delay = 0.2f;
        public float duration = 1.2f;
        public int sprites = 24;

        /// <summary>
        /// A null list and an empty list both read as unset.
        /// </summary>
        public bool IsSet => art != null && art.Count > 0;
    }
}
