/*
 * Pairs a police officer with a spawned dog NPC and, on the server, scans cached players for
 * contraband scent, chases the nearest one in range and requests a networked body search once
 * close enough. Initialize builds the dog and arms a short setup timer. Update then finalizes
 * setup, ends the unit when a patrolling officer returns to a station, and drives detection,
 * pursuit and search completion. TryDetectAndAct, MaintainPursuit and HandleSearchComplete share
 * the pursuit and search fields, and ClearPursuit resets them all. State changes go to clients
 * through K9NetSync, and non-server instances only turn the dog toward a searched player.
 */
using System;
using System.Collections.Generic;
using ScheduleOne.NPCs;
using ScheduleOne.PlayerScripts;
using ScheduleOne.NPCs.Behaviour;
using ScheduleOne.Police;
using ScheduleOne.Vision;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using K9_Patrol.Source.Networking;
using UnityEngine;
using UnityEngine.Events;
namespace K9_Patrol.Source.Controllers
{
    public sealed class K9UnitController : MonoBehaviour
    {
        public PoliceOfficer Officer { get; private set; }
        public GameObject Dog { get; private set; }
        public K9NPC K9DogNPC { get; private set; }
        /// <summary>
        /// Stays false until FinalizeSetup runs. Until then Update only counts down the setup
        /// timer.
        /// </summary>
        private bool _ready = false;
        /// <summary>
        /// Player being chased. While it is non-null, TryDetectAndAct does not scan for a new
        /// target.
        /// </summary>
        internal Player _pursuitTarget;
        /// <summary>
        /// Set only when MaintainPursuit requests a body search, and cleared with the rest of the
        /// pursuit in ClearPursuit.
        /// </summary>
        private Player _currentSearchTarget;
        private float _detectionTick = 0f;
        private float _setupTimer = 0f;
        private float _stationCheckTick = 0f;
        private const float STATION_CHECK_INTERVAL = 0.5f;  
        /// <summary>
        /// Becomes true once the officer has been outside every station for MIN_PATROL_ARM seconds
        /// in one unbroken stretch. After that, any return to a station ends the unit.
        /// </summary>
        private bool _officerHasLeftStation = false;        
        /// <summary>
        /// Time the current outside stretch began, or -1 while the officer is inside a station.
        /// </summary>
        private float _outsideSince = -1f;                  
        private float _spawnedAt = 0f;                      
        /// <summary>
        /// If patrol has not been armed this many seconds after spawn and the officer is in a
        /// station, the unit is released.
        /// </summary>
        private const float STATION_EXIT_GRACE = 45f;       
        private const float MIN_PATROL_ARM = 10f;           
        /// <summary>
        /// Static and keyed by player instance ID, so every unit shares it. It holds when a search
        /// on that player was last requested or finished, and SearchCooldown is measured from that
        /// time.
        /// </summary>
        private static readonly Dictionary<int, float> _lastSearchAt = new Dictionary<int, float>();
        private bool _isSearchListenerActive = false;
        /// <summary>
        /// Set once BodySearchBehaviour.Active has been seen true. After that, Active going false
        /// means the search has ended.
        /// </summary>
        private bool _searchObservedActive = false;
        private float _searchBeganAt = 0f;                  
        /// <summary>
        /// If Active never turns true within this many seconds of _searchBeganAt, the search is
        /// concluded anyway.
        /// </summary>
        private const float SEARCH_ACTIVATION_TIMEOUT = 20f;
        /// <summary>
        /// The delegates are kept so that the same instances can be passed to RemoveListener later.
        /// </summary>
        private UnityAction _onItemsFound;
        private UnityAction _onClear;
        private enum SearchOutcome { Unknown, Clear, ItemsFound }
        /// <summary>
        /// Only logged by HandleSearchComplete and then reset. It does not change what the unit
        /// does.
        /// </summary>
        private SearchOutcome _searchOutcome = SearchOutcome.Unknown;
        /// <summary>
        /// Ensures the dog's alert fires once per pursuit. ClearPursuit resets it.
        /// </summary>
        private bool _alertAnnounced = false;
        private float BodySearchStartDistance => K9Config.BodySearchStartDistance.Value;
        /// <summary>
        /// Ensures the pursuit speed control is added once and removed only after it was applied.
        /// </summary>
        private bool _speedBoostApplied = false;
        internal const string PURSUIT_SPEED_CONTROL_ID = "k9pursuit";
        private const int PURSUIT_SPEED_PRIORITY = 3;
        /// <summary>
        /// The last state and time sent by NetState, used to drop quick repeats.
        /// </summary>
        private K9NetSync.K9NetState _lastNetState = K9NetSync.K9NetState.Following;
        private float _lastNetStateTime = 0f;
        private float _lastBeginSearchTime = 0f;
        /// <summary>
        /// Minimum gap between two body-search requests from this unit.
        /// </summary>
        private const float MIN_SEARCH_BEGIN_INTERVAL = 0.5f;
        private const string HarnessObjectName = "K9Harness";
        /// <summary>
        /// Multiplier applied to the sniff radius when line of sight is blocked. For example, an 8
        /// m effective radius becomes 2.8 m.
        /// </summary>
        private const float OCCLUDED_SNIFF_FACTOR = 0.35f;
        /// <summary>
        /// Effective radius at which the current target was detected. MaintainPursuit releases the
        /// target beyond this times PURSUIT_RELEASE_HYSTERESIS.
        /// </summary>
        private float _pursuitAcquireRadius = 10f;
        private static bool IsServer() => K9Net.IsServer();
        /// <summary>
        /// Runs on the server only. A repeat of the last state within 0.25 s is dropped unless
        /// force is set, which keeps calls made every frame (such as Investigating) from flooding
        /// the network.
        /// </summary>
        private void NetState(K9NetSync.K9NetState s, Player target = null, bool force = false)
        {
            if (!IsServer()) return;
            if (!force && s == _lastNetState && Time.time - _lastNetStateTime < 0.25f) return;
            K9NetSync.ServerState(Officer, s, target);
            _lastNetState = s;
            _lastNetStateTime = Time.time;
        }
        /// <summary>
        /// Call once after the component is added. The dog is built at once, but FinalizeSetup runs
        /// from Update after the 0.25 s timer.
        /// </summary>
        public void Initialize(PoliceOfficer officer)
        {
            Officer = officer;
            name = $"K9_ofc_{officer.GetInstanceID()}";
            _spawnedAt = Time.time;                         
            CreateDogFromPrefab();

            _setupTimer = 0.25f;
        }

