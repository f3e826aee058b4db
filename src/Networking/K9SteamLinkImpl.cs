using System;
using System.Collections.Generic;
using SteamNetworkLib;
using SteamNetworkLib.Core;
using SteamNetworkLib.Events;
using Steamworks;
using K9_Patrol.Source.Utils;

namespace K9_Patrol.Source.Networking
{
    /// <summary>
    /// The K9 client's one contact with SteamNetworkLib.
    ///
    /// Everything is rescued and logged once per path, and P2P packets are read
    /// down regardless so a handler failure can never leave the queue stuck.
    /// </summary>
    internal sealed class K9SteamLinkImpl : IK9SteamLink
    {
        // Our channel. The library's own traffic lives on low channels; ours must not collide.
        private const int CHANNEL = 77;

        // Lobby keys K9 owns. Distinct prefix so nothing else's data is touched.
        private const string KEY_HOST   = "k9p.host";      // steam id64 of chosen host
        private const string KEY_PROTO  = "k9p.proto";     // expected protocol version
        private const string KEY_CFG    = "k9p.cfg";       // host's K9DogTuning payload
        private const string KEY_SCENTS = "k9p.scents";    // host's scent table payload
        private const string KEY_MOD    = "k9p.mod";       // per-member: which mod version is running on them

        private SteamNetworkClient _client;
        private string _localPlayerCode = string.Empty;
        private bool _firstPacketLogged;

        // Pump-fault de-duplication: set of paths already reported.
        private readonly HashSet<string> _pumpFaultsReported = new HashSet<string>();

        // Impostor de-dup: K9 packets from a non-host peer, reported once per
        // peer, then silent.
        private readonly HashSet<ulong> _impostorWarned = new HashSet<ulong>();

        public bool IsInLobby => _client != null && _client.IsInLobby;
        public string LocalPlayerCode => _localPlayerCode;

        // -------------------------------------------------------------- init/pump

        public bool Init()
        {
            var rules = new NetworkRules
            {
                // We ride a single channel of our own so K9 traffic can't collide
                // with anything else SteamNetworkLib does.
                MinReceiveChannel = CHANNEL,
                MaxReceiveChannel = CHANNEL,
                // Reliable by default; snapshots are sent unreliable per-send.
                DefaultSendType = EP2PSend.k_EP2PSendReliable,
            };

            _client = new SteamNetworkClient(rules);
            // On a failed Initialize, _client is nulled. IsInLobby then reads false and every
            // send, publish and pump returns early.
            if (!_client.Initialize())
            {
                _client = null;
                return false;
            }

            // If the id cannot be read, the code stays empty. OnJoinedAnyLobby tries again.
            try { _localPlayerCode = _client.LocalPlayerId64.ToString(K9Proto.Inv); }
            catch { }

            _client.OnLobbyJoined   += HandleLobbyJoined;
            _client.OnLobbyCreated  += HandleLobbyCreated;
            _client.OnLobbyLeft     += HandleLobbyLeft;
            _client.OnLobbyDataChanged += HandleLobbyDataChanged;
            _client.OnMemberJoined  += HandleMemberJoined;

            _client.RegisterMessageHandler<K9ContrabandMessage>(HandleContraband);
            _client.RegisterMessageHandler<K9UnitMessage>      (HandleUnit);
            _client.RegisterMessageHandler<K9SnapshotMessage>  (HandleSnapshot);
            _client.RegisterMessageHandler<K9EventMessage>     (HandleEvent);

            Logger.Msg($"K9 Steam client initialised on channel {CHANNEL}. localPlayerCode={_localPlayerCode} "
                + $"inLobby={_client.IsInLobby} steamSaysHost={SafeIsHost()} fishNetSaysServer={K9Net.IsServer()}");

            // Already in a lobby at init: run the join path now.
            if (_client.IsInLobby) OnJoinedAnyLobby();
            return true;
        }

        public void Pump()
        {
            if (_client == null) return;
            try { _client.ProcessIncomingMessages(); }
            catch (Exception ex) { PumpFault("ProcessIncomingMessages", ex); }

            DrainOurChannel();
        }

        /// <summary>
        /// Reads our channel's packets directly, every frame.
        ///
        /// Everything is read down and discarded regardless of whether it parses:
        /// a single oversized or malformed packet must not wedge the channel for
        /// every packet behind it forever.
        /// </summary>
        // Largest packet we read whole; anything bigger is discarded.
        private const uint MAX_PACKET_BYTES = 524288;
        private const int  MAX_PACKETS_PER_PUMP = 64;

