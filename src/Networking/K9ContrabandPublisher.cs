using System;
using System.Text;
using ScheduleOne.Core.Items.Framework;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Product;
using ScheduleOne.Product.Packaging;
using ScheduleOne.Storage;
using K9_Patrol.Source.Utils;
using UnityEngine;

namespace K9_Patrol.Source.Networking
{
    internal static class K9ContrabandPublisher
    {
        private const float EVAL_INTERVAL     = 0.5f;
        private const float HEARTBEAT_INTERVAL = 5f;

        private static float _nextEval;
        private static float _nextHeartbeat;
        private static uint  _seq;
        private static bool  _lastCarrying;
        private static byte  _lastMinStealth = K9ContrabandRegistry.NO_STEALTH;
        private static float _lastScent;
        private static bool  _everPublished;

        // The set of containers under the player is cached rather than searched on every scan.
        private const float CONTAINER_RESCAN_INTERVAL = 5f;
        private static StorageEntity[] _containers;          // full hierarchy scan results
        private static Player _containersFor;
        private static float  _containersFreshUntil;

        internal static void Reset()
        {
            _nextEval      = 0f;
            _nextHeartbeat = 0f;
            _seq           = 0;
            _lastCarrying  = false;
            _lastMinStealth = K9ContrabandRegistry.NO_STEALTH;
            _lastScent     = 0f;
            _everPublished = false;
        }

        /// <summary>
        /// Runs at most every 0.5s; publishes on change or, failing that, every 5s as a heartbeat
        /// so the host's 15s staleness limit is not reached.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < _nextEval) return;
            _nextEval = now + EVAL_INTERVAL;

            Player local = SafeLocalPlayer();
            if (local == null) return;
            string pc = K9ContrabandRegistry.PlayerCodeOf(local);
            if (string.IsNullOrEmpty(pc)) return;

            bool carrying; byte minStealth; float scent;
            Scan(out carrying, out minStealth, out scent);

            bool changed   = !_everPublished || carrying != _lastCarrying || minStealth != _lastMinStealth
                          || Mathf.Abs(scent - _lastScent) > 0.05f;   // quantity changes matter; jitter doesn't
            bool heartbeat = now >= _nextHeartbeat;
            if (!changed && !heartbeat) return;

            _lastCarrying   = carrying;
            _lastMinStealth = minStealth;
            _lastScent      = scent;
            _everPublished  = true;
            _nextHeartbeat  = now + HEARTBEAT_INTERVAL;
            // Sequence starts at 1 after Reset; the registry accepts a restart only after 15s of
            // silence.
            _seq++;

            // Record our own report directly too - a host has no one to tell it back.
            K9ContrabandRegistry.Submit(pc, _seq, carrying, minStealth, scent);

            // Only a client in a lobby sends; the host has already recorded its own report above.
            if (!K9Net.IsServer() && K9SteamLink.Available && K9SteamLink.IsInLobby)
            {
                byte c = (byte)(carrying ? 1 : 0);
                K9SteamLink.SendContrabandToHost(_seq, c, minStealth, scent);
            }

            if (changed)
                Logger.Debug($"K9 local contraband {(carrying ? "YES" : "no")} minStealth={minStealth} scent={scent:0.###} seq={_seq}");
        }

        private static readonly string SlotLinePrefix = Environment.NewLine + "    ";

        private struct ScanTotals
        {
            internal bool  Carrying;
            internal byte  MinStealth;   // 255 = nothing packaged seen; lowest stealth wins
            internal float Scent;
        }

        // Scores ONE slot's contents into totals, weighted by the scent reduction of the
        // container that holds it.
        private static void ScoreSlot(ItemSlot slot, ref ScanTotals totals, float weight, string where, int index, StringBuilder log)
        {
            ItemInstance item = slot?.ItemInstance;
            if (item == null) return;

            // A quantity of 0 or less still counts as one item.
            int qty = Mathf.Max(1, item.Quantity);
            string how = weight < 1f ? $" x {weight:0.##} contained" : "";

            ProductItemInstance pi = K9Cast.AsProduct(item);
            if (pi != null)
            {
                totals.Carrying = true;

                PackagingDefinition pack = pi.AppliedPackaging;
                // Unpackaged product counts as stealth 0, which wins on its own.
                byte stealth = pack == null ? (byte)0 : (byte)pack.StealthLevel;
                if (stealth < totals.MinStealth) totals.MinStealth = stealth;

                // No packaging = sniffable the instant you hold it, so we treat it as bulk 1.
                string packId = pack == null ? "(none)" : pack.ID;
                int bulk = pack == null ? 1 : Mathf.Max(1, pack.Quantity);
                // Example: 3 items in packaging holding 5 each give 15 units; smell 0.2,
                // multiplier 0.5, weight 1 give 1.5 scent.
                int units = qty * bulk;

                float smell = K9ScentTable.SmellOf(pi.ID, isProduct: true);
                float mult  = K9ScentTable.PackagingMultiplier(packId);
                float total = smell * units * mult * weight;
                totals.Scent += total;

                log?.Append(SlotLinePrefix).Append(
                    $"{where} {index}: {pi.ID} x{qty} in '{packId}' " +
                    $"({bulk}/pack = {units} units) smell {smell:0.###} x {mult:0.##} hidden" +
                    $"{how} -> {total:0.###}");
                return;
            }

            // A bare illegal item that is not a product: unpackaged, so every dog has it.
            ItemDefinition def = item.Definition;
            if (def != null && def.legalStatus != ELegalStatus.Legal)
            {
                totals.Carrying = true;
                // A bare illegal item has no packaging, so it forces minimum stealth to 0.
                totals.MinStealth = 0;

                float smell = K9ScentTable.SmellOf(def.ID, isProduct: false);
                // Non-product items skip the packaging multiplier and bulk; only quantity and
                // container weight apply.
                float total  = smell * qty * weight;
                totals.Scent += total;

                log?.Append(SlotLinePrefix).Append(
                    $"{where} {index}: {def.ID} x{qty} (illegal, unpackaged) " +
                    $"smell {smell:0.###}{how} -> {total:0.###}");
            }
            // Legal goods fall through: they leave the totals unchanged.
        }

