/*
 * Drives a police dog that trails an officer, chases a player when _pursuitTarget is set, barks,
 * yelps when hit and keeps its animator in step with its NavMeshAgent. Initialize must run first:
 * it wires the officer, agent and animator, and until then Update does nothing. Each frame Update
 * picks one of three states, runs that state's movement handler, then syncs animation, tries an
 * ambient bark and warps the dog back to its handler if it is far away, too far above or below, or
 * stuck. Animator parameters are checked once, and each one is written only if that check found
 * it. Every live instance sits in the static Live list.
 */
using UnityEngine;
using UnityEngine.AI;
using ScheduleOne.Police;
using ScheduleOne.PlayerScripts;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.Utils;

namespace K9_Patrol.Source.NPCs
{
    public class K9NPC : MonoBehaviour
    {
        /// <summary>
        /// Registry of dogs that have been initialized; Initialize adds each dog at most once and
        /// OnDestroy removes it.
        /// </summary>
        internal static readonly System.Collections.Generic.List<K9NPC> Live = new System.Collections.Generic.List<K9NPC>();

        private NavMeshAgent _agent;
        private Animator _anim;
        public ScheduleOne.Police.PoliceOfficer _officer;
        public ScheduleOne.PlayerScripts.Player _pursuitTarget;

        private K9State _state = K9State.Idle;

        private float _lastWarpTime;
        private float _desiredSpeed;
        private const string SpeedParamName = "speed";
        private const string IsWalkingParamName = "isWalking";
        private const string IsTrackingParamName = "isTracking";
        private const string BarkParamName = "bark";
        private const string SitParamName = "sit";
        private const string WagParamName = "wag";
        private const string AlertParamName = "alert";
        private const string PlayRateParamName = "playRate";
        private const string OverlayLayerName = "Overlay";
        /// <summary>
        /// Hashes are computed once per type so per-frame animator calls avoid string lookups.
        /// </summary>
        private static readonly int SpeedHash = Animator.StringToHash(SpeedParamName);
        private static readonly int IsWalkingHash = Animator.StringToHash(IsWalkingParamName);
        private static readonly int IsTrackingHash = Animator.StringToHash(IsTrackingParamName);
        private static readonly int BarkHash = Animator.StringToHash(BarkParamName);
        private static readonly int SitHash = Animator.StringToHash(SitParamName);
        private static readonly int WagHash = Animator.StringToHash(WagParamName);
        private static readonly int AlertHash = Animator.StringToHash(AlertParamName);
        private static readonly int PlayRateHash = Animator.StringToHash(PlayRateParamName);
        /// <summary>
        /// Set true on the first validation attempt even if it fails, so a missing animator or
        /// controller is logged once rather than every frame.
        /// </summary>
        private bool _animParamValidated;

        private bool _speedParamExists;
        private bool _isWalkingParamExists;
        private bool _isTrackingParamExists;
        private bool _barkParamExists;
        private bool _sitParamExists;
        private bool _wagParamExists;
        private bool _alertParamExists;
        private bool _playRateParamExists;

        /// <summary>
        /// Index of the animator layer named Overlay, or -1 when absent; every overlay weight write
        /// checks it first.
        /// </summary>
        private int _overlayLayer = -1;
        private float _overlayWeight;
        /// <summary>
        /// Far in the past so no bark hold is active at start.
        /// </summary>
        private float _overlayHoldUntil = -999f;

        private const float ANIM_FULL_RUN_AT = 1.2f;
        private const float MIN_PLAY_RATE = 0.6f;
        private const float OVERLAY_BARK_HOLD = 1.2f;
        private const float OVERLAY_FADE = 6.0f;

        /// <summary>
        /// Floored at STALL_SPEED (0.05) so a zero or negative config value cannot stop the legs
        /// entirely.
        /// </summary>
        private static float AnimSpeedScale { get { return UnityEngine.Mathf.Max(STALL_SPEED, K9Config.DogAnimationSpeedScale.Value); } }
        private float _lastLoggedMotion;

        /// <summary>
        /// Time the dog entered Idle, or -1 while not idle; it drives both sitting and the wag
        /// window.
        /// </summary>
        private float _idleSince = -1f;
        private const float SIT_AFTER_IDLE = 3.0f;

        private const float WAG_MIN_GAP = 11f;
        private const float WAG_MAX_GAP = 26f;
        private float _nextWagAt;

