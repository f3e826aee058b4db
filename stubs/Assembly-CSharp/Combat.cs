// Stand-in for the game's combat: PhysicsDamageable (ReceiveImpact is a real method Harmony can patch),
// Impact and the CombatManager's layer masks.
using System.Runtime.CompilerServices;
using UnityEngine;
using ScheduleOne.PlayerScripts;

namespace ScheduleOne.Combat
{
    public enum EImpactType { Punch = 0 }

    public class Impact
    {
        public EImpactType ImpactType;
        public float ImpactDamage;
        public float ImpactForce;
        public Vector3 HitPoint;
        public Player Attacker;

        public Impact(EImpactType type, float damage, float force, Player attacker)
        {
            ImpactType = type; ImpactDamage = damage; ImpactForce = force; Attacker = attacker;
        }

        public bool IsPlayerImpact(out Player player)
        {
            player = Attacker;
            return Attacker != null;
        }
    }

    public class PhysicsDamageable : MonoBehaviour
    {
        public float ForceMultiplier = 1f;
        public Rigidbody Rb => GetComponent<Rigidbody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ReceiveImpact(Impact impact) { }
    }

    public class CombatManager : MonoBehaviour
    {
        public LayerMask MeleeLayerMask;
        public LayerMask RangedWeaponLayerMask;
    }
}
