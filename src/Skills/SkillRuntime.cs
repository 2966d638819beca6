/*
 * A singleton, created on first use, that runs coroutines for static callers and deals burn damage
 * to buildings. BurnBuilding keeps one entry per building. Update deals that damage every half
 * second and drops an entry once its building is gone or dead or the burn has run out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TAKSuccessor.Buildings;
using TAKSuccessor.Units;

namespace TAKSuccessor.Skills
{
    // Coroutine host, and damage over time for burning buildings.
    public class SkillRuntime : MonoBehaviour
    {
        private class Burn
        {
            public Building b;
            public float perSec, until;
            /// <summary>
            /// Fractional damage carried between ticks, so small per-second rates are not lost to
            /// rounding.
            /// </summary>
            public float carry;
            public float tick;
            public Unit src;                            // credit for the kill
        }
        private readonly List<Burn> burns = new List<Burn>();
        private static SkillRuntime instance;
        static SkillRuntime Instance
        {
            get
            {
                if (instance == null)
                    instance = new GameObject("SkillRuntime").AddComponent<SkillRuntime>();
                return instance;
            }
        }

        public static Coroutine Run(IEnumerator routine) => Instance.StartCoroutine(routine);

        public static void BurnBuilding(Building b, float perSec, float secs, Unit src)
        {
            if (b == null || perSec <= 0 || secs <= 0) return;
            var list = Instance.burns;
            Burn e = list.Find(k => k.b == b);
            if (e == null) list.Add(e = new Burn { b = b });
            // A burn still running keeps the stronger rate, while an expired one takes the new
            // rate outright. The end time only ever moves later.
            e.perSec = Time.time < e.until ? Mathf.Max(e.perSec, perSec) : perSec;
            e.until = Mathf.Max(e.until, Time.time + secs);
            e.src = src;
        }

        void Update()
        {
            for (int i = burns.Count - 1; i >= 0; i--)
            {
                var e = burns[i];
                if (e.b == null || !e.b.IsAlive || Time.time >= e.until) { burns.RemoveAt(i); continue; }
                e.tick += Time.deltaTime;
                while (e.tick >= 0.5f)
                {
                    e.tick -= 0.5f;
                    // Each tick adds half the per-second rate and deals the whole part: at 3 per
                    // second the ticks deal 1, then 2.
                    e.carry += e.perSec * 0.5f; int d = Mathf.FloorToInt(e.carry);
                    e.carry -= d;
                    if (d > 0 && e.b != null && e.b.IsAlive) e.b.TakeDamage(d, e.src != null && e.src.IsAlive ? e.src : null);
                }
            }
        }
    }
}