        private const float ALERT_ENTER_DISTANCE = 3.5f;
        private const float ALERT_EXIT_DISTANCE = 4.5f;
        /// <summary>
        /// Latched "close to the pursuit target" flag, kept between frames so the enter and exit
        /// radii give hysteresis.
        /// </summary>
        private bool _closedIn;

        /// <summary>
        /// Starting at -999 lets the first bark and first alert pass their cooldowns at once.
        /// </summary>
        private float _lastBarkTime = -999f;
        private float _lastAlertTime = -999f;
        private const float BARK_COOLDOWN = 3.0f;
        private const float ALERT_COOLDOWN = 6.0f;

        private float _lastOwTime = -999f;
        private const float OW_COOLDOWN = 2.0f;
        /// <summary>
        /// Network yelp broadcasts have their own 2 s gate, separate from the local yelp sound.
        /// </summary>
        private float _lastOwBroadcastAt = -999f;
        private UnityEngine.AudioSource _audio;
        private float _nextAmbientBarkAt;

        private float _nextRepathAt;
        private const float REPATH_INTERVAL = 0.2f;
        private const float REPATH_MOVE_THRESHOLD = 0.75f;
        /// <summary>
        /// NaN makes the distance check in RequestPath come out false, so the first request always
        /// reaches the agent.
        /// </summary>
        private Vector3 _lastRequestedDestination = new Vector3(float.NaN, float.NaN, float.NaN);

        private float _handlerSpeed;
        private const float HANDLER_MOVING_SPEED = 0.35f;
        /// <summary>
        /// NaN marks "no previous sample"; the first HandlerIsMoving call only records a position.
        /// </summary>
        private Vector3 _lastHandlerPos = new Vector3(float.NaN, float.NaN, float.NaN);
        /// <summary>
        /// Estimates the handler's horizontal speed from frame-to-frame movement, smoothed
        /// exponentially, and reports whether it is above 0.35 m/s. It must be called every frame,
        /// because the smoothed value (_handlerSpeed) is also used by HandleFollowing.
        /// </summary>
        private bool HandlerIsMoving(Vector3 officerPos)
        {
            if (float.IsNaN(_lastHandlerPos.x)) { _lastHandlerPos = officerPos; return false; }
            float dt = UnityEngine.Time.deltaTime;
            if (dt > 0.0001f)
            {
                // Height is ignored so stairs and slopes do not read as walking.
                Vector3 d = officerPos - _lastHandlerPos; d.y = 0f;
                float inst = d.magnitude / dt;
                // Jumps faster than 20 m/s are treated as teleports and skipped. At 60 fps the
                // blend factor is 1 - e^(-0.1) ≈ 0.095, so about a tenth of each new sample is
                // taken in.
                if (inst < 20f) _handlerSpeed = UnityEngine.Mathf.Lerp(_handlerSpeed, inst, 1f - UnityEngine.Mathf.Exp(-6f * dt));
            }
            _lastHandlerPos = officerPos;
            return _handlerSpeed > HANDLER_MOVING_SPEED;
        }

        /// <summary>
        /// Follow starts beyond 2.6 m and stops under 1.8 m; the gap stops the dog flickering
        /// between Idle and Following at one distance.
        /// </summary>
        private const float FOLLOW_ENTER_DISTANCE = 2.6f;
        private const float FOLLOW_EXIT_DISTANCE = 1.8f;

        /// <summary>
        /// Inside this range the dog matches the handler's pace. For example, a CatchupStart of 5
        /// gives min(4, 3.25) = 3.25 m.
        /// </summary>
        private float CloseDistance { get { return UnityEngine.Mathf.Min(4f, K9DogTuning.CatchupStart * 0.65f); } }

        public enum K9State { Idle, Following, Investigating }

