/*
 * Loads the mod's embedded asset bundle from the mod assembly's manifest resources, and maps
 * wanted asset paths to the names the bundle actually holds. Both static fields are set when the
 * class is first touched, so the Core instance must be findable by then, or reading
 * mod.MelonAssembly throws during type initialization. LoadAssetBundle unregisters the mod on any
 * failure, while ResolveAssetName only logs and returns null.
 */
using System;
using System.Linq;
using UnityEngine;
using MelonLoader;

namespace K9_Patrol.Source.Utils
{
    public static class AssetBundleUtils
    {
        private static readonly Core mod = MelonAssembly.FindMelonInstance<Core>();
        private static readonly MelonAssembly melonAssembly = mod.MelonAssembly;

        public static AssetBundle LoadAssetBundle(string logicalName)
        {
            // Resource names are tried in four passes, each only if the one before found nothing:
            // exact match ignoring case, the same with spaces turned into underscores, a name
            // ending in logicalName, and then a name ending in its last dot-separated segment. For
            // example, 'k9model.bundle' fails the first two passes against
            // 'K9_Patrol.Assets.k9model.bundle' and matches the third, while the fourth would
            // accept the first resource ending in 'bundle'.
            try
            {
                // We store embedded resources as: <RootNamespace>.Assets.<FileName>.bundle
                // Example: K9_Patrol.Assets.k9model.bundle
                var names = melonAssembly.Assembly.GetManifestResourceNames();

                // Normalize expectation: ".Assets." + filename
                // Most of these names will contain ".Assets."
                var resourceName =
                    names.FirstOrDefault(n => n.Equals(logicalName, StringComparison.OrdinalIgnoreCase))
                    ?? names.FirstOrDefault(n => n.Equals(logicalName.Replace(' ', '_'), StringComparison.OrdinalIgnoreCase))
                    ?? names.FirstOrDefault(n => n.EndsWith(logicalName, StringComparison.OrdinalIgnoreCase))
                    ?? names.FirstOrDefault(n => n.EndsWith(logicalName.Split('.', StringSplitOptions.RemoveEmptyEntries).Last(), StringComparison.OrdinalIgnoreCase));

                // On a miss, every embedded resource name goes into the unregister message so it
                // can be compared with the expected name.
                if (resourceName == null)
                {
                    var available = string.Join("\n  - ", names);
                    mod.Unregister($"AssetBundle resource '{logicalName}' not found.\nAvailable embedded resources:\n  - {available}\nExpected format: <RootNamespace>.Assets.k9model.bundle (RootNamespace = {typeof(Core).Namespace})", false);
                    return null;
                }

                var stream = melonAssembly.Assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    mod.Unregister("Found resource name '" + resourceName + "' but stream was null.", false);
                    return null;
                }

                return AssetBundle.LoadFromStream(stream);
            }
            catch (Exception e)
            {
                mod.Unregister("Failed to load AssetBundle. Please report to dev: " + e, false);
                return null;
            }
        }

        /// <summary>
        /// Resolves the bundle's REAL internal path for a wanted one.
        /// <para>Match order: exact → case-insensitive on the full path → same FILE NAME anywhere in
        /// the bundle. The last one logs a warning so a changed bundle layout shows up in the log.</para>
        /// </summary>
        public static string ResolveAssetName(AssetBundle bundle, string wantedPath)
        {
            // Unity reports GetAllAssetNames in lowercase, so the ordinal pass hits only
            // already-lowercase paths and the ignore-case pass handles mixed-case constants.
            if (bundle == null || string.IsNullOrEmpty(wantedPath)) return null;

            try
            {
                string[] names = bundle.GetAllAssetNames();
                if (names == null || names.Length == 0) { Logger.Error("ResolveAssetName: the bundle reports no assets at all."); return null; }

                foreach (string n in names) if (string.Equals(n, wantedPath, StringComparison.Ordinal)) return n;          // exact
                foreach (string n in names) if (string.Equals(n, wantedPath, StringComparison.OrdinalIgnoreCase)) return n; // full path, other case

                // LastIndexOf returns -1 when there is no slash, so +1 keeps the whole string;
                // 'a/b/K9Model.prefab' gives 'K9Model.prefab'.
                string file = wantedPath.Substring(wantedPath.LastIndexOf('/') + 1);
                foreach (string n in names)                                                                                  // file name alone
                {
                    string leaf = n.Substring(n.LastIndexOf('/') + 1);
                    if (string.Equals(leaf, file, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warning("Asset '" + wantedPath + "' was not found at that path; matched '" + n + "' by file name instead. "
                            + "The bundle layout has changed - update the hardcoded path.");
                        return n;
                    }
                }

                Logger.Error("Asset '" + wantedPath + "' is not in the bundle. It holds " + names.Length + " asset(s):\n  - " + string.Join("\n  - ", names));
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("ResolveAssetName('" + wantedPath + "') threw: " + ex.Message);
                return null;
            }
        }
    }
}