        private void DrainOurChannel()
        {
            try
            {
                int pulled = 0;
                // The cap of 64 per pump keeps a burst from stalling one frame. Anything left over
                // stays queued and is read on the next Pump.
                while (pulled < MAX_PACKETS_PER_PUMP)
                {
                    if (!SteamNetworking.IsP2PPacketAvailable(out uint avail, CHANNEL)) return;
                    // avail comes from IsP2PPacketAvailable. Anything in 1..524288 bytes is read
                    // whole; 0 or more than 524288 bytes is pulled and dropped unparsed.
                    if (avail == 0 || avail > MAX_PACKET_BYTES)
                    {
                        // An empty or implausible packet cannot be ours and would either
                        // trip the native read or stall the loop. Pull it out and move on.
                        ReadAndDiscard(avail);
                        pulled++;
                        continue;
                    }

                    var buf = new byte[avail];
                    // If the read fails, stop for this frame rather than spin. Any remaining
                    // packets are retried on the next Pump.
                    if (!SteamNetworking.ReadP2PPacket(buf, avail, out uint bytesRead, out CSteamID sender, CHANNEL))
                        return;
                    // An empty read still counts toward the per-pump cap, so the loop always ends.
                    if (bytesRead == 0) { pulled++; continue; }

                    byte[] payload;
                    // Copy only when the read came back shorter than the buffer. The usual full
                    // read hands the buffer over as-is.
                    if (bytesRead == buf.Length) payload = buf;
                    else { payload = new byte[bytesRead]; Array.Copy(buf, payload, (int)bytesRead); }

                    if (!_firstPacketLogged)
                    {
                        // One line proving traffic actually arrives on our channel.
                        _firstPacketLogged = true;
                        Logger.Msg($"K9 first P2P packet received on channel {CHANNEL} from " +
                            $"{sender.m_SteamID} ({bytesRead} bytes). The wire is live in this direction.");
                    }

                    Dispatch(payload, sender);
                    pulled++;
                }
            }
            catch (Exception ex) { PumpFault("DrainOurChannel", ex); }
        }

        /// <summary>
        /// Our MessageReceived equivalent. Unknown types from other mods sharing our
        /// channel are dropped silently.
        /// </summary>
        private void Dispatch(byte[] payload, CSteamID sender)
        {
            string type;
            try
            {
                // Payloads that are not in SteamNetworkLib's framing, such as other traffic
                // sharing channel 77, are dropped silently.
                if (!SteamNetworkLib.Utilities.MessageSerializer.IsValidMessage(payload)) return;
                type = SteamNetworkLib.Utilities.MessageSerializer.GetMessageType(payload);
            }
            catch (Exception ex) { PumpFault("Dispatch/header", ex); return; }
            // An empty type matches no handler, so it returns before attempting deserialisation.
            if (string.IsNullOrEmpty(type)) return;

            try
            {
                // These four mirror HandleContraband/HandleUnit/HandleSnapshot/HandleEvent,
                // which remain the only place runtime decisions are made.
                if (type == K9ContrabandMessage.TypeName)
                    HandleContraband(SteamNetworkLib.Utilities.MessageSerializer.CreateMessage<K9ContrabandMessage>(payload), sender);
                else if (type == K9UnitMessage.TypeName)
                    HandleUnit(SteamNetworkLib.Utilities.MessageSerializer.CreateMessage<K9UnitMessage>(payload), sender);
                else if (type == K9SnapshotMessage.TypeName)
                    HandleSnapshot(SteamNetworkLib.Utilities.MessageSerializer.CreateMessage<K9SnapshotMessage>(payload), sender);
                else if (type == K9EventMessage.TypeName)
                    HandleEvent(SteamNetworkLib.Utilities.MessageSerializer.CreateMessage<K9EventMessage>(payload), sender);
            }
            catch (Exception ex) { PumpFault("Dispatch/" + type, ex); }
        }

        private void ReadAndDiscard(uint size)
        {
            try
            {
                // A zero-size packet still takes a 1-byte buffer, and an oversized one is read
                // into a MAX_PACKET_BYTES buffer. Either way the read pulls the packet off the
                // queue, so the loop is not offered the same packet again.
                uint n = size == 0 ? 1u : size > MAX_PACKET_BYTES ? MAX_PACKET_BYTES : size;
                SteamNetworking.ReadP2PPacket(new byte[n], n, out _, out _, CHANNEL);
            }
            catch { /* nothing to discard */ }
        }

