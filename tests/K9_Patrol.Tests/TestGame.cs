/*
 * Provides the harness the other tests use. Start stops the engine, the host and Steam, resets the
 * mod's static state, prepares the game folder and config files, then registers the mod and loads
 * the first scene. Run then steps frames while pumping Steam callbacks and ticking the world.
 * Reflection helpers read, set and clear private statics by name, so each test begins from the
 * same state. Tests run one at a time because all of this state is shared across the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameHost;
using K9_Patrol.Source;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using MelonLoader;
using Steamworks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace K9_Patrol.Tests
{
    /// <summary>
    /// Starts the mod the way the loader does (MelonHost.Register, then the scene) in the example's world,
    /// in one game folder shared by the whole run (the mod caches its paths), after clearing what the
    /// previous test left behind.
    /// </summary>
    internal sealed class TestGame
    {
        /// <summary>
        /// The process id is part of the folder name, so separate test processes do not share a
        /// folder; within one process, every test uses this folder.
        /// </summary>
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "k9-patrol-tests-" + Environment.ProcessId);
        internal static string ModDir => Path.Combine(Dir, "UserData", "NormeTo-K9Patrol");
        internal static string ConfigPath => Path.Combine(ModDir, "K9Patrol.cfg");
        internal static string ScentsPath => Path.Combine(ModDir, "K9Scents.cfg");

        internal World World { get; private set; }
        internal Core Core { get; private set; }

        /// <summary>cfg: lines for K9Patrol.cfg's [K9Unit] section, written before the mod loads.</summary>
        private static Core _core;

        /// <summary>
        /// Order matters: the engine, host and Steam are stopped and the statics are reset before
        /// the folder is touched, and the config files are written before Register so the mod finds
        /// them when it loads.
        /// </summary>
        internal static TestGame Start(string cfg = null, string scents = null, bool isServer = true, bool world = true,
            bool steam = true, bool keepFiles = false)
        {
            Engine.Reset();
            MelonHost.Quit();
            SteamMatchmaking.LeaveLobby();
            SteamAPI.RunCallbacks();
            SteamAPI.Shutdown();
            SteamAPI.LobbyFolder = null;
            ResetMod();

            // With keepFiles set, the folder from the previous start is reused; this is how a test
            // restarts over files it has edited.
            if (!keepFiles && Directory.Exists(ModDir)) Directory.Delete(ModDir, true);
            Directory.CreateDirectory(ModDir);
            MelonHost.SetGameDirectory(Dir);
            // For example, cfg "UnitCount = 1" is written as "[K9Unit]\nUnitCount = 1\n".
            if (cfg != null) File.WriteAllText(ConfigPath, "[K9Unit]\n" + cfg + "\n");
            if (scents != null) File.WriteAllText(ScentsPath, scents);

            if (steam) SteamAPI.Init();
            var network = new GameObject("NetworkManager");
            // IsServer decides whether this start acts as the server; the unit tests expect no
            // units when it is false.
            network.AddComponent<FishNet.Managing.NetworkManager>().IsServer = isServer;
            UnityEngine.Object.DontDestroyOnLoad(network);

            // The loader makes the melon once per process; a later start registers the same one again.
            _core = _core == null ? (Core)MelonHost.Register(typeof(Core).Assembly) : (Core)MelonHost.Register(_core);
            var game = new TestGame { Core = _core };
            // With world false the mod is only registered: no world is built and the Main scene is
            // not reported.
            if (world)
            {
                game.World = new World();
                MelonHost.SceneWasInitialized(1, "Main");
            }
            return game;
        }

        /// <summary>
        /// Runs frames of 1/30 s for the given game time, or until the condition holds; with a speed, game time
        /// runs at that multiple of real time (beside another process).
        /// </summary>
        internal bool Run(float seconds, Func<bool> until = null, float speed = 0f)
        {
            // The loop ends on game time, which grows by 1/30 s per Engine.Step, so 8 s takes 240
            // frames however long they take in real time.
            float start = Time.time, end = start + seconds;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (Time.time < end)
            {
                // Each frame pumps Steam callbacks, ticks the world and then steps the engine; the
                // condition is tested after the step, so it sees that frame's results.
                SteamAPI.RunCallbacks();
                World?.Tick();
                Engine.Step(1f / 30f);
                if (until != null && until()) return true;
                // Sleeps until real time catches up with game time divided by speed. For example,
                // at speed 2, with 3 s of game time and 1000 ms of real time elapsed, wait = 3 / 2
                // × 1000 − 1000 = 500 ms.
                int wait = speed > 0f ? (int)((Time.time - start) / speed * 1000f - clock.ElapsedMilliseconds) : 0;
                if (wait > 0) System.Threading.Thread.Sleep(wait);
            }
            // With no condition, reaching the end counts as success; with a condition, reaching
            // the end means it never held.
            return until == null;
        }

        internal static string Log
        {
            get
            {
                // The log sits under the folder Start sets as the game directory; until it is
                // first written, an empty string is returned.
                string path = Path.Combine(Dir, "MelonLoader", "Latest.log");
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        /// <summary>
        /// Counts lines that contain the text, not occurrences, so two hits on one line count once.
        /// </summary>
        internal static int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));

        /// <summary>
        /// The mod keeps static state for the life of the process; a new "start" clears all of it but the Harmony
        /// patch, which the process applies once.
        /// </summary>
        private static void ResetMod()
        {
            K9SteamLink.Shutdown();
            K9NetSync.ServerClearAll();
            K9NetSync.ClientClearAll();
            K9ContrabandRegistry.Clear();
            K9ContrabandPublisher.Reset();
            K9ScentTable.Reload();
            K9ScentTable.ClearHostTable();
            K9DogTuning.Clear();
            // Names and value types must match the declared fields: an unknown name makes GetField
            // return null and the write throws, and a value of the wrong type fails in SetValue.
            SetStatics(typeof(K9SteamLink), ("_triedInit", false), ("_failedRetries", 0), ("_escalated", false));
            SetStatics(typeof(K9NetSync), ("_wired", false), ("_nextRetryAt", 0f), ("_wasInLobby", false), ("_hostKeysPublished", false),
                ("_lastScentPayload", string.Empty), ("_nextSnapshotAt", 0f), ("_nextScentCheckAt", 0f), ("_nextBeaconCheckAt", 0f),
                ("_lobbySettledAt", 0f), ("_beaconFaultReported", false), ("_pumpAnnounced", false));
            SetStatics(typeof(Core), ("_pumpFaulted", false));
            SetStatics(typeof(K9Net), ("_nm", null), ("_nextResolveAt", 0f));
            SetStatics(typeof(K9UnitController), ("_visionBlockingMask", -1), ("_visionMaskWarned", false));
            SetStatics(typeof(K9DogHit), ("_masksChecked", false));
            SetStatics(typeof(K9DogFactory), ("_bundleMissWarned", false), ("_prefabMissWarned", false));
            SetStatics(typeof(K9ScentTable), ("_formatUpgraded", false), ("_everDiscovered", false));
            SetStatics(typeof(K9ContrabandPublisher), ("_containers", null), ("_containersFor", null), ("_containersFreshUntil", 0f));
            // These collections are emptied in place through their Clear method, so the instances
            // the mod holds stay the same.
            Clear(typeof(K9UnitController), "_lastSearchAt", "_lastDetectionLog");
            Clear(typeof(K9Manager), "PlayerCache", "_units");
            ClearAudioCache();
        }

        /// <summary>
        /// Can also be called on its own from tests, outside ResetMod.
        /// </summary>
        internal static void ClearAudioCache() => Clear(typeof(K9Audio), "_clips", "_loading", "_failed");

        private static void Clear(Type t, params string[] collections)
        {
            foreach (string name in collections)
            {
                object set = Static(t, name);
                // Clear is looked up by name on the runtime type of the field's value, so a field
                // that is null throws here.
                set.GetType().GetMethod("Clear").Invoke(set, null);
            }
        }

        internal static T Static<T>(Type t, string name) => (T)Static(t, name);

        /// <summary>
        /// Finds public or non-public static fields declared on t itself; private statics of base
        /// types are not searched.
        /// </summary>
        private static object Static(Type t, string name) =>
            t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);

        private static void SetStatics(Type t, params (string name, object value)[] values)
        {
            foreach (var (name, value) in values)
                t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }

        /// <summary>
        /// Reads an instance field of any visibility from the object's runtime type; the cast
        /// throws if T does not match the field's value.
        /// </summary>
        internal static T Private<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    }
}
