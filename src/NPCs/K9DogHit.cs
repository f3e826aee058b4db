using MelonLoader;
using UnityEngine;
using HarmonyLib;

using ScheduleOne.Combat;
using ScheduleOne.DevUtilities;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Responses;
using ScheduleOne.PlayerScripts;

namespace K9_Patrol.Source.NPCs
{
    /// <summary>
    /// Makes the police dog hittable: gives it a PhysicsDamageable and a trigger box on the
    /// NPCTrigger layer, and routes PhysicsDamageable.ReceiveImpact on the dog to K9NPC.OnHit.
    /// </summary>
    internal static class K9DogHit
    {
        private const string HitLayerName = "NPCTrigger";

        // Padding applied to the MEASURED body to get the box collider.
        // The box is deliberately a touch LARGER than the body: 1.1 grows
        // each axis ~10%.
        private const float Padding = 1.1f;
        /// <summary>
        /// Lower bound on the scaled measured size per axis; a measurement below it on any axis is
        /// treated as a failed measure and the fallback box is used instead.
        /// </summary>
        private static readonly Vector3 MinSize = new Vector3(0.15f, 0.15f, 0.30f);
        // A defective measurement must not get a damage box larger than the body.
        private static readonly Vector3 MaxSize = new Vector3(2.0f, 2.0f, 3.0f);
        /// <summary>
        /// Used when TryMeasure fails, in the dog's local units, same as a measured box.
        /// </summary>
        private static readonly Vector3 FallbackSize = new Vector3(0.38610002f, 0.88000005f, 1.1572001f);
        private static readonly Vector3 FallbackCentre = new Vector3(0f, 0.4f, 0.097f);

        /// <summary>
        /// _patched and _patchFailed together make Install a one-shot: after success or any failure
        /// it never tries again.
        /// </summary>
        private static bool _patched;
        private static bool _patchFailed;
        /// <summary>
        /// Set before the check runs; reset only when the CombatManager is not yet available, so
        /// the check retries on the next Attach.
        /// </summary>
        private static bool _masksChecked;

        /// <summary>Patches ReceiveImpact once; missing API degrades the dog's hit-ability, never anything else.</summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // A failed attempt is not retried, so a missing API costs one warning, not one per
            // call.
            if (_patched || _patchFailed) return;

            try
            {
                if (harmony == null)
                {
                    Logger.Warning(
                        "K9DogHit: no Harmony instance; the dog will not be hittable.");
                    _patchFailed = true;
                    return;
                }

                System.Reflection.MethodInfo target =
                    AccessTools.Method(typeof(PhysicsDamageable), "ReceiveImpact");
                if (target == null)
                {
                    Logger.Warning(
                        "K9DogHit: PhysicsDamageable.ReceiveImpact not found - the game's"
                        + " combat API has moved. The dog will not be hittable.");
                    _patchFailed = true;
                    return;
                }

                System.Reflection.MethodInfo post =
                    AccessTools.Method(typeof(K9DogHit), nameof(ReceiveImpactPostfix));
                // A postfix runs after the game's own ReceiveImpact, so the normal damage handling
                // always happens first and the dog only reacts to it.
                harmony.Patch(target, postfix: new HarmonyMethod(post));
                _patched = true;
                Logger.Msg("K9DogHit: patched PhysicsDamageable.ReceiveImpact - the dog"
                           + " is hittable.");
            }
            catch (System.Exception ex)
            {
                _patchFailed = true;
                Logger.Error("K9DogHit: could not patch PhysicsDamageable.ReceiveImpact ("
                             + ex.Message + "). The dog will not be hittable; everything"
                             + " else is unaffected.");
            }
        }

