using System.Collections.Generic;
using ScheduleOne.Police;
using ScheduleOne.PlayerScripts;
using K9_Patrol.Source.Utils;
using UnityEngine;

namespace K9_Patrol.Source.Networking
{
    internal static class K9ContrabandRegistry
    {
        internal struct Report
        {
            internal bool  Carrying;      // any illegal goods at all
            /// <summary>
            /// Lowest packaging stealth seen among carried products; 255 means no product was seen,
            /// 0 means something unpackaged or bare.
            /// </summary>
            internal byte  MinStealth;    // 255 = no packaged goods; 0 wins on its own
            internal float Scent;         // total scent score (K9ScentTable)
            internal uint  Seq;
            internal float ReceivedAt;
        }

        internal const byte NO_STEALTH = 255;

        // A client that stops talking silently holds its last state forever: a contraband
        // one must not stay arrestable past this, or the K9 keeps accusing someone who left.
        private const float STALE_AFTER = 15f;

        private static readonly Dictionary<string, Report> _byPlayerCode =
            new Dictionary<string, Report>();

        // "" is never valid, so the local player uses a sentinel instead.
        internal const string LOCAL_SENTINEL = "@local";

        // ------------------------------------------------------------------ writes

        internal static void Submit(string playerCode, uint seq, bool carrying, byte minStealth, float scent)
        {
            // "0" is treated like an empty code, matching PlayerCodeOf, so no report is ever keyed
            // under it.
            if (string.IsNullOrEmpty(playerCode) || playerCode == "0") return;

            Report prev;
            // A seq of 0 on either side bypasses ordering, so an older or repeated report is
            // dropped only when both are nonzero.
            if (_byPlayerCode.TryGetValue(playerCode, out prev) && seq != 0 && prev.Seq != 0 && seq <= prev.Seq)
            {
                // EXCEPT when we have gone quiet: a peer's sequence restarts at 1 every time its
                // mod is reloaded, so a long gap from this sender wins.
                bool stale = Time.unscaledTime - prev.ReceivedAt > STALE_AFTER;
                if (!stale) return;
                Logger.Debug($"K9 contraband {playerCode} restarted its sequence ({prev.Seq} -> {seq}) after " +
                    $"{Time.unscaledTime - prev.ReceivedAt:0}s of silence; accepting it as a new sender.");
            }

            _byPlayerCode[playerCode] = new Report
            {
                Carrying    = carrying,
                MinStealth  = minStealth,
                Scent       = scent,
                Seq         = seq,
                ReceivedAt  = Time.unscaledTime
            };
            // A fresh report re-arms the one-time silence warning for this player.
            _staleWarned.Remove(playerCode);

            // On a first report prev is default, so only a first report that says carrying is
            // logged.
            if (prev.Carrying != carrying)
                Logger.Debug($"K9 contraband {playerCode} -> {carrying} " +
                    $"(seq={seq}, minStealth={minStealth}, scent={scent:0.00})");
        }

        // Someone who leaves must not keep counting as carrying.
        internal static void Forget(string playerCode)
        {
            if (string.IsNullOrEmpty(playerCode)) return;
            _byPlayerCode.Remove(playerCode);
            _staleWarned.Remove(playerCode);
        }

        internal static void Clear()
        {
            _byPlayerCode.Clear();
            _staleWarned.Clear();
        }

        /// <summary>
        /// Holds players already warned about for going quiet, so the warning appears once per
        /// silence.
        /// </summary>
        private static readonly HashSet<string> _staleWarned = new HashSet<string>();

        // ------------------------------------------------------------------ read

        internal static bool HasContraband(Player player, PoliceOfficer officer)
        {
            if (player == null) return false;
            string pc = PlayerCodeOf(player);
            if (string.IsNullOrEmpty(pc)) return false;

            Report r;
            if (!_byPlayerCode.TryGetValue(pc, out r))
                return false;

            // Staleness is judged at read time; the entry stays in the dictionary until Forget or
            // Clear.
            if (Time.unscaledTime - r.ReceivedAt > STALE_AFTER)
            {
                // Goes quiet, stops being arrestable.
                if (_staleWarned.Add(pc))
                    Logger.Warning($"K9 has heard nothing from player {pc} for over {STALE_AFTER:0}s. " +
                        $"They are being treated as carrying nothing. If they are in the lobby and playing, " +
                        $"either their K9 Patrol is not running or its packets are not arriving.");
                return false;
            }
            if (!r.Carrying) return false;

            return true;
        }

        // How "far away" this player smells, as a multiplier of the sniff radius.
        // 0 for an unknown or silent player.
        internal static float SniffRadiusFactor(Player player)
        {
            if (player == null) return 0f;
            string pc = PlayerCodeOf(player);
            if (string.IsNullOrEmpty(pc)) return 0f;
            Report r;
            if (!_byPlayerCode.TryGetValue(pc, out r)) return 0f;
            if (Time.unscaledTime - r.ReceivedAt > STALE_AFTER) return 0f;   // gone quiet
            return K9ScentTable.RadiusMultiplier(r.Scent);
        }

        // The scent itself (not its multiplier). 0f for an unknown player.
        internal static float ScentOf(Player player)
        {
            if (player == null) return 0f;
            string pc = PlayerCodeOf(player);
            Report r;
            if (!string.IsNullOrEmpty(pc) && _byPlayerCode.TryGetValue(pc, out r)) return r.Scent;
            return 0f;
        }

        // Returns "" when the player has no usable code.
        internal static string PlayerCodeOf(Player p)
        {
            if (p == null) return string.Empty;
            try
            {
                string code = p.PlayerCode;
                if (!string.IsNullOrEmpty(code) && code != "0") return code;
                // A local player without a code still gets a key, so the host can score itself.
                if (IsLocal(p)) return LOCAL_SENTINEL;
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool IsLocal(Player p)
        {
            try
            {
                return p != null && p == Player.Local;
            }
            catch { return false; }
        }
    }
}
