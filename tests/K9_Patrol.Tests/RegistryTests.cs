/*
 * Checks the contraband registry, which holds each player's latest report under their player code.
 * Reports are ordered by sequence number and go stale after 15 s with no new one; after that
 * silence a sender starting again at seq 1 is accepted. Empty and "0" codes are dropped, and the
 * local player is filed under LOCAL_SENTINEL.
 */
using System.Collections;
using K9_Patrol.Source.Networking;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void ReportsFollowTheirSequenceRestartAfterSilenceAndGoStale()
        {
            TestGame game = TestGame.Start(world: false);
            Player p = new GameObject("Remote").AddComponent<Player>();
            p.PlayerCode = "765";

            K9ContrabandRegistry.Submit("765", 5, true, 0, 10f);
            K9ContrabandRegistry.Submit("765", 4, false, 0, 0f);   // older: dropped
            Assert.True(K9ContrabandRegistry.HasContraband(p, null));

            // 16 s of game time passes the 15 s silence limit. Asking twice still logs the warning
            // once, and a stale player gets a sniff radius factor of 0.
            game.Run(16f);
            Assert.False(K9ContrabandRegistry.HasContraband(p, null));
            Assert.False(K9ContrabandRegistry.HasContraband(p, null));
            Assert.Equal(0f, K9ContrabandRegistry.SniffRadiusFactor(p));
            Assert.Equal(1, TestGame.Count("K9 has heard nothing from player 765 for over 15s"));

            // After the silence a restarted sender (seq 1 again) is accepted.
            K9ContrabandRegistry.Submit("765", 1, true, 0, 30f);
            Assert.True(K9ContrabandRegistry.HasContraband(p, null));
            Assert.Equal(30f, K9ContrabandRegistry.ScentOf(p));
        }

        [Fact]
        public void EmptyAndZeroCodesAreIgnoredAndTheLocalPlayerGetsItsOwnKey()
        {
            TestGame.Start(world: false);
            K9ContrabandRegistry.Submit("", 1, true, 0, 5f);
            K9ContrabandRegistry.Submit("0", 1, true, 0, 5f);
            // The registry's private dictionary stays empty after both submissions.
            Assert.Empty(TestGame.Static<IDictionary>(typeof(K9ContrabandRegistry), "_byPlayerCode"));
            Player remote = new GameObject("Remote").AddComponent<Player>();
            // A player whose PlayerCode was never set maps to an empty code.
            Assert.Equal(string.Empty, K9ContrabandRegistry.PlayerCodeOf(remote));

            Player local = new GameObject("Local").AddComponent<Player>();
            Player.Local = local;
            Assert.Equal(K9ContrabandRegistry.LOCAL_SENTINEL, K9ContrabandRegistry.PlayerCodeOf(local));
            K9ContrabandRegistry.Submit(K9ContrabandRegistry.LOCAL_SENTINEL, 1, true, 0, 5f);
            Assert.True(K9ContrabandRegistry.HasContraband(local, null));
        }
    }
}
