using System;
using System.Collections.Generic;

using FishNet.Object;

using UnityEngine;

using ScheduleOne.NPCs;
using ScheduleOne.Police;
using ScheduleOne.PlayerScripts;

using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.Utils;

namespace K9_Patrol.Source.Networking
{
    /// <summary>
    /// Host-authoritative sync for K9 Patrol.
    ///
    /// <b>Public surface:</b> <see cref="IsServer"/>, <see cref="InitializeIfNeeded"/>,
    /// <see cref="ServerSpawn"/>, <see cref="ServerState"/>, <see cref="ServerDespawn"/>,
    /// <see cref="ServerEnsureRegistered"/>.
    ///
    /// <b>Identity rule.</b> Every dog is keyed by the host's
    /// <c>NetworkObject.ObjectId</c> of its officer, with the officer's GUID as a
    /// fallback. Identity always goes through <see cref="OfficerId"/> /
    /// <see cref="OfficerGuid"/>.
    ///
    /// <b>Apply path.</b> The host broadcasts state changes and periodic
    /// snapshots; a client spawns its own visual dog per unit and pushes the
    /// host's chosen target at it through <c>_pursuitTarget</c>.
    /// </summary>
    public static class K9NetSync
    {
        /// <summary>One officer's last-known sync state, keyed by the host's ObjectId.</summary>
        private readonly struct UnitState
        {
            internal readonly string OfficerGuid;
            internal readonly K9NetState State;
            internal readonly string TargetPlayerCode;
            /// <summary>
            /// A null target is stored as an empty string, so the equality test in ServerState
            /// treats "no target" the same however it arrived.
            /// </summary>
            internal UnitState(string guid, K9NetState state, string target)
            {
                OfficerGuid = guid;
                State = state;
                TargetPlayerCode = target ?? string.Empty;
            }
        }

        /// <summary>Behaviour state of a unit as it travels on the wire.</summary>
        public enum K9NetState : byte
        {
            /// <summary>
            /// These byte values travel on the wire, so renumbering them changes what every peer
            /// reads.
            /// </summary>
            Idle = 0,
            Following = 1,
            Tracking = 2,
            Investigating = 3,
            Searching = 4,
        }

        /// <summary>This machine's live dogs, keyed by the authority's ObjectId.</summary>
        private static readonly Dictionary<int, K9NPC> _clientDogs = new Dictionary<int, K9NPC>();

        /// <summary>HOST: every script-built unit currently alive. The snapshot source.</summary>
        private static readonly Dictionary<int, UnitState> _serverState = new Dictionary<int, UnitState>();

        /// <summary>
        /// All timers run on unscaled time, so pausing or slowing the game does not stall
        /// snapshots, scent checks or retries.
        /// </summary>
        private static float _nextSnapshotAt;
        private static float _nextScentCheckAt;
        private static float _nextBeaconCheckAt;
        private static float _nextRetryAt;
        private static float _lobbySettledAt;
        /// <summary>
        /// One-shot latch for the missing-mod warning; it is re-armed on every lobby change and
        /// whenever no silent members remain.
        /// </summary>
        private static bool _beaconFaultReported;
        private static bool _wasInLobby;
        /// <summary>
        /// Reset on every lobby enter or leave so the host republishes its keys once per lobby
        /// entry.
        /// </summary>
        private static bool _hostKeysPublished;
        /// <summary>
        /// Empty means nothing has been published yet in this lobby; the scent check reports the
        /// first non-empty payload as a first publish.
        /// </summary>
        private static string _lastScentPayload = string.Empty;

        private const float SNAPSHOT_INTERVAL = 3f;
        private const float SCENT_CHECK_INTERVAL = 5f;
        private const float BEACON_CHECK_INTERVAL = 5f;

        /// <summary>How often a missing Steam link is retried.</summary>
        private const float RETRY_INTERVAL = 15f;

        /// <summary>How long members get to connect before a missing mod is reported.</summary>
        private const float BEACON_GRACE = 15f;

        /// <summary>Event kind of a dog's yelp.</summary>
        private const byte EVENT_YELP = 1;