        /// <summary>
        /// Must be called before the component does anything; Update returns early while the
        /// officer or agent is null. Calling it again rebinds the references without adding a
        /// second Live entry.
        /// </summary>
        public void Initialize(PoliceOfficer officer, NavMeshAgent agent, Animator animator)
        {
            _officer = officer;
            _agent = agent;
            _anim = animator;

            if (_agent != null)
            {
                // A 1.25 m stopping distance also sets the arrival tolerance in IsStalled and the
                // close range in HandleInvestigating.
                _agent.stoppingDistance = 1.25f;
                _agent.autoBraking = true;
                _agent.updateRotation = true;
            }

            _desiredSpeed = K9DogTuning.BaseSpeed;

            // Entering Idle here also starts the idle timer and the first wag schedule.
            // ChangeState ignores a same-state change, so a dog that starts Idle gets them here.
            ChangeState(K9State.Idle);
            if (_idleSince < 0f) { _idleSince = UnityEngine.Time.time; ScheduleNextWag(); }
            EnsureAudioSource();
            ValidateAnimatorParameter();
            ScheduleNextAmbientBark();
            K9DogHit.Attach(gameObject);

            if (!Live.Contains(this)) Live.Add(this);
        }

        private bool _offMeshReported;
        private float _stalledSince = -1f;
        private const float STALL_TIMEOUT = 1.5f;
        private const float STALL_SPEED = 0.05f;

        /// <summary>
        /// Keeps Live from holding destroyed dogs.
        /// </summary>
        private void OnDestroy() { Live.Remove(this); }

        /// <summary>
        /// Finds the Overlay layer and records which named parameters the controller has, so later
        /// writes never touch a missing parameter.
        /// </summary>
        private void ValidateAnimatorParameter()
        {
            _animParamValidated = true;

            if (_anim == null)
            {
                Logger.Warning("K9NPC: Animator missing.");
                return;
            }

            if (_anim.runtimeAnimatorController == null)
            {
                Logger.Warning("K9NPC: Animator has no runtimeAnimatorController assigned.");
                return;
            }

            // Only the first layer with the exact name is used; the weight starts at 0 so the
            // overlay is hidden until a bark or pursuit raises it.
            for (int i = 0; i < _anim.layerCount; i++)
                if (_anim.GetLayerName(i) == OverlayLayerName) { _overlayLayer = i; break; }
            if (_overlayLayer < 0)
                Logger.Warning("K9NPC: no 'Overlay' animator layer. Sniff and growl will not play, and the bundle is older than this build.");
            else
                _anim.SetLayerWeight(_overlayLayer, 0f);

            // A parameter counts as present only on an exact, case-sensitive name match.
            var parameters = _anim.parameters;
            foreach (var p in parameters)
            {
                if (p == null) continue;
                if (p.name == SpeedParamName) _speedParamExists = true;
                if (p.name == IsWalkingParamName) _isWalkingParamExists = true;
                if (p.name == IsTrackingParamName) _isTrackingParamExists = true;
                if (p.name == BarkParamName) _barkParamExists = true;
                if (p.name == SitParamName) _sitParamExists = true;
                if (p.name == WagParamName) _wagParamExists = true;
                if (p.name == AlertParamName) _alertParamExists = true;
                if (p.name == PlayRateParamName) _playRateParamExists = true;
            }

            if (!_speedParamExists) Logger.Warning("K9NPC: Animator parameter 'speed' not found.");
            if (!_isWalkingParamExists) Logger.Warning("K9NPC: Animator parameter 'isWalking' not found.");
            if (!_isTrackingParamExists) Logger.Warning("K9NPC: Animator parameter 'isTracking' not found.");
            if (!_barkParamExists) Logger.Warning("K9NPC: Animator parameter 'bark' not found.");
            if (!_sitParamExists || !_wagParamExists || !_alertParamExists)
                Logger.Warning($"K9NPC: Animator is missing the b22 parameters (sit={_sitParamExists} " +
                               $"wag={_wagParamExists} alert={_alertParamExists}). The bundle is older " +
                               "than this build - rebuild k9model.bundle from the Unity project.");
            if (!_playRateParamExists)
                Logger.Warning("K9NPC: Animator parameter 'playRate' not found. The bundle is older than " +
                               "this build, and the dog will appear to SLIDE - its legs run at the clip's " +
                               "own pace while its body moves at the agent's. Rebuild k9model.bundle from " +
                               "the Unity project.");
        }

        /// <summary>
        /// Ordinary bark: 3 s cooldown, and it yields to any sound already playing on the dog's
        /// source.
        /// </summary>
        public void TriggerBark()
        {
            Bark(K9Audio.BarkResource, false);
        }

        public void TriggerAlert()
        {
            Bark(K9Audio.AlertResource, true);
        }

