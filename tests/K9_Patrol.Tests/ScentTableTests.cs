/*
 * Tests the scent config file K9Scents.cfg from start to finish. Each test starts the mod through
 * TestGame and runs a few frames so the file is read or written. It then reads the file back and
 * checks the log and the scent score the registry reports for the local player. The tests cover
 * generating the table, hand edits, item overrides, the radius cap, upgrades from older format
 * headers, and an unreadable file that must be left alone.
 */
using System.IO;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.Utils;
using ScheduleOne.PlayerScripts;
using Xunit;

namespace K9_Patrol.Tests
{
    public class ScentTableTests
    {
        /// <summary>
        /// Reads the file again on every access, so a check made after a restart sees what the mod
        /// wrote on that start.
        /// </summary>
        private static string Scents => File.ReadAllText(TestGame.ScentsPath);

        [Fact]
        public void TheTableIsGeneratedFromTheRegistryAndAnEditedRowChangesTheScore()
        {
            TestGame game = TestGame.Start();
            game.Run(0.2f);
            string cfg = Scents;
            Assert.Contains("# format = 4", cfg);
            foreach (string row in new[] { "Weed = 1", "Meth = 1", "Cocaine = 1", "Growing = 0.5", "baggie = 0.6", "jar = 0.4",
                                           "brick = 0.6", "(none) = 1", "backpack = 1" })
                Assert.Contains("\n" + row + "\n", cfg.Replace("\r", ""));
            Assert.DoesNotContain("cuke", cfg);
            Assert.Equal("Growing", K9ScentTable.KindOfId("sporesyringe"));

            // A kind set to 0 by hand, an inline comment and a row that does not parse.
            File.WriteAllText(TestGame.ScentsPath, cfg.Replace("Weed = 1", "Weed = 0 # the dog ignores weed").Replace("jar = 0.4", "jar = lots"));
            // keepFiles leaves the edited file in place, so this restart reads it instead of
            // starting from an empty mod folder.
            game = TestGame.Start(keepFiles: true);
            game.Run(0.2f);
            // No weed: 3 meth in baggies (1.8), 2 jars of cocaine at the jar default (4), a syringe (0.5).
            Assert.Equal(6.3f, K9ContrabandRegistry.ScentOf(Player.Local), 3);
            Assert.Contains("Weed = 0", Scents);
            // The unparsable "jar = lots" row was written back with the default 0.4, and the
            // hand-set "Weed = 0" kept its value.
            Assert.Contains("jar = 0.4", Scents);
            Assert.Contains("baggie = 0.6", Scents);
        }

        [Fact]
        public void ItemsOverridesBeatTheirKindAndTheRadiusIsCapped()
        {
            TestGame game = TestGame.Start(scents: "# format = 4\n[items]\nogkush = 0.1\n");
            game.Run(0.2f);
            Assert.Equal(0.1f, K9ScentTable.SmellOf("ogkush", true), 3);
            Assert.Equal(1f, K9ScentTable.SmellOf("meth", true));
            // The holdings are the same as in the first test, but weed now counts again: the sum
            // is that test's 6.3 plus 2 from the weed.
            Assert.Equal(2f + 1.8f + 4f + 0.5f, K9ContrabandRegistry.ScentOf(Player.Local), 3);
            Assert.Contains("ogkush = 0.1", Scents);

            // 0 maps to 0 and 10 maps to 0.5; very large scores are held at 1.5, as the 1000 case
            // shows.
            Assert.Equal(0f, K9ScentTable.RadiusMultiplier(0f));
            Assert.Equal(0.5f, K9ScentTable.RadiusMultiplier(10f), 3);
            Assert.Equal(1.5f, K9ScentTable.RadiusMultiplier(1000f));
        }

        [Fact]
        public void OlderFormatsAreUpgraded()
        {
            // Format 1 (no header): packaging meant the opposite, so nothing is read and the file is regenerated.
            TestGame game = TestGame.Start(scents: "[packaging]\nbaggie = 0.9\n");
            game.Run(0.2f);
            // A file without a format header counts as format 1. It is rebuilt from defaults, so
            // its baggie value of 0.9 is dropped in favour of 0.6.
            Assert.Contains("is in the original format and is being regenerated", TestGame.Log);
            Assert.Contains("baggie = 0.6", Scents);
            Assert.Contains("# format = 4", Scents);

            // Format 2: packaging is kept, the per-item smell rows are rebuilt per kind.
            game = TestGame.Start(scents: "# format = 2\n[smell]\nogkush = 5\n[packaging]\nbaggie = 0.9\n");
            game.Run(0.2f);
            Assert.Contains("lists a smell per ITEM and now lists one per KIND", TestGame.Log);
            Assert.Contains("baggie = 0.9", Scents);
            Assert.Contains("Weed = 1", Scents);
            Assert.DoesNotContain("ogkush = 5", Scents);
        }

        [Fact]
        public void AFileThatCannotBeReadIsNeverWritten()
        {
            const string mine = "# format = 4\n[smell]\nWeed = 3\n";
            // FileShare.None locks the file, so the mod's read fails while the game starts inside
            // this block.
            using (new FileStream(CreateScents(mine), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                TestGame game = TestGame.Start("DebugLogging = true", keepFiles: true);
                game.Run(0.2f);
            }
            Assert.Contains("K9 could not read K9Scents.cfg", TestGame.Log);
            Assert.Contains("K9 not writing K9Scents.cfg", TestGame.Log);
            // The file is unchanged after the lock is released, so the failed read did not lead to
            // an overwrite.
            Assert.Equal(mine, Scents);
        }

        /// <summary>
        /// Starts the mod without a world so that the mod folder exists, then writes the text and
        /// returns the path for the caller to lock.
        /// </summary>
        private static string CreateScents(string text)
        {
            TestGame.Start(world: false);
            File.WriteAllText(TestGame.ScentsPath, text);
            return TestGame.ScentsPath;
        }
    }
}
