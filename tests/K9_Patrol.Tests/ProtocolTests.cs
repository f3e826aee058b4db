/*
 * Tests the mod's wire formats. The four P2P messages are serialized and read back into fresh
 * instances, and hand-written '|'-separated strings check that a wrong version, field count or
 * number leaves a message not Accepted. The dog-tuning and scent-table payloads a host publishes
 * are then applied on this side: out-of-range values are clamped, and a malformed payload is
 * ignored entirely, leaving the earlier values in force.
 */
using System.Collections.Generic;
using System.Text;
using K9_Patrol.Source;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.Utils;
using SteamNetworkLib.Models;
using Xunit;

namespace K9_Patrol.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Serializes the message and reads the bytes into a new T, so a test sees only what
        /// crosses the wire.
        /// </summary>
        private static T RoundTrip<T>(P2PMessage message) where T : P2PMessage, new()
        {
            var m = new T();
            m.Deserialize(message.Serialize());
            return m;
        }

        private static T Parse<T>(string wire) where T : P2PMessage, new()
        {
            var m = new T();
            m.Deserialize(Encoding.UTF8.GetBytes(wire));
            return m;
        }

        [Fact]
        public void TheFourMessagesRoundTripAndBadOnesAreRejected()
        {
            var c = RoundTrip<K9ContrabandMessage>(new K9ContrabandMessage(7, 1, 2, 12.34567f));
            Assert.True(c.Accepted && c.Carrying);
            // 12.34567 comes back as exactly 12.346f, so the scent keeps three decimals on the
            // wire; the 1 passed for carrying reads back as true.
            Assert.Equal((7u, (byte)2, 12.346f), (c.Seq, c.MinStealth, c.Scent));

            var u = RoundTrip<K9UnitMessage>(new K9UnitMessage(K9UnitMessage.Op.State, 101, "guid-a", 2, "765"));
            Assert.True(u.Accepted);
            Assert.Equal(((byte)2, 101, "guid-a", (byte)2, "765"), (u.OpCode, u.OfficerId, u.OfficerGuid, u.State, u.TargetPlayerCode));

            var e = RoundTrip<K9EventMessage>(new K9EventMessage(K9EventMessage.Kind.Yelp, 101, "guid-a"));
            Assert.True(e.Accepted);
            Assert.Equal(((byte)1, 101, "guid-a"), (e.KindCode, e.OfficerId, e.OfficerGuid));

            var s = RoundTrip<K9SnapshotMessage>(new K9SnapshotMessage(new List<K9SnapshotMessage.Entry>
            {
                new K9SnapshotMessage.Entry { OfficerId = 101, OfficerGuid = "g1", State = 1, TargetPlayerCode = "" },
                new K9SnapshotMessage.Entry { OfficerId = 102, OfficerGuid = "g2", State = 4, TargetPlayerCode = "765" },
            }));
            Assert.True(s.Accepted);
            Assert.Equal(2, s.Entries.Count);
            Assert.Equal((102, "g2", (byte)4, "765"), (s.Entries[1].OfficerId, s.Entries[1].OfficerGuid, s.Entries[1].State, s.Entries[1].TargetPlayerCode));
            // A snapshot holding only its version field is a valid empty list.
            Assert.True(Parse<K9SnapshotMessage>("2").Accepted);

            // Another protocol version, a wrong field count, a number that does not parse.
            Assert.False(Parse<K9ContrabandMessage>("3|7|1|2|1.5").Accepted);
            Assert.False(Parse<K9ContrabandMessage>("2|7|1|2").Accepted);
            Assert.False(Parse<K9ContrabandMessage>("2|7|1|2|much").Accepted);
            Assert.False(Parse<K9UnitMessage>("1|2|101|g|2|765").Accepted);
            Assert.False(Parse<K9UnitMessage>("2|2|101|g|2|765|x").Accepted);
            Assert.False(Parse<K9UnitMessage>("2|2|one|g|2|765").Accepted);
            Assert.False(Parse<K9EventMessage>("2|1|101").Accepted);
            // 256 does not fit the byte the event kind is read into.
            Assert.False(Parse<K9EventMessage>("2|256|101|g").Accepted);
            // Snapshot entries are four '~'-separated fields; the last, the target code, may be
            // empty but cannot be left out.
            Assert.False(Parse<K9SnapshotMessage>("1|101~g~1~").Accepted);
            Assert.False(Parse<K9SnapshotMessage>("2|101~g~1").Accepted);
            Assert.False(Parse<K9SnapshotMessage>("2|101~g~x~").Accepted);
        }

        [Fact]
        public void TheTuningPayloadIsAppliedClampedOrRejectedWhole()
        {
            TestGame.Start(world: false);
            string host = K9DogTuning.BuildHostPayload();
            // Version 1, then eight values in the order base speed, acceleration, angular speed,
            // catch-up start, catch-up maximum, hard-warp distance, hard-warp vertical and warp
            // cooldown.
            Assert.Equal("1|3|14|720|6|2.2|30|5|4", host);

            K9DogTuning.ApplyHostPayload("1|4|20|360|8|3|40|6|2");
            Assert.True(K9DogTuning.UsingHostValues);
            Assert.Equal((4f, 20f, 8f, 40f), (K9DogTuning.BaseSpeed, K9DogTuning.Acceleration, K9DogTuning.CatchupStart, K9DogTuning.HardWarpDistance));

            // Each value is held to a range: 999 becomes 50, acceleration 0 becomes 0.1, angular 1
            // becomes 10, catch-up start 0 becomes 0.5, 100 becomes 10, 1e9 becomes 500, vertical
            // 0 becomes 0.5 and a cooldown of -5 becomes 0.
            K9DogTuning.ApplyHostPayload("1|999|0|1|0|100|1e9|0|-5");
            Assert.Equal((50f, 0.1f, 10f, 0.5f, 10f, 500f, 0.5f, 0f), (K9DogTuning.BaseSpeed, K9DogTuning.Acceleration, K9DogTuning.AngularSpeed,
                K9DogTuning.CatchupStart, K9DogTuning.CatchupMax, K9DogTuning.HardWarpDistance, K9DogTuning.HardWarpVertical, K9DogTuning.WarpCooldown));

            foreach (string bad in new[] { "2|4|20|360|8|3|40|6|2", "1|4|20|360|8|3|40|6", "1|4|20|fast|8|3|40|6|2" })
            {
                K9DogTuning.ApplyHostPayload(bad);
                // 50 is still the clamped value set above, so a wrong version, a missing value or
                // a non-number changes nothing.
                Assert.Equal(50f, K9DogTuning.BaseSpeed);
            }

            K9DogTuning.Clear();
            Assert.Equal(K9Config.DogBaseSpeed.Value, K9DogTuning.BaseSpeed);
        }

        [Fact]
        public void TheScentPayloadIsAppliedClampedRejectedWholeAndShedsItemsPast8KiB()
        {
            TestGame game = TestGame.Start(world: true, scents: "# format = 4\n[items]\nogkush = 2\n");
            game.Run(0.2f);
            string payload = K9ScentTable.BuildHostPayload();
            Assert.StartsWith("1|1|1|0.5|S~", payload);
            Assert.EndsWith("|I~ogkush=2", payload);

            K9ScentTable.ApplyHostPayload("1|0.5|1|0.5|S~Weed=500~Meth=2|P~baggie=3|I~cuke=4");
            Assert.True(K9ScentTable.UsingHostValues);
            // With the host's table in force, ogkush reads 100 instead of its local 2, and the
            // baggie's multiplier of 3 reads 1.
            Assert.Equal(100f, K9ScentTable.SmellOf("ogkush", true));
            Assert.Equal(2f, K9ScentTable.SmellOf("meth", true));
            Assert.Equal(1f, K9ScentTable.PackagingMultiplier("baggie"));
            Assert.Equal(0.5f, K9ScentTable.BackpackWeight);

            foreach (string bad in new[] { "1|0.5|1|0.5|S~Weed=1|P", "2|0.5|1|0.5|S~Weed=1|P|I", "1|0.5|1|0.5|S~Weed=x|P|I", "1|half|1|0.5|S|P|I" })
            {
                K9ScentTable.ApplyHostPayload(bad);
                // Missing sections, another version or a non-number leave the host table from
                // above in force.
                Assert.Equal(100f, K9ScentTable.SmellOf("ogkush", true));
            }

            K9ScentTable.ClearHostTable();
            Assert.Equal(2f, K9ScentTable.SmellOf("ogkush", true));

            var rows = new StringBuilder("# format = 4\n[items]\n");
            for (int i = 0; i < 400; i++) rows.Append("a-rather-long-modded-item-identifier-").Append(i).Append(" = 2\n");
            System.IO.File.WriteAllText(TestGame.ScentsPath, rows.ToString());
            K9ScentTable.Reload();
            string slim = K9ScentTable.BuildHostPayload();
            Assert.EndsWith("|I", slim);
            Assert.True(Encoding.UTF8.GetByteCount(slim) <= 8192);
            Assert.Contains("publishing without them", TestGame.Log);
        }
    }
}