        void Update()
        {
            // Setup countdown. It runs until FinalizeSetup sets _ready.
            if (!_ready && _setupTimer > 0f)
            {
                _setupTimer -= Time.deltaTime;
                if (_setupTimer <= 0f)
                    FinalizeSetup();
            }

            if (!_ready || Officer == null) return;

            // Station membership is checked every 0.5 s rather than every frame.
            _stationCheckTick += Time.deltaTime;
            if (_stationCheckTick >= STATION_CHECK_INTERVAL)
            {
                _stationCheckTick = 0f;
                bool inStation = K9Manager.IsOfficerInStation(Officer);

                if (!inStation)
                {
                    if (_outsideSince < 0f) _outsideSince = Time.time;   
                    // Example: the officer leaves at t=100 and stays out, so patrol arms at the
                    // first check at or after t=110.
                    if (!_officerHasLeftStation && Time.time - _outsideSince >= MIN_PATROL_ARM)
                    {
                        _officerHasLeftStation = true;
                        Logger.Debug(
                            $"K9 unit for officer {Officer.GetInstanceID()} is on patrol " +
                            $"(officer has been out of a station for {MIN_PATROL_ARM:0}s).");
                    }
                }
                else
                {
                    // Patrol was armed, so a return to a station ends the unit. The despawn is
                    // broadcast before the object is destroyed, and OnDestroy then removes the
                    // dog.
                    if (_officerHasLeftStation)
                    {
                        _outsideSince = -1f;
                        float lived = Time.time - _spawnedAt;
                        if (lived < 15f)
                            Logger.Warning(
                                $"K9 unit for officer {Officer.GetInstanceID()} ended after only {lived:0.0}s, " +
                                $"despite the {MIN_PATROL_ARM:0}s patrol arm. Something other than a normal " +
                                $"patrol is moving this officer in and out of a station.");
                        else
                            Logger.Debug($"K9 unit for officer {Officer.GetInstanceID()} ended: officer returned to a station after {lived:0.0}s.");
                        if (IsServer()) K9NetSync.ServerDespawn(Officer);
                        Destroy(gameObject);
                        return;
                    }

                    // Going back inside resets the stretch, so the 10 s outside must be
                    // continuous.
                    _outsideSince = -1f;

                    // Counted from spawn, not from entering the station. For example, an officer
                    // who steps out for 5 s and is back inside at t=50 gets released, because
                    // patrol never armed.
                    if (Time.time - _spawnedAt > STATION_EXIT_GRACE)
                    {
                        _outsideSince = -1f;
                        Logger.Debug($"Officer {Officer.GetInstanceID()} never left a station in {STATION_EXIT_GRACE}s; releasing the K9 unit.");
                        if (IsServer()) K9NetSync.ServerDespawn(Officer);
                        Destroy(gameObject);
                        return;
                    }
                }
            }

            // Detection, pursuit and search tracking run only on the server.
            bool meServer = IsServer();
            if (meServer)
            {
                _detectionTick += Time.deltaTime;

                if (_detectionTick >= K9Config.RecheckInterval.Value)
                {
                    _detectionTick = 0f;
                    TryDetectAndAct();
                }

                // The searched player reference has become null, so the search is concluded
                // instead of waiting on it.
                if (_isSearchListenerActive && _currentSearchTarget == null)
                {
                    Logger.Debug("The player being searched no longer exists (disconnected or despawned); concluding the search so the unit is not held on a target that cannot answer.");
                    HandleSearchComplete();
                }

                if (_pursuitTarget != null)
                {
                    MaintainPursuit();

                    // While the officer's body search runs, the officer and dog are turned toward
                    // the searched player every frame.
                    if (Officer != null && Officer.BodySearchBehaviour != null && Officer.BodySearchBehaviour.Active && _currentSearchTarget != null)
                    {
                        FaceOfficerTowardTarget(_currentSearchTarget);
                        FaceDogTowardTarget(_currentSearchTarget);
                    }

                    // Three cases: Active seen true marks the search as observed; Active later
                    // going false concludes it; Active never turning true within the timeout also
                    // concludes it.
                    if (_isSearchListenerActive && _currentSearchTarget != null)
                    {
                        if (IsBodySearchActive)
                            _searchObservedActive = true;
                        else if (_searchObservedActive)
                            HandleSearchComplete();
                        else if (Time.time - _searchBeganAt > SEARCH_ACTIVATION_TIMEOUT)
                        {
                            Logger.Debug("Body search never became active; releasing target.");
                            HandleSearchComplete();
                        }
                    }
                }
            }
            else
            {
                // Clients only rotate the dog. Movement and state come from the server.
                if (Officer != null && Officer.BodySearchBehaviour != null && Officer.BodySearchBehaviour.Active && _currentSearchTarget != null)
                {
                    FaceDogTowardTarget(_currentSearchTarget);
                }
            }
        }