        // Reads the local player's hotbar slots and then the containers carried beneath the
        // player, scoring each slot into one running total.
        private static void Scan(out bool carrying, out byte minStealth, out float scent)
        {
            var totals = new ScanTotals { Carrying = false, MinStealth = K9ContrabandRegistry.NO_STEALTH, Scent = 0f };

            K9ScentTable.DiscoverOnce();

            // The receipt of which slot contributed what, built ONLY when debug logging is on.
            bool deepLogging = K9Config.DebugLogging.Value;
            StringBuilder log = deepLogging ? new StringBuilder() : null;

            // A throw partway through keeps the partial totals, so the report can undercount but
            // never adds unseen items.
            try
            {
                // Player inventory (hotbar) first
                var inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv != null && inv.hotbarSlots != null)
                {
                    int i = -1;
                    foreach (var slot in inv.hotbarSlots)
                    {
                        i++;
                        ScoreSlot(slot, ref totals, 1f, "slot", i, log);
                    }
                }

                // Then the storage carried beneath the player, such as the backpack.
                ScanContainers(ref totals, log);
            }
            catch (Exception ex)
            {
                Logger.Debug($"K9 contraband scan threw ({ex.Message}); reporting what it had scored before that point.");
            }

            carrying = totals.Carrying;
            minStealth = totals.MinStealth;
            scent = totals.Scent;
            if (deepLogging && log != null && log.Length > 0)
                Logger.Debug($"K9 scent scan: total {scent:0.###} " +
                    $"(full radius at {K9Config.ScentFullRadiusScore.Value:0.##}, " +
                    $"so x{K9ScentTable.RadiusMultiplier(scent):0.##} of SniffRadius){log}");
        }

        // --------------------------------------------- extra baggage the local player is carrying

        // The resolved set is cached for CONTAINER_RESCAN_INTERVAL seconds.
        private static StorageEntity[] Containers(Player local)
        {
            // The cache expires on a different player, after 5s of game time, or when empty;
            // Time.time can pause with the game, unlike the unscaledTime used elsewhere.
            bool stale = _containers == null || _containersFor != local
                       || Time.time >= _containersFreshUntil;
            if (!stale)
            {
                // A destroyed container in the cache forces the rescan instead of waiting it out.
                foreach (var c in _containers)
                {
                    if (c == null) { stale = true; break; }
                }
            }
            if (stale)
            {
                try
                {
                    // Inactive children are included, so storage that is hidden but still carried
                    // is scored too.
                    _containers = local == null
                        ? Array.Empty<StorageEntity>()
                        : local.GetComponentsInChildren<StorageEntity>(true);
                }
                catch { _containers = Array.Empty<StorageEntity>(); }
                if (_containers == null) _containers = Array.Empty<StorageEntity>();
                _containersFor       = local;
                _containersFreshUntil = Time.time + CONTAINER_RESCAN_INTERVAL;
            }
            return _containers;
        }

        // Scores the slots of every StorageEntity beneath the local player, weighted by the
        // backpack weight. Reads only, never writes.
        private static void ScanContainers(ref ScanTotals totals, StringBuilder log)
        {
            float weight = K9ScentTable.BackpackWeight;
            // A weight of zero or less turns off container scoring entirely, leaving only the
            // hotbar.
            if (weight <= 0f) return;

            Player local = SafeLocalPlayer();
            if (local == null) return;

            foreach (var container in Containers(local))
            {
                if (container == null || container.ItemSlots == null) continue;

                string where = string.IsNullOrEmpty(container.StorageEntityName)
                    ? "container" : container.StorageEntityName;

                int i = -1;
                foreach (var slot in container.ItemSlots)
                {
                    i++;
                    ScoreSlot(slot, ref totals, weight, where, i, log);
                }
            }
        }

        // ------------------------------------------------------------------ safety helpers

        // Player.Local may not exist yet (main menu / loading) — a missing player is not an error.
        private static Player SafeLocalPlayer()
        {
            try { return Player.Local; } catch { return null; }
        }
    }
}
