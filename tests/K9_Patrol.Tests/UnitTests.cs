/*
 * Checks how K9 units are created and ended over game time. Each test starts the game, runs frames
 * until a condition holds, and finds units by looking up every K9UnitController in the scene. The
 * tests cover pairing a dog with an officer on foot patrol, the UnitCount limit, no units on a
 * client or with UnitCount 0, and releasing a unit whose officer stays in a station.
 */
using System.Linq;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.NPCs;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests
{
    public class UnitTests
    {
        private static K9UnitController[] Units() => Object.FindObjectsOfType<K9UnitController>();

        [Fact]
        public void AnOfficerOnFootPatrolGetsADogThatArmsOutsideAndEndsBackInTheStation()
        {
            TestGame game = TestGame.Start("DebugLogging = true");

            Assert.True(game.Run(5f, () => Units().Length == 1));
            K9UnitController unit = Units()[0];
            Assert.Same(game.World.OfficerA, unit.Officer);
            Assert.NotNull(unit.K9DogNPC);
            // The dog must spawn within 1.5 units of its officer.
            Assert.True((unit.Dog.transform.position - game.World.OfficerA.transform.position).magnitude < 1.5f);

            Assert.True(game.Run(13f, () => TestGame.Log.Contains("is on patrol (officer has been out of a station for 10s)")));
            // Allows up to 60 s for the officer to return to a station, which ends the unit and
            // removes its controller.
            Assert.True(game.Run(60f, () => Units().Length == 0));
            Assert.Contains("ended: officer returned to a station after", TestGame.Log);
            game.Run(0.1f);
            // Uses == rather than Assert.Null because Unity reports a destroyed object as equal to
            // null while the C# reference is still set.
            Assert.True(unit.Dog == null);
            Assert.Empty(Object.FindObjectsOfType<K9NPC>());
        }

        [Fact]
        public void TheManagerPairsAtMostUnitCountOfficersOnPatrolAndPairsAnotherOnceAUnitEnds()
        {
            TestGame game = TestGame.Start("UnitCount = 1");
            game.World.OfficerB.FootPatrolBehaviour.Begin(game.World.Route());
            game.Run(6f);
            Assert.Single(Units());
            Assert.Same(game.World.OfficerB, Units()[0].Officer);

            // Officer B's death ends its unit; within 2.5 s the single slot goes to officer A.
            game.World.OfficerB.Health.IsDead = true;
            game.Run(2.5f);
            Assert.Single(Units());
            Assert.Same(game.World.OfficerA, Units()[0].Officer);
        }

        [Fact]
        public void NoUnitForAnOfficerOffPatrolNorOnAClientNorWithUnitCountZero()
        {
            TestGame game = TestGame.Start();
            game.Run(2f);
            Assert.Empty(Units());

            TestGame.Start(isServer: false).Run(8f);
            Assert.Empty(Units());

            TestGame.Start("UnitCount = 0").Run(8f);
            Assert.Empty(Units());
        }

        [Fact]
        public void AUnitWhoseOfficerNeverLeavesAStationIsReleasedAfter45Seconds()
        {
            TestGame game = TestGame.Start("DebugLogging = true");
            Assert.True(game.Run(5f, () => Units().Length == 1));
            K9UnitController first = Units()[0];
            game.World.OfficerA.EnterBuilding(game.World.Station);

            // first == null becomes true once Unity destroys the controller; 47 s leaves 2 s
            // beyond the 45 s limit.
            Assert.True(game.Run(47f, () => first == null));
            Assert.Contains("never left a station in 45s; releasing the K9 unit.", TestGame.Log);
        }
    }
}