        /// <summary>Logged once per path, then suppressed.</summary>
        private void PumpFault(string where, Exception ex)
        {
            // A path already in the set returns early. Each distinct `where` string is logged
            // once, so "Dispatch/" + type yields one entry per message type seen.
            if (!_pumpFaultsReported.Add(where)) return;
            Logger.Error($"K9 pump fault in {where}: {ex.GetType().Name}: {ex.Message}. Further faults here will be silent.");
        }

        public void Dispose()
        {
            // Dispose can be called more than once; after the first call _client is null.
            if (_client == null) return;
            try
            {
                _client.OnLobbyJoined   -= HandleLobbyJoined;
                _client.OnLobbyCreated  -= HandleLobbyCreated;
                _client.OnLobbyLeft     -= HandleLobbyLeft;
                _client.OnLobbyDataChanged -= HandleLobbyDataChanged;
                _client.OnMemberJoined  -= HandleMemberJoined;
            }
            catch { }
            // Handlers are detached first, so nothing runs against a disposed client.
            try { _client.Dispose(); }
            catch { }
            _client = null;
        }

        // ------------------------------------------------------------- lobby side

        // Hosting and joining are two different events; K9 handles both the same way.
        private void HandleLobbyJoined(object s, LobbyJoinedEventArgs e) => OnJoinedAnyLobby();
        private void HandleLobbyCreated(object s, LobbyCreatedEventArgs e) => OnJoinedAnyLobby();

        private void HandleLobbyLeft(object s, LobbyLeftEventArgs e)
        {
            // Anything adopted for a host that is no longer here must not survive
            // into a lobby where nobody asked for it.
            K9DogTuning.Clear();
            K9ScentTable.ClearHostTable();
            // Forgetting the last-seen payloads means that rejoining a lobby with an identical
            // payload applies it again, instead of being skipped as unchanged.
            _lastTuningSeen   = string.Empty;
            _lastScentsSeen   = string.Empty;
            Logger.Debug("K9 left the lobby; dog tuning and scent table reset to local values.");
        }

        private void OnJoinedAnyLobby()
        {
            try { _localPlayerCode = _client.LocalPlayerId64.ToString(K9Proto.Inv); } catch { }

            PublishModBeacon();
            ReadHostKeys();

            bool steamHost = SafeIsHost();
            bool isServer  = K9Net.IsServer();
            Logger.Msg($"K9 lobby ready. localPlayerCode={_localPlayerCode} steamSaysHost={steamHost} fishNetSaysServer={isServer}");
            // A disagreement is only logged. Every authority check below uses K9Net.IsServer, not
            // Steam's host flag.
            if (steamHost != isServer)
                Logger.Warning($"K9: Steam and FishNet disagree about who is the host (steam={steamHost}, fishnet={isServer}). "
                    + "FishNet's answer is the one being used. If K9 behaves oddly in this session, start here.");
        }

        private void HandleMemberJoined(object s, MemberJoinedEventArgs e)
        {
            // Only the host reacts to joins; clients learn about newcomers from the host's keys
            // and snapshots.
            if (!K9Net.IsServer()) return;
            Logger.Debug($"K9: member joined ({SafeName(e)}); host will re-publish keys and snapshot.");
            K9NetSync.OnMemberJoinedServerSide();
        }

        /// <summary>
        /// Apply a lobby-data change, but only if it differs from what was last seen:
        /// applying an unchanged payload would reset every affected dog to its host
        /// default for no reason.
        /// </summary>
        private void HandleLobbyDataChanged(object s, LobbyDataChangedEventArgs e)
        {
            try
            {
                // Keys other than cfg and scents, including other mods' keys, are ignored.
                if (e == null) return;
                if (e.Key == KEY_CFG)         ApplyTuningIfNew(e.NewValue);
                else if (e.Key == KEY_SCENTS) ApplyScentsIfNew(e.NewValue);
            }
            catch (Exception ex) { Logger.Debug("K9 lobby data change: " + ex.Message); }
        }

        private void ReadHostKeys()
        {
            try
            {
                string proto = _client.GetLobbyData(KEY_PROTO);
                // An empty or unparsable proto key gives no warning. Only a parsed version that
                // differs from ours is flagged.
                if (!string.IsNullOrEmpty(proto) && K9Proto.TryVersion(proto, out int hostProto)
                    && hostProto != K9Proto.Version)
                {
                    Logger.Warning($"K9 PROTOCOL MISMATCH: this machine speaks {K9Proto.Version}, the host speaks {hostProto}. "
                        + "K9 multiplayer will not work in this lobby until both machines run the same mod version.");
                }
                ApplyTuningIfNew(_client.GetLobbyData(KEY_CFG));
                ApplyScentsIfNew(_client.GetLobbyData(KEY_SCENTS));
            }
            catch (Exception ex) { Logger.Debug("K9 could not read host keys: " + ex.Message); }
        }