        private bool IsBodySearchActive
            => Officer != null && Officer.BodySearchBehaviour != null && Officer.BodySearchBehaviour.Active;

        /// <summary>
        /// Links the dog to its officer and marks the unit ready. The forced Following broadcast
        /// puts clients into a known starting state.
        /// </summary>
        internal void FinalizeSetup()
        {
            if (K9DogNPC != null)
                K9DogNPC._officer = Officer;
            _ready = true;
            if (IsServer()) NetState(K9NetSync.K9NetState.Following, null, true);
        }

        /// <summary>
        /// K9DogFactory.Build may return null. Dog is then null too, and OnDestroy has nothing to
        /// remove.
        /// </summary>
        private void CreateDogFromPrefab()
        {
            K9DogNPC = K9DogFactory.Build(Officer, $"K9_Dog_{Officer.GetInstanceID()}");
            Dog = K9DogNPC != null ? K9DogNPC.gameObject : null;
        }

        /// <summary>
        /// Static and best-effort, and any exception is swallowed. It does nothing unless the asset
        /// bundle is loaded and the textured material can be made. After that it scales the dog by
        /// 1.3. Renderers named K9Harness get a dark colour in every slot except slot 1, which gets
        /// a yellow face colour. All other renderers get the textured material.
        /// </summary>
        internal static void ApplyDogMaterialAndVisualTweaks(GameObject dogRoot)
        {
            try
            {
                if (dogRoot == null || Core.bundle == null) return;
                Texture2D albedo = K9Assets.LoadTexture(K9Assets.AlbedoTexture);
                Texture2D normal = K9Assets.LoadTexture(K9Assets.NormalTexture);
                Material mat = MakeMaterial(albedo, normal);
                if (mat == null) return;
                // Scaling happens only after the material succeeded, so a failed load leaves the
                // dog untouched.
                dogRoot.transform.localScale = Vector3.one * 1.3f;

                Material harnessMat = null;
                Material faceMat = null;

                foreach (Renderer r in dogRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.gameObject.name == HarnessObjectName)
                    {
                        // Both colour materials are created on the first harness renderer and
                        // shared by any later ones.
                        if (harnessMat == null)
                        {
                            harnessMat = MakeColourMaterial(new Color(0.10f, 0.10f, 0.12f), 0.35f);
                            faceMat = MakeColourMaterial(new Color(0.90f, 0.78f, 0.16f), 0.20f);
                        }

                        if (harnessMat == null)
                        {
                            continue;
                        }

                        // Unity's sharedMaterials getter returns a copy of the array, so the copy
                        // is edited and assigned back.
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                            mats[i] = i == 1 ? faceMat : harnessMat;
                        r.sharedMaterials = mats;
                    }
                    else r.sharedMaterial = mat;
                }
            }
            catch { }
        }
        /// <summary>
        /// Tries shaders in the order listed and returns null only if none is found. Each property
        /// is set only if the shader has it: URP Lit uses _BaseColor and _Smoothness, while
        /// Standard uses _Color and _Glossiness.
        /// </summary>
        private static Material MakeColourMaterial(Color colour, float smoothness)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Lit")
                     ?? Shader.Find("Standard")
                     ?? Shader.Find("Unlit/Color")
                     ?? Shader.Find("Diffuse");
            if (sh == null) return null;
            Material m = new Material(sh);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colour);
            if (m.HasProperty("_Color")) m.SetColor("_Color", colour);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            return m;
        }
        /// <summary>
        /// Same shader fallback as MakeColourMaterial. It also returns null when there is no albedo
        /// texture. The normal map and its _NORMALMAP keyword are added only when a normal texture
        /// exists.
        /// </summary>
        private static Material MakeMaterial(Texture2D albedo, Texture2D normal)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Lit")
                     ?? Shader.Find("Standard")
                     ?? Shader.Find("Unlit/Texture")
                     ?? Shader.Find("Diffuse");
            if (sh == null || albedo == null) return null;
            Material m = new Material(sh);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", albedo);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", albedo);
            if (normal && m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", normal); m.EnableKeyword("_NORMALMAP"); }
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
            return m;
        }

        /// <summary>
        /// -1 means not yet read. Once one officer's vision cone supplies the mask, it is cached
        /// for every unit.
        /// </summary>
        private static int _visionBlockingMask = -1;

        private static bool _visionMaskWarned = false;

        /// <summary>
        /// Casts a line from the vision cone origin (or 1.6 m above the officer) to 1 m above the
        /// player. Any collider on the blocking mask counts as occlusion, and triggers are ignored.
        /// A zero mask, missing data or an exception is treated as a clear line.
        /// </summary>
        private bool IsOccludedFrom(Player target)
        {
            try
            {
                if (target == null || target.transform == null || Officer == null) return false;

                int mask = VisionBlockingMask(Officer);
                if (mask == 0) return false; 

                Vector3 from;
                var cone = Officer.Awareness != null ? Officer.Awareness.VisionCone : null;
                if (cone != null && cone.VisionOrigin != null)
                    from = cone.VisionOrigin.position;
                else
                    from = Officer.transform.position + Vector3.up * 1.6f; 

                Vector3 to = target.transform.position + Vector3.up * 1.0f; 
                return Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore);
            }
            catch { return false; }
        }
        /// <summary>
        /// A failed read returns 0 without caching it, so later calls try again. The debug message
        /// about it is logged once per session.
        /// </summary>
        private static int VisionBlockingMask(PoliceOfficer officer)
        {
            if (_visionBlockingMask >= 0) return _visionBlockingMask;

            try
            {
                VisionCone cone = officer != null && officer.Awareness != null
                    ? officer.Awareness.VisionCone
                    : null;

                if (cone != null)
                {
                    _visionBlockingMask = cone.VisibilityBlockingLayers.value;
                    Logger.Debug(
                        $"K9 occlusion will cast against the game's own VisibilityBlockingLayers ({_visionBlockingMask}).");
                    return _visionBlockingMask;
                }
            }
            catch { }

            if (!_visionMaskWarned)
            {
                _visionMaskWarned = true;
                Logger.Debug(
                    "K9 could not read VisionCone.VisibilityBlockingLayers from an officer yet; " +
                    "occlusion is not reducing the sniff radius until it can.");
            }

            return 0;
        }
        /// <summary>
        /// Last in-range result and log time per player, shared by all units. It throttles
        /// detection logging.
        /// </summary>
        private static readonly Dictionary<int, (bool inRange, float t)> _lastDetectionLog = new Dictionary<int, (bool, float)>();
        private const float DETECTION_LOG_INTERVAL = 5f;

        /// <summary>
        /// Logs a player only when their in-range result changed or 5 s have passed since their
        /// last entry. The radius before occlusion is rebuilt by dividing effective by
        /// OCCLUDED_SNIFF_FACTOR.
        /// </summary>
        private void LogDetection(Player p, float distance, float factor, float effective, bool occluded, bool inRange)
        {
            if (!K9Config.DebugLogging.Value) return;
            try
            {
                int id = p.GetInstanceID();
                float now = Time.time;
                bool emit = true;
                if (_lastDetectionLog.TryGetValue(id, out var prev))
                    emit = prev.inRange != inRange || now - prev.t >= DETECTION_LOG_INTERVAL;
                if (!emit) return;
                _lastDetectionLog[id] = (inRange, now);

                float scent = K9ContrabandRegistry.ScentOf(p);
                Logger.Debug(
                    $"K9 detect [officer {Officer.name}] player={K9ContrabandRegistry.PlayerCodeOf(p)} " +
                    $"dist={distance:0.0}m scent={scent:0.###} -> x{factor:0.00} of SniffRadius " +
                    $"({K9Config.SniffRadius.Value:0.#}m) = {effective / (occluded ? OCCLUDED_SNIFF_FACTOR : 1f):0.0}m" +
                    (occluded ? $", OCCLUDED so x{OCCLUDED_SNIFF_FACTOR:0.00} = {effective:0.0}m" : ", clear line") +
                    $" => {(inRange ? "DETECTED" : "not detected")}");
            }
            catch { }
        }

        /// <summary>
        /// Skips the scan while the officer is dead or already busy. The scan radius is SniffRadius
        /// × max(1, ScentMaxRadiusMultiplier), and each player's own radius is SniffRadius × their
        /// scent factor, then ×0.35 if occluded. Example: radius 10 and multiplier 2 give a 20 m
        /// scan. A player at 12 m with factor 1.5 is in range at 15 m, but out of range at 5.25 m
        /// if occluded.
        /// </summary>
        private void TryDetectAndAct()
        {
            if (Officer == null || Officer.Health == null || Officer.Health.IsDead || _pursuitTarget != null || _currentSearchTarget != null) return;

            float radius = K9Config.SniffRadius.Value;

            float maxRadius = radius * Mathf.Max(1f, K9Config.ScentMaxRadiusMultiplier.Value);
            float scanSqr = maxRadius * maxRadius;

            float best = scanSqr;
            Player bestPlayer = null;
            float bestEffective = radius;      

            foreach (Player p in K9Manager.PlayerCache)
            {
                if (p == null || p.transform == null) continue;
                float sqr = (Officer.transform.position - p.transform.position).sqrMagnitude;
                // best shrinks to each accepted player's distance, so farther players are skipped
                // before the contraband check and the nearest in-range player wins.
                if (sqr > best) continue;

                if (!HasDrugsCached(p)) continue;

                float factor = K9ContrabandRegistry.SniffRadiusFactor(p);
                float effective = radius * factor;        

                bool occluded = IsOccludedFrom(p);
                if (occluded) effective *= OCCLUDED_SNIFF_FACTOR;

                bool inRange = sqr <= effective * effective;
                LogDetection(p, Mathf.Sqrt(sqr), factor, effective, occluded, inRange);

                if (!inRange) continue;

                best = sqr;
                bestPlayer = p;
                bestEffective = effective;
            }

            // No candidate, so any leftover pursuit speed boost is removed.
            if (bestPlayer == null)
            {
                SetTracking(false);
                return;
            }

            int targetId = bestPlayer.GetInstanceID();
            float timeNow = Time.time;
            // The chosen player is still on cooldown. The scan ends without trying the
            // next-nearest player.
            if (_lastSearchAt.TryGetValue(targetId, out var when) && (timeNow - when) < K9Config.SearchCooldown.Value) return;
            if (bestPlayer.CrimeData != null && bestPlayer.CrimeData.BodySearchPending) return;

            _pursuitTarget = bestPlayer;
            // The floor of 0.5 keeps the release distance from collapsing when the effective
            // radius is tiny.
            _pursuitAcquireRadius = Mathf.Max(0.5f, bestEffective);
            if (K9DogNPC != null)
            {
                K9DogNPC._pursuitTarget = _pursuitTarget;
                if (!_alertAnnounced)
                {
                    _alertAnnounced = true;
                    K9DogNPC.TriggerAlert();
                }
            }

            SetTracking(true);

            EnsureOfficerAgentAndSetDestination(bestPlayer.transform.position);
            NetState(K9NetSync.K9NetState.Tracking, _pursuitTarget, true);
        }

        /// <summary>
        /// Adds an absolute speed control at priority 3, equal to max(current MoveSpeed,
        /// DefaultWalkSpeed) × PursuitSpeedMultiplier. For example, 2.5 × 1.5 = 3.75. Multipliers
        /// of 1.001 or less add no control.
        /// </summary>
        private void SetTracking(bool tracking)
        {
            if (Officer == null || Officer.Movement == null) return;
            try
            {
                var speed = Officer.Movement.SpeedController;
                if (speed == null) return;
                if (tracking && !_speedBoostApplied)
                {
                    _speedBoostApplied = true;
                    float mult = K9Config.PursuitSpeedMultiplier.Value;
                    if (mult > 1.001f)
                    {
                        float baseSpeed = Mathf.Max(speed.MoveSpeed, Officer.Movement.DefaultWalkSpeed);
                        speed.AddSpeedControl(PURSUIT_SPEED_CONTROL_ID, baseSpeed * mult, PURSUIT_SPEED_PRIORITY, SpeedControl.EType.Absolute);
                    }
                }
                else if (!tracking && _speedBoostApplied)
                {
                    speed.RemoveSpeedControl(PURSUIT_SPEED_CONTROL_ID);
                    _speedBoostApplied = false;
                }
            }
            catch { }
        }
        /// <summary>
        /// Moves only if the officer can move. The destination snaps to the nearest reachable
        /// point, and a zero vector counts as no point found.
        /// </summary>
        private void EnsureOfficerAgentAndSetDestination(Vector3 pos)
        {
            try
            {
                if (Officer != null && Officer.Movement != null && Officer.Movement.CanMove)

                {
                    Vector3 dest;
                    if (Officer.Movement.GetClosestReachablePoint(pos, out dest) && dest != Vector3.zero)
                        Officer.Movement.SetDestination(dest);
                }
            }
            catch { }
        }
        /// <summary>
        /// Resets every pursuit and search field, removes the speed boost and listeners, and
        /// broadcasts Following. MaintainPursuit passes false so the broadcast is deduplicated.
        /// </summary>
        private void ClearPursuit(bool force = true)
        {
            _pursuitTarget = null;
            _currentSearchTarget = null;
            _searchObservedActive = false;
            _alertAnnounced = false;
            if (K9DogNPC != null) K9DogNPC._pursuitTarget = null;
            SetTracking(false);
            RemoveSearchListeners();
            NetState(K9NetSync.K9NetState.Following, null, force);
        }
        /// <summary>
        /// Example: a target detected at 8 m is released only beyond 10.8 m, so small movements
        /// around the edge do not toggle the pursuit.
        /// </summary>
        private const float PURSUIT_RELEASE_HYSTERESIS = 1.35f;
        private const float INVESTIGATE_BROADCAST_DISTANCE = 6f;
        /// <summary>
        /// Called every frame while a target exists. It may release the target, steers the officer
        /// toward it, broadcasts Investigating when near, and requests the body search once within
        /// BodySearchStartDistance.
        /// </summary>
        private void MaintainPursuit()
        {
            if (_pursuitTarget == null || _pursuitTarget.transform == null)
            {
                ClearPursuit(false);
                return;
            }
            // While a search is being tracked, the distance release is skipped. While the search
            // is active, steering and search requests stop too.
            if (_isSearchListenerActive)
            {
                if (Officer.BodySearchBehaviour != null && Officer.BodySearchBehaviour.Active && _currentSearchTarget != null)
                    return;                     
            }
            else
            {
                float releaseRadius = _pursuitAcquireRadius * PURSUIT_RELEASE_HYSTERESIS;
                float loseSqr = (Officer.transform.position - _pursuitTarget.transform.position).sqrMagnitude;
                if (loseSqr > releaseRadius * releaseRadius)
                {
                    ClearPursuit(false);
                    return;
                }
            }
            try
            {
                if (Officer != null && Officer.Movement != null && Officer.Movement.CanMove)
                {
                    Vector3 target = K9NetSync.CenterOf(_pursuitTarget);
                    Vector3 dest = target;

                    // Without a center marker, the officer aims 0.3 m short of the player along
                    // the line back toward itself.
                    if (!K9NetSync.HasCenterMarker(_pursuitTarget))
                    {
                        Vector3 toUs = Officer.transform.position - target;
                        if (toUs.sqrMagnitude > 0.0001f) dest = target + toUs.normalized * 0.3f;
                    }
                    if (Officer.Movement.GetClosestReachablePoint(dest, out Vector3 reachable) && reachable != Vector3.zero)

                        Officer.Movement.SetDestination(reachable);
                }
            }
            catch { }
            {
                // Investigating is broadcast only between BodySearchStartDistance and 6 m and
                // before any search. NetState drops repeats of it.
                float d = Vector3.Distance(Officer.transform.position, K9NetSync.CenterOf(_pursuitTarget));
                if (d <= INVESTIGATE_BROADCAST_DISTANCE && d > BodySearchStartDistance && _currentSearchTarget == null)
                    NetState(K9NetSync.K9NetState.Investigating, _pursuitTarget);
            }
            float arrivalDist = Vector3.Distance(Officer.transform.position, K9NetSync.CenterOf(_pursuitTarget));
            if (arrivalDist <= BodySearchStartDistance)
            {
                int pursuitId = _pursuitTarget.GetInstanceID();
                // A search is requested only when this player is off cooldown and none is already
                // active. Otherwise the pursuit ends unless this unit's own search is being
                // tracked.
                if (!_lastSearchAt.TryGetValue(pursuitId, out var lastSearch) || Time.time - lastSearch >= K9Config.SearchCooldown.Value)
                {
                    if (Officer.BodySearchBehaviour != null && Officer.BodySearchBehaviour.Active) return;
                    if (Time.time - _lastBeginSearchTime < MIN_SEARCH_BEGIN_INTERVAL) return;
                    _lastBeginSearchTime = Time.time;
                    // The target and Searching state are set before the networked request. The
                    // cooldown stamp and listeners follow, so Update's completion check has a
                    // target to watch.
                    _currentSearchTarget = _pursuitTarget;
                    NetState(K9NetSync.K9NetState.Searching, _pursuitTarget, true);
                    Officer.BeginBodySearch_Networked(_pursuitTarget.PlayerCode);
                    _lastSearchAt[_pursuitTarget.GetInstanceID()] = Time.time;
                    Logger.Debug($"Body search REQUESTED by officer {Officer.GetInstanceID()} on {_pursuitTarget.PlayerCode}.");
                    AddSearchListeners();
                }
                // Our own search, once it ends, is concluded by HandleSearchComplete in Update.
                else if (!_isSearchListenerActive) { ClearPursuit(false); return; }
            }
        }

        /// <summary>
        /// Resets the outcome, the observed flag and the start time, then marks tracking active
        /// before subscribing. If subscribing fails or an event is null, Update still concludes the
        /// search by polling Active.
        /// </summary>
        private void AddSearchListeners()
        {
            if (_isSearchListenerActive) return;
            var b = Officer != null ? Officer.BodySearchBehaviour : null;
            if (b == null) return;
            _searchOutcome = SearchOutcome.Unknown;
            _searchObservedActive = false;
            _searchBeganAt = Time.time;
            _isSearchListenerActive = true;
            try
            {
                _onItemsFound = _onItemsFound ?? new UnityAction(OnSearchFoundItems);
                _onClear = _onClear ?? new UnityAction(OnSearchClear);
                b.onSearchComplete_ItemsFound?.AddListener(_onItemsFound);
                b.onSearchComplete_Clear?.AddListener(_onClear);
            }
            catch (Exception ex)
            {
                Logger.Debug($"K9UnitController: could not subscribe to body-search events ({ex.Message}); falling back to polling Active.");
            }
        }

        /// <summary>
        /// Clears the flag first, so further calls do nothing until AddSearchListeners runs again.
        /// </summary>
        private void RemoveSearchListeners()
        {
            if (!_isSearchListenerActive) return;
            _isSearchListenerActive = false;
            try
            {
                var b = Officer != null ? Officer.BodySearchBehaviour : null;
                if (b != null)
                {
                    if (_onItemsFound != null) b.onSearchComplete_ItemsFound?.RemoveListener(_onItemsFound);
                    if (_onClear != null) b.onSearchComplete_Clear?.RemoveListener(_onClear);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"K9UnitController: could not unsubscribe from body-search events ({ex.Message}).");
            }
        }

        /// <summary>
        /// These callbacks only record and log the outcome. Ending the pursuit is left to
        /// HandleSearchComplete, called from Update.
        /// </summary>
        private void OnSearchFoundItems() { _searchOutcome = SearchOutcome.ItemsFound; Logger.Debug("Body search concluded: items found."); }
        private void OnSearchClear() { _searchOutcome = SearchOutcome.Clear; Logger.Debug("Body search concluded: clear."); }
        /// <summary>
        /// Stamps the cooldown again at the end of the search, so SearchCooldown counts from
        /// completion. For example, with a 10 s search and a 60 s cooldown, the next search can
        /// start 70 s after the request. It then clears the pursuit with a forced Following
        /// broadcast.
        /// </summary>
        private void HandleSearchComplete()
        {
            if (_currentSearchTarget != null) _lastSearchAt[_currentSearchTarget.GetInstanceID()] = Time.time;
            Logger.Debug($"Search complete (outcome: {_searchOutcome}).");
            _searchOutcome = SearchOutcome.Unknown;
            ClearPursuit();
        }

        /// <summary>
        /// Turns the officer only around the vertical axis and does nothing within 2 cm (0.0004 =
        /// 0.02²). Each frame it closes deltaTime×6 of the remaining angle, about 10% per frame at
        /// 60 fps.
        /// </summary>
        private void FaceOfficerTowardTarget(Player target)
        {
            try
            {
                if (Officer == null || Officer.transform == null || target == null || target.transform == null) return;
                Vector3 toTarget = target.transform.position - Officer.transform.position;
                toTarget.y = 0f;                 
                if (toTarget.sqrMagnitude < 0.0004f) return;
                Quaternion look = Quaternion.LookRotation(toTarget);
                Officer.transform.rotation = Quaternion.Slerp(Officer.transform.rotation, look, Time.deltaTime * 6f);
            }
            catch { }
        }

        /// <summary>
        /// Same horizontal turn as FaceOfficerTowardTarget, applied to the dog's transform.
        /// </summary>
        private void FaceDogTowardTarget(Player target)
        {
            if (K9DogNPC == null || target == null) return;
            Transform dog = K9DogNPC.transform;
            Vector3 toTarget = target.transform.position - dog.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.0004f) return;
            Quaternion look = Quaternion.LookRotation(toTarget);
            dog.rotation = Quaternion.Slerp(dog.rotation, look, Time.deltaTime * 6f);
        }

        /// <summary>
        /// Delegates the contraband check to K9ContrabandRegistry, passing this unit's officer.
        /// </summary>
        private bool HasDrugsCached(Player p) => K9ContrabandRegistry.HasContraband(p, Officer);
        /// <summary>
        /// Each cleanup step runs on its own, so one failing step does not skip the rest. The dog
        /// lives on its own GameObject and is destroyed separately.
        /// </summary>
        private void OnDestroy()
        {
            try { SetTracking(false); } catch { }
            try { RemoveSearchListeners(); } catch { }
            if (IsServer() && Officer != null) K9NetSync.ServerDespawn(Officer);
            if (Dog != null) { try { Destroy(Dog); } catch { } }
        }
    }
}
