/*
 * Runs the example host end to end in its own process and checks its MelonLoader log. One run has
 * the mod loaded normally and must log each stage, from start-up through detection, search and a
 * punch to the unit's end, in a fixed order. The other puts only the mod's dll in the game's Mods
 * folder and expects a warning about the missing networking library while single-player still
 * works.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace K9_Patrol.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ASinglePlayerRunShowsEveryJobInItsLog()
        {
            string dir = Example.GameDir("example-single", "DebugLogging = true");
            var p = Example.Start(dir, "--seconds", "60");
            Assert.True(p.WaitForExit(120_000));
            Assert.Equal(0, p.ExitCode);
            string log = Example.Log(dir);

            string[] inOrder =
            {
                "[K9] AssetBundle loaded successfully. Contents:",
                "K9DogHit: patched PhysicsDamageable.ReceiveImpact",
                "[K9] K9 Steam link up.",
                "[K9] K9 Patrol mod initialized.",
                "K9 scent table written to",
                "[Game] Officer A started a foot patrol",
                "K9 unit created for officer Officer A",
                "is on patrol (officer has been out of a station for 10s)",
                "=> DETECTED",
                "K9NPC.Bark 'K9_Patrol.Assets.TheyHaveDrugs.mp3'",
                "speed control 'k9pursuit' added",
                "Body search REQUESTED by officer",
                "Body search concluded: items found.",
                "[Game] Player 76561190000000001 punches K9_Dog_",
                "K9NPC.PlayOw haveSource=True played=True",
                "forwarded a Punch impact",
                "ended: officer returned to a station after",
            };
            // Each search starts where the previous phrase was found, so a phrase logged earlier
            // than the one listed before it is not found and fails the test.
            int at = 0;
            foreach (string line in inOrder)
            {
                int found = log.IndexOf(line, at);
                Assert.True(found >= 0, "missing or out of order: " + line);
                at = found;
            }
            Assert.Contains("K9NPC state changed to Following", log);
            Assert.Contains("Backpack 0: cocaine x2", log);
            Assert.DoesNotContain("Officer B", log);
            // The scent table file written on first start must hold a Weed = 1 row.
            Assert.Contains("Weed = 1", File.ReadAllText(Path.Combine(dir, "UserData", "NormeTo-K9Patrol", "K9Scents.cfg")));
        }
    

        [Fact]
        public void WithoutSteamNetworkLibTheModWarnsAndSinglePlayerRunsOn()
        {
            string dir = Example.GameDir("example-nolib", "DebugLogging = true");
            Directory.CreateDirectory(Path.Combine(dir, "Mods"));
            // The mod dll is copied from this test project's output folder into an otherwise empty
            // Mods folder, so SteamNetworkLib cannot be resolved beside it.
            string built = Path.GetDirectoryName(typeof(ExampleTests).Assembly.Location);
            File.Copy(Path.Combine(built, "K9_Patrol.dll"), Path.Combine(dir, "Mods", "K9_Patrol.dll"));
            var p = Example.Start(dir, "--seconds", "20");
            Assert.True(p.WaitForExit(60_000));
            string log = Example.Log(dir);
            Assert.Contains("K9 could not load SteamNetworkLib (FileNotFoundException", log);
            Assert.Contains("K9 Patrol mod initialized.", log);
            Assert.Contains("K9 unit created for officer Officer A", log);
        }
    }
}
