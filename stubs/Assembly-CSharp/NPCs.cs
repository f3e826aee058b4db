// Stand-in for the game's NPCs: NPC with health, movement (walks to SetDestination's point at its speed
// controller's speed), awareness with a vision cone, responses, and the building it is in.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ScheduleOne.Map
{
    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName = "Building";
    }

    public class PoliceStation : NPCEnterableBuilding { }
}

namespace ScheduleOne.Vision
{
    public class VisionCone : MonoBehaviour
    {
        public Transform VisionOrigin;
        public LayerMask VisibilityBlockingLayers;
    }
}

namespace ScheduleOne.NPCs.Responses
{
    public class NPCResponses : MonoBehaviour
    {
        public virtual void ImpactReceived(ScheduleOne.Combat.Impact impact)
        {
            Debug.Log($"{name} received a {impact.ImpactType} impact ({impact.ImpactDamage:0.#} damage).");
        }
    }
}

namespace ScheduleOne.NPCs
{
    public class NPCHealth : MonoBehaviour
    {
        public bool IsDead { get; set; }
    }

    public class NPCAwareness : MonoBehaviour
    {
        public ScheduleOne.Vision.VisionCone VisionCone;
    }

    public class SpeedControl
    {
        public enum EType { Absolute = 1 }
        public string id;
        public float speed;
        public int priority;
    }

    public class NPCSpeedController
    {
        private readonly List<SpeedControl> _controls = new List<SpeedControl>();
        public float DefaultSpeed = 1f;
        public string OwnerName = "NPC";

        public float MoveSpeed
        {
            get
            {
                SpeedControl top = null;
                foreach (SpeedControl c in _controls) if (top == null || c.priority > top.priority) top = c;
                return top == null ? DefaultSpeed : top.speed;
            }
        }

        public void AddSpeedControl(string id, float speed, int priority, SpeedControl.EType type)
        {
            _controls.RemoveAll(c => c.id == id);
            _controls.Add(new SpeedControl { id = id, speed = speed, priority = priority });
            Debug.Log($"{OwnerName} speed control '{id}' added: {type} {speed:0.##} (priority {priority}), moving at {MoveSpeed:0.##} m/s.");
        }

        public void RemoveSpeedControl(string id)
        {
            if (_controls.RemoveAll(c => c.id == id) > 0) Debug.Log($"{OwnerName} speed control '{id}' removed, moving at {MoveSpeed:0.##} m/s.");
        }
    }

    public class NPCMovement : MonoBehaviour
    {
        public float DefaultWalkSpeed = 1.5f;
        public NPCSpeedController SpeedController = new NPCSpeedController();
        public bool CanMove = true;
        public bool HasDestination { get; private set; }
        public Vector3 Destination { get; private set; }

        /// <summary>
        /// This stub sets a straight-line goal flattened to y = 0 and always returns true. The
        /// game's NPCMovement paths its NPCs over the NavMesh.
        /// </summary>
        public bool SetDestination(Vector3 position)
        {
            Destination = new Vector3(position.x, 0f, position.z);
            HasDestination = true;
            return true;
        }

        public void Stop() => HasDestination = false;

        public bool GetClosestReachablePoint(Vector3 target, out Vector3 point)
        {
            bool ok = NavMesh.SamplePosition(target, out NavMeshHit hit, 10f, NavMesh.AllAreas);
            point = ok ? hit.position : Vector3.zero;
            return ok;
        }

        private void Update()
        {
            SpeedController.DefaultSpeed = DefaultWalkSpeed;
            SpeedController.OwnerName = name;
            if (!HasDestination || !CanMove) return;
            Vector3 to = Destination - transform.position; to.y = 0f;
            float step = SpeedController.MoveSpeed * Time.deltaTime;
            if (to.magnitude <= step) { transform.position = Destination; HasDestination = false; return; }
            transform.position += to.normalized * step;
            transform.rotation = Quaternion.LookRotation(to);
        }
    }

    public class NPC : FishNet.Object.NetworkBehaviour
    {
        public Guid GUID;
        public NPCHealth Health;
        public NPCMovement Movement;
        public NPCAwareness Awareness;
        public Responses.NPCResponses Responses;
        public ScheduleOne.Map.NPCEnterableBuilding CurrentBuilding { get; private set; }

        public void EnterBuilding(ScheduleOne.Map.NPCEnterableBuilding building) { CurrentBuilding = building; Movement?.Stop(); }
        public void ExitBuilding() => CurrentBuilding = null;
    }
}
