// Stand-in for the game's police: PoliceOfficer, the foot patrol (walks a route of waypoints out of a
// police station and back in) and the body search (Active for a few seconds, then ItemsFound when the
// player carries anything not Legal in the hotbar or carried storage, else Clear).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using ScheduleOne.Core.Items.Framework;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Police;

namespace ScheduleOne.Police
{
    public class FootPatrolRoute
    {
        public ScheduleOne.Map.PoliceStation Station;
        public List<Vector3> Waypoints = new List<Vector3>();
    }

    public class PoliceOfficer : ScheduleOne.NPCs.NPC
    {
        public static readonly List<PoliceOfficer> Officers = new List<PoliceOfficer>();

        public ScheduleOne.NPCs.Behaviour.BodySearchBehaviour BodySearchBehaviour;
        public ScheduleOne.NPCs.Behaviour.FootPatrolBehaviour FootPatrolBehaviour;

        private void Awake() => Officers.Add(this);
        private void OnDestroy() => Officers.Remove(this);

        public void BeginBodySearch_Networked(string playerCode)
        {
            foreach (Player p in Player.PlayerList)
                if (p != null && p.PlayerCode == playerCode) { BodySearchBehaviour?.Begin(p); return; }
        }
    }
}

namespace ScheduleOne.NPCs.Behaviour
{
    public class FootPatrolBehaviour : MonoBehaviour
    {
        public bool Active { get; private set; }
        public FootPatrolRoute Route;
        private int _next;

        private PoliceOfficer Officer => GetComponent<PoliceOfficer>();

        public void Begin(FootPatrolRoute route)
        {
            Route = route;
            _next = 0;
            Active = true;
            Officer.ExitBuilding();
            Officer.Movement.SetDestination(route.Waypoints[0]);
            Debug.Log($"{name} started a foot patrol ({route.Waypoints.Count} waypoints).");
        }

        private void Update()
        {
            if (!Active) return;
            PoliceOfficer o = Officer;
            if (o.BodySearchBehaviour != null && o.BodySearchBehaviour.Active) { o.Movement.Stop(); return; }
            Vector3 wp = Route.Waypoints[_next];
            Vector3 d = wp - transform.position; d.y = 0f;
            if (d.magnitude < 0.2f)
            {
                if (++_next >= Route.Waypoints.Count)
                {
                    Active = false;
                    o.EnterBuilding(Route.Station);
                    Debug.Log($"{name} finished its foot patrol and entered {Route.Station.BuildingName}.");
                    return;
                }
                o.Movement.SetDestination(Route.Waypoints[_next]);
            }
            else if (!o.Movement.HasDestination) o.Movement.SetDestination(wp);
        }
    }

    public class BodySearchBehaviour : MonoBehaviour
    {
        public const float SearchDuration = 4f;

        public bool Active { get; private set; }
        public UnityEvent onSearchComplete_ItemsFound = new UnityEvent();
        public UnityEvent onSearchComplete_Clear = new UnityEvent();
        private Player _target;
        private float _endAt;

        public void Begin(Player target)
        {
            if (Active || target == null) return;
            _target = target;
            target.CrimeData.BodySearchPending = true;
            _endAt = Time.time + SearchDuration;
            Active = true;
            Debug.Log($"{name} is body-searching {_target.PlayerCode}.");
        }

        private void Update()
        {
            if (_target == null) { Active = false; return; }
            if (Time.time < _endAt) return;
            bool found = CarriesIllegal(_target);
            Debug.Log($"{name} finished body-searching {_target.PlayerCode}: {(found ? "items found" : "clear")}.");
            _target.CrimeData.BodySearchPending = false;
            _target = null;
            (found ? onSearchComplete_ItemsFound : onSearchComplete_Clear).Invoke();
            Active = false;
        }

        private static bool CarriesIllegal(Player p)
        {
            var slots = new List<ItemSlot>();
            if (p == Player.Local && PlayerSingleton<ScheduleOne.PlayerScripts.PlayerInventory>.Instance != null)
                slots.AddRange(PlayerSingleton<ScheduleOne.PlayerScripts.PlayerInventory>.Instance.hotbarSlots);
            foreach (var s in p.GetComponentsInChildren<ScheduleOne.Storage.StorageEntity>(true)) slots.AddRange(s.ItemSlots);
            foreach (ItemSlot slot in slots)
                if (slot?.ItemInstance?.Definition != null && slot.ItemInstance.Definition.legalStatus != ELegalStatus.Legal) return true;
            return false;
        }
    }
}
