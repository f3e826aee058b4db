/*
 * Tests for the dog's own behaviour: following its officer, warping, barking, yelping when hit,
 * and loading its sounds. Following uses a distance band with catch-up speed, and a warp happens
 * when the dog is far off, on another floor or stuck. A hit on the dog makes it yelp and is passed
 * on to its officer. Most tests build a dog on officer B with K9DogFactory.Build, run the game,
 * and read the private _state through State, the Animator and the AudioSource. The last test swaps
 * Core.bundle for a copy of the embedded bundle with every .mp3 entry removed and clears the audio
 * cache. K9Audio then has to stage the embedded MP3 to the cache folder and decode it, and must
 * remember a missing resource.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using K9_Patrol.Source;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using ScheduleOne.Combat;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace K9_Patrol.Tests
{
    public class DogTests
    {
        /// <summary>
        /// Reads the private _state field by its name, so renaming that field breaks these tests.
        /// </summary>
        private static K9NPC.K9State State(K9NPC dog) => TestGame.Private<K9NPC.K9State>(dog, "_state");

        [Fact]
        public void TheDogOfAUnitOnPatrolStaysWithItsWalkingOfficer()
        {
            TestGame game = TestGame.Start();
            K9UnitController unit = null;
            // Waits up to 5 s for the game to create a unit by itself on officer A.
            Assert.True(game.Run(5f, () => (unit = Object.FindObjectOfType<K9UnitController>()) != null));
            Transform officer = game.World.OfficerA.transform;
            Animator anim = unit.K9DogNPC.GetComponent<Animator>();
            Vector3 start = officer.position;
            float farthest = 0f, fastest = 0f;

            // Still unarmed (10 s out), so the dog only follows.
            game.Run(8f, () =>
            {
                // The condition always returns false, so all 8 s run while the largest dog-officer
                // gap and the largest animator speed are recorded.
                farthest = Mathf.Max(farthest, Vector3.Distance(unit.Dog.transform.position, officer.position));
                fastest = Mathf.Max(fastest, anim.GetFloat("speed"));
                return false;
            });
            // The officer walked more than 8 m, yet the dog never fell back as far as the catch-up
            // start distance and did move its legs.
            Assert.True(Vector3.Distance(start, officer.position) > 8f);
            Assert.True(farthest < K9Config.CatchupStartDistance.Value, "the dog fell " + farthest + " m behind");
            Assert.True(fastest > 0f);
        }

        [Fact]
        public void TheDogFollowsItsHandlerWithHysteresisAndCatchUpSpeed()
        {
            TestGame game = TestGame.Start();
            Transform officer = game.World.OfficerB.transform;
            K9NPC dog = K9DogFactory.Build(game.World.OfficerB, "TestDog");
            Animator anim = dog.GetComponent<Animator>();
            NavMeshAgent agent = dog.GetComponent<NavMeshAgent>();

            game.Run(1f);
            Assert.Equal(K9NPC.K9State.Idle, State(dog));

            // Inside the 1.8 - 2.6 m band an idle dog stays idle.
            dog.transform.position = officer.position + new Vector3(2.2f, 0f, 0f);
            game.Run(0.5f);
            Assert.Equal(K9NPC.K9State.Idle, State(dog));

            // Moving the handler to x = 12 puts it past the band, so the dog walks, faster than
            // BaseSpeed, with layer 1 off.
            officer.position = new Vector3(12f, 0f, 0f);
            game.Run(0.5f);
            Assert.Equal(K9NPC.K9State.Following, State(dog));
            Assert.True(anim.GetBool("isWalking"));
            Assert.False(anim.GetBool("sit"));
            Assert.True(agent.speed > K9DogTuning.BaseSpeed);
            Assert.True(anim.GetFloat("speed") > 0f);
            Assert.Equal(0f, anim.GetLayerWeight(1));

            // The dog goes idle again only once it is closer than 1.8 m; after 3.5 s more of
            // idling it sits.
            Assert.True(game.Run(10f, () => State(dog) == K9NPC.K9State.Idle));
            Assert.True(Vector3.Distance(dog.transform.position, officer.position) < 1.8f);
            game.Run(3.5f);
            Assert.True(anim.GetBool("sit"));
        }

        [Fact]
        public void TheDogWarpsWhenFarOnAnotherFloorOrStuck()
        {
            TestGame game = TestGame.Start("DebugLogging = true");
            Transform officer = game.World.OfficerB.transform;
            K9NPC dog = K9DogFactory.Build(game.World.OfficerB, "TestDog");
            game.Run(4f);

            // A 40 m jump in one frame gets the dog hard-warped to within 0.5 m of the officer.
            officer.position = new Vector3(40f, 0f, 0f);
            game.Run(0.1f);
            Assert.True(Vector3.Distance(dog.transform.position, officer.position) < 0.5f);
            Assert.Contains("K9 dog hard-warped (", TestGame.Log);

            game.Run(5f);
            // With the officer 6 m up, no navmesh sample is found, and the fallback sets the dog
            // at the officer's height.
            officer.position = new Vector3(40f, 6f, 0f);
            game.Run(0.1f);
            Assert.Equal(6f, dog.transform.position.y);
            Assert.Contains("K9 dog warp fallback (no navmesh sample).", TestGame.Log);

            // Off the NavMesh the agent cannot move: after 1.5 s of wanting to, the dog is stuck.
            officer.position = new Vector3(10f, 0f, 0f);
            // The dog is set 0.5 m up, off the mesh, 4 m from the officer; within 5 s it is logged
            // as stuck and ends back at y = 0.
            dog.transform.position = new Vector3(6f, 0.5f, 0f);
            game.Run(5f);
            Assert.Contains("K9 dog is STUCK", TestGame.Log);
            Assert.Equal(0f, dog.transform.position.y);
        }

        [Fact]
        public void AnIdleDogBarksWhenAPlayerIsNear()
        {
            TestGame game = TestGame.Start();
            K9NPC dog = K9DogFactory.Build(game.World.OfficerB, "TestDog");
            AudioSource voice = dog.GetComponent<AudioSource>();
            // Fifty seconds with no player near sets no clip at all.
            game.Run(50f);
            Assert.Null(voice.clip);

            // At (3, 0, 3) the player is near enough: a woof plays within 50 s and the bark
            // trigger fires exactly once.
            Player.Local.transform.position = new Vector3(3f, 0f, 3f);
            Assert.True(game.Run(50f, () => voice.isPlaying));
            Assert.Equal("woof", voice.clip.name);
            Assert.Equal(1, dog.GetComponent<Animator>().GetTriggerCount("bark"));
        }

        [Fact]
        public void AHitMakesTheDogYelpAndIsHandedToItsOfficer()
        {
            // The exact line logged when officer B gets the punch, counted after each hit to prove
            // only the dog's hit is forwarded.
            const string received = "[Game] Officer B received a Punch impact";
            TestGame game = TestGame.Start("DebugLogging = true");
            K9NPC dog = K9DogFactory.Build(game.World.OfficerB, "TestDog");
            game.Run(0.5f);

            var impact = new Impact(EImpactType.Punch, 10f, 150f, Player.Local);
            // The yelp starts at once, with no frame run, and one impact is passed to officer B.
            dog.GetComponent<PhysicsDamageable>().ReceiveImpact(impact);

            AudioSource voice = dog.GetComponent<AudioSource>();
            Assert.True(voice.isPlaying);
            Assert.Equal("ow", voice.clip.name);
            Assert.Equal(1, TestGame.Count(received));

            // Another damageable is left alone by the postfix: nothing for the officer, no error.
            new GameObject("Crate").AddComponent<PhysicsDamageable>().ReceiveImpact(impact);
            Assert.Equal(1, TestGame.Count(received));
            Assert.DoesNotContain("K9DogHit postfix threw", TestGame.Log);
        }

        [Fact]
        public void WithoutTheClipInTheBundleTheEmbeddedMp3IsStagedAndDecodedAndAFailureSticks()
        {
            // No world is built; only the audio loader is exercised.
            TestGame game = TestGame.Start("DebugLogging = true", world: false);
            Core.bundle = BundleWithoutAudio();
            TestGame.ClearAudioCache();

            // The first call fails while the clip is loading; within 1 s a call succeeds once the
            // MP3 has been written to the cache and decoded.
            Assert.False(K9Audio.PlayAt(K9Audio.BarkResource, Vector3.zero));
            Assert.True(game.Run(1f, () => K9Audio.PlayAt(K9Audio.BarkResource, Vector3.zero)));
            Assert.True(File.Exists(Path.Combine(TestGame.ModDir, "cache", "K9_Patrol.Assets.Woof.mp3")));
            Assert.Contains("K9Audio: loaded 'K9_Patrol.Assets.Woof.mp3' (0.52s)", TestGame.Log);

            const string missing = "K9_Patrol.Assets.Growl.mp3";
            // A resource the assembly lacks fails on both tries, yet its not-found error is logged
            // only once: the failure is kept, not retried.
            Assert.False(K9Audio.PlayAt(missing, Vector3.zero));
            game.Run(0.5f);
            Assert.False(K9Audio.PlayAt(missing, Vector3.zero));
            game.Run(0.5f);
            Assert.Equal(1, TestGame.Count("embedded resource 'K9_Patrol.Assets.Growl.mp3' not found"));
        }

        /// <summary>
        /// Copies every entry of the embedded zip bundle except .mp3 files into a new in-memory
        /// zip. The writer is disposed before loading so the archive is complete, leaveOpen keeps
        /// the stream usable after that, and rewinding lets LoadFromStream read it from the start.
        /// </summary>
        private static AssetBundle BundleWithoutAudio()
        {
            var ms = new MemoryStream();
            using (var src = new ZipArchive(typeof(Core).Assembly.GetManifestResourceStream("K9_Patrol.Assets.k9model.bundle")))
            using (var dst = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (ZipArchiveEntry e in src.Entries.Where(e => !e.FullName.EndsWith(".mp3")))
                    using (Stream from = e.Open(), to = dst.CreateEntry(e.FullName).Open()) from.CopyTo(to);
            ms.Position = 0;
            return AssetBundle.LoadFromStream(ms);
        }
    }
}
