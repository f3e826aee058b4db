/*
 * Tests for the K9 unit's scent pursuit, driven through the TestGame harness. Each test starts a
 * game and runs it for simulated seconds, sometimes with a stop condition. It then checks the
 * unit's _pursuitTarget, the officer's move speed, the dog's animator and audio clip, and the log
 * lines. Armed puts a new unit on an officer who has left the building while the local player
 * waits 200 m away. It runs 11 s so the unit arms, and only then moves the player to the spot
 * under test. Detect builds on Armed and reports whether half a second of sniffing picks up that
 * player.
 */
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Managers;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Police;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests
{
    public class ChaseTests
    {
        [Fact]
        public void ACarrierIsSmelledChasedAndSearchedAndTheOutcomeEndsTheChase()
        {
            TestGame game = TestGame.Start("DebugLogging = true");
            PoliceOfficer officer = game.World.OfficerA;
            K9UnitController unit = null;
            // The condition both finds the unit and reads its target, so the run stops on the
            // first frame a pursuit begins; the test needs that to happen within 20 s.
            Assert.True(game.Run(20f, () => (unit = Object.FindObjectOfType<K9UnitController>())?._pursuitTarget != null));

            Assert.Same(Player.Local, unit._pursuitTarget);
            Assert.Equal("theyhavedrugs", unit.K9DogNPC.GetComponent<AudioSource>().clip.name);
            // Pursuit scales the officer's speed: the 1.5 base times 1.25 gives 1.875, compared to
            // 3 decimal places.
            Assert.Equal(1.5f * 1.25f, officer.Movement.SpeedController.MoveSpeed, 3);
            Assert.Contains("=> DETECTED", TestGame.Log);
            game.Run(0.5f);
            // Half a second after detection the animator should be tracking, not alert, with layer
            // 1 weighted in.
            Animator anim = unit.K9DogNPC.GetComponent<Animator>();
            Assert.True(anim.GetBool("isTracking"));
            Assert.False(anim.GetBool("alert"));
            Assert.True(anim.GetLayerWeight(1) > 0f);

            Assert.True(game.Run(15f, () => officer.BodySearchBehaviour.Active));
            // The search must start within 1.25 + 1 = 2.25 m of the player.
            Assert.True(Vector3.Distance(officer.transform.position, Player.Local.transform.position) <= 1.25f + 1f);
            Assert.Contains("Body search REQUESTED by officer", TestGame.Log);

            // An ItemsFound outcome ends the chase: the target is cleared and the officer's speed
            // drops back to the 1.5 base.
            Assert.True(game.Run(10f, () => unit._pursuitTarget == null));
            Assert.Contains("Search complete (outcome: ItemsFound).", TestGame.Log);
            Assert.Equal(1.5f, officer.Movement.SpeedController.MoveSpeed, 3);

            // The cooldown is shared: officer B's armed unit beside the same player leaves them alone.
            PoliceOfficer b = game.World.OfficerB;
            // Officer B is held still and set 2 m from the player, so nothing but the shared
            // cooldown stops the second unit from acquiring.
            b.Movement.CanMove = false;
            b.transform.position = Player.Local.transform.position + new Vector3(2f, 0f, 0f);
            K9UnitController second = Armed(game, b, Player.Local.transform.position);
            game.Run(2f);
            // After 2 s neither the new unit nor the first one has taken the player again.
            Assert.Null(second._pursuitTarget);
            Assert.Null(unit._pursuitTarget);
        }

        [Fact]
        public void TheRadiusFollowsTheScentAndAWallCutsItTo35Percent()
        {
            // The local player's scent is 26.3: x1.315 of the 10 m SniffRadius = 13.15 m.
            Assert.NotNull(Detect(new Vector3(0f, 0f, -20f), new Vector3(0f, 0f, -7.2f)));
            // From z = -20, the player at -7.2 is 12.8 m off, inside 13.15 m; at -6.7 the player
            // is 13.3 m off, outside it.
            Assert.Null(Detect(new Vector3(0f, 0f, -20f), new Vector3(0f, 0f, -6.7f)));
            // Through the wall at x = 9: 13.15 x 0.35 = 4.6 m.
            Assert.NotNull(Detect(new Vector3(6f, 0f, 15.5f), new Vector3(10.5f, 0f, 15.5f)));
            // From x = 6, the player at 10.5 is 4.5 m off, inside the 4.6 m cut radius; at 11 the
            // player is 5 m off, outside it.
            Assert.Null(Detect(new Vector3(6f, 0f, 15.5f), new Vector3(11f, 0f, 15.5f)));
        }

        [Fact]
        public void ATargetIsDroppedOnlyPastTheReleaseRadius()
        {
            TestGame game = TestGame.Start();
            PoliceOfficer officer = game.World.OfficerB;
            // Holding the officer still keeps the distances set for the player equal to the
            // distances from the unit.
            officer.Movement.CanMove = false;
            K9UnitController unit = Armed(game, officer, new Vector3(0f, 0f, -12f));
            game.Run(0.5f);
            Assert.NotNull(unit._pursuitTarget);

            // Acquired within 13.15 m: kept out to 1.35 times that (17.75 m).
            Player.Local.transform.position = new Vector3(0f, 0f, -17f);
            game.Run(0.5f);
            Assert.NotNull(unit._pursuitTarget);
            Player.Local.transform.position = new Vector3(0f, 0f, -18.5f);
            game.Run(0.5f);
            Assert.Null(unit._pursuitTarget);
        }

        /// <summary>
        /// Puts officer B at officerAt, arms a unit there with the player at playerAt, and returns
        /// whatever it targets after 0.5 s, or null.
        /// </summary>
        private static Player Detect(Vector3 officerAt, Vector3 playerAt)
        {
            TestGame game = TestGame.Start();
            PoliceOfficer officer = game.World.OfficerB;
            officer.transform.position = officerAt;
            officer.Movement.CanMove = false;
            K9UnitController unit = Armed(game, officer, playerAt);
            game.Run(0.5f);
            return unit._pursuitTarget;
        }

        /// <summary>A unit on an officer outside the station, armed (10 s out) while the player is far away.</summary>
        private static K9UnitController Armed(TestGame game, PoliceOfficer officer, Vector3 playerAt)
        {
            Vector3 was = Player.Local.transform.position;
            // The player is parked far off so nothing is acquired while the unit arms.
            Player.Local.transform.position = new Vector3(200f, 0f, 200f);
            officer.ExitBuilding();
            var unit = new GameObject("K9Unit").AddComponent<K9UnitController>();
            unit.Initialize(officer);
            // 11 s runs past the 10 s arming delay; the player is moved only after this.
            game.Run(11f);
            Player.Local.transform.position = playerAt;
            return unit;
        }
    }
}