        public static bool IsServer
        {
            get => K9Net.IsServer();
        }

        private static bool _wired;

        public static void InitializeIfNeeded()
        {
            if (_wired) return;
            // Set before wiring so that a re-entrant call from PostPump after a successful Retry
            // cannot assign the handlers twice.
            _wired = true;  // once per process: hooks are permanent.

            K9SteamLink.OnContraband   = HandleContrabandFromClient;
            K9SteamLink.OnUnit         = HandleUnitFromHost;
            K9SteamLink.OnSnapshot     = HandleSnapshotFromHost;
            K9SteamLink.OnEvent        = HandleEventFromPeer;

            // Make the connection now if Steam is already up; otherwise
            // PostPump retries every RETRY_INTERVAL.
            K9SteamLink.TryInit();
        }

        // ========================= HOST SIDE =========================

        /// <summary>
        /// HOST: a unit enters the world. Called from every place K9 spawns one.
        /// Idempotent per ObjectId.
        /// </summary>
        public static void ServerSpawn(PoliceOfficer officer)
        {
            if (!IsServer || officer == null) return;

            int id = OfficerId(officer);
            // Zero is the "not settled" value from OfficerId; keying a unit on it would merge
            // every unready officer into one entry.
            if (id == 0)
            {
                // FishNet has not assigned the id yet; the dog is adopted later
                // via ServerEnsureRegistered.
                Logger.Debug("K9 ServerSpawn: officer has no usable network id yet.");
                return;
            }

            string guid = OfficerGuid(officer);

            // State already in the table (a re-forward) keeps its state; a new id
            // is spawned into Following.
            if (!_serverState.TryGetValue(id, out UnitState unit))
                _serverState[id] = unit = new UnitState(guid, K9NetState.Following, string.Empty);

            // Broadcast even on a re-forward, with the state the table holds; clients' ClientSpawn
            // ignores ids they already have.
            K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.Spawn, id, guid, (byte)unit.State, unit.TargetPlayerCode);
        }

