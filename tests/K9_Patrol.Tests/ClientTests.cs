/*
 * Tests for the multiplayer client side, run on a non-server TestGame. Host data reaches
 * K9SteamLink either by direct calls or as Steam P2P packets sent by Deliver. The tests then check
 * the spawned K9NPC dogs, their officer and target, and the warning lines. Deliver sets
 * SteamAPI.UserId to the sender while it serializes and sends, then restores it. That makes the
 * packet arrive as if from that member. The last test starts with Steam down and checks that the
 * link warns once, lets single player run, and comes up after SteamAPI.Init.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Networking;
using ScheduleOne.PlayerScripts;
using Steamworks;
using SteamNetworkLib.Models;
using SteamNetworkLib.Utilities;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests
{
    public class ClientTests
    {
        private const string GuidA = "0a11ce00-0000-4000-8000-00000000000a";

        /// <summary>
        /// Only officer 101 gets GuidA; any other id gets an empty guid. The state is stored as its
        /// byte value.
        /// </summary>
        private static K9SnapshotEntry Entry(int id, K9NetSync.K9NetState state = K9NetSync.K9NetState.Following, string target = "") =>
            new K9SnapshotEntry { OfficerId = id, OfficerGuid = id == 101 ? GuidA : "", State = (byte)state, TargetPlayerCode = target };

        [Fact]
        public void TheClientReconcilesSnapshotsAndItsDogAlertsWhenItGainsATarget()
        {
            TestGame game = TestGame.Start("DebugLogging = true", isServer: false);
            game.Run(0.2f);

            // Officer 999 has no match in the world, so only 101 gets a dog and 999 is reported in
            // the log.
            K9SteamLink.OnSnapshot(new List<K9SnapshotEntry> { Entry(101), Entry(999) });
            Assert.Single(K9NPC.Live);
            K9NPC dog = K9NPC.Live[0];
            Assert.Same(game.World.OfficerA, dog._officer);
            Assert.Contains("K9 client dog spawned for officer 101 (Officer A).", TestGame.Log);
            Assert.Contains("host reports a unit on officer 999", TestGame.Log);

            // A Tracking row carrying the local player's code sets the client dog's target and
            // switches it to the alert clip.
            K9SteamLink.OnSnapshot(new List<K9SnapshotEntry> { Entry(101, K9NetSync.K9NetState.Tracking, Player.Local.PlayerCode) });
            Assert.Same(Player.Local, dog._pursuitTarget);
            Assert.Equal("theyhavedrugs", dog.GetComponent<AudioSource>().clip.name);

            // A unit the host no longer lists is despawned; a new one is spawned.
            K9SteamLink.OnSnapshot(new List<K9SnapshotEntry> { Entry(102) });
            // A frame must run before the despawn shows; dog == null holds because a destroyed
            // Object compares equal to null.
            game.Run(0.1f);
            Assert.True(dog == null);
            Assert.Single(K9NPC.Live);
            Assert.Same(game.World.OfficerB, K9NPC.Live[0]._officer);

            // A Despawn op for 102 removes the last dog; its other fields are left empty or zero.
            K9SteamLink.OnUnit((byte)K9UnitMessage.Op.Despawn, 102, "", 0, "");
            game.Run(0.1f);
            Assert.Empty(K9NPC.Live);
        }

        /// <summary>
        /// Claims the real unit message type but sends a fixed payload of its own, which the
        /// receiver refuses as the wrong protocol version.
        /// </summary>
        private sealed class OtherProtocolUnit : P2PMessage
        {
            public override string MessageType => K9UnitMessage.TypeName;
            public override byte[] Serialize() => Encoding.UTF8.GetBytes("3|1|101|g|1|");
            public override void Deserialize(byte[] data) { }
        }

        private static void Deliver(P2PMessage message, ulong from)
        {
            // The packet is sent to the current user on channel 77 while UserId names the sender,
            // so it is received as that member's; UserId is then set back.
            ulong me = SteamAPI.UserId;
            SteamAPI.UserId = from;
            byte[] data = MessageSerializer.SerializeMessage(message);
            SteamNetworking.SendP2PPacket(new CSteamID(me), data, (uint)data.Length, EP2PSend.k_EP2PSendReliable, 77);
            SteamAPI.UserId = me;
        }

        [Fact]
        public void MessagesFromAMemberWhoIsNotTheHostOrOfAnotherProtocolAreRefusedWithOneWarning()
        {
            TestGame game = TestGame.Start(isServer: false);
            SteamAPI.LobbyFolder = Path.Combine(TestGame.Dir, "lobby-refused");
            // Creating the lobby first makes the current user id, kept as host, the member whose
            // messages count.
            Assert.True(SteamMatchmaking.CreateLobby());
            ulong host = SteamAPI.UserId;
            game.Run(0.2f);

            var spawn = new K9UnitMessage(K9UnitMessage.Op.Spawn, 101, GuidA, 1, "");
            var snapshot = new K9SnapshotMessage(new List<K9SnapshotMessage.Entry> { new K9SnapshotMessage.Entry { OfficerId = 101, OfficerGuid = GuidA, State = 1, TargetPlayerCode = "" } });
            // Two spawns and a snapshot from 999 should yield exactly one warning for the unit
            // message and none for the snapshot.
            Deliver(spawn, 999);
            Deliver(spawn, 999);
            Deliver(snapshot, 999);
            // Two bad-protocol messages from the real host likewise warn only once.
            Deliver(new OtherProtocolUnit(), host);
            Deliver(new OtherProtocolUnit(), host);
            game.Run(0.2f);

            Assert.Empty(K9NPC.Live);
            Assert.Equal(1, TestGame.Count("K9 ignored a 'k9p.unit' message from 999, which is not the host of this lobby."));
            Assert.Equal(0, TestGame.Count("K9 ignored a 'k9p.snapshot' message from 999"));
            Assert.Equal(1, TestGame.Count($"K9 rejected a 'k9p.unit' message from {host} - wrong protocol version"));

            // A proper spawn from the host is then accepted and spawns the dog the refused
            // messages never did.
            Deliver(spawn, host);
            game.Run(0.2f);
            Assert.Single(K9NPC.Live);
        }

        [Fact]
        public void WithSteamNotUpTheLinkRetriesQuietlyEscalatesOnceAndSinglePlayerRuns()
        {
            TestGame game = TestGame.Start(steam: false);
            // With Steam down the unit still appears, so single player is not held up by the link.
            Assert.True(game.Run(10f, () => Object.FindObjectOfType<K9_Patrol.Source.Controllers.K9UnitController>() != null));
            game.Run(60f);
            // After 60 s the about-a-minute warning appears once; SteamNetworkLib itself loaded,
            // so its load error never shows.
            Assert.Equal(1, TestGame.Count("K9 has been unable to reach Steam for about a minute."));
            Assert.Equal(0, TestGame.Count("could not load SteamNetworkLib"));
            game.Run(60f);
            // Another 60 s adds no second warning.
            Assert.Equal(1, TestGame.Count("K9 has been unable to reach Steam for about a minute."));

            SteamAPI.Init();
            // Once Steam is up, the retry brings the link to Available within 16 s.
            Assert.True(game.Run(16f, () => K9SteamLink.Available));
            Assert.Contains("K9 Steam link up.", TestGame.Log);
        }
    }
}
