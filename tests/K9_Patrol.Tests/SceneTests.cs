/*
 * Checks that loading a new scene after the mod has built up state empties the mod's static tables
 * and counters, while the one K9Manager object survives as the same instance. It also checks that
 * quitting the host makes the Steam link report itself unavailable.
 */
using System.Collections;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.Utils;
using MelonLoader;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests
{
    public class SceneTests
    {
        [Fact]
        public void ASceneChangeResetsTheTablesAndKeepsOneManagerAndQuitDisposesTheLink()
        {
            TestGame game = TestGame.Start();
            // Waits up to 8 s of game time for the server table to hold one entry, so the scene
            // reset below has something to clear.
            Assert.True(game.Run(8f, () => TestGame.Static<IDictionary>(typeof(K9NetSync), "_serverState").Count == 1));
            Assert.True(K9ContrabandRegistry.HasContraband(Player.Local, null));
            Assert.True(K9SteamLink.Available);
            K9Manager manager = Object.FindObjectOfType<K9Manager>();

            Engine.LoadScene();
            MelonHost.SceneWasInitialized(2, "Other");

            Assert.Single(Object.FindObjectsOfType<K9Manager>());
            Assert.Same(manager, Object.FindObjectOfType<K9Manager>());
            Assert.Empty(TestGame.Static<IDictionary>(typeof(K9NetSync), "_serverState"));
            Assert.Empty(TestGame.Static<IDictionary>(typeof(K9ContrabandRegistry), "_byPlayerCode"));
            Assert.Equal(0u, TestGame.Static<uint>(typeof(K9ContrabandPublisher), "_seq"));
            Assert.Equal(0f, TestGame.Static<float>(typeof(K9ScentTable), "_nextRescanAt"));

            MelonHost.Quit();
            Assert.False(K9SteamLink.Available);
        }
    }
}
