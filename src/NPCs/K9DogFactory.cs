/*
 * Builds a police dog beside an officer: it checks that the asset bundle and prefab load, picks a
 * spawn point to the officer's right, instantiates and names the prefab, applies visual tweaks,
 * sets up a NavMeshAgent from K9DogTuning and finally attaches and initializes a K9NPC. Any
 * failure yields null, and the two missing-asset cases are reported only once per run.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;

using ScheduleOne.Police;

using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Utils;

namespace K9_Patrol.Source.NPCs
{
    internal static class K9DogFactory
    {
        /// <summary>
        /// Latched by WarnOnce, so repeated builds without a bundle or prefab log one error each
        /// rather than one per call.
        /// </summary>
        private static bool _bundleMissWarned;
        private static bool _prefabMissWarned;

        internal static K9NPC Build(PoliceOfficer officer, string dogName)
        {
            if (officer == null) return null;

            try
            {
                if (Core.bundle == null)
                {
                    WarnOnce(ref _bundleMissWarned, "K9DogFactory: the asset bundle is not loaded; no dog can be built.");
                    return null;
                }

                GameObject prefab = K9Assets.LoadPrefab();
                if (prefab == null)
                {
                    WarnOnce(ref _prefabMissWarned, "K9DogFactory: the dog prefab is missing from the bundle; no dog can be built.");
                    return null;
                }

                Vector3 desired = officer.transform.position + officer.transform.right * 0.9f;
                Vector3 spawnPos = desired;

                // Snaps to the nav mesh within 3 units; off the mesh the point is only lifted 0.5
                // units, so an officer standing at y=0 gets a dog spawned at y=0.5.
                if (NavMesh.SamplePosition(desired, out NavMeshHit hit, 3.0f, NavMesh.AllAreas))
                    spawnPos = hit.position;
                else
                    spawnPos.y += 0.5f;

                GameObject go = Object.Instantiate(prefab, spawnPos, officer.transform.rotation);
                go.name = dogName;

                K9UnitController.ApplyDogMaterialAndVisualTweaks(go);

                // NavMeshAgent is the mover.
                NavMeshAgent agent = go.GetComponent<NavMeshAgent>();
                if (agent == null) agent = go.AddComponent<NavMeshAgent>();
                // Speeds are read once here, so host tuning applied later does not reach dogs that
                // were already built.
                agent.speed = K9DogTuning.BaseSpeed;
                agent.acceleration = K9DogTuning.Acceleration;
                agent.angularSpeed = K9DogTuning.AngularSpeed;

                Animator animator = go.GetComponentInChildren<Animator>();

                K9NPC npc = go.AddComponent<K9NPC>();
                npc.Initialize(officer, agent, animator);

                return npc;
            }
            catch (System.Exception ex)
            {
                Logger.Error($"K9DogFactory.Build failed for officer '{officer.name}': {ex}");
                return null;
            }
        }

        private static void WarnOnce(ref bool flag, string message)
        {
            if (flag) return;
            flag = true;
            Logger.Error(message);
        }
    }
}