        private void ApplyTuningIfNew(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            // Record the payload before the host check, so the host's own write, echoed back
            // through OnLobbyDataChanged, matches and is skipped. The host never adopts its own
            // tuning; only clients apply it.
            if (payload == _lastTuningSeen) return;
            _lastTuningSeen = payload;
            if (K9Net.IsServer()) return;
            K9DogTuning.ApplyHostPayload(payload);
        }

        private void ApplyScentsIfNew(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            // Same order as ApplyTuningIfNew: remember first, then let only non-hosts apply.
            if (payload == _lastScentsSeen) return;
            _lastScentsSeen = payload;
            if (K9Net.IsServer()) return;
            K9ScentTable.ApplyHostPayload(payload);
        }

        /// <summary>
        /// Publish host-owned values. Only the host ever writes lobby data.
        /// Outside a lobby this does nothing.
        /// </summary>
        public void PublishHostKeys(string tuningPayload, string scentsPayload)
        {
            if (_client == null || !_client.IsInLobby) return;
            // Lobby data written by a client would be picked up by every other client as host
            // tuning, so non-hosts must return here.
            if (!K9Net.IsServer()) return; // clients must never write these keys

            _client.SetLobbyData(KEY_HOST,   _localPlayerCode);
            _client.SetLobbyData(KEY_PROTO,  K9Proto.Version.ToString(K9Proto.Inv));
            // A null payload is written as empty. Receivers skip empty values, so clients keep
            // their local settings.
            _client.SetLobbyData(KEY_CFG,    tuningPayload ?? string.Empty);
            // Pre-seeding the last-seen value means the change callback for this write is treated
            // as already applied.
            _lastTuningSeen = tuningPayload ?? string.Empty;          // do not echo our own write back into ourselves
            string sp = scentsPayload ?? string.Empty;
            _client.SetLobbyData(KEY_SCENTS, sp);
            _lastScentsSeen = sp;

            Logger.Msg($"K9 host keys published. host={_localPlayerCode} proto={K9Proto.Version} "
                + "cfg=" + tuningPayload + " scents=" + DescribeScents(sp));
        }

        private static string DescribeScents(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return "(none - clients stay on their own files)";
            try
            {
                var f = payload.Split('|');
                // The scent payload has 7 '|' fields, and fields 4, 5 and 6 are counted. Any other
                // shape is only described by its length.
                if (f.Length != 7) return $"(unrecognised, {payload.Length} chars)";
                // Rows per table, then the UTF-8 size. Byte count differs from payload.Length when
                // there are non-ASCII characters.
                return $"{Count(f[4])}/{Count(f[5])}/{Count(f[6])} " + $"({System.Text.Encoding.UTF8.GetByteCount(payload)} bytes)";
            }
            catch { return "(undescribable)"; }
        }

        internal static int Count(string field) // number of '~' separators in the field
        {
            // This counts '~' characters, not entries. "a~b~c~" gives 3, but "a~b~c" gives 2, so
            // the result is one row per terminator.
            int rows = 0; for (int i = 0; i < field.Length; i++) if (field[i] == '~') rows++;
            return rows;
        }

        // -------------------------------------------------------------- mod beacon
        //
        // Every member declares what they are running in a key readable by all
        // (GetDataForAllPlayers); a member missing the key is running without the mod.

        public void PublishModBeacon()
        {
            if (_client == null || !_client.IsInLobby) return;
            // The beacon is "<mod version>/<protocol>", for example "1.1.1/2". Any non-empty value
            // counts as having the mod.
            _client.SetMyData(KEY_MOD, $"{BuildVersion.Value}/{K9Proto.Version}");
            Logger.Debug($"K9 mod beacon published: {BuildVersion.Value}/{K9Proto.Version}");
        }

