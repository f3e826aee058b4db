/*
 * Drives the contraband publisher against the local player's hotbar and backpack in the test world
 * and reads the result back from the registry. Each scan adds up item scent from quantity, units
 * per pack, the packaging's factor and any container factor, and tracks the lowest packaging
 * stealth. It publishes under a new sequence number when the result changes, or every five seconds
 * when nothing changes.
 */
using K9_Patrol.Source.Networking;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Product;
using ScheduleOne.Product.Packaging;
using ScheduleOne.Storage;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// The publisher's private sequence counter, which goes up by one on each publish.
        /// </summary>
        private static uint Seq => TestGame.Static<uint>(typeof(K9ContrabandPublisher), "_seq");

        [Fact]
        public void TheHotbarAndBackpackAreScoredAndReportedOnAChangeOrEveryFiveSeconds()
        {
            TestGame game = TestGame.Start("DebugLogging = true");
            game.Run(0.2f);
            Assert.True(K9ContrabandRegistry.HasContraband(Player.Local, null));
            // 20 loose weed + 3 meth in baggies (x0.6) + 2 jars of 5 cocaine (x0.4) + a bare spore syringe (0.5).
            Assert.Equal(26.3f, K9ContrabandRegistry.ScentOf(Player.Local), 3);
            Assert.Contains("slot 0: ogkush x20 in '(none)' (1/pack = 20 units) smell 1 x 1 hidden -> 20", TestGame.Log);
            Assert.Contains("Backpack 0: cocaine x2 in 'jar' (5/pack = 10 units) smell 1 x 0.4 hidden -> 4", TestGame.Log);
            Assert.Contains("Backpack 1: sporesyringe x1 (illegal, unpackaged) smell 0.5 -> 0.5", TestGame.Log);

            uint seq = Seq;
            game.Run(4f);
            // Nothing changes, so 4 s brings no publish, but 5.5 s in total crosses the
            // five-second mark and publishes once.
            Assert.Equal(seq, Seq);
            game.Run(1.5f);
            Assert.Equal(seq + 1, Seq);

            PlayerSingleton<PlayerInventory>.Instance.hotbarSlots[0].ItemInstance = null;
            game.Run(0.6f);
            // Emptying slot 0 is a change and publishes within 0.6 s; dropping its 20 leaves 6.3.
            Assert.Equal(seq + 2, Seq);
            Assert.Equal(6.3f, K9ContrabandRegistry.ScentOf(Player.Local), 3);
        }

        [Fact]
        public void ScanWeights()
        {
            // Only the backpack container row is set, to 0.5; the hotbar is emptied so each step
            // below sees only the items it places.
            TestGame game = TestGame.Start(scents: "# format = 4\n[containers]\nbackpack = 0.5\n");
            var hotbar = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots;
            foreach (var slot in hotbar) slot.ItemInstance = null;
            StorageEntity bag = Player.Local.gameObject.GetComponentInChildren<StorageEntity>();
            var jar = (PackagingDefinition)game.World.Items["jar"];
            var brick = (PackagingDefinition)game.World.Items["brick"];

            // Packaging: bulk times throughput. 3 bricks of 20 at 0.6 = 36; the lowest stealth (None = 0) wins.
            bag.ItemSlots.Clear();
            hotbar[0].ItemInstance = new ProductItemInstance { Definition = game.World.Items["meth"], Quantity = 3, AppliedPackaging = brick };
            hotbar[1].ItemInstance = new ProductItemInstance { Definition = game.World.Items["meth"], Quantity = 1, AppliedPackaging = jar };
            game.Run(0.6f);
            // One meth in a jar, at 5 per pack x 0.4, adds the 2.
            Assert.Equal(36f + 2f, K9ContrabandRegistry.ScentOf(Player.Local), 3);
            Assert.Equal(0, TestGame.Private<byte>(ReportOf(Player.Local), "MinStealth"));

            // Only a jar: its stealth is the minimum; loose product beside it counts as stealth 0.
            hotbar[0].ItemInstance = null;
            game.Run(0.6f);
            // With the bricks gone, the jar's stealth of 2 is the lowest.
            Assert.Equal((byte)2, TestGame.Private<byte>(ReportOf(Player.Local), "MinStealth"));
            hotbar[0].ItemInstance = new ProductItemInstance { Definition = game.World.Items["meth"], Quantity = 1 };
            game.Run(0.6f);
            // The loose meth adds 1 at full weight and pulls MinStealth down to 0.
            Assert.Equal(2f + 1f, K9ContrabandRegistry.ScentOf(Player.Local), 3);
            Assert.Equal((byte)0, TestGame.Private<byte>(ReportOf(Player.Local), "MinStealth"));
            hotbar[0].ItemInstance = null;

            // A bare illegal item forces stealth 0 and skips packaging; the backpack's row halves what it holds.
            hotbar[1].ItemInstance = null;
            bag.ItemSlots.Add(new ItemSlot { ItemInstance = new ItemInstance { Definition = game.World.Items["sporesyringe"], Quantity = 4 } });
            bag.ItemSlots.Add(new ItemSlot { ItemInstance = new ItemInstance { Definition = game.World.Items["cuke"], Quantity = 9 } });
            game.Run(0.6f);
            // 4 syringes x 0.5 smell x 0.5 backpack factor = 1; the legal cukes add nothing.
            Assert.Equal(4 * 0.5f * 0.5f, K9ContrabandRegistry.ScentOf(Player.Local), 3);
            Assert.Equal(0, TestGame.Private<byte>(ReportOf(Player.Local), "MinStealth"));

            // Legal goods alone are not carrying.
            bag.ItemSlots.RemoveAt(0);
            game.Run(0.6f);
            Assert.False(K9ContrabandRegistry.HasContraband(Player.Local, null));
        }

        /// <summary>
        /// Fetches the player's raw report from the registry's private dictionary, keyed by
        /// PlayerCodeOf, so its private MinStealth can be read.
        /// </summary>
        private static object ReportOf(Player p) =>
            TestGame.Static<System.Collections.IDictionary>(typeof(K9ContrabandRegistry), "_byPlayerCode")[K9ContrabandRegistry.PlayerCodeOf(p)];
    }
}
