using System.Collections.Generic;
using UnityEngine;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Police;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.Utils;

namespace K9_Patrol.Source.Managers
{
    /// <summary>
    /// Kept across scenes by Core. About once a second it refreshes the player cache (host and
    /// client alike) and, on the host only, frees the slots of units whose officer is gone or dead
    /// and pairs officers on foot patrol with a new unit, up to UnitCount.
    /// </summary>
    public sealed class K9Manager : MonoBehaviour
    {
        private const float TICK_INTERVAL = 1f;

        /// <summary>The game's players, destroyed ones dropped.</summary>
        internal static readonly List<Player> PlayerCache = new List<Player>();

        private static readonly List<K9UnitController> _units = new List<K9UnitController>();
        private float _nextTickAt;

        internal static bool IsOfficerInStation(PoliceOfficer officer)
            => officer != null && officer.CurrentBuilding is ScheduleOne.Map.PoliceStation;

        private void Update()
        {
            if (Time.time < _nextTickAt) return;
            _nextTickAt = Time.time + TICK_INTERVAL;

            PlayerCache.Clear();
            foreach (Player p in Player.PlayerList)
                if (p != null) PlayerCache.Add(p);

            // A client builds no units: K9NetSync builds its dogs from the host's messages.
            if (!K9Net.IsServer()) return;

            // A unit that ended destroyed itself; one whose officer is gone or dead is destroyed
            // here, and its OnDestroy despawns it and its dog.
            _units.RemoveAll(u => u == null);
            foreach (K9UnitController unit in _units.ToArray())
            {
                PoliceOfficer o = unit.Officer;
                if (o == null || o.Health == null || o.Health.IsDead)
                {
                    _units.Remove(unit);
                    Destroy(unit.gameObject);
                }
            }

            foreach (PoliceOfficer officer in PoliceOfficer.Officers)
            {
                if (_units.Count >= K9Config.MaxUnitCount) break;
                if (officer == null || officer.Health == null || officer.Health.IsDead) continue;
                if (officer.FootPatrolBehaviour == null || !officer.FootPatrolBehaviour.Active) continue;
                if (_units.Exists(u => u.Officer == officer)) continue;

                var go = new GameObject("K9Unit");
                K9UnitController unit = go.AddComponent<K9UnitController>();
                unit.Initialize(officer);
                _units.Add(unit);
                K9NetSync.ServerSpawn(officer);
                Logger.Debug($"K9 unit created for officer {officer.name} ({_units.Count}/{K9Config.MaxUnitCount}).");
            }

            foreach (K9UnitController unit in _units) K9NetSync.ServerEnsureRegistered(unit.Officer);
        }
    }
}
