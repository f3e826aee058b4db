// The example host. A mod has no main: MelonLoader loads it into the game, and the game supplies the
// world. This program plays both parts on the stand-ins and no more: it initialises Steam (and a lobby
// when asked), loads <game dir>/Mods through the MelonLoader stand-in, builds a small fixed world, loads
// the scene, runs the frame loop, punches the dog once, and quits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using MelonLoader;
using Steamworks;
using UnityEngine;

namespace GameHost
{
    public static class Program
    {
        private const float FrameTime = 1f / 30f;

        public static int Main(string[] args)
        {
            var opt = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) { Console.Error.WriteLine("Unexpected argument: " + args[i]); return 2; }
                string key = args[i].Substring(2);
                opt[key] = key == "without-mod" ? "true" : i + 1 < args.Length ? args[++i] : "";
            }
            string Get(string k, string d) => opt.TryGetValue(k, out string v) ? v : d;
            float F(string k, float d) => float.Parse(Get(k, d.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);

            string gameDir = Path.GetFullPath(Get("game-dir", AppContext.BaseDirectory));
            float seconds = F("seconds", 90f), speed = F("speed", 0f), punchAt = F("punch-at", 35f);
            string lobby = Get("lobby", null), role = Get("role", "host");
            bool withMod = !opt.ContainsKey("without-mod");

            InstallMod(gameDir);
            MelonHost.SetGameDirectory(gameDir);

            // The game's part: Steam comes up first.
            SteamAPI.UserId = ulong.Parse(Get("steam-id", "76561190000000001"), CultureInfo.InvariantCulture);
            SteamAPI.UserName = Get("name", "Player");
            SteamAPI.LobbyFolder = lobby == null ? null : Path.GetFullPath(lobby);
            SteamAPI.Init();

            // The game's network manager lives for the whole session: the host (or a lone player) is the server.
            var network = new GameObject("NetworkManager");
            network.AddComponent<FishNet.Managing.NetworkManager>().IsServer = lobby == null || role == "host";
            UnityEngine.Object.DontDestroyOnLoad(network);

            // The loader's part: load and initialise the mods.
            if (withMod) MelonHost.LoadMods();

            if (lobby != null && !EnterLobby(role)) { Console.Error.WriteLine("Could not enter the lobby at " + lobby); return 3; }

            var world = new World();
            MelonHost.SceneWasInitialized(1, "Main");

            var clock = Stopwatch.StartNew();
            bool punched = false;
            while (Time.time < seconds)
            {
                Frame(world, clock, speed);
                if (!punched && punchAt >= 0f && Time.time >= punchAt) punched = world.PunchNearestDamageable();
            }

            if (SteamMatchmaking.InLobby)
            {
                SteamMatchmaking.LeaveLobby();
                float until = Time.time + 2f;
                while (Time.time < until) Frame(world, clock, speed);
            }
            MelonHost.Quit();
            SteamAPI.Shutdown();
            return 0;
        }

        private static void Frame(World world, Stopwatch clock, float speed)
        {
            SteamAPI.RunCallbacks();
            world.Tick();
            Engine.Step(FrameTime);
            if (speed > 0f)
            {
                int wait = (int)(Time.unscaledTime / speed * 1000f - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        private static bool EnterLobby(string role)
        {
            if (role == "host") return SteamMatchmaking.CreateLobby();
            // A client waits up to 60 s for the host to open the lobby.
            for (int i = 0; i < 600; i++)
            {
                if (SteamMatchmaking.JoinLobby()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>A game folder without the mod gets it (and SteamNetworkLib) installed from this program's own build.</summary>
        private static void InstallMod(string gameDir)
        {
            string from = AppContext.BaseDirectory;
            if (Path.GetFullPath(from).TrimEnd('/') == gameDir.TrimEnd('/')) return;
            string mod = Path.Combine(gameDir, "Mods", "K9_Patrol.dll"), built = Path.Combine(from, "Mods", "K9_Patrol.dll");
            if (File.Exists(mod))
            {
                // A rebuilt mod replaces the installed one; nothing else is touched.
                if (File.GetLastWriteTimeUtc(built) > File.GetLastWriteTimeUtc(mod)) File.Copy(built, mod, true);
                return;
            }
            foreach (string sub in new[] { "Mods", "UserLibs" })
            {
                Directory.CreateDirectory(Path.Combine(gameDir, sub));
                foreach (string f in Directory.GetFiles(Path.Combine(from, sub)))
                    File.Copy(f, Path.Combine(gameDir, sub, Path.GetFileName(f)), true);
            }
        }
    }
}