        /// <summary>
        /// Reuses an existing AudioSource or adds one; on failure _audio stays null and callers
        /// fall back to positional one-shots.
        /// </summary>
        private void EnsureAudioSource()
        {
            if (_audio != null) return;

            try
            {
                var existing = gameObject.GetComponent<UnityEngine.AudioSource>();
                _audio = existing != null ? existing : gameObject.AddComponent<UnityEngine.AudioSource>();
                if (_audio == null)
                {
                    Logger.Warning("K9NPC: could not attach an AudioSource to this dog; falling back to positional one-shots.");
                    return;
                }
                K9Audio.Configure3D(_audio);
            }
            catch (System.Exception ex)
            {
                Logger.Warning("K9NPC: could not set up an AudioSource (" + ex.Message + "); falling back to positional one-shots.");
                _audio = null;
            }
        }

        /// <summary>
        /// Plays a bark or an alert. Alerts (priority) use a separate 6 s cooldown and may cut over
        /// current audio; ordinary barks use 3 s and never interrupt.
        /// </summary>
        private void Bark(string resource, bool priority)
        {
            float now = UnityEngine.Time.time;
            if (priority) { if (now - _lastAlertTime < ALERT_COOLDOWN) return; }
            else          { if (now - _lastBarkTime < BARK_COOLDOWN) return; }

            // A non-priority bark is dropped while the source is playing and does not touch the
            // cooldown.
            if (!priority && _audio != null && _audio.isPlaying) return;

            EnsureAudioSource();
            bool played = K9Audio.PlayOn(_audio, resource, 1.0f);
            // If the dog's own source cannot play the clip, a one-shot at the dog's position is
            // tried instead.
            if (!played) played = K9Audio.PlayAt(resource, transform.position, 1.0f);

            try
            {
                if (!_animParamValidated)
                    ValidateAnimatorParameter();

                // The overlay hold and bark trigger are set whether or not any sound played, so
                // the animation still shows when audio fails.
                _overlayHoldUntil = UnityEngine.Time.time + OVERLAY_BARK_HOLD;
                if (_anim != null && _barkParamExists)
                    _anim.SetTrigger(BarkHash);
            }
            catch (System.Exception ex)
            {
                Logger.Debug("K9NPC.Bark animator failed: " + ex.Message);
            }

            // The cooldown starts only after a successful play, so a failed attempt can be retried
            // on the next call.
            if (played)
            {
                if (priority) _lastAlertTime = now; else _lastBarkTime = now;
            }

            if (K9Config.DebugLogging.Value)
                Logger.Debug($"K9NPC.Bark '{resource}' priority={priority} haveSource={_audio != null} " +
                             $"sourcePlaying={(_audio != null && _audio.isPlaying)} played={played}");
        }

        /// <summary>
        /// Handles a hit on the dog: local yelp, a throttled network broadcast, then the impact is
        /// passed to the handling officer.
        /// </summary>
        internal void OnHit(ScheduleOne.Combat.Impact impact)
        {
            if (impact == null) return;
            PlayOw();
            float now = UnityEngine.Time.time;
            // Repeated hits within 2 s still yelp locally, subject to PlayOw's own gate, but send
            // no second broadcast.
            if (now - _lastOwBroadcastAt >= OW_COOLDOWN)
            {
                _lastOwBroadcastAt = now;
                Networking.K9NetSync.BroadcastDogYelp(_officer);
            }
            K9DogHit.ForwardToOfficer(_officer, impact);
        }

        /// <summary>
        /// Entry point for yelps received from the network; it reuses the local yelp path and
        /// broadcasts nothing.
        /// </summary>
        internal void PlayRemoteYelp() { PlayOw(); }

        /// <summary>
        /// Yelps at most once every 2 s; as with barks, the cooldown only starts when a clip
        /// actually played.
        /// </summary>
        private void PlayOw()
        {
            float now = UnityEngine.Time.time;
            if (now - _lastOwTime < OW_COOLDOWN) return;

            EnsureAudioSource();
            bool played = K9Audio.PlayOn(_audio, K9Audio.OwResource, 1.0f);
            if (!played) played = K9Audio.PlayAt(K9Audio.OwResource, transform.position, 1.0f);
            if (played) _lastOwTime = now;

            if (K9Config.DebugLogging.Value)
                Logger.Debug($"K9NPC.PlayOw haveSource={_audio != null} played={played}");
        }

