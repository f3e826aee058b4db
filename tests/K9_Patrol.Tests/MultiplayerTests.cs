/*
 * Plays a three-machine lobby. The example host with the mod and a client without it run as
 * separate processes, and this test process joins as a second client with the mod. The processes
 * find each other through a shared lobby folder. The test follows the client's view: tuning and
 * scent table from the host, the mirrored dog, a yelp, a pursuit of this player, its own punch
 * reaching the host and the unit ending. It then leaves and reads the host's log.
 */
using System.IO;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using ScheduleOne.PlayerScripts;
using Steamworks;
using Xunit;

namespace K9_Patrol.Tests
{
    public class MultiplayerTests
    {
        private const string HostId = "76561190000000001", ClientId = "76561190000000002";

        /// <summary>The example runs the host in its own process; this test is the client that joins its lobby.</summary>
        [Fact]
        public void AHostAndAClientKeepTheirDogsInStep()
        {
            string hostDir = Example.GameDir("mp-host", "DebugLogging = true");
            // All three processes meet through this folder, so it is emptied first to drop files
            // left by an earlier run.
            string lobby = Path.Combine(TestGame.Dir, "mp-lobby");
            if (Directory.Exists(lobby)) Directory.Delete(lobby, true);
            var host = Example.Start(hostDir, "--lobby", lobby, "--steam-id", HostId, "--name", "Host", "--role", "host",
                "--seconds", "80", "--speed", "2", "--punch-at", "10");
            var plain = Example.Start(Example.GameDir("mp-plain"), "--lobby", lobby, "--steam-id", "76561190000000003", "--name", "Plain",
                "--role", "client", "--without-mod", "--seconds", "80", "--speed", "2");
            // SteamAPI's identity is static, so it is saved here and restored in finally for the
            // tests that run after this one.
            ulong before = SteamAPI.UserId;
            try
            {
                SteamAPI.UserId = ulong.Parse(ClientId);
                SteamAPI.UserName = "Client";
                TestGame game = TestGame.Start("DebugLogging = true", isServer: false);
                SteamAPI.LobbyFolder = lobby;
                Assert.True(game.Run(60f, () => SteamMatchmaking.JoinLobby(), speed: 2f));

                Assert.True(game.Run(20f, () => K9DogTuning.UsingHostValues && K9ScentTable.UsingHostValues, speed: 2f));
                Assert.Contains("K9 dog tuning applied from host", TestGame.Log);
                Assert.True(game.Run(20f, () => K9NPC.Live.Count == 1, speed: 2f));
                K9NPC dog = K9NPC.Live[0];
                Assert.Contains("K9 client dog spawned for officer 101 (Officer A).", TestGame.Log);

                // The host punches its dog at 10 s: the yelp is heard here.
                Assert.True(game.Run(30f, () => TestGame.Log.Contains("K9NPC.PlayOw"), speed: 2f));

                // The host smells this machine's contraband from its report alone and targets this player.
                Assert.True(game.Run(40f, () => dog._pursuitTarget == Player.Local, speed: 2f));
                Assert.Contains("K9NPC.Bark 'K9_Patrol.Assets.TheyHaveDrugs.mp3' priority=True", TestGame.Log);

                Assert.True(game.World.PunchNearestDamageable());
                // The host has already logged one PlayOw for its own punch at 10 s; a second one
                // shows this client's punch was forwarded to it.
                Assert.True(game.Run(10f, () => Count(Example.Log(hostDir), "K9NPC.PlayOw") == 2, speed: 2f));

                // The host's unit ends when its officer is back in the station: this dog goes too.
                Assert.True(game.Run(60f, () => K9NPC.Live.Count == 0, speed: 2f));

                SteamMatchmaking.LeaveLobby();
                // One more second lets the departure be handled before the flags are read.
                game.Run(1f);
                Assert.False(K9DogTuning.UsingHostValues);
                Assert.False(K9ScentTable.UsingHostValues);
                Assert.Contains("K9 left the lobby; client dogs and contraband reports dropped.", TestGame.Log);
                Assert.Contains("K9 scent table cleared - back to your own K9Scents.cfg.", TestGame.Log);

                string hostLog = Example.Log(hostDir);
                Assert.Contains("K9 host keys published. host=" + HostId, hostLog);
                Assert.Contains($"K9 contraband {ClientId} -> True", hostLog);
                Assert.Contains("Body search REQUESTED by officer", hostLog);
                Assert.Contains($"on {ClientId}.", hostLog);
                // The client started with --without-mod is the one machine reported as not
                // responding.
                Assert.Contains("K9 PATROL IS NOT RESPONDING ON 1 MACHINE(S) IN THIS LOBBY: Plain (76561190000000003)", hostLog);
            }
            finally
            {
                SteamAPI.UserId = before;
                SteamAPI.UserName = "Player";
                // Processes still running are killed so they do not outlive the test.
                if (!host.HasExited) host.Kill();
                if (!plain.HasExited) plain.Kill();
            }
        }

        /// <summary>
        /// Counts non-overlapping occurrences: each search resumes just past the last match, so
        /// 'aaaa' holds 'aa' twice.
        /// </summary>
        private static int Count(string text, string what)
        {
            int n = 0;
            for (int i = text.IndexOf(what); i >= 0; i = text.IndexOf(what, i + what.Length)) n++;
            return n;
        }
    }
}
