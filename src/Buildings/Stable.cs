using System.Collections.Generic;
using TAKSuccessor.Units;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// Second-tier training building: the Stable produces Horsemen only.
    /// Needs a Barracks already built by the same faction.
    /// </summary>
    public class Stable : Barracks
    {
        public static readonly List<Stable> AllStables = new List<Stable>();

        public override string BaseName => "Stable";
        public override int BaseTier => 2;
        public override string BaseTrainingKey => "Stable";

        protected override void Awake()
        {
            // Any Inspector setting other than exactly one Horseman is replaced, and before
            // base.Awake so the Barracks setup sees only Horseman.
            if (trainable == null || trainable.Length != 1 || trainable[0] != UnitType.Horseman)
                trainable = new[] { UnitType.Horseman };
            base.Awake();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Added after base.OnEnable, so a Stable is in the Barracks registries as well as in
            // AllStables.
            AllStables.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            AllStables.Remove(this);
        }
    }
}
