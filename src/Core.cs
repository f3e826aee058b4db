/*
 * Entry point that MelonLoader drives. At startup it loads the settings and the embedded asset
 * bundle, hands the mod's Harmony instance to K9DogHit, preloads audio and starts networking.
 * Every frame it pumps the network sync. On each scene load it wipes per-scene networking and
 * scent state and makes sure one persistent K9Manager exists, and at shutdown it closes the Steam
 * link. Settings must load first because Logger.Debug reads K9Config.DebugLogging, which is null
 * until K9Config.Init runs.
 */
using HarmonyLib;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.Utils;
using MelonLoader;
using UnityEngine;

namespace K9_Patrol.Source
{
    public sealed class Core : MelonMod
    {
        public static string cfgDir;
        /// <summary>
        /// Stays null when loading fails or throws; LoadAssets only logs that, so code reading it
        /// has to expect null.
        /// </summary>
        internal static AssetBundle bundle;

        public override void OnInitializeMelon()
        {
            // Open (or create) the preferences file BEFORE anything reads a
            // setting. Until this has run, K9Config's entries hold their
            // compiled-in fallbacks and the user's values are invisible.
            K9Config.Init();

            LoadAssets();

            K9DogHit.Install(HarmonyInstance);
            K9Audio.Preload();

            // Guarded so an exception here cannot escape OnInitializeMelon; everything above has
            // already run, and only the success message below is skipped.
            try
            {
                K9_Patrol.Source.Networking.K9NetSync.InitializeIfNeeded();
            }
            catch (System.Exception ex)
            {
                Logger.Error("Could not initialise K9 networking: " + ex.Message + ". Single-player is unaffected.");
            }

            Logger.Msg("K9 Patrol mod initialized.");
        }

        /// <summary>
        /// Static and never reset, so after the first exception any later one, even a different
        /// one, is swallowed silently for the rest of the session while Pump keeps being called
        /// every frame.
        /// </summary>
        private static bool _pumpFaulted;

        public override void OnUpdate()
        {
            try
            {
                // PostPump runs only in frames where Pump returned without throwing.
                K9_Patrol.Source.Networking.K9NetSync.Pump();
                K9_Patrol.Source.Networking.K9NetSync.PostPump();
            }
            catch (System.Exception ex)
            {
                // Once per session is enough; a per-frame throw would flood the
                // log and hide the real message under it.
                if (!_pumpFaulted)
                {
                    _pumpFaulted = true;
                    Logger.Error($"K9 pump threw and has been reported once: {ex}");
                }
            }
        }

        public override void OnDeinitializeMelon()
        {
            // Steam callbacks are native and would otherwise fire into a
            // destroyed managed object during shutdown.
            try { K9_Patrol.Source.Networking.K9SteamLink.Shutdown(); } catch { }
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            Logger.Debug($"Scene initialized: {sceneName} (Build Index: {buildIndex})");

            try
            {
                // All five resets share one try, so an exception in one skips the ones after it,
                // and it is reported only when debug logging is on.
                K9_Patrol.Source.Networking.K9NetSync.ServerClearAll();
                K9_Patrol.Source.Networking.K9NetSync.ClientClearAll();
                K9_Patrol.Source.Networking.K9ContrabandRegistry.Clear();
                K9_Patrol.Source.Networking.K9ContrabandPublisher.Reset();
                K9ScentTable.Rearm();
            }
            catch (System.Exception ex) { Logger.Debug($"K9 scene reset: {ex.Message}"); }

            // The manager object survives scene loads through DontDestroyOnLoad, so this check is
            // what stops a second one being created on every later scene.
            var exists = Object.FindObjectOfType<K9Manager>();
            if (exists == null)
            {
                var go = new GameObject("K9UnitManager");
                Object.DontDestroyOnLoad(go);        
                go.AddComponent<K9Manager>();
                Logger.Debug("K9Manager created and added to the scene.");
            }
        }

        /// <summary>
        /// Errors are logged rather than rethrown, so initialisation carries on without the bundle.
        /// </summary>
        private static void LoadAssets()
        {
            try
            {
                bundle = AssetBundleUtils.LoadAssetBundle("K9_Patrol.Assets.k9model.bundle");
                if (bundle != null)
                {
                    Logger.Msg("AssetBundle loaded successfully. Contents:");
                    var assets = bundle.GetAllAssetNames();
                    if (assets != null && assets.Length > 0)
                    {
                        foreach (var asset in assets)
                        {
                            Logger.Msg($"  - {asset}");
                        }
                    }
                    else
                    {
                        Logger.Warning("Bundle appears to be empty.");
                    }
                }
                else
                {
                    Logger.Error("Failed to load AssetBundle - returned null");
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error($"Failed to load AssetBundle: {ex}");
            }
        }
    }
}