        /// <summary>
        /// Picks the next ambient bark time uniformly within the configured interval. The low end
        /// is floored at 1 s and the high end never falls below the low end; for example, settings
        /// of 0 and 0 become a fixed 1 s interval.
        /// </summary>
        private void ScheduleNextAmbientBark()
        {
            float lo = UnityEngine.Mathf.Max(1f, K9Config.AmbientBarkMinInterval.Value);
            float hi = UnityEngine.Mathf.Max(lo, K9Config.AmbientBarkMaxInterval.Value);
            _nextAmbientBarkAt = UnityEngine.Time.time + UnityEngine.Random.Range(lo, hi);
        }

        /// <summary>
        /// Barks when the timer is due and a cached player is within the configured radius. It
        /// stays silent during a pursuit or when disabled.
        /// </summary>
        private void TryAmbientBark()
        {
            if (!K9Config.AmbientBarkEnabled.Value) return;
            if (_pursuitTarget != null) return;

            float now = UnityEngine.Time.time;
            if (now < _nextAmbientBarkAt) return;

            float radius = K9Config.AmbientBarkRadius.Value;
            float rSq = radius * radius;
            bool triggered = false;
            Vector3 here = transform.position;
            foreach (var player in K9Manager.PlayerCache)
            {
                if (player == null || player.transform == null) continue;
                if ((here - player.transform.position).sqrMagnitude <= rSq) { triggered = true; break; }
            }

            // With nobody in range the check is retried in 2 s rather than waiting a full random
            // interval.
            if (!triggered)
            {
                _nextAmbientBarkAt = now + 2f;
                return;
            }

            // The next interval is rescheduled before barking, so a bark blocked by its own
            // cooldown still waits a full interval.
            ScheduleNextAmbientBark();
            TriggerBark();
        }

        /// <summary>
        /// Throttles SetDestination. A request is skipped only if the agent already has a path, the
        /// 0.2 s interval has not passed and the target moved less than 0.75 m (0.5625 squared).
        /// Calls made while the agent is off the NavMesh are ignored.
        /// </summary>
        private void RequestPath(Vector3 destination)
        {
            if (_agent == null || !_agent.isOnNavMesh) return;

            if (_agent.hasPath && UnityEngine.Time.time < _nextRepathAt &&
                (destination - _lastRequestedDestination).sqrMagnitude < REPATH_MOVE_THRESHOLD * REPATH_MOVE_THRESHOLD)
                return;

            _nextRepathAt = UnityEngine.Time.time + REPATH_INTERVAL;
            _lastRequestedDestination = destination;
            _agent.SetDestination(destination);
        }

        /// <summary>
        /// A repeated state is ignored. Entering Idle stamps the idle start and schedules a wag;
        /// leaving Idle clears the stamp to -1.
        /// </summary>
        private void ChangeState(K9State next)
        {
            if (_state == next) return;
            _state = next;
            if (_state == K9State.Idle) { _idleSince = UnityEngine.Time.time; ScheduleNextWag(); }
            else _idleSince = -1f;
            Logger.Debug($"K9NPC state changed to {_state}");
        }

        /// <summary>
        /// The next wag comes 11 to 26 s from now.
        /// </summary>
        private void ScheduleNextWag() { _nextWagAt = UnityEngine.Time.time + UnityEngine.Random.Range(WAG_MIN_GAP, WAG_MAX_GAP); }

        /// <summary>
        /// Per-frame driver: state transition, the handler for the resulting state, then animation,
        /// ambient bark and the warp check, in that order.
        /// </summary>
        private void Update()
        {
            if (_officer == null || _agent == null) return;

            Vector3 officerPos = _officer.transform.position;
            float dist = UnityEngine.Vector3.Distance(transform.position, officerPos);
            float verticalDelta = UnityEngine.Mathf.Abs(transform.position.y - officerPos.y);

            // Sampled before the switch so the smoothed handler speed keeps updating in every
            // state.
            bool handlerMoving = HandlerIsMoving(officerPos);

            // A pursuit target overrides the follow logic. When it clears, an Investigating dog
            // drops back to Idle and resumes following on a later frame.
            if (_pursuitTarget != null)
            {
                ChangeState(K9State.Investigating);
            }
            else
            {
                switch (_state)
                {
                    case K9State.Idle:
                        if (dist > FOLLOW_ENTER_DISTANCE || handlerMoving) ChangeState(K9State.Following);
                        break;

                    case K9State.Following:
                        if (dist < FOLLOW_EXIT_DISTANCE && !handlerMoving) ChangeState(K9State.Idle);
                        break;

                    case K9State.Investigating:
                        ChangeState(K9State.Idle);
                        break;
                }
            }

            // The handler runs for the state just chosen, so a transition takes effect in the same
            // frame.
            switch (_state)
            {
                case K9State.Investigating:
                    HandleInvestigating();
                    break;

                case K9State.Following:
                    HandleFollowing(dist, officerPos);
                    break;

                default:
                    HandleIdle(officerPos);
                    break;
            }

            UpdateAnimation();
            TryAmbientBark();
            TryHardWarp(dist, verticalDelta);
        }

