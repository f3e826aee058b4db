// Stand-in for MelonLoader's loader itself: loads the mods in <game dir>/Mods, finds each by its
// [assembly: MelonInfo], registers and initialises it, forwards scene loads and every frame's OnUpdate,
// and deinitialises at quit. Dependencies are resolved from Mods and UserLibs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonHost
    {
        internal static readonly List<MelonBase> Melons = new List<MelonBase>();
        private static bool _resolverInstalled;

        /// <summary>Sets the game folder (UserData, logs) and starts a fresh Latest.log.</summary>
        public static void SetGameDirectory(string gameDir)
        {
            MelonEnvironment.GameRootDirectory = Path.GetFullPath(gameDir);
            Directory.CreateDirectory(MelonEnvironment.GameRootDirectory);
            string log = Path.Combine(MelonEnvironment.GameRootDirectory, "MelonLoader", "Latest.log");
            if (File.Exists(log)) File.Delete(log);
            if (_gameLogHooked) return;
            _gameLogHooked = true;
            UnityEngine.Application.logMessageReceived += (msg, _, _) => MelonLogger.Msg("[Game] " + msg);
        }

        private static bool _gameLogHooked;

        /// <summary>Loads and initialises every mod in &lt;game dir&gt;/Mods.</summary>
        public static void LoadMods()
        {
            InstallResolver();
            if (!Directory.Exists(MelonEnvironment.ModsDirectory)) return;
            foreach (string dll in Directory.GetFiles(MelonEnvironment.ModsDirectory, "*.dll"))
            {
                Assembly asm;
                try { asm = Assembly.LoadFrom(dll); }
                catch (Exception ex) { MelonLogger.Error($"Failed to load {Path.GetFileName(dll)}: {ex.Message}"); continue; }
                Register(asm);
            }
        }

        /// <summary>Registers the melon an assembly declares with [MelonInfo] and calls OnInitializeMelon.</summary>
        public static MelonBase Register(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) { MelonLogger.Error($"{asm.GetName().Name} has no MelonInfo attribute; not a melon."); return null; }
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.MelonAssembly = new MelonAssembly(asm);
            melon.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
            return Register(melon);
        }

        /// <summary>Registers a melon the loader made earlier (a restart of the same process) and initialises it.</summary>
        public static MelonBase Register(MelonBase melon)
        {
            melon.Registered = true;
            Melons.Add(melon);
            MelonLogger.Msg($"Melon registered: {melon.Info.Name} v{melon.Info.Version} by {melon.Info.Author}");
            if (Melons.Count == 1) UnityEngine.Engine.OnFrame += Update;
            Each(m => m.OnInitializeMelon(), melon);
            return melon;
        }

        public static void SceneWasInitialized(int buildIndex, string sceneName) =>
            Each(m => m.OnSceneWasInitialized(buildIndex, sceneName));

        private static void Update() => Each(m => m.OnUpdate());

        /// <summary>The game quits: every melon is deinitialised and dropped.</summary>
        public static void Quit()
        {
            Each(m => m.OnDeinitializeMelon());
            Melons.Clear();
            UnityEngine.Engine.OnFrame -= Update;
        }

        private static void Each(Action<MelonBase> call, MelonBase only = null)
        {
            foreach (MelonBase m in Melons.ToArray())
            {
                if ((only != null && m != only) || !m.Registered) continue;
                try { call(m); }
                catch (Exception ex) { MelonLogger.Error($"{m.Info.Name} threw: {ex}"); }
            }
        }

        private static void InstallResolver()
        {
            if (_resolverInstalled) return;
            _resolverInstalled = true;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string file = new AssemblyName(e.Name).Name + ".dll";
                foreach (string dir in new[] { MelonEnvironment.ModsDirectory, MelonEnvironment.UserLibsDirectory })
                {
                    string path = Path.Combine(dir, file);
                    if (File.Exists(path)) return Assembly.LoadFrom(path);
                }
                return null;
            };
        }
    }
}