        public List<string> GetMembersWithoutMod()
        {
            var missing = new List<string>();
            if (_client == null || !_client.IsInLobby) return missing;
            var data = _client.GetDataForAllPlayers(KEY_MOD);
            foreach (var m in _client.GetLobbyMembers())
            {
                if (m == null) continue;
                // The local player is never listed. Our own beacon may not be visible yet right
                // after joining.
                if (m.SteamId64 == _client.LocalPlayerId64) continue; // that is us
                string v;
                // No value here: no beacon visible.
                if (!data.TryGetValue(m.SteamId, out v) || string.IsNullOrEmpty(v))
                    missing.Add($"{m.DisplayName} ({m.SteamId64})");
            }
            return missing;
        }

        // -------------------------------------------------------------- messaging

        /// <summary>
        /// Client -> host. Addressed to the host member directly: the host is the one peer
        /// that MUST receive it.
        /// </summary>
        public void SendContrabandToHost(uint seq, byte flags, byte minStealth, float scent)
        {
            if (_client == null || !_client.IsInLobby) return;
            var host = _client.GetHostMember();
            // Before the host member is known, reports are dropped and not queued. The caller's
            // next report carries the state again.
            if (host == null)
            {
                Logger.Debug("K9 contraband: no host member yet.");
                return;
            }
            var message = new K9ContrabandMessage(seq, flags, minStealth, scent);
            var task = _client.P2PManager.SendMessageAsync(host.SteamId, message, CHANNEL,
                Steamworks.EP2PSend.k_EP2PSendReliable);
            // Only faults are logged. A successful send has no continuation, and a null task from
            // the library is skipped.
            if (task != null)
                task.ContinueWith(
                    x => { if (x.IsFaulted) Logger.Debug("K9 contraband send faulted: " + x.Exception?.GetBaseException().Message); },
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

            Logger.Debug($"K9 contraband published seq={seq} flags={flags} minStealth={minStealth} scent={scent:0.###} -> host {host.SteamId64}");
        }

        public void BroadcastEvent(byte kind, int officerId, string officerGuid)
        {
            if (_client == null || !_client.IsInLobby) return;
            var msg = new K9EventMessage((K9EventMessage.Kind)kind, officerId, officerGuid);
            _client.P2PManager.BroadcastMessage(msg, CHANNEL, Steamworks.EP2PSend.k_EP2PSendReliable);
            Logger.Debug($"K9 event broadcast kind={kind} officer={officerId}");
        }

        /// <summary>Host -> everyone, per-unit state change.</summary>
        public void BroadcastUnit(byte op, int officerId, string officerGuid, byte state, string targetPlayerCode)
        {
            if (_client == null || !_client.IsInLobby) return;
            var msg = new K9UnitMessage((K9UnitMessage.Op)op, officerId, officerGuid, state, targetPlayerCode);
            _client.P2PManager.BroadcastMessage(msg, CHANNEL, Steamworks.EP2PSend.k_EP2PSendReliable);
            Logger.Debug($"K9 unit broadcast op={op} officer={officerId} state={state} target='{targetPlayerCode}'");
        }

        /// <summary>Host -> everyone, full periodic snapshot. Unreliable on purpose:
        /// each tick supersedes the previous one, so a dropped packet costs one tick.</summary>
        public void BroadcastSnapshot(List<K9SnapshotEntry> entries)
        {
            if (_client == null || !_client.IsInLobby) return;

            // Null entries give an empty snapshot, which is still sent.
            var list = new System.Collections.Generic.List<K9SnapshotMessage.Entry>(entries?.Count ?? 0);
            if (entries != null)
                foreach (var e in entries)
                    list.Add(new K9SnapshotMessage.Entry
                    {
                        OfficerId        = e.OfficerId,
                        OfficerGuid      = e.OfficerGuid,
                        State            = e.State,
                        TargetPlayerCode = e.TargetPlayerCode,
                    });

            var message = new K9SnapshotMessage(list);

            // A snapshot too big for an unreliable packet goes reliable instead. If
            // this ever fires, the fix is to split the snapshot, not to raise the limit.
            try
            {
                int max = _client.P2PManager.GetMaxPacketSize(Steamworks.EP2PSend.k_EP2PSendUnreliable);
                // The message is serialised here only to measure it. If measuring throws, the
                // catch falls through to the normal unreliable send.
                int need = message.Serialize()?.Length ?? 0;
                // Example: with a 1200-byte unreliable limit, a 1300-byte snapshot goes reliable.
                if (need > max)
                {
                    Logger.Warning($"K9 snapshot is {need} bytes against a {max}-byte limit for {list.Count} units - "
                        + "sending reliable instead. If this appears, the snapshot needs splitting.");
                    _client.P2PManager.BroadcastMessage(message, CHANNEL, Steamworks.EP2PSend.k_EP2PSendReliable);
                    return;
                }
            }
            catch { }

            _client.P2PManager.BroadcastMessage(message, CHANNEL, Steamworks.EP2PSend.k_EP2PSendUnreliable);
        }

        // ------------------------------------------------- inbound: payload trust

        private void HandleContraband(K9ContrabandMessage msg, Steamworks.CSteamID sender)
        {
            try
            {
                // Protocol rejection is checked before the server check. A version mismatch is
                // therefore logged on every machine, even one that would ignore the message
                // anyway.
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9ContrabandMessage.TypeName); return; }
                // Only the host turns contraband reports into decisions. The sender's Steam id is
                // mapped to a player code, so a report can only speak for its own sender.
                if (!K9Net.IsServer()) return; // clients never decide fixations
                string code = K9SteamLink.SteamIdToPlayerCode(sender.m_SteamID);
                K9SteamLink.OnContraband?.Invoke(code, msg.Seq, msg.Flags, msg.MinStealth, msg.Scent);
            }
            catch (Exception ex) { Logger.Debug("K9 contraband handler: " + ex.Message); }
        }