        /// <summary>
        /// Stops navigation, slows down at the tuning's acceleration rate and turns smoothly toward
        /// the handler.
        /// </summary>
        private void HandleIdle(Vector3 officerPos)
        {
            if (_agent.hasPath) _agent.ResetPath();

            _desiredSpeed = UnityEngine.Mathf.MoveTowards(
                _desiredSpeed,
                0f,
                UnityEngine.Time.deltaTime * K9DogTuning.Acceleration
            );

            _agent.speed = _desiredSpeed;

            Vector3 faceDir = officerPos - transform.position;
            faceDir.y = 0f;

            // A tiny facing vector is skipped because LookRotation on a near-zero vector gives no
            // usable direction.
            if (faceDir.sqrMagnitude > 0.0005f)
            {
                Quaternion target = UnityEngine.Quaternion.LookRotation(faceDir);
                transform.rotation = UnityEngine.Quaternion.Slerp(
                    transform.rotation,
                    target,
                    UnityEngine.Time.deltaTime * 4f
                );
            }
        }

        /// <summary>
        /// Chooses a speed by distance band, eases toward it and paths to the handler.
        /// </summary>
        private void HandleFollowing(float dist, Vector3 officerPos)
        {
            float baseSpeed = K9DogTuning.BaseSpeed;
            float maxSpeed = K9DogTuning.CatchupMax;

            float targetSpeed;

            // Close: at least half base speed, or the handler's pace if faster. Middle band: base
            // speed. Far: ramp toward the catch-up multiplier.
            if (dist < CloseDistance)
                targetSpeed = UnityEngine.Mathf.Max(baseSpeed * 0.5f, _handlerSpeed);
            else if (dist < K9DogTuning.CatchupStart)
                targetSpeed = baseSpeed;
            else
            {
                // The catch-up ramp runs from CatchupStart up to the hard-warp distance, floored
                // at 0.5 m so the division below stays finite.
                float catchupRange = UnityEngine.Mathf.Max(
                    0.5f,
                    K9DogTuning.HardWarpDistance - K9DogTuning.CatchupStart
                );

                float catchupPct = UnityEngine.Mathf.Clamp01(
                    (dist - K9DogTuning.CatchupStart) / catchupRange
                );

                // CatchupMax multiplies base speed. For example, CatchupStart 5, HardWarpDistance
                // 25 and dist 15 give pct 0.5 and a speed of base × Lerp(1, CatchupMax, 0.5).
                targetSpeed = baseSpeed * UnityEngine.Mathf.Lerp(1f, maxSpeed, catchupPct);
            }

            _desiredSpeed = UnityEngine.Mathf.MoveTowards(
                _desiredSpeed,
                targetSpeed,
                UnityEngine.Time.deltaTime * K9DogTuning.Acceleration
            );

            // Floored at 0.01 so the agent keeps a positive speed.
            _agent.speed = UnityEngine.Mathf.Max(0.01f, _desiredSpeed);
            RequestPath(officerPos);
        }

