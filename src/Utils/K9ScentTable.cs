using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using ScheduleOne;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.PlayerInventory;
using ScheduleOne.Product;
using ScheduleOne.Product.Packaging;
using ScheduleOne.Core.Items.Framework;
using K9_Patrol.Source;

namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// How loud each kind of contraband is, and how well the packaging around it works.
    /// Loaded from K9Scents.cfg, which is GENERATED and then MAINTAINED by the mod: every
    /// KIND of contraband the game knows about gets a row the first time it is seen, your
    /// edits are kept, and a kind added later just appends.
    ///
    /// ROWS ARE PER KIND, NOT PER ITEM. The dog cannot tell Cali Kush from OG Kush - it
    /// tells weed from meth - so one number covers all of weed, and all the raw materials
    /// share one.
    ///
    /// An item's row under [items] still beats its kind's, for when one thing genuinely
    /// differs. Nothing writes those rows for you.
    /// </summary>
    internal static partial class K9ScentTable
    {
        private const string FileName = "K9Scents.cfg";

        private const string SecSmell      = "[smell]";
        private const string SecPackaging  = "[packaging]";
        private const string SecItems      = "[items]";
        private const string SecContainers = "[containers]";

        /// <summary>The one container row that means anything today.</summary>
        internal const string BackpackKey = "backpack";

        private const int FileFormat = 4;

        /// <summary>
        /// The format that introduced per-KIND smell rows. Below this, [packaging] still
        /// holds everything and only [smell] is regenerated - see <see cref="EnsureLoaded"/>.
        /// </summary>
        private const int SMELL_REKEY_FORMAT = 3;

        /// <summary>
        /// Set when a read finds the file in an older format, so the next discovery pass
        /// rewrites it even when it found nothing new.
        /// </summary>
        private static bool _formatUpgraded;

        /// <summary>
        /// A read that fails leaves the defaults loaded and must NEVER be followed by a
        /// write: the next scan would overwrite the player's numbers - packaging among
        /// them - with defaults, which is worse than leaving a broken file. Cleared by
        /// <see cref="Reload"/>, so fixing the file and reloading or restarting puts
        /// everything back.
        /// </summary>
        private static bool _readFailed;

        private static bool _loaded;
        private static bool _discovered;
        /// <summary>
        /// True once a discovery pass has walked the item registry. Unlike <see cref="_discovered"/>
        /// this is not reset by <see cref="Reload"/>, so content found later in the session is
        /// named as added mid-session in the log.
        /// </summary>
        private static bool _everDiscovered;
        private static float _nextRescanAt;

        /// <summary>Full path of the file, resolved once on first use.</summary>
        private static string _path;

        // A discovery pass walks every item the game holds, which is some thousands of
        // entries and allocates, so it is NOT repeated on every sniff tick during
        // contraband days. But a mod can add items while the game is running - a new
        // drug, a new containerised form - and a one-shot flag would leave those scoring
        // on the generic fallback forever, which is exactly the kind of thing that looks
        // like a detection bug rather than the data being stale. So discovery re-runs on
        // an interval, and does nothing at all while the interval has not elapsed.
        private const float RESCAN_INTERVAL = 60f;

        private const int PAYLOAD_VERSION = 1;

        /// <summary>
        /// Hard ceiling on the encoded payload, in bytes. When the payload is too large the
        /// per-item [items] overrides are shed first; smell and packaging are always sent.
        /// </summary>
        private const int PAYLOAD_MAX_BYTES = 8192;

        /// <summary>True once a host's table has been accepted for this session.</summary>
        private static bool _hasHost;

        internal const string OtherKey = "Other";

        private const float DefaultSmellProduct = 1f;
        private const float DefaultSmellOther = 0.5f;
        internal const string UnpackagedKey = "(none)";

        /// <summary>True when this lobby's smell/packaging/backpack values came from the host's file.</summary>
        internal static bool UsingHostValues => _hasHost;

        /// <summary>True once a scan has seen any content - the proof auto-reload waits for.</summary>
        internal static bool HasDiscovered => _everDiscovered;

        /// <summary>
        /// Smell multiplier for the backpack container itself. Drives the effective score for
        /// anything a player is holding inside one.
        /// Returns 1 when no container row is loaded, so an unmodded game is unchanged.
        /// </summary>
        internal static float BackpackWeight => Mathf.Clamp01(_hasHost ? _hostBagWeight : LocalBackpackWeight);

        /// <summary>
        /// Backpack weight from the player's own file, ignoring any host payload.
        /// </summary>
        internal static float LocalBackpackWeight
        {
            get
            {
                EnsureLoaded();
                return _containers.TryGetValue(BackpackKey, out float w) ? Mathf.Clamp01(w) : 1f;
            }
        }

        /// <summary>
        /// The whole table as one string, for publishing to the lobby. Empty until a
        /// discovery pass has run.
        /// </summary>
        internal static string BuildHostPayload()
        {
            // Without a discovery pass the table lacks kind rows and the item map, so an empty
            // payload is published and clients keep their own files.
            if (!_everDiscovered) return string.Empty;

            EnsureLoaded();
            CultureInfo c = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();

            // The backpack row and the fallback smells travel in the header, so a client gets
            // the host's whole table from one value.
            sb.Append(PAYLOAD_VERSION.ToString(c)).Append('|')
              .Append(LocalBackpackWeight.ToString("0.###", c)).Append('|')
              .Append(DefaultSmellProduct.ToString("0.###", c)).Append('|')
              .Append(DefaultSmellOther.ToString("0.###", c));
            int dropped = 0;
            AppendSection(sb, 'S', _smell,    c, ref dropped);
            AppendSection(sb, 'P', _through,  c, ref dropped);
            AppendSection(sb, 'I', _overrides, c, ref dropped);

            if (dropped > 0)
                Logger.Warning($"K9 scent payload skipped {dropped} row(s) whose name contains " +
                    "'|' or '~'. Those rows cannot cross the wire and will read as the host's " +
                    "default on every client.");

            string payload = sb.ToString();
            // The byte count is measured in UTF-8 because names may hold characters wider than one
            // byte.
            if (Encoding.UTF8.GetByteCount(payload) > PAYLOAD_MAX_BYTES)
            {
                // Too big: send WITHOUT the per-item overrides. Smell and packaging rows are
                // per kind and are what the feature is configured through - so they always
                // get through. Shedding the overrides beats sending none of it.
                StringBuilder slim = new StringBuilder();
                slim.Append(PAYLOAD_VERSION.ToString(c)).Append('|')
                    .Append(LocalBackpackWeight.ToString("0.###", c)).Append('|')
                    .Append(DefaultSmellProduct.ToString("0.###", c)).Append('|')
                    .Append(DefaultSmellOther.ToString("0.###", c));
                int dropped2 = 0;
                AppendSection(slim, 'S', _smell,   c, ref dropped2);
                AppendSection(slim, 'P', _through, c, ref dropped2);
                // An empty items section is still written as "|I" so the payload keeps its 7
                // fields; ParseSection accepts a bare tag as a valid empty section.
                slim.Append("|I");
                Logger.Warning($"K9 scent payload is too large with {_overrides.Count} " +
                    "[items] override(s); publishing without them. Every overridden item will " +
                    "score on its KIND row for every player in this lobby, including you.");
                payload = slim.ToString();

                if (Encoding.UTF8.GetByteCount(payload) > PAYLOAD_MAX_BYTES)
                {
                    // Not even the core fits. Publishing nothing is correct: a client that
                    // finds no payload keeps its own file, and a half-parsed table is not.
                    Logger.Warning("K9 scent table still will not fit in lobby data; publishing " +
                        "nothing. Every player, including you, scores from their own " +
                        "K9Scents.cfg this session.");
                    return string.Empty;
                }
            }

            return payload;
        }

        private static void AppendSection(StringBuilder sb, char tag,
            Dictionary<string, float> rows, CultureInfo c, ref int dropped)
        {
            sb.Append('|').Append(tag);
            foreach (KeyValuePair<string, float> kv in Sorted(rows))
            {
                // A name that contains the syntax cannot be re-read, so it must not be sent -
                // skipping it is correct, where sending it would corrupt every row after it.
                if (kv.Key.IndexOf('|') >= 0 || kv.Key.IndexOf('~') >= 0 || kv.Key.IndexOf('=') >= 0)
                { dropped++; continue; }
                sb.Append('~').Append(kv.Key).Append('=').Append(kv.Value.ToString("0.###", c));
            }
        }

        /// <summary>
        /// Adopts a host's table for this lobby. On any parse failure this is a no-op and the
        /// existing one still applies - a player is never left without working detection over a
        /// value in somebody else's file.
        /// </summary>
        internal static void ApplyHostPayload(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            try
            {
                string[] f = payload.Split('|');
                if (f.Length != 7)
                {
                    Logger.Warning($"K9 scent payload has {f.Length} fields, expected 7 - ignoring, " +
                        "staying on local values.");
                    return;
                }

                CultureInfo c = CultureInfo.InvariantCulture;
                if (!int.TryParse(f[0], NumberStyles.Integer, c, out int version) ||
                    version != PAYLOAD_VERSION)
                {
                    Logger.Warning($"K9 scent payload version '{f[0]}' is not {PAYLOAD_VERSION} - " +
                        "ignoring, staying on local values.");
                    return;
                }

                // Non-short-circuit '|' so all three TryParse calls run and every out variable is
                // assigned before use; with '||' the compiler would reject reading defSmell and
                // defOther afterwards.
                if (!float.TryParse(f[1], NumberStyles.Float, c, out float bagWeight) |
                    !float.TryParse(f[2], NumberStyles.Float, c, out float defSmell) |
                    !float.TryParse(f[3], NumberStyles.Float, c, out float defOther))
                {
                    Logger.Warning("K9 scent payload header did not parse - ignoring, staying on local values.");
                    return;
                }

                Dictionary<string, float> smell   = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, float> through = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, float> ovr     = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                // Same non-short-circuit '|' as the header: all three sections are parsed into
                // their scratch dictionaries, and any single failure rejects the whole payload.
                if (!ParseSection(f[4], 'S', smell, c) | !ParseSection(f[5], 'P', through, c) |
                    !ParseSection(f[6], 'I', ovr, c))
                {
                    Logger.Warning("K9 scent payload body did not parse - ignoring, staying on local values.");
                    return;
                }

                // Only now does it replace anything: a payload that fails validation above must
                // leave the existing host table (and its values) completely untouched.
                _hostSmell.Clear();
                _hostThrough.Clear();
                _hostOverrides.Clear();
                // Clamped on receipt: smell stays within 0..100 and throughput within 0..1, so a
                // host's extreme values cannot push a client outside the ranges the local path
                // uses.
                foreach (KeyValuePair<string, float> kv in smell)   _hostSmell[kv.Key]   = Mathf.Clamp(kv.Value, 0f, 100f);
                foreach (KeyValuePair<string, float> kv in through) _hostThrough[kv.Key] = Mathf.Clamp01(kv.Value);
                foreach (KeyValuePair<string, float> kv in ovr)     _hostOverrides[kv.Key] = Mathf.Clamp(kv.Value, 0f, 100f);
                _hostBagWeight     = Mathf.Clamp01(bagWeight);
                _hostDefaultProduct = Mathf.Clamp(defSmell, 0f, 100f);
                _hostDefaultOther   = Mathf.Clamp(defOther, 0f, 100f);
                // Set last, after every table is filled, so no lookup ever sees _hasHost true with
                // host tables that are only half populated.
                _hasHost = true;

                Logger.Msg($"K9 scent table applied from host: {_hostSmell.Count} kind(s), " +
                    $"{_hostThrough.Count} packaging, {_hostOverrides.Count} override(s), " +
                    $"backpack weight {_hostBagWeight.ToString("0.###", c)}. " +
                    "Your own K9Scents.cfg is not being used in this lobby.");
            }
            catch (Exception ex)
            {
                Logger.Warning($"K9 scent payload threw while parsing ({ex.Message}) - " +
                    "staying on local values.");
            }
        }

        private static bool ParseSection(string field, char tag, Dictionary<string, float> into, CultureInfo c)
        {
            if (string.IsNullOrEmpty(field) || field[0] != tag) return false;
            // A bare tag, such as "I", means the section has no rows; that is not a parse failure.
            if (field.Length == 1) return true;                         // valid, empty

            foreach (string row in field.Substring(1).Split('~'))
            {
                // A leading '~' before the first row leaves an empty first piece after the split,
                // so empty pieces are skipped instead of rejected.
                if (row.Length == 0) continue;
                int eq = row.IndexOf('=');
                // eq == 0 means an empty key and eq < 0 means no '='; both reject the whole
                // section, so one malformed row discards the entire payload.
                if (eq <= 0) return false;
                string key = row.Substring(0, eq);
                if (!float.TryParse(row.Substring(eq + 1), NumberStyles.Float, c, out float v))
                    return false;
                into[key] = v;
            }
            return true;
        }

        /// <summary>
        /// Drops the host's values and falls back to the player's own file. Called on
        /// disconnect - the table belongs to a session, not to the install.
        /// </summary>
        internal static void ClearHostTable()
        {
            // Without a host table there is nothing to reset, and returning early also avoids
            // logging a message when a player who never joined a lobby disconnects.
            if (!_hasHost) return;

            _hasHost = false;
            _hostSmell.Clear();
            _hostThrough.Clear();
            _hostOverrides.Clear();
            // Host fallbacks are restored to the local constants, so a later payload that fails to
            // parse cannot leave stale host numbers behind.
            _hostDefaultProduct = DefaultSmellProduct;
            _hostDefaultOther = DefaultSmellOther;
            _hostBagWeight = 1f;

            Logger.Msg("K9 scent table cleared - back to your own K9Scents.cfg.");
        }

        /// <summary>
        /// Makes the next scan run a full discovery pass again, without dropping the
        /// loaded table.
        /// </summary>
        internal static void Rearm()
        {
            _nextRescanAt = 0f;
        }

        /// <summary>
        /// Drops the loaded table so K9Scents.cfg is re-read, and discovery re-runs, on the
        /// next contraband scan. Always returns true.
        /// </summary>
        internal static bool Reload()
        {
            // The host tables are not touched here, so a reload while in a lobby still scores from
            // the host's values.
            _smell.Clear();
            _through.Clear();
            _overrides.Clear();
            _containers.Clear();
            _kind.Clear();
            _loaded = false;
            _discovered = false;
            _readFailed = false;
            // 0 defers the re-discovery to the next scan.
            _nextRescanAt = 0f;
            Logger.Msg("K9 scent table dropped; K9Scents.cfg will be re-read on the next " +
                       "contraband scan.");
            return true;
        }

        /// <summary>
        /// What KIND an item is, as the game itself reports it rather than as the item ID is
        /// spelled - so a weed strain a mod just added is already "Weed", and a drug added
        /// after the table was generated lands on the right row with no edit by anyone.
        /// </summary>
        private static string KindOf(ItemDefinition def, out bool isDrug)
        {
            isDrug = false;
            ProductDefinition product = K9Cast.AsProductDefinition(def);
            if (product != null)
            {
                EDrugType? drug = SafeDrugType(product);
                if (drug.HasValue)
                {
                    isDrug = true;
                    return DrugKey(drug.Value);
                }
            }
            // Food, drinks, tools, ingredients, mixers: each is its own category in the
            // game, and the dog smells a product, not a label.
            return SafeCategoryKey(def);
        }

        /// <summary>
        /// A readable key for a drug type. A drug type with no friendly name here still reads
        /// as "DrugTypeN" in the file, so it gets its own row instead of scoring nothing.
        /// </summary>
        private static string DrugKey(EDrugType drug)
        {
            switch (drug)
            {
                case EDrugType.Marijuana: return "Weed";
                case EDrugType.Methamphetamine: return "Meth";
                case EDrugType.Cocaine: return "Cocaine";
                case EDrugType.MDMA: return "MDMA";
                case EDrugType.Shrooms: return "Shrooms";
                case EDrugType.Heroin: return "Heroin";
            }
            return "DrugType" + (int)drug;
        }

        /// <summary>
        /// Default fraction of the smell that gets through a packaging type the file has no
        /// row for: by name for the base game's own packaging, otherwise by its stealth level.
        /// </summary>
        private static float DefaultThroughputFor(string packagingId, EStealthLevel level)
        {
            switch (packagingId?.ToLowerInvariant())
            {
                case "baggie": return 0.6f;
                case "brick":  return 0.6f;
                case "jar":    return 0.4f;
            }
            switch (level)
            {
                case EStealthLevel.None:   return 0.6f;
                case EStealthLevel.Low:    return 0.4f;
                case EStealthLevel.Medium: return 0.25f;
                default:                   return 0.6f;
            }
        }

        internal static float SmellOf(string itemId, bool isProduct)
        {
            EnsureLoaded();

            if (_hasHost)
            {
                if (!string.IsNullOrEmpty(itemId))
                {
                    if (_hostOverrides.TryGetValue(itemId, out float o))
                        return Mathf.Max(0f, o);
                    // The item-to-kind map is always the local one, built from this game's
                    // registry; only the value for that kind comes from the host. An item this
                    // client has not discovered falls through to the host's fallback.
                    if (_kind.TryGetValue(itemId, out string hostKind) &&
                        _hostSmell.TryGetValue(hostKind, out float hostSm))
                        return Mathf.Max(0f, hostSm);
                }
                // Host fallbacks are used as they are; they were clamped when received.
                return isProduct ? _hostDefaultProduct : _hostDefaultOther;
            }

            if (!string.IsNullOrEmpty(itemId))
            {
                if (_overrides.TryGetValue(itemId, out float v))
                    return Mathf.Max(0f, v);
                // Per kind first: the dog smells the drug, not the label it is sold in.
                if (_kind.TryGetValue(itemId, out string kind) &&
                    _smell.TryGetValue(kind, out float s))
                    return Mathf.Max(0f, s);
            }
            return isProduct ? DefaultSmellProduct : DefaultSmellOther;
        }

        /// <summary>
        /// The kind an item resolved to, for the inspector - which is where a player goes to
        /// learn what to write in the cfg, so it is the one place the indirection has to be
        /// visible. Null until the item has been discovered this session.
        /// </summary>
        internal static string KindOfId(string itemId)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(itemId)) return null;
            // A per-item override wins over the kind row in SmellOf, so the inspector reports the
            // override instead of a kind that has no effect on that item.
            if (_overrides.ContainsKey(itemId)) return "[items] override";
            return _kind.TryGetValue(itemId, out string kind) ? kind : null;
        }

        internal static float PackagingMultiplier(string packagingId)
        {
            EnsureLoaded();
            string key = string.IsNullOrEmpty(packagingId) ? UnpackagedKey : packagingId;

            float raw;
            if (_hasHost)
            {
                if (!_hostThrough.TryGetValue(key, out raw))
                    raw = key == UnpackagedKey ? 1f : DefaultThroughputFor(key, EStealthLevel.None);
            }
            else if (!_through.TryGetValue(key, out raw))
                raw = key == UnpackagedKey ? 1f : DefaultThroughputFor(key, EStealthLevel.None);

            return Mathf.Clamp01(raw);
        }

        internal static float RadiusMultiplier(float score)
        {
            // A score of zero or below gives no radius at all, not the minimum radius.
            if (score <= 0f) return 0f;
            // The floors keep the divisor and the cap positive whatever K9Patrol.cfg holds.
            // Example: score 3 with full 2 and max 1.5 gives min(1.5, 1.5) = 1.5.
            float full = Mathf.Max(0.01f, K9Config.ScentFullRadiusScore.Value);
            float max = Mathf.Max(0.1f, K9Config.ScentMaxRadiusMultiplier.Value);
            return Mathf.Min(score / full, max);
        }

        /// <summary>
        /// Runs as a FIRST scan, not only once: if it only ever ran once, the game being
        /// slow to populate the Registry at boot would leave every item scoring on the
        /// default for the whole session. Throttled instead - see the interval.
        /// </summary>
        internal static void DiscoverOnce()
        {
            // The first call always runs. After that a pass happens only once the interval has
            // elapsed; Rearm and Reload force one by zeroing _nextRescanAt.
            if (_discovered && Time.unscaledTime < _nextRescanAt) return;

            try
            {
                ScheduleOne.Registry reg = Singleton<ScheduleOne.Registry>.Instance;
                // An empty or missing registry returns without setting _discovered, so the next
                // tick tries again instead of waiting out the interval on a game that has not
                // finished loading.
                if (reg == null) return;

                List<ItemDefinition> all = reg.GetAllItems();
                if (all == null || all.Count == 0) return;

                // Marked as run before the walk starts, so an exception partway through is still
                // throttled by the catch below.
                _discovered = true;
                _nextRescanAt = Time.unscaledTime + RESCAN_INTERVAL;
                // Loaded before rows are added, so the player's file values win and discovery only
                // fills in gaps.
                EnsureLoaded();
                int added = 0;
                int addedContainers = 0;

                foreach (ItemDefinition def in all)
                {
                    if (def == null) continue;

                    PackagingDefinition pack = K9Cast.AsPackaging(def);
                    if (pack != null)
                    {
                        // Packaging rows are added only when missing, so a player's edited value
                        // is never overwritten. The stealth level is used only for IDs the name
                        // switch does not know.
                        if (!_through.ContainsKey(pack.ID))
                        {
                            _through[pack.ID] = DefaultThroughputFor(pack.ID, pack.StealthLevel);
                            addedContainers++;
                        }
                        // A packaging item is never also scored as contraband.
                        continue;
                    }

                    // Only products, and items the game does not mark Legal, get a kind;
                    // everything else is never mapped and scores on the fallback smell.
                    if (K9Cast.AsProductDefinition(def) == null && !SafeIsIllegal(def))
                        continue;

                    string key = KindOf(def, out bool isDrug);
                    // Always reassigned, so an item whose kind changed mid-session moves to its
                    // new row on the next pass.
                    _kind[def.ID] = key;
                    if (!_smell.ContainsKey(key))
                    {
                        // A known drug defaults to a normal smell, everything else to half that.
                        _smell[key] = isDrug ? DefaultSmellProduct : DefaultSmellOther;
                        added++;
                    }
                }

                if (!_through.ContainsKey(UnpackagedKey))
                {
                    _through[UnpackagedKey] = 1f;
                    addedContainers++;
                }

                if (!_containers.ContainsKey(BackpackKey))
                {
                    _containers[BackpackKey] = 1f;
                    addedContainers++;
                }

                if (added > 0 || addedContainers > 0)
                    Logger.Msg($"K9 scent table: {_smell.Count} kind(s) of contraband and {_through.Count} " +
                               $"packaging type(s) known across {_kind.Count} item(s), " +
                               $"{added} kind(s) and {addedContainers} packaging type(s) NEW this scan" +
                               (_everDiscovered ? " (a mod or a game update added them mid-session)" : "") +
                               ". Edit K9Scents.cfg to tune them.");
                // Set only after the log line, so the "mid-session" note appears only from the
                // second pass that finds something new.
                _everDiscovered = true;

                // A new kind or packaging is appended AND SAVED, not merely logged, so the
                // player can tune the new row straight away. A scan that found nothing new
                // leaves the file alone, unless it was read in an older format.
                if (added > 0 || addedContainers > 0 || _formatUpgraded)
                {
                    _formatUpgraded = false;
                    // Save itself refuses to write after a failed read, so this call cannot
                    // overwrite the player's file with defaults.
                    Save();
                }
            }
            catch (Exception ex)
            {
                // The rescan interval is re-armed on the failure path too, so one bad scan
                // costs one retry per RESCAN_INTERVAL rather than one per sniff tick.
                Logger.Warning("K9 scent table discovery failed (" + ex.Message +
                               "); defaults will be used until the next scan.");
                // Also marks the failure path as run, so the early return at the top throttles
                // retries.
                _discovered = true;
                _nextRescanAt = Time.unscaledTime + RESCAN_INTERVAL;
            }
        }

        private static EDrugType? SafeDrugType(ProductDefinition p)
        {
            try
            {
                // DrugType is read only when DrugTypes has entries, and any throw becomes null, so
                // a product with no drug type falls back to its category key.
                if (p.DrugTypes != null && p.DrugTypes.Count > 0)
                    return p.DrugType;
            }
            catch { }
            return null;
        }

        private static bool SafeIsIllegal(ItemDefinition def)
        {
            // If the legal status cannot be read, the item is treated as legal and skipped.
            try { return def.legalStatus != ELegalStatus.Legal; }
            catch { return false; }
        }

        // ===================================================================
        // File I/O - kept in the mod's folder under UserData.
        // ===================================================================

        private static string Path
        {
            get
            {
                if (string.IsNullOrEmpty(_path))
                {
                    string dir = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "NormeTo-K9Patrol");
                    _path = System.IO.Path.Combine(dir, FileName);
                }
                return _path;
            }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before the read, so a read that throws, or a format-1 file that returns early,
            // is not retried on every lookup; only Reload clears it.
            _loaded = true;
            try
            {
                // A missing file is not a failure: defaults stay in memory and the next discovery
                // pass writes a fresh file.
                if (!File.Exists(Path)) return;

                string[] lines = File.ReadAllLines(Path);
                int fileFormat = ReadFormat(lines);

                // Any older format is rewritten by the next discovery pass, even one that
                // finds nothing new.
                if (fileFormat < FileFormat)
                    _formatUpgraded = true;

                // Format 1 held packaging as a PERCENTAGE HIDDEN; format 2 turned the column into
                // the fraction that gets THROUGH, so a format-1 file is not read at all and is
                // regenerated from defaults. Below format 3 [smell] was keyed per item: those rows
                // are dropped and rebuilt per kind, because an item's value cannot be applied to
                // its whole kind without changing every other item of that kind too.
                bool storageUpgrade   = fileFormat < 2;                // [packaging] inverted
                bool rekeyingUpgrade  = fileFormat < SMELL_REKEY_FORMAT; // smell keyed by item

                if (storageUpgrade)
                {
                    Logger.Warning("K9 " + FileName + " is in the original format and is being " +
                        "regenerated. Packaging used to be a PERCENTAGE HIDDEN and is now the fraction " +
                        "of the smell that GETS THROUGH - the two point opposite ways, so the old numbers " +
                        "cannot be carried over safely. Any tuning you had in this file is gone; the new " +
                        "file is written on the next scan.");
                    // A format-1 file is abandoned before any row is read, so its packaging
                    // numbers, which mean the opposite, never reach _through.
                    return;
                }
                if (rekeyingUpgrade)
                    Logger.Warning("K9 " + FileName + " lists a smell per ITEM and now lists one " +
                        "per KIND - 'Weed' rather than 'ogkush', 'sourdiesel' and two more; " +
                        "'Ingredient' rather than twelve raw materials. Your [packaging] numbers " +
                        "are KEPT; the [smell] section is rewritten from defaults on the next " +
                        "scan, because an item's value cannot be promoted to its kind without " +
                        "applying it to everything else of that kind too. To tune one item again, " +
                        "put it under [items].");

                string section = string.Empty;
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[')
                    {
                        // Section headers are matched case-insensitively against the lower-case
                        // constants, and an unknown section's rows are ignored.
                        section = line.ToLowerInvariant();
                        continue;
                    }

                    int eq = line.IndexOf('=');
                    // A line without '=' or with an empty key is skipped silently, not treated as
                    // an error.
                    if (eq <= 0) continue;

                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    // Inline comments are allowed, and are how a player notes WHY a value is what
                    // it is - ignoring them left the value unparseable and fell back to default.
                    int hash = val.IndexOf('#');
                    if (hash >= 0) val = val.Substring(0, hash).Trim();

                    // A value that does not parse drops only that row, so the kind or packaging
                    // falls back to its default and discovery appends it again.
                    if (!float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        continue;

                    if      (section == SecContainers) _containers[key] = v;
                    else if (section == SecPackaging)  _through[key] = v;
                    else if (section == SecItems)      _overrides[key] = v;
                    // Format 3 and later trust [smell]. An older file's rows are NOT carried
                    // over - see the comment on rekeyingUpgrade above.
                    else if (section == SecSmell && !rekeyingUpgrade)
                        _smell[key] = v;
                }

                Logger.Debug($"K9 scent table loaded from {Path}: {_smell.Count} kind row(s), " +
                    $"{_through.Count} packaging row(s), {_overrides.Count} per-item override(s).");
            }
            catch (Exception ex)
            {
                _readFailed = true;
                Logger.Warning($"K9 could not read {FileName} " +
                               $"({ex.Message}). Default smells will be used for this session and " +
                               "THE FILE WILL NOT BE WRITTEN, so whatever you have tuned in it is safe. " +
                               "Close anything that has it open and restart the game to pick your numbers back up.");
            }
        }

        /// <summary>
        /// Reads the "# format = N" header. Defaults to 1, so a file with no header is read
        /// as the original format, with THE OLD MEANING for packaging.
        /// </summary>
        private static int ReadFormat(string[] lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Only the leading comment block is searched, so a "format" line further down the
                // file is ignored.
                if (line[0] != '#') break;          // past the header block

                string body = line.TrimStart('#').Trim();
                if (!body.StartsWith("format", StringComparison.OrdinalIgnoreCase)) continue;

                int eq = body.IndexOf('=');
                if (eq < 0) continue;
                if (int.TryParse(body.Substring(eq + 1).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                    return v;
            }
            // A file with no readable format header is taken as format 1 and is then not loaded,
            // because packaging had the old meaning in that format.
            return 1;
        }

        private static void Save()
        {
            // After a failed read the tables hold defaults, so writing them would replace the
            // player's tuned numbers.
            if (_readFailed)
            {
                Logger.Debug("K9 not writing K9Scents.cfg: it could not be read this session, so the " +
                           "table in memory is defaults rather than yours, and saving it would " +
                           "overwrite your numbers.");
                return;
            }

            try
            {
                string dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# K9 Patrol - scent table");
                sb.AppendLine($"# format = {FileFormat}");
                sb.AppendLine("#");
                sb.AppendLine("# This file is GENERATED and then MAINTAINED by the mod. Every KIND of contraband the");
                sb.AppendLine("# game knows about gets a row the first time it is seen; your edits are kept and only");
                sb.AppendLine("# genuinely new kinds are appended. Delete the file to start over from defaults.");
                sb.AppendLine("#");
                sb.AppendLine("# HOW A DOG DECIDES IT CAN SMELL YOU");
                sb.AppendLine("#");
                sb.AppendLine("#   for each item in your hotbar:");
                sb.AppendLine("#       units  = how many you are holding x how many fit in its packaging");
                sb.AppendLine("#       score += smell x units x packaging");
                sb.AppendLine("#");
                sb.AppendLine("#   sniff radius = SniffRadius x (score / ScentFullRadiusScore), capped at");
                sb.AppendLine("#                  ScentMaxRadiusMultiplier. Those two live in K9Patrol.cfg.");
                sb.AppendLine("#");
                sb.AppendLine("# A wall between you and the dog cuts whatever is left again - that one is " +
                              "not");
                sb.AppendLine("# tunable here.");
                sb.AppendLine("#");
                sb.AppendLine("# BOTH COLUMNS POINT THE SAME WAY: BIGGER = EASIER TO SMELL.");
                sb.AppendLine("#");
                sb.AppendLine("# IN MULTIPLAYER THE HOST'S COPY OF THIS FILE IS USED FOR EVERYBODY. Yours " +
                              "applies");
                sb.AppendLine("# when you are hosting or playing alone. If you edit this while playing on " +
                              "someone");
                sb.AppendLine("# else's game, nothing will change - that is not a bug. The same goes for the");
                sb.AppendLine("# [containers] section below.");
                sb.AppendLine();

                sb.AppendLine(SecSmell);
                sb.AppendLine("# Smell PER UNIT, by KIND of contraband rather than by item, so one number " +
                              "covers");
                sb.AppendLine("# every strain of weed and one covers all the raw materials. 1 is a normal " +
                              "drug.");
                sb.AppendLine("# Bigger = the dog notices it from further away; 0 means it cannot smell " +
                              "that kind");
                sb.AppendLine("# at all. The mod asks the GAME what kind each item is - a finished drug " +
                              "reports its");
                sb.AppendLine("# drug type, everything else reports its item category - so a drug added " +
                              "by a mod");
                sb.AppendLine("# lands on the right row here on its own, and a new kind appears as a new " +
                              "row.");
                // Sorted case-insensitively, so repeated saves produce a stable row order.
                foreach (KeyValuePair<string, float> kv in Sorted(_smell))
                    sb.AppendLine($"{kv.Key} = {kv.Value.ToString("0.###", CultureInfo.InvariantCulture)}");

                sb.AppendLine();
                sb.AppendLine(SecPackaging);
                sb.AppendLine("# HOW MUCH OF THE SMELL GETS THROUGH. 1 lets all of it out, 0.4 lets 40% out, " +
                              "0");
                sb.AppendLine("# would be a perfect cloak (allowed - but then everybody uses that packaging " +
                              "and the");
                sb.AppendLine("# dog is decoration).");
                sb.AppendLine("#");
                sb.AppendLine("# Packaging holds MORE than one unit, and the units count. A jar hides each " +
                              "unit");
                sb.AppendLine("# better AND holds several, so the two pull against each other - which is why " +
                              "packing");
                sb.AppendLine("# up is a real decision rather than always the safe move.");
                sb.AppendLine("#");
                sb.AppendLine($"# '{UnpackagedKey}' is loose product with nothing around it.");
                foreach (KeyValuePair<string, float> kv in Sorted(_through))
                    sb.AppendLine($"{kv.Key} = {kv.Value.ToString("0.###", CultureInfo.InvariantCulture)}");

                sb.AppendLine();
                sb.AppendLine(SecContainers);
                sb.AppendLine("# HOW MUCH SMELL GETS OUT OF A BAG, if you use a mod that gives you one. Same column");
                sb.AppendLine("# as [packaging] above: 1 means the bag hides nothing and a stash inside it smells the");
                sb.AppendLine("# same as one in your hands, 0.5 lets half out, 0 means the dog cannot smell into a bag");
                sb.AppendLine("# at all. Packaging still applies on top, so a jar in a bag is hidden twice over.");
                sb.AppendLine("# THIS DOES NOTHING IN AN UNMODDED GAME - the base game has no bag to sniff.");
                foreach (KeyValuePair<string, float> kv in Sorted(_containers))
                    sb.AppendLine($"{kv.Key} = {kv.Value.ToString("0.###", CultureInfo.InvariantCulture)}");

                sb.AppendLine();
                sb.AppendLine(SecItems);
                sb.AppendLine("# OPTIONAL, AND YOURS - THE MOD NEVER WRITES A ROW HERE.");
                sb.AppendLine("#");
                sb.AppendLine("# A row is one exact item ID and it beats that item's kind above. Use it when " +
                              "you");
                sb.AppendLine("# want one thing to differ from everything else like it - a signature strain " +
                              "the dog");
                sb.AppendLine("# is trained on, a raw material you think should be quieter, or a modded drug " +
                              "that");
                sb.AppendLine("# lands on a kind you disagree with. Same scale as [smell]: 1 is a normal drug.");
                sb.AppendLine("#");
                sb.AppendLine("# ogkush = 2");
                sb.AppendLine("# sporesyringe = 0");
                foreach (KeyValuePair<string, float> kv in Sorted(_overrides))
                    sb.AppendLine($"{kv.Key} = {kv.Value.ToString("0.###", CultureInfo.InvariantCulture)}");

                // Written to a temporary file first and then swapped in, so a crash mid-write
                // never leaves a half-written table behind.
                string tmp = Path + ".tmp";
                // File.Replace swaps the file in one step when the target exists; File.Move is
                // used otherwise, because Replace needs an existing destination.
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(Path))
                    File.Replace(tmp, Path, null);
                else
                    File.Move(tmp, Path);
                Logger.Msg("K9 scent table written to " + Path + ".");
            }
            catch (Exception ex)
            {
                try
                {
                    // Removes a leftover temporary file so the next save starts clean; a failure
                    // here is ignored so the original exception is the one reported.
                    string tmp = Path + ".tmp";
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
                catch { }
                Logger.Warning($"K9 could not write K9Scents.cfg ({ex.Message}). Tuning will not persist, but detection " +
                               "works normally this session.");
            }
        }

        private static List<KeyValuePair<string, float>> Sorted(Dictionary<string, float> d)
        {
            // Copied into a list and sorted, which leaves the dictionary itself untouched; payload
            // and file therefore list rows in the same order.
            List<KeyValuePair<string, float>> list = new List<KeyValuePair<string, float>>(d);
            list.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        // ===================================================================
        // Table
        // ===================================================================

        private static readonly Dictionary<string, float> _smell       = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _through     = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _containers  = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _overrides   = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Which KIND each item belongs to, recorded during discovery.
        ///
        /// Kept separate from the value rather than making that a (kind, value) pair, because
        /// it is the one part of this that is NOT the player's: it comes from the game, so it
        /// is rebuilt rather than persisted, and it must be able to describe an item that has
        /// no value of its own at all.
        /// </summary>
        private static readonly Dictionary<string, string> _kind =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The host's values, received over lobby data. Separate dictionaries rather than a
        // flag on the shared ones, so that leaving a modded lobby restores a player's own
        // file EXACTLY as they left it - there is no merge to undo, and nothing of the host's
        // lives on in the file.
        private static readonly Dictionary<string, float> _hostSmell = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _hostThrough = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, float> _hostOverrides = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static float _hostDefaultProduct = DefaultSmellProduct;
        private static float _hostDefaultOther = DefaultSmellOther;
        private static float _hostBagWeight = 1f;
    }
}