        /// <summary>A unit message from anyone but the lobby host is not
        /// authoritative and must not move a dog.</summary>
        private bool IsFromHost(CSteamID sender)
        {
            try
            {
                var hostMember = _client?.GetHostMember();
                // If the host cannot be resolved, or the lookup throws, the sender is treated as
                // not the host.
                if (hostMember == null) return false;
                return hostMember.SteamId == sender;
            }
            catch { return false; }
        }

        // One warning per offending peer, then silence: an impostor would otherwise be
        // able to make this client log at whatever rate it cared to send.
        private void WarnImpostorOnce(CSteamID sender, string type)
        {
            // HashSet.Add returns false for a peer already warned, which gives one warning per
            // Steam id for the life of this object.
            if (!_impostorWarned.Add(sender.m_SteamID)) return;
            Logger.Warning($"K9 ignored a '{type}' message from {sender.m_SteamID}, which is not the host of this lobby. "
                + "Only the host may tell this machine what K9 units exist. Further messages from this peer will be dropped silently.");
        }

        private void HandleUnit(K9UnitMessage msg, Steamworks.CSteamID sender)
        {
            try
            {
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9UnitMessage.TypeName); return; }
                if (K9Net.IsServer()) return; // the host is the one publishing these
                // Units come only from the current lobby host. When no host member is known,
                // IsFromHost is false and every unit message is dropped.
                if (!IsFromHost(sender)) { WarnImpostorOnce(sender, K9UnitMessage.TypeName); return; }
                K9SteamLink.OnUnit?.Invoke(msg.OpCode, msg.OfficerId, msg.OfficerGuid, msg.State, msg.TargetPlayerCode);
            }
            catch (Exception ex) { Logger.Debug("K9 unit handler: " + ex.Message); }
        }

        private void HandleEvent(K9EventMessage msg, Steamworks.CSteamID sender)
        {
            try
            {
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9EventMessage.TypeName); return; }
                // This handler has no server or host check: any peer's accepted event reaches
                // OnEvent.
                K9SteamLink.OnEvent?.Invoke(msg.KindCode, msg.OfficerId, msg.OfficerGuid);
            }
            catch (Exception ex) { Logger.Debug("K9 event handler: " + ex.Message); }
        }

        private void HandleSnapshot(K9SnapshotMessage msg, Steamworks.CSteamID sender)
        {
            try
            {
                if (msg == null || !msg.Accepted) { WarnProtoOnce(sender, K9SnapshotMessage.TypeName); return; }
                if (K9Net.IsServer()) return;
                // Same host-only rule as HandleUnit. A snapshot replaces the client's whole
                // picture, so it must come from the host.
                if (!IsFromHost(sender)) { WarnImpostorOnce(sender, K9SnapshotMessage.TypeName); return; }

                var list = new System.Collections.Generic.List<K9SnapshotEntry>(msg.Entries.Count);
                foreach (var e in msg.Entries)
                    list.Add(new K9SnapshotEntry
                    {
                        OfficerId        = e.OfficerId,
                        OfficerGuid      = e.OfficerGuid,
                        State            = e.State,
                        TargetPlayerCode = e.TargetPlayerCode,
                    });
                K9SteamLink.OnSnapshot?.Invoke(list);
            }
            catch (Exception ex) { Logger.Debug("K9 snapshot handler: " + ex.Message); }
        }

        private void WarnProtoOnce(Steamworks.CSteamID sender, string type)
        {
            // The key combines peer and message type. The same peer can therefore produce one
            // warning for each of the four types.
            string key = sender.m_SteamID + ":" + type;
            if (!_warned.Add(key)) return;
            Logger.Warning($"K9 rejected a '{type}' message from {sender.m_SteamID} - wrong protocol version or malformed payload. "
                + $"This machine speaks protocol {K9Proto.Version}. Further rejections from this peer will be silent.");
        }

        // One line per (peer, type), then silence, so a chatty peer cannot spam the log.
        private readonly System.Collections.Generic.HashSet<string> _warned = new System.Collections.Generic.HashSet<string>();

        // ------------------------------------------------------------ small guards

        private bool SafeIsHost()
        {
            try { return _client != null && _client.IsHost; } catch { return false; }
        }

        private static string SafeName(MemberJoinedEventArgs e)
        {
            try { return e?.Member?.DisplayName ?? "?"; } catch { return "?"; }
        }

        private string _lastTuningSeen  = string.Empty;
        private string _lastScentsSeen  = string.Empty;
    }

    // ----------------------------------------------- wire protocol
    //
    // Every message carries the protocol version first. A mismatched or malformed
    // payload is handled by rejection (`Accepted == false`), never by misreading one
    // field as another.
    //
    // Strings only, no arrays: a pipe-delimited payload is easy to eyeball in a log.

    internal static class K9Proto
    {
        /// <summary>
        /// Every message leads with this number, and receivers reject any other value. Changing it
        /// splits players on old and new builds into mutually rejecting groups.
        /// </summary>
        internal const int Version = 2;

        internal static bool TryVersion(string s, out int v) =>
            int.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out v);

        internal static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;
    }

    internal sealed class K9ContrabandMessage : SteamNetworkLib.Models.P2PMessage
    {
        internal const string TypeName = "k9p.contraband";

        public uint Seq;
        public byte Flags; // bit0 = carrying
        public byte MinStealth;
        public float Scent;

        public override string MessageType => TypeName;
        public bool Accepted { get; private set; }

        /// <summary>
        /// The parameterless constructor leaves Accepted false until Deserialize succeeds, so an
        /// unparsed instance is always rejected.
        /// </summary>
        public K9ContrabandMessage() { }            // required for deserialization

        internal K9ContrabandMessage(uint seq, byte flags, byte minStealth, float scent)
        {
            Seq = seq; Flags = flags; MinStealth = minStealth; Scent = scent; Accepted = true;
        }

        /// <summary>
        /// Only bit 0 is read. Other bits travel in Flags untouched.
        /// </summary>
        internal bool Carrying => (Flags & 1) != 0;

        /// <summary>
        /// Scent goes out with at most three decimals and the invariant culture. For example,
        /// 0.12345 is sent as "0.123", so the host sees the rounded value.
        /// </summary>
        public override byte[] Serialize() => System.Text.Encoding.UTF8.GetBytes(string.Join("|", new[] {
            K9Proto.Version.ToString(K9Proto.Inv), Seq.ToString(K9Proto.Inv), Flags.ToString(K9Proto.Inv),
            MinStealth.ToString(K9Proto.Inv), Scent.ToString("0.###", K9Proto.Inv),
        }));

        public override void Deserialize(byte[] data)
        {
            Accepted = false;
            try
            {
                var f = System.Text.Encoding.UTF8.GetString(data).Split('|');
                // The field count must equal Serialize's five fields exactly, so extra or missing
                // fields are rejected.
                if (f.Length != 5) return;
                int ver; if (!K9Proto.TryVersion(f[0], out ver) || ver != K9Proto.Version) return;
                uint seq;       if (!uint.TryParse(f[1],  System.Globalization.NumberStyles.Integer, K9Proto.Inv, out seq))       return;
                byte flags;     if (!byte.TryParse(f[2],  System.Globalization.NumberStyles.Integer, K9Proto.Inv, out flags))     return;
                byte minStealth; if (!byte.TryParse(f[3], System.Globalization.NumberStyles.Integer, K9Proto.Inv, out minStealth)) return;
                // Float style, in the invariant culture, accepts "0.123" but not a comma decimal.
                float scent;    if (!float.TryParse(f[4], System.Globalization.NumberStyles.Float, K9Proto.Inv, out scent))      return;

                Seq = seq; Flags = flags; MinStealth = minStealth; Scent = scent; Accepted = true;
            }
            catch { }
        }
    }

    internal sealed class K9UnitMessage : SteamNetworkLib.Models.P2PMessage
    {
        internal enum Op : byte { Spawn = 1, State = 2, Despawn = 3 }

        internal const string TypeName = "k9p.unit";

        public byte OpCode;
        public int OfficerId;
        public byte State;
        public override string MessageType => TypeName;
        public bool Accepted { get; private set; }

        public string OfficerGuid = string.Empty;
        public string TargetPlayerCode = string.Empty;

        public K9UnitMessage() { }

        internal K9UnitMessage(Op op, int officerId, string officerGuid, byte state, string targetPlayerCode)
        {
            OpCode = (byte)op; OfficerId = officerId; OfficerGuid = officerGuid ?? string.Empty;
            State = state; TargetPlayerCode = targetPlayerCode ?? string.Empty; Accepted = true;
        }

        /// <summary>
        /// The GUID and target code are joined raw. One containing '|' adds fields and the receiver
        /// rejects the whole message.
        /// </summary>
        public override byte[] Serialize() => System.Text.Encoding.UTF8.GetBytes(string.Join("|", new[] {
            K9Proto.Version.ToString(K9Proto.Inv), OpCode.ToString(K9Proto.Inv),
            OfficerId.ToString(K9Proto.Inv), OfficerGuid, State.ToString(K9Proto.Inv), TargetPlayerCode,
        }));

        public override void Deserialize(byte[] data)
        {
            Accepted = false;
            try
            {
                var f = System.Text.Encoding.UTF8.GetString(data).Split('|');
                // Six fields: version, op, officer id, GUID, state, target. Field 3 and field 5
                // are taken as strings without checks, and empty is allowed.
                if (f.Length != 6) return;
                int ver; if (!K9Proto.TryVersion(f[0], out ver) || ver != K9Proto.Version) return;

                // The op is accepted as any byte, not only values defined in Op.
                byte op; if (!byte.TryParse(f[1], System.Globalization.NumberStyles.Integer, K9Proto.Inv, out op)) return;
                int officerId; if (!int.TryParse(f[2], System.Globalization.NumberStyles.Integer, K9Proto.Inv, out officerId)) return;
                byte state; if (!byte.TryParse(f[4], System.Globalization.NumberStyles.Integer, K9Proto.Inv, out state)) return;

                // Fields are assigned only after every parse has passed, so a partial failure
                // never leaves a half-filled message marked accepted.
                OpCode = op; OfficerId = officerId; OfficerGuid = f[3];
                State = state; TargetPlayerCode = f[5]; Accepted = true;
            }
            catch { }
        }
    }

    internal sealed class K9EventMessage : SteamNetworkLib.Models.P2PMessage
    {
        internal enum Kind : byte { Yelp = 1 }
        internal const string TypeName = "k9p.event";
        public byte KindCode;
        public int OfficerId;
        public override string MessageType => TypeName;
        public bool Accepted { get; private set; }
        public string OfficerGuid = string.Empty;

        public K9EventMessage() { }

        internal K9EventMessage(Kind kind, int officerId, string officerGuid)
        {
            KindCode = (byte)kind; OfficerId = officerId; OfficerGuid = officerGuid ?? string.Empty; Accepted = true;
        }

        public override byte[] Serialize() => System.Text.Encoding.UTF8.GetBytes(string.Join("|", new[] {
            K9Proto.Version.ToString(K9Proto.Inv), KindCode.ToString(K9Proto.Inv),
            OfficerId.ToString(K9Proto.Inv), OfficerGuid,
        }));

        public override void Deserialize(byte[] data)
        {
            Accepted = false;
            try
            {
                var f = System.Text.Encoding.UTF8.GetString(data).Split('|');
                // Four fields: version, kind, officer id, GUID. A GUID containing '|' makes five
                // fields and is rejected.
                if (f.Length != 4) return;
                int ver; if (!K9Proto.TryVersion(f[0], out ver) || ver != K9Proto.Version) return;
                // Kind is any byte; only Yelp = 1 is named.
                byte kind; if (!byte.TryParse(f[1], System.Globalization.NumberStyles.Integer, K9Proto.Inv, out kind)) return;
                int officerId; if (!int.TryParse(f[2], System.Globalization.NumberStyles.Integer, K9Proto.Inv, out officerId)) return;
                KindCode = kind; OfficerId = officerId; OfficerGuid = f[3]; Accepted = true;
            }
            catch { }
        }
    }
}