        /// <summary>
        /// Gives the dog a damageable + a trigger collider on the NPCTrigger
        /// layer, sized to its measured body. Never throws.
        /// </summary>
        internal static void Attach(GameObject dog)
        {
            if (dog == null) return;

            try
            {
                int hitLayer = LayerMask.NameToLayer(HitLayerName);
                if (hitLayer < 0)
                {
                    Logger.Warning("K9DogHit: no '" + HitLayerName
                                   + "' layer in this build of the game; the dog will not"
                                   + " be hittable.");
                    return;
                }

                // The damageable. ForceMultiplier = 0 so a hit applies no force
                // to the dog.
                PhysicsDamageable damageable = dog.GetComponent<PhysicsDamageable>();
                // Reuses an existing damageable so a second Attach on the same dog does not stack
                // components.
                if (damageable == null) damageable = dog.AddComponent<PhysicsDamageable>();
                if (damageable == null)
                {
                    Logger.Warning("K9DogHit: could not attach PhysicsDamageable; the dog"
                                   + " will not be hittable.");
                    return;
                }
                // Zero force means a hit cannot push the dog even if a Rigidbody is present.
                damageable.ForceMultiplier = 0f;
                if (damageable.Rb != null)
                    Logger.Warning("K9DogHit: the dog has a Rigidbody, so PhysicsDamageable picked it up."
                                   + " ForceMultiplier is 0 so a hit still cannot launch it, but the"
                                   + " prefab has changed.");

                // A TRIGGER box, no Rigidbody.
                BoxCollider box = dog.GetComponent<BoxCollider>();
                // An existing BoxCollider on the prefab is reused and overwritten with the
                // measured box rather than adding a second one.
                if (box == null) box = dog.AddComponent<BoxCollider>();
                if (box == null)
                {
                    Logger.Warning("K9DogHit: could not attach a BoxCollider; the dog"
                                   + " will not be hittable.");
                    return;
                }

                Vector3 center, size;
                if (!TryMeasure(dog.transform, out center, out size))
                {
                    center = FallbackCentre;
                    size = FallbackSize;
                    Logger.Debug("K9DogHit: could not measure the dog; using the fallback hitbox.");
                }

                box.center = center;
                box.size = size;
                // A trigger so the box can be hit without physically blocking the officer, players
                // or the NavMeshAgent.
                box.isTrigger = true;

                // Layer last, after the colliders.
                dog.layer = hitLayer;

                Logger.Debug("K9DogHit: hitbox on '" + dog.name + "' layer=" + HitLayerName
                             + string.Format(" centre={0} size={1} (local units, root scale {2:0.00}).",
                                 center, size, dog.transform.localScale.x));

                // Only after a successful attach, because the masks only matter once a dog is
                // actually on the hit layer.
                CheckCombatMasksOnce(hitLayer);
            }
            catch (System.Exception ex)
            {
                Logger.Warning("K9DogHit.Attach failed (" + ex.Message
                               + "); the dog will not be hittable.");
            }
        }

        // --------------------------------------------------------------------
        // Combat mask sanity
        // --------------------------------------------------------------------

        // Read the CombatManager's MeleeLayerMask and RangedWeaponLayerMask
        // and say plainly whether the dog's layer is in them.
        // One-shot, and deliberately non-fatal: being absent means the dog
        // silently goes UN-hittable rather than the mod breaking.
        private static void CheckCombatMasksOnce(int layer)
        {
            if (_masksChecked) return;
            _masksChecked = true;

            try
            {
                if (!NetworkSingleton<CombatManager>.InstanceExists) { _masksChecked = false; return; }
                CombatManager cm = NetworkSingleton<CombatManager>.Instance;
                if (cm == null) { _masksChecked = false; return; }

                // Layer index to mask bit; e.g. layer 9 gives 1 << 9 = 512, tested against each
                // LayerMask value.
                int bit = 1 << layer;
                bool melee = (cm.MeleeLayerMask.value & bit) != 0;
                bool ranged = (cm.RangedWeaponLayerMask.value & bit) != 0;

                if (melee && ranged)
                    Logger.Debug("K9DogHit: '" + HitLayerName + "' (layer " + layer + ") is in"
                                 + " both combat masks - punches, melee weapons and gunfire all reach the dog.");
                else
                    Logger.Warning("K9DogHit: '" + HitLayerName + "' (layer " + layer + ") is NOT in "
                                   + (melee ? "" : "MeleeLayerMask") + (melee || ranged ? "" : " and ")
                                   + (ranged ? "" : "RangedWeaponLayerMask")
                                   + ". The dog will not be hittable by those, and the"
                                   + " assumption this mod makes about the game's own NPC"
                                   + " hit layer no longer holds.");
            }
            catch (System.Exception ex)
            {
                Logger.Debug("K9DogHit: could not read the combat layer masks (" + ex.Message + ").");
            }
        }