        /// <summary>
        /// Chases the pursuit target at base speed, then stops and faces it once inside the agent's
        /// stopping distance.
        /// </summary>
        private void HandleInvestigating()
        {
            if (_pursuitTarget == null)
            {
                ChangeState(K9State.Idle);
                return;
            }

            Vector3 targetPos = _pursuitTarget.transform.position;
            float dist = UnityEngine.Vector3.Distance(transform.position, targetPos);

            float chaseSpeed = K9DogTuning.BaseSpeed;

            _desiredSpeed = UnityEngine.Mathf.MoveTowards(
                _desiredSpeed,
                chaseSpeed,
                UnityEngine.Time.deltaTime * K9DogTuning.Acceleration
            );

            _agent.speed = _desiredSpeed;
            RequestPath(targetPos);

            // RequestPath has already run this frame, so the path is cleared after the request
            // when the dog is close.
            if (dist < _agent.stoppingDistance)
            {
                if (_agent.hasPath) _agent.ResetPath();

                Vector3 faceDir = targetPos - transform.position;
                faceDir.y = 0f;

                if (faceDir.sqrMagnitude > 0.0005f)
                {
                    Quaternion target = UnityEngine.Quaternion.LookRotation(faceDir);
                    transform.rotation = UnityEngine.Quaternion.Slerp(
                        transform.rotation,
                        target,
                        UnityEngine.Time.deltaTime * 4f
                    );
                }
            }
        }

        /// <summary>
        /// Reports true once the dog has wanted to move but has stood still for 1.5 s. Until reset
        /// it keeps returning true each frame, and the warning is logged once per stall.
        /// </summary>
        private bool IsStalled()
        {
            if (_agent == null) return false;

            bool wantsToMove = _state != K9State.Idle && _desiredSpeed > STALL_SPEED;
            bool isMoving = _agent.velocity.sqrMagnitude > (STALL_SPEED * STALL_SPEED);
            // Being within stoppingDistance + 0.15 m (1.4 m with the 1.25 set in Initialize)
            // counts as arrived, not stuck.
            bool arrived = !_agent.pathPending && _agent.remainingDistance <= _agent.stoppingDistance + 0.15f;

            if (!wantsToMove || isMoving || arrived)
            {
                if (_stalledSince >= 0f)
                {
                    _stalledSince = -1f;
                    if (_offMeshReported) { _offMeshReported = false; Logger.Debug("K9 dog is moving again."); }
                }
                return false;
            }

            // The first stalled frame only starts the timer.
            if (_stalledSince < 0f) { _stalledSince = UnityEngine.Time.time; return false; }
            if (UnityEngine.Time.time - _stalledSince < STALL_TIMEOUT) return false;

            if (!_offMeshReported)
            {
                _offMeshReported = true;
                Logger.Warning(
                    $"K9 dog is STUCK - it wants to move at {_desiredSpeed:0.0} m/s and is not moving at all. " +
                    $"onNavMesh={_agent.isOnNavMesh} hasPath={_agent.hasPath} pathPending={_agent.pathPending} " +
                    $"pathStatus={_agent.pathStatus} state={_state}. Warping it back to its handler. " +
                    "onNavMesh=False means nothing ever set a destination; a Partial or Invalid pathStatus " +
                    "means the handler is somewhere the dog cannot walk to.");
            }
            return true;
        }

        /// <summary>
        /// Warps the dog to the handler when stuck, when horizontal distance reaches
        /// HardWarpDistance or when the height gap reaches HardWarpVertical, limited by
        /// WarpCooldown.
        /// </summary>
        private void TryHardWarp(float dist, float verticalDelta)
        {
            float warpDistance = K9DogTuning.HardWarpDistance;
            bool stuck = IsStalled();

            if (!stuck && dist < warpDistance && verticalDelta < K9DogTuning.HardWarpVertical)
                return;

            float now = UnityEngine.Time.time;
            if (now - _lastWarpTime < K9DogTuning.WarpCooldown) return;

            _lastWarpTime = now;
            // Clearing the stall timer makes the dog prove a fresh 1.5 s stall before it counts as
            // stuck again.
            _stalledSince = -1f;

            Vector3 officerPos = _officer.transform.position;

            NavMeshHit hit;
            // The warp snaps to the nearest NavMesh point within 3 m of the officer so the agent
            // stays on the mesh.
            if (UnityEngine.AI.NavMesh.SamplePosition(officerPos, out hit, 3f, UnityEngine.AI.NavMesh.AllAreas))
            {
                _agent.Warp(hit.position);
                Logger.Debug("K9 dog hard-warped (" + (stuck ? "it was stuck" : $"{dist:0.0}m behind its handler") + ").");
            }
            else
            {
                // Without a mesh point the transform is moved directly, which leaves the agent
                // wherever the mesh allows.
                transform.position = officerPos;
                Logger.Warning("K9 dog warp fallback (no navmesh sample).");
            }
        }

