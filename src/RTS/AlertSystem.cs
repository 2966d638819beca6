using TAKSuccessor.Buildings;
using TAKSuccessor.Units;
using UnityEngine;

namespace TAKSuccessor.RTS
{
    /// <summary>
    /// Tells the local player when an enemy hits their units or buildings: a line on screen and a
    /// ping on the minimap where it happens. The Monarch has an alert of his own. Each kind of alert
    /// waits <see cref="Cooldown"/> seconds before it sounds again, so a long fight is one alert.
    /// SelectionManager adds it; the network start sets localFaction to the seat.
    /// </summary>
    public class AlertSystem : MonoBehaviour
    {
        public int localFaction;

        /// <summary>Seconds before the same kind of alert shows again.</summary>
        const float Cooldown = 10f;

        static readonly Color AlertColor = new Color(1f, 0.2f, 0.2f, 0.95f);
        /// <summary>Next time each kind may show: units, buildings, the Monarch.</summary>
        readonly float[] next = new float[3];

        void OnEnable()
        {
            Unit.AnyDamaged += OnUnitDamaged;
            Building.AnyDamaged += OnBuildingDamaged;
        }

        void OnDisable()
        {
            Unit.AnyDamaged -= OnUnitDamaged;
            Building.AnyDamaged -= OnBuildingDamaged;
        }

        void OnUnitDamaged(Unit victim, Unit attacker)
        {
            if (victim == null) return;
            bool monarch = victim.unitType == UnitType.Monarch;
            Raise(victim.faction, attacker, victim.transform.position, monarch ? 2 : 0,
                monarch ? $"{victim.DisplayName} is under attack!" : "Your units are under attack");
        }

        void OnBuildingDamaged(Building victim, Unit attacker)
        {
            if (victim != null) Raise(victim.faction, attacker, victim.transform.position, 1, "Your base is under attack");
        }

        /// <summary>Shows the alert when an enemy hit one of ours and this kind is not cooling down.</summary>
        void Raise(int faction, Unit attacker, Vector3 at, int kind, string text)
        {
            if (faction != localFaction || attacker == null || !Players.AreEnemies(attacker.faction, faction)) return;
            if (Time.time < next[kind]) return;
            next[kind] = Time.time + Cooldown;
            ScreenMessage.Show(text);
            Minimap.Ping(at, AlertColor);
        }
    }
}