        // Measure the body: the largest renderer's LOCAL-space mesh bounds,
        // mapped through its own transform into the ROOT's local space.
        // Returns false for a mesh-free rig or an implausible size, so the
        // caller keeps the fallback.
        private static bool TryMeasure(Transform root, out Vector3 centre, out Vector3 size)
        {
            centre = Vector3.zero;
            size = Vector3.zero;

            // true includes inactive children, so a renderer disabled in the prefab still counts.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return false;

            // Measure the biggest renderer only, not the union of every renderer.
            bool found = false;
            float bestVolume = 0f;
            foreach (Renderer r in renderers)
            {
                if (r == null) { continue; }
                Mesh mesh = null;
                SkinnedMeshRenderer sk = K9_Patrol.Source.Utils.K9Cast.AsSkinnedMesh(r);
                if (sk != null) mesh = sk.sharedMesh;
                else
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }
                if (mesh == null) { continue; }

                Bounds b = mesh.bounds;
                Vector3 ex = b.extents;
                // Start inverted so the first corner sets both min and max.
                Vector3 lmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 lmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                // The three low bits of i pick -extent or +extent per axis, giving all 8 corners
                // of the local bounds box.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center
                        + new Vector3((i & 1) == 0 ? -ex.x : ex.x,
                                      (i & 2) == 0 ? -ex.y : ex.y,
                                      (i & 4) == 0 ? -ex.z : ex.z);

                    // Renderer space -> world -> ROOT space, so the result is
                    // independent of the dog's own world scale and position.
                    Vector3 p = root.InverseTransformPoint(r.transform.TransformPoint(corner));

                    lmin = Vector3.Min(lmin, p);
                    lmax = Vector3.Max(lmax, p);
                }

                Vector3 extent = lmax - lmin;
                float volume = extent.x * extent.y * extent.z;

                // Strictly greater, so on equal volumes the first renderer found wins; a
                // zero-volume mesh is never chosen.
                if (volume <= bestVolume) { continue; }
                bestVolume = volume;
                centre = (lmin + lmax) * 0.5f;
                size   = extent;
                found  = true;
            }

            if (!found) return false;

            // Padding applies to the root-local size, before the limit check, so the limits judge
            // the padded box.
            size *= Padding;

            // The size is in root-local units; scale it by the root once to check it against the limits.
            Vector3 scale = root.localScale;
            // Abs because a mirrored root has a negative scale; e.g. size.x 0.5 with scale.x -1.2
            // checks as 0.6.
            Vector3 worldSize = new Vector3(size.x * Mathf.Abs(scale.x),
                size.y * Mathf.Abs(scale.y), size.z * Mathf.Abs(scale.z));
            if (worldSize.x < MinSize.x || worldSize.y < MinSize.y || worldSize.z < MinSize.z) return false;
            if (worldSize.x > MaxSize.x || worldSize.y > MaxSize.y || worldSize.z > MaxSize.z) return false;
            return true;
        }


        // --------------------------------------------------------------------
        // The glue: PhysicsDamageable.ReceiveImpact -> K9NPC.OnHit
        // --------------------------------------------------------------------

        // Harmony POSTFIX on PhysicsDamageable.ReceiveImpact. A hit on any
        // damageable that is not a dog ends here having done nothing.
        private static void ReceiveImpactPostfix(PhysicsDamageable __instance, Impact impact)
        {
            try
            {
                // This postfix runs for every PhysicsDamageable in the game, so every exit before
                // OnHit must stay cheap and never throw into the game's impact code.
                if (__instance == null || impact == null) return;
                UnityEngine.GameObject go = __instance.gameObject;
                if (go == null) return;
                K9NPC dog = go.GetComponent<K9NPC>();
                if (dog == null) return;
                dog.OnHit(impact);
            }
            catch (System.Exception ex)
            {
                // Swallowed so an error in the dog's handling can never break the game's own
                // impact processing.
                Logger.Debug("K9DogHit postfix threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Hands the impact to the officer's own NPCResponses.ImpactReceived.
        /// Best effort: a missing Responses reference only means the hit is not reported.
        /// </summary>
        internal static void ForwardToOfficer(ScheduleOne.Police.PoliceOfficer officer, Impact impact)
        {
            if (officer == null || impact == null) return;

            NPCResponses responses;
            ScheduleOne.PlayerScripts.Player attacker;
            try
            {
                responses = officer.Responses;
                if (responses == null)
                {
                    Logger.Debug("K9DogHit: the handler has no NPCResponses; the hit was not reported.");
                    return;
                }
                // Reported as the officer's own impact, so the officer reacts as if hit directly.
                responses.ImpactReceived(impact);

                // The attacker lookup is only done when debug logging is on.
                if (K9Config.DebugLogging.Value)
                    Logger.Debug($"K9DogHit: forwarded a {impact.ImpactType} impact "
                                 + $"(dmg={impact.ImpactDamage:0.#} force={impact.ImpactForce:0.#}) to officer "
                                 + officer.name + "; attacker="
                                 + (impact.IsPlayerImpact(out attacker) && attacker != null ? attacker.PlayerCode : "not a player") + ".");
            }
            catch (System.Exception ex)
            {
                Logger.Warning("K9DogHit: forwarding the hit to the officer failed (" + ex.Message + ").");
            }
        }
    }
}