        /// <summary>
        /// HOST: the behaviour state changed. Broadcast only on a real change.
        /// </summary>
        public static void ServerState(PoliceOfficer officer, K9NetState state, Player target)
        {
            if (!IsServer || officer == null) return;
            int id = OfficerId(officer);
            if (id == 0) return;

            string guid = OfficerGuid(officer);
            string targetCode = target != null ? K9ContrabandRegistry.PlayerCodeOf(target) : string.Empty;

            // Snapshots already repeat state every SNAPSHOT_INTERVAL, so an unchanged state and
            // target sends nothing extra.
            if (_serverState.TryGetValue(id, out UnitState prior) && prior.State == state && prior.TargetPlayerCode == targetCode)
                return; // nothing to say

            _serverState[id] = new UnitState(guid, state, targetCode);
            K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.State, id, guid, (byte)state, targetCode);
        }

        /// <summary>HOST: a unit left the world - any cause. Idempotent if absent.</summary>
        public static void ServerDespawn(PoliceOfficer officer)
        {
            if (!IsServer || officer == null) return;
            int id = OfficerId(officer);
            if (id == 0) return;

            // Removing an absent id is a no-op, but the Despawn is still broadcast, so clients
            // drop any copy they hold.
            _serverState.Remove(id);
            K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.Despawn, id, OfficerGuid(officer), (byte)K9NetState.Idle, string.Empty);
        }

        /// <summary>
        /// HOST: adopt a live dog the table does not know about, whatever order
        /// its Spawn/Start callbacks landed in. Idempotent; covers the case where
        /// the spawn hook fired before FishNet allocated its id.
        /// </summary>
        public static void ServerEnsureRegistered(PoliceOfficer officer)
        {
            if (!IsServer || officer == null) return;
            int id = OfficerId(officer);
            if (id == 0) return;

            // Adoption sends nothing; clients learn about this unit from the next snapshot, up to
            // SNAPSHOT_INTERVAL seconds later.
            if (_serverState.ContainsKey(id)) return;

            // A late-adopted unit starts as Following with no target, the same as a fresh spawn.
            _serverState[id] = new UnitState(OfficerGuid(officer), K9NetState.Following, string.Empty);
            Logger.Debug(string.Format("K9 registered officer {0} late (network id was not ready when its unit spawned).", id));
        }

        /// <summary>HOST: a member joined - send the current snapshot and keys.</summary>
        internal static void OnMemberJoinedServerSide()
        {
            if (!IsServer) return;

            // Keys go first so a joining member has tuning and scent data before the snapshot
            // spawns its dogs.
            K9SteamLink.PublishHostKeys(K9DogTuning.BuildHostPayload(), K9ScentTable.BuildHostPayload());
            SendSnapshot();
            // Restarts the BEACON_GRACE window so the new member has time to connect before being
            // reported.
            _lobbySettledAt = UnityEngine.Time.unscaledTime;
            _beaconFaultReported = false;
        }

        private static void SendSnapshot()
        {
            var entries = new List<K9SnapshotEntry>(_serverState.Count);
            foreach (var state in _serverState)
            {
                entries.Add(new K9SnapshotEntry
                {
                    OfficerId       = state.Key,
                    OfficerGuid     = state.Value.OfficerGuid,
                    State           = (byte)state.Value.State,
                    TargetPlayerCode= state.Value.TargetPlayerCode
                });
            }

            // Sent even when the table is empty; an empty snapshot makes every client despawn all
            // of its dogs.
            K9SteamLink.BroadcastSnapshot(entries);
        }

        // ========================== CLIENT SIDE ==========================

        /// <summary>
        /// HOST: a member's contraband report. Goes through the same table the
        /// host's own reports go through.
        /// </summary>
        private static void HandleContrabandFromClient(string playerCode, uint seq, byte flags, byte minStealth, float scent)
        {
            // Only bit 0 of flags is read here, as the validity flag.
            bool valid = (flags & 1) != 0;
            K9ContrabandRegistry.Submit(playerCode, seq, valid, minStealth, scent);
        }

        private static void CheckBeacons()
        {
            // Outside a lobby the grace timer and the warning latch are reset, so the next lobby
            // starts fresh.
            if (!K9SteamLink.IsInLobby) { _lobbySettledAt = 0f; _beaconFaultReported = false; return; }

            // Zero means "not yet timed"; the first check in a lobby starts the grace window
            // instead of reporting at once.
            if (_lobbySettledAt <= 0f) _lobbySettledAt = UnityEngine.Time.unscaledTime;
            if (UnityEngine.Time.unscaledTime - _lobbySettledAt < BEACON_GRACE) return;  // members are still connecting

            List<string> silent = K9SteamLink.GetMembersWithoutMod();
            // Once everyone responds the latch is cleared, so a later silent member is reported
            // again.
            if (silent.Count == 0) { _beaconFaultReported = false; return; }
            if (_beaconFaultReported) return;                                            // already said it, do not nag
            _beaconFaultReported = true;

            Logger.Warning(string.Format(
                "K9 PATROL IS NOT RESPONDING ON {0} MACHINE(S) IN THIS LOBBY: {1}. ",
                silent.Count, string.Join(", ", silent)) +
                "K9 Patrol is built on the assumption that everyone in the lobby has it installed, and these players will never be detected by a police dog. " +
                "Check that they have the mod, that it matches their game build (Mono vs IL2CPP), and that they also have SteamNetworkLib.");
        }

        private static void HandleUnitFromHost(byte op, int officerId, string officerGuid,
            byte state, string targetPlayerCode)
        {
            switch ((K9UnitMessage.Op)op)
            {
                case K9UnitMessage.Op.Spawn:
                    ClientSpawn(officerId, officerGuid);
                    ClientApplyState(officerId, state, targetPlayerCode);
                    break;
                case K9UnitMessage.Op.State:
                    // The unit is spawned first so a State that arrives without its Spawn still
                    // produces a dog; ClientSpawn is a no-op for a known id.
                    ClientSpawn(officerId, officerGuid); // in case the spawn message was lost
                    ClientApplyState(officerId, state, targetPlayerCode);
                    break;
                case K9UnitMessage.Op.Despawn:
                    ClientDespawn(officerId);
                    break;
            }
        }

        /// <summary>
        /// An empty entry list makes every local dog stale and despawns it.
        /// </summary>
        private static void HandleSnapshotFromHost(List<K9SnapshotEntry> entries)
        {
            // Reconcile by set: spawn anything missing, apply state, and despawn
            // any local dog the host no longer has.
            var wanted = new HashSet<int>();
            foreach (K9SnapshotEntry entry in entries)
            {
                wanted.Add(entry.OfficerId);
                ClientSpawn(entry.OfficerId, entry.OfficerGuid);
                ClientApplyState(entry.OfficerId, entry.State, entry.TargetPlayerCode);
            }

            // The stale ids are collected first and removed afterwards, because ClientDespawn
            // removes from _clientDogs and the Keys loop would otherwise throw.
            List<int> stale = null;
            foreach (int id in _clientDogs.Keys)
            {
                if (!wanted.Contains(id)) (stale ?? (stale = new List<int>())).Add(id);
            }
            if (stale == null) return;
            foreach (int id in stale)
            {
                Logger.Debug(string.Format("K9 snapshot despawn: officer {0} is no longer in the host's list.", id));
                ClientDespawn(id);
            }
        }

        /// <summary>CLIENT: spawn (or adopt) the visual dog for an authority unit.</summary>
        private static void ClientSpawn(int officerId, string officerGuid)
        {
            // The host's units are its real dogs; only clients build visual copies.
            if (IsServer) return;
            // An entry whose dog was destroyed by Unity fails the null check and is rebuilt, not
            // skipped.
            if (_clientDogs.TryGetValue(officerId, out K9NPC existing) && existing != null) return;

            PoliceOfficer officer = FindOfficer(officerId, officerGuid);
            if (officer == null)
            {
                // The snapshot can arrive before the matching police unit has
                // replicated here. Say so once per id, then go quiet: the retry
                // still happens for as long as the host keeps the entry listed.
                if (_spawnMissWarned.Add(officerId))
                    Logger.Debug(string.Format("K9 client: host reports a unit on officer {0} (guid {1}) ", officerId, officerGuid) +
                                 "which is not in this scene yet. Will retry on the next snapshot.");
                return;
            }
            // Cleared on success so that a later miss for the same id is logged again.
            _spawnMissWarned.Remove(officerId);

            K9NPC dog = K9DogFactory.Build(officer, $"K9_ClientDog_{officerId}");
            // If the factory fails nothing is stored, and the next snapshot or State message tries
            // again.
            if (dog == null) return;
            _clientDogs[officerId] = dog;
            Logger.Msg(string.Format("K9 client dog spawned for officer {0} ({1}).", officerId, officer.name));
        }

        /// <summary>CLIENT: push the authority's chosen target at the local dog.</summary>
        private static void ClientApplyState(int officerId, byte state, string targetPlayerCode)
        {
            if (IsServer) return;
            if (!_clientDogs.TryGetValue(officerId, out K9NPC dog) || dog == null) return;

            Player target = null;
            K9NetState s = (K9NetState)state;
            // Idle and Following never carry a target, so any code sent with them is ignored and
            // the target is cleared.
            bool wantsTarget = s == K9NetState.Tracking || s == K9NetState.Investigating || s == K9NetState.Searching;
            // An unknown player code also leaves target null, which clears the dog's pursuit.
            if (wantsTarget && !string.IsNullOrEmpty(targetPlayerCode))
                target = FindPlayer(targetPlayerCode);

            // Gaining a target is the alert transition. A client never runs the
            // host's detection code, so it is fired here - only on the transition,
            // so snapshot repeats do not restart it.
            bool hadTarget = dog._pursuitTarget != null;
            // The old target is read before it is overwritten, so the alert fires only on the
            // change from none to some.
            dog._pursuitTarget = target;

            if (!hadTarget && target != null)
            {
                // Failures are swallowed so that one faulty dog does not stop the rest of a
                // snapshot from applying.
                try { dog.TriggerAlert(); } catch { /* non-fatal */ }
            }
        }

        private static void ClientDespawn(int officerId)
        {
            if (_clientDogs.TryGetValue(officerId, out K9NPC dog))
            {
                if (dog != null && dog.gameObject != null)
                    UnityEngine.Object.Destroy(dog.gameObject);
            }
            // Removed even when the dog was already destroyed, so stale keys do not stay in the
            // table.
            _clientDogs.Remove(officerId);
        }

        /// <summary>HOST: clear on leaving the lobby / map change.</summary>
        internal static void ServerClearAll()
        {
            _serverState.Clear();
            // The GUID warnings are reset so that the next scene warns afresh.
            _guidFallbackWarned.Clear();
        }

        /// <summary>CLIENT: clear on leaving the lobby / map change.</summary>
        internal static void ClientClearAll()
        {
            foreach (var kv in _clientDogs)
            {
                if (kv.Value != null && kv.Value.gameObject != null)
                    UnityEngine.Object.Destroy(kv.Value.gameObject);
            }
            _clientDogs.Clear();
            _spawnMissWarned.Clear();
        }

        // ===================== PUMP (run every frame) =====================

        private static bool _pumpAnnounced;

        /// <summary>
        /// Drives the Steam packet pump and the contraband publisher. Called
        /// every frame.
        /// </summary>
        public static void Pump()
        {
            if (!_pumpAnnounced) { _pumpAnnounced = true; Logger.Msg("K9 pump is running (first tick)."); }
            K9SteamLink.Pump();
            K9ContrabandPublisher.Tick();
        }

        /// <summary>
        /// Called after the frame's updates run: retries the Steam link, tracks
        /// lobby transitions and performs the slow host reconcile work.
        /// </summary>
        public static void PostPump()
        {
            float now = UnityEngine.Time.unscaledTime;

            // While the link is down this runs at most once every RETRY_INTERVAL seconds;
            // _nextRetryAt starts at 0, so the first frame retries at once.
            if (!K9SteamLink.Available && now >= _nextRetryAt)
            {
                _nextRetryAt = now + RETRY_INTERVAL;
                K9SteamLink.Retry();
                // InitializeIfNeeded wires the handlers only the first time; a repeat TryInit sees
                // _impl set and returns.
                if (K9SteamLink.Available) InitializeIfNeeded();
            }

            // Lobby transitions are polled here; leaving the lobby drops the
            // client dogs and every contraband report.
            bool inLobby = K9SteamLink.IsInLobby;
            // Lobby changes are polled once per frame; a leave followed by a rejoin within the
            // same frame is never seen.
            if (inLobby != _wasInLobby)
            {
                _wasInLobby = inLobby;
                _hostKeysPublished = false;
                _lastScentPayload = string.Empty;    // republish once discovery has run
                // Zero makes the scent check due on the next host frame.
                _nextScentCheckAt = 0f;              // check promptly after joining
                _lobbySettledAt = inLobby ? now : 0f; // grace window for beacon checks
                _beaconFaultReported = false;        // arm the one-shot warning afresh
                if (!inLobby)
                {
                    ClientClearAll();
                    K9ContrabandRegistry.Clear();
                    K9ContrabandPublisher.Reset();
                    Logger.Debug("K9 left the lobby; client dogs and contraband reports dropped.");
                }
            }

            // Everything below needs lobby peers, so nothing is pruned, snapshotted or checked
            // outside a lobby.
            if (!inLobby) return;

            if (IsServer)
            {
                // Publish the host keys once per lobby entry.
                if (!_hostKeysPublished)
                {
                    // Sets the latch before publishing; a failed publish is only logged by the
                    // facade and is not retried until the lobby changes.
                    _hostKeysPublished = true;
                    K9SteamLink.PublishHostKeys(K9DogTuning.BuildHostPayload(), K9ScentTable.BuildHostPayload());
                }

                if (now >= _nextSnapshotAt)
                {
                    _nextSnapshotAt = now + SNAPSHOT_INTERVAL;
                    // Dead units are pruned first so the snapshot does not list them and clients
                    // do not respawn them.
                    PruneDeadOfficers();
                    SendSnapshot();
                }

                if (now >= _nextScentCheckAt)
                {
                    _nextScentCheckAt = now + SCENT_CHECK_INTERVAL;
                    // Discovery fills the scent table while it runs - republish
                    // whenever the table's payload has actually CHANGED.
                    string payload = K9ScentTable.BuildHostPayload();
                    // Compares the whole payload string, so any change to it republishes both
                    // keys, with tuning rebuilt too.
                    if (payload != _lastScentPayload)
                    {
                        bool first = string.IsNullOrEmpty(_lastScentPayload);
                        _lastScentPayload = payload;
                        K9SteamLink.PublishHostKeys(K9DogTuning.BuildHostPayload(), payload);
                        Logger.Debug(first
                            ? "K9 scent table published for the first time (discovery has run)."
                            : "K9 scent table changed; republished for every client in the lobby.");
                    }
                }

                if (now >= _nextBeaconCheckAt)
                {
                    _nextBeaconCheckAt = now + BEACON_CHECK_INTERVAL;
                    CheckBeacons();
                }
            }
        }

        /// <summary>
        /// HOST: drop units whose officer is dead/gone without the "exit" hook
        /// having fired, and tell clients to drop their copies.
        /// </summary>
        private static void PruneDeadOfficers()
        {
            List<int> gone = null;
            foreach (var kv in _serverState)
            {
                PoliceOfficer officer = FindOfficer(kv.Key, kv.Value.OfficerGuid);
                // A missing Health component counts as gone, the same as a dead officer.
                if (officer == null || officer.Health == null || officer.Health.IsDead)
                    (gone ?? (gone = new List<int>())).Add(kv.Key);
            }
            if (gone == null) return;

            foreach (int id in gone)
            {
                // The GUID is read before removal because the Despawn message carries it.
                string guid = _serverState[id].OfficerGuid;
                _serverState.Remove(id);
                K9SteamLink.BroadcastUnit((byte)K9UnitMessage.Op.Despawn, id, guid, (byte)K9NetState.Idle, string.Empty);
            }
        }

        // ============================ ID RESOLUTION ============================

        /// <summary>The host's ObjectId for a unit, or 0 when FishNet has not settled it yet.</summary>
        internal static int OfficerId(PoliceOfficer officer)
        {
            if (officer == null) return 0;
            try
            {
                NetworkObject nob = officer.NetworkObject;
                // Zero doubles as "no id"; any exception from reading NetworkObject also yields 0,
                // so callers treat it as not yet ready.
                return nob != null ? nob.ObjectId : 0;
            }
            catch
            {
                return 0;
            }
        }

        internal static string OfficerGuid(PoliceOfficer officer)
        {
            if (officer == null) return string.Empty;
            // An empty string means "no GUID", and FindOfficer and FindLocalDog skip the GUID
            // match when it is empty.
            try { return officer.GUID.ToString(); }
            catch { return string.Empty; }
        }

        private static PoliceOfficer FindOfficer(int objectId, string guid)
        {
            try
            {
                foreach (PoliceOfficer o in PoliceOfficer.Officers)
                {
                    if (o == null) continue;
                    // objectId 0 never matches, so officers that are not ready are found only
                    // through the GUID pass.
                    if (OfficerId(o) == objectId && objectId != 0) return o;
                }
                if (!string.IsNullOrEmpty(guid))
                {
                    foreach (PoliceOfficer o in PoliceOfficer.Officers)
                    {
                        if (o == null) continue;
                        if (OfficerGuid(o) == guid)
                        {
                            // Warn once per distinct guid.
                            if (_guidFallbackWarned.Add(guid))
                            {
                                if (IsServer)
                                    Logger.Warning(string.Format(
                                        "K9 resolved officer {0} by GUID because ObjectId {1} is not in this scene. " +
                                        "This id came from THIS machine's own unit table, so it is stale local state, not a cross-machine disagreement - " +
                                        "the table should have been cleared on the scene change.",
                                        guid, objectId));
                                else
                                    Logger.Warning(string.Format(
                                        "K9 resolved officer {0} by GUID because ObjectId {1} did not match anything here. " +
                                        "This id came off the wire, so NetworkObject.ObjectId IS NOT CONSISTENT ACROSS MACHINES and the design's section 2.2 is wrong - please report this line, it settles a question no session could test.",
                                        guid, objectId));
                            }
                            return o;
                        }
                    }
                }
            }
            catch
            {
                // never let a lookup failure break a broadcast.
            }
            return null;
        }

        /// <summary>The player's centre point where the game gives one, else its position.</summary>
        internal static Vector3 CenterOf(Player p)
            => HasCenterMarker(p) ? p.CenterPointTransform.position : p.transform.position;

        internal static bool HasCenterMarker(Player p)
            => p != null && p.CenterPointTransform != null;

        /// <summary>Resolve a player by steam-id code.</summary>
        private static Player FindPlayer(string playerCode)
        {
            if (string.IsNullOrEmpty(playerCode)) return null;
            try
            {
                // Linear scan of the cache; the first player whose code matches wins.
                foreach (Player p in K9Manager.PlayerCache)
                {
                    if (p != null && K9ContrabandRegistry.PlayerCodeOf(p) == playerCode) return p;
                }
            }
            catch
            {
                // cache not built yet - the next state packet will try again
            }
            return null;
        }

        // ======================= SOUND BEACONS: YELP ========================

        /// <summary>
        /// A unit's yelp just voiced - tell every peer which unit it belonged to.
        /// </summary>
        internal static void BroadcastDogYelp(PoliceOfficer officer)
        {
            if (officer == null) return;
            int id = OfficerId(officer);
            string guid = OfficerGuid(officer);

            // Neither key yet - a peer could never find the dog, so skip it.
            if (id == 0 && string.IsNullOrEmpty(guid))
            {
                Logger.Debug("K9 yelp not broadcast: the officer has neither a network id nor a GUID yet.");
                return;
            }

            K9SteamLink.BroadcastEvent(EVENT_YELP, id, guid);
        }

        /// <summary>A peer's unit yelped: play it on the matching local dog.</summary>
        private static void HandleEventFromPeer(byte kind, int officerId, string officerGuid)
        {
            // Only yelp events are handled; any other kind byte is dropped without a log.
            if (kind != EVENT_YELP) return;

            K9NPC dog = FindLocalDog(officerId, officerGuid);
            if (dog == null)
            {
                Logger.Debug(string.Format(
                    "K9 yelp for officer {0} arrived but no dog here follows that officer.", officerId));
                return;
            }

            dog.PlayRemoteYelp();
        }

        /// <summary>
        /// The dog this machine knows as the given unit of the given officer.
        /// Matched by ObjectId first, then by GUID.
        /// </summary>
        private static K9NPC FindLocalDog(int officerId, string officerGuid)
        {
            try
            {
                // Searches every live dog on this machine, host or client, not just _clientDogs,
                // so the host's own dogs can also play a peer's yelp.
                foreach (K9NPC dog in K9NPC.Live)
                {
                    if (dog == null || dog._officer == null) continue;
                    if (officerId != 0 && OfficerId(dog._officer) == officerId) return dog;
                }
                if (string.IsNullOrEmpty(officerGuid)) return null;
                foreach (K9NPC dog in K9NPC.Live)
                {
                    if (dog == null || dog._officer == null) continue;
                    if (OfficerGuid(dog._officer) == officerGuid) return dog;
                }
            }
            catch
            {
                // the live-dog registry is not built yet - the next yelp retries
            }
            return null;
        }

        /// <summary>
        /// GUIDs already warned about, so the GUID-fallback warning appears once
        /// per officer.
        /// </summary>
        private static readonly HashSet<string> _guidFallbackWarned = new HashSet<string>();

        /// <summary>
        /// Officer ids a snapshot has named that this scene could not supply yet,
        /// warned about once each. Removed once the dog is spawned.
        /// </summary>
        private static readonly HashSet<int> _spawnMissWarned = new HashSet<int>();
    }
}
