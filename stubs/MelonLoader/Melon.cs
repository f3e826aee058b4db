// Stand-in for MelonLoader's melon types: MelonBase/MelonMod with their callbacks, MelonAssembly,
// [MelonInfo], MelonLogger (console and <game dir>/MelonLoader/Latest.log), MelonEnvironment and
// MelonCoroutines (stepped by the UnityEngine stand-in's frame loop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    /// <summary>
    /// Melon types share MelonHost's static list: Unregister removes a melon from it, so it gets no
    /// further callbacks, and FindMelonInstance returns the first listed melon of the type, or
    /// null. MelonLogger always writes to the console but appends to Latest.log only once
    /// GameRootDirectory is set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public bool Registered { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }

        /// <summary>Takes the melon out of the loader: the reason is logged and it gets no more calls.</summary>
        public void Unregister(string reason = null, bool silent = false)
        {
            if (!Registered) return;
            Registered = false;
            MelonHost.Melons.Remove(this);
            if (!silent) MelonLogger.Error($"Melon {Info?.Name} unregistered: {reason}");
        }
    }

    public abstract class MelonMod : MelonBase { }

    public sealed class MelonAssembly
    {
        public Assembly Assembly { get; }
        internal MelonAssembly(Assembly assembly) { Assembly = assembly; }

        public static T FindMelonInstance<T>() where T : MelonBase
        {
            foreach (MelonBase m in MelonHost.Melons) if (m is T t) return t;
            return null;
        }
    }

    public static class MelonLogger
    {
        private static readonly object Gate = new object();

        public static void Msg(string txt) => Write(null, txt);
        public static void Warning(string txt) => Write("WARNING", txt);
        public static void Error(string txt) => Write("ERROR", txt);

        private static void Write(string level, string txt)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] " + (level == null ? "" : $"[{level}] ") + txt;
            lock (Gate)
            {
                Console.WriteLine(line);
                string dir = MelonLoader.Utils.MelonEnvironment.GameRootDirectory;
                if (string.IsNullOrEmpty(dir)) return;
                string logDir = Path.Combine(dir, "MelonLoader");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "Latest.log"), line + Environment.NewLine);
            }
        }
    }

    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine)
        {
            UnityEngine.Engine.StartCoroutine(routine);
            return routine;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; internal set; }
        public static string UserDataDirectory => Path.Combine(GameRootDirectory ?? ".", "UserData");
        public static string ModsDirectory => Path.Combine(GameRootDirectory ?? ".", "Mods");
        public static string UserLibsDirectory => Path.Combine(GameRootDirectory ?? ".", "UserLibs");
    }
}