        /// <summary>
        /// Pushes state to the animator: walk, track and alert flags, overlay weight, sit and wag,
        /// and speed with play rate.
        /// </summary>
        private void UpdateAnimation()
        {
            if (_anim == null || _agent == null) return;
            if (!_animParamValidated) ValidateAnimatorParameter();

            bool walking = _state == K9State.Following || _state == K9State.Investigating;
            if (_isWalkingParamExists) _anim.SetBool(IsWalkingHash, walking);

            bool tracking = _pursuitTarget != null;
            if (!tracking)
            {
                _closedIn = false;
            }
            else
            {
                // Alert turns on within 3.5 m and stays on until the target is beyond 4.5 m, so
                // small jitter near one radius does not toggle it.
                float dsq = (transform.position - _pursuitTarget.transform.position).sqrMagnitude;
                float r = _closedIn ? ALERT_EXIT_DISTANCE : ALERT_ENTER_DISTANCE;
                _closedIn = dsq <= r * r;
            }
            if (_isTrackingParamExists) _anim.SetBool(IsTrackingHash, tracking && !_closedIn);
            if (_alertParamExists) _anim.SetBool(AlertHash, _closedIn);

            if (_overlayLayer >= 0)
            {
                // The overlay fades at 6 weight per second, reaching full in about 1/6 s, and
                // stays up during pursuit or for 1.2 s after a bark.
                bool want = tracking || UnityEngine.Time.time < _overlayHoldUntil;
                _overlayWeight = UnityEngine.Mathf.MoveTowards(_overlayWeight, want ? 1f : 0f, OVERLAY_FADE * UnityEngine.Time.deltaTime);
                _anim.SetLayerWeight(_overlayLayer, _overlayWeight);
            }

            // Sitting begins after 3 s at rest. A wag trigger fires only when its time arrives
            // before that; otherwise the wag is just rescheduled.
            bool atRest = !tracking && _state == K9State.Idle && _idleSince >= 0f;
            if (_sitParamExists)
                _anim.SetBool(SitHash, atRest && UnityEngine.Time.time - _idleSince >= SIT_AFTER_IDLE);
            if (_wagParamExists && atRest && UnityEngine.Time.time >= _nextWagAt)
            {
                if (UnityEngine.Time.time - _idleSince < SIT_AFTER_IDLE) _anim.SetTrigger(WagHash);
                ScheduleNextWag();
            }

            if (!_speedParamExists) return;

            // The full-run speed is 1.2 × base speed. For example, base 3 gives 3.6 m/s, so a
            // velocity of 1.8 yields a motion of 0.5.
            float fullRunSpeed = UnityEngine.Mathf.Max(0.01f, K9DogTuning.BaseSpeed * ANIM_FULL_RUN_AT);
            // Velocity is capped at the agent's set speed, so pushes or overshoot do not inflate
            // the blend.
            float moving = UnityEngine.Mathf.Min(_agent.velocity.magnitude, UnityEngine.Mathf.Max(0.01f, _agent.speed));
            float rawMotion = moving / fullRunSpeed;
            float motion = rawMotion > 1f ? 1f : rawMotion;

            try { _anim.SetFloat(SpeedParamName, motion, 0.12f, UnityEngine.Time.deltaTime); }
            catch { _anim.SetFloat(SpeedHash, motion); }

            float rate = 1f;
            if (_playRateParamExists)
            {
                // Play rate uses the unclamped ratio. With scale 1, a motion of 0.5 becomes 0.6
                // (the floor), and 1.5 stays 1.5, capped at twice the scale.
                rate = UnityEngine.Mathf.Clamp(AnimSpeedScale * rawMotion, MIN_PLAY_RATE, AnimSpeedScale * 2f);
                _anim.SetFloat(PlayRateHash, rate);
            }

            // Logs only when motion changes by more than 0.05, which keeps per-frame debug output
            // down.
            if (K9Config.DebugLogging.Value && UnityEngine.Mathf.Abs(motion - _lastLoggedMotion) > STALL_SPEED)
            {
                Logger.Debug($"AnimSpeed motion={motion:0.00} vel={moving:0.00} agentSpeed={_agent.speed:0.00} " +
                             $"playRate={rate:0.00} (scale {AnimSpeedScale:0.00})");
                _lastLoggedMotion = motion;
            }
        }
    }
}
