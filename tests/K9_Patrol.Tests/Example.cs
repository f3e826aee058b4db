/*
 * Launches the example game host as its own dotnet process for the end-to-end tests and reads its
 * log back. Callers prepare a fresh game folder with GameDir, run the host against it with Start,
 * and read the MelonLoader log it writes there with Log; Dll finds the host's build output from
 * this test assembly's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace K9_Patrol.Tests
{
    /// <summary>Starts the example host (examples/GameHost, built beside this project) as its own process.</summary>
    internal static class Example
    {
        private static string Dll
        {
            get
            {
                // The build configuration is read from the folder above the output folder, e.g.
                // Debug for .../bin/Debug/net10.0/, so the host is taken from the same
                // configuration.
                string dir = AppContext.BaseDirectory;
                string config = new DirectoryInfo(dir).Parent.Name;
                while (!File.Exists(Path.Combine(dir, "K9_Patrol.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return Path.Combine(dir, "examples", "GameHost", "bin", config, "net10.0", "GameHost.dll");
            }
        }

        /// <summary>A fresh game folder, optionally with K9Patrol.cfg lines written before the first start.</summary>
        internal static string GameDir(string name, string cfg = null)
        {
            string dir = Path.Combine(TestGame.Dir, name);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            string mod = Path.Combine(dir, "UserData", "NormeTo-K9Patrol");
            Directory.CreateDirectory(mod);
            // The [K9Unit] header puts the given lines in the section the mod reads them from.
            if (cfg != null) File.WriteAllText(Path.Combine(mod, "K9Patrol.cfg"), "[K9Unit]\n" + cfg + "\n");
            return dir;
        }

        internal static Process Start(string gameDir, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Dll);
            psi.ArgumentList.Add("--game-dir");
            psi.ArgumentList.Add(gameDir);
            foreach (string a in args) psi.ArgumentList.Add(a);
            Process p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            // Both redirected streams are drained asynchronously and discarded so the host never
            // blocks on a full pipe; its output is checked through Log instead.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        internal static string Log(string gameDir)
        {
            string path = Path.Combine(gameDir, "MelonLoader", "Latest.log");
            try { return File.Exists(path) ? File.ReadAllText(path) : string.Empty; }
            catch (IOException) { return string.Empty; }
        }
    }
}
