using System;
using System.Collections.Generic;

namespace K9_Patrol.Source.Networking
{
    /// <summary>
    /// The K9 Patrol side of the mod's networking pipeline: an if-present
    /// bridge to SteamNetworkLib.
    ///
    /// Every call into the actual implementation is wrapped by the facade
    /// below: if SteamNetworkLib is absent or not ready, every method here
    /// no-ops - singleplayer is unaffected either way.
    /// </summary>
    internal static class K9SteamLink
    {
        /// <summary>
        /// The single implementation. Created in <see cref="TryInit"/> only,
        /// because the implementation type references SteamNetworkLib types and
        /// fails to load on a machine without the library installed.
        /// </summary>
        private static IK9SteamLink _impl;

        private static bool _triedInit;

        internal static Action<string, uint, byte, byte, float> OnContraband;
        internal static Action<byte, int, string, byte, string> OnUnit;
        internal static Action<List<K9SnapshotEntry>> OnSnapshot;
        internal static Action<byte, int, string> OnEvent;

        /// <summary>How often the caller retries a link that is not up, in seconds.</summary>
        internal const float RETRY_INTERVAL_HINT = 15f;

        internal static bool Available => _impl != null;

        internal static bool IsInLobby => _impl != null && _impl.IsInLobby;

        internal static string LocalPlayerCode => _impl?.LocalPlayerCode ?? string.Empty;

        /// <summary>
        /// Returns true if the link is up. Safe to call repeatedly - backs off
        /// after the first attempt (retried from the pump via Retry()).
        /// </summary>
        internal static bool TryInit()
        {
            // Once the link is up further calls return true without re-creating it.
            if (_impl != null) return true;
            // After one attempt this returns false until Retry clears the flag; that flag is what
            // limits attempts to the retry interval.
            if (_triedInit) return false;
            _triedInit = true;

            try
            {
                // A null candidate or a failed Init leaves _impl null, so Available stays false.
                IK9SteamLink candidate = Create();
                if (candidate != null && candidate.Init())
                {
                    _impl = candidate;
                    Logger.Msg("K9 Steam link up.");
                    return true;
                }
                Logger.Debug("K9 Steam link could not initialise yet (Steam not ready). Will retry.");
            }
            catch (Exception e)
            {
                // These exception types mean the library itself is missing or does not fit this
                // build, not that Steam is still starting; they get a Warning rather than a Debug
                // line.
                if (e is TypeLoadException || e is System.IO.FileNotFoundException ||
                    e is System.IO.FileLoadException || e is BadImageFormatException)
                {
                    // Missing library, or one compiled for the other build.
                    Logger.Warning("K9 could not load SteamNetworkLib (" + e.GetType().Name + ": " + e.Message + "). " +
                                   "Multiplayer sync is off for this session. Install the package that MATCHES YOUR BUILD - " +
                                   "ifBars-SteamNetworkLib_Mono for the Mono game, ifBars-SteamNetworkLib_Il2Cpp for the IL2CPP one. " +
                                   "Single-player is completely unaffected.");
                }
                else
                {
                    // RETRY_INTERVAL_HINT only feeds this message; the actual retry timing is set
                    // by the caller.
                    Logger.Debug(string.Format("K9 Steam link not ready yet ({0}: {1}). Retrying every {2}s.",
                        e.GetType().Name, e.Message, (int)RETRY_INTERVAL_HINT));
                }
            }
            return false;
        }

        /// <summary>
        /// The one place that names the implementation type. Kept out of
        /// TryInit's frame so a missing library surfaces as an exception inside
        /// TryInit's try block.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IK9SteamLink Create()
            => new K9SteamLinkImpl();

        // Failure counter for the one-time escalation below.
        private static int _failedRetries;
        private static bool _escalated;

        /// <summary>
        /// Try the link again. After four failed retries (about a minute at the
        /// retry interval) say so once, because singleplayer still works and
        /// nothing else in the log complains.
        /// </summary>
        internal static void Retry()
        {
            if (_impl != null) return;
            // The flag is cleared so that TryInit really attempts again rather than returning
            // false at once.
            _triedInit = false;
            if (TryInit())
            {
                _failedRetries = 0;
                return;
            }
            _failedRetries++;

            // The equality test fires once at the fourth failure; at 15 s apart that is the "about
            // a minute". _escalated also stops it again after the counter is reset.
            if (_failedRetries == 4 && !_escalated)
            {
                _escalated = true;
                Logger.Warning("K9 has been unable to reach Steam for about a minute. Multiplayer sync is off " +
                               "for this session; single-player is unaffected. If you are in a lobby and expecting " +
                               "K9 to work, this is the reason.");
            }
        }

        internal static void Pump()
        {
            // Exceptions are logged at Debug level and never reach the per-frame caller.
            try { _impl?.Pump(); }
            catch (Exception e) { Logger.Debug("K9 Steam pump: " + e.Message); }
        }

        internal static void Shutdown()
        {
            try { _impl?.Dispose(); } catch { }
            // _impl is cleared even if Dispose threw, so Available reports false afterwards.
            _impl = null;
        }

        // --- outgoing message helpers (facade) ---

        internal static void PublishHostKeys(string tuningPayload, string scentsPayload)
        {
            try { _impl?.PublishHostKeys(tuningPayload, scentsPayload); }
            catch (Exception e) { Logger.Warning("K9 could not publish host keys: " + e.Message); }
        }

        /// <summary>
        /// Advertise this build so peers can see who is actually running it.
        /// </summary>
        internal static void PublishModBeacon()
        {
            try { _impl?.PublishModBeacon(); }
            catch (Exception e) { Logger.Warning("K9 could not publish its mod beacon: " + e.Message); }
        }

        /// <summary>
        /// Lobby members that probe as "no beacon". These are players whose dogs
        /// will never detect anyone.
        /// </summary>
        internal static List<string> GetMembersWithoutMod()
        {
            // No link or a failure both give an empty list, which CheckBeacons reads as "everyone
            // has the mod".
            try { return _impl?.GetMembersWithoutMod() ?? new List<string>(); }
            catch
            {
                return new List<string>();
            }
        }

        internal static void SendContrabandToHost(uint seq, byte flags, byte minStealth, float scent)
        {
            try { _impl?.SendContrabandToHost(seq, flags, minStealth, scent); }
            catch (Exception e) { Logger.Debug("K9 contraband send failed: " + e.Message); }
        }

        internal static void BroadcastUnit(byte op, int officerId, string officerGuid,
            byte state, string targetPlayerCode)
        {
            try { _impl?.BroadcastUnit(op, officerId, officerGuid, state, targetPlayerCode); }
            catch (Exception e) { Logger.Debug("K9 unit broadcast failed: " + e.Message); }
        }

        internal static void BroadcastSnapshot(List<K9SnapshotEntry> entries)
        {
            try { _impl?.BroadcastSnapshot(entries); }
            catch (Exception e) { Logger.Debug("K9 snapshot broadcast failed: " + e.Message); }
        }

        internal static void BroadcastEvent(byte kind, int officerId, string officerGuid)
        {
            try { _impl?.BroadcastEvent(kind, officerId, officerGuid); }
            catch (Exception e) { Logger.Debug("K9 event broadcast failed: " + e.Message); }
        }

        /// <summary>
        /// Formatted with K9Proto.Inv so the code does not depend on the machine's culture and
        /// matches across peers.
        /// </summary>
        internal static string SteamIdToPlayerCode(ulong steamId)
            => steamId.ToString(K9Proto.Inv);
    }
}
