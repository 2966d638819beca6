using System.Collections.Generic;
using TAKSuccessor.Units;

namespace TAKSuccessor.Buildings
{
    /// <summary>
    /// Second-tier training building for siege: the Siege Workshop produces
    /// Catapults only. Needs a Barracks already built by the same faction.
    /// </summary>
    public class SiegeWorkshop : Barracks
    {
        public static readonly List<SiegeWorkshop> AllWorkshops = new List<SiegeWorkshop>();

        public override string BaseName => "Siege Workshop";
        public override int BaseTier => 2;
        public override string BaseTrainingKey => "SiegeWorkshop";

        protected override void Awake()
        {
            // Any setting other than exactly one Catapult is replaced before base.Awake runs, so
            // the workshop can train only Catapults.
            if (trainable == null || trainable.Length != 1 || trainable[0] != UnitType.Catapult)
                trainable = new[] { UnitType.Catapult };
            base.Awake();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Added after the Barracks registration, so a workshop is also counted among the
            // Barracks lists.
            AllWorkshops.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            AllWorkshops.Remove(this);
        }
    }
}
