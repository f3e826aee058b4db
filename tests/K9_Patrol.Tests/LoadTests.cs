/*
 * Starts the mod in the in-process test game and checks what it loads: the config file it writes
 * and rereads, the asset bundle and the dog built from its prefab, how asset paths resolve, and
 * what happens when a bundle resource is missing. Each test begins with TestGame.Start, and
 * keepFiles lets a second start see the files the first one wrote.
 */
using System.IO;
using K9_Patrol.Source;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace K9_Patrol.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Every entry the generated K9Patrol.cfg must contain under its [K9Unit] section.
        /// </summary>
        private static readonly string[] Keys =
        {
            "UnitCount", "SniffRadius", "ScentFullRadiusScore", "ScentMaxRadiusMultiplier", "RecheckInterval",
            "BodySearchStartDistance", "SearchCooldown", "PursuitSpeedMultiplier", "DogBaseSpeed", "DogAcceleration",
            "DogAngularSpeed", "CatchupStartDistance", "CatchupMaxMultiplier", "HardWarpDistance", "HardWarpVerticalDelta",
            "WarpCooldown", "DogAnimationSpeedScale", "AmbientBarkEnabled", "AmbientBarkRadius", "AmbientBarkMinInterval",
            "AmbientBarkMaxInterval", "DebugLogging",
        };

        [Fact]
        public void FirstStartWritesEveryEntryAndAnEditedValueIsUsedOnTheNextStart()
        {
            TestGame.Start(world: false);
            string cfg = File.ReadAllText(TestGame.ConfigPath);
            Assert.StartsWith("[K9Unit]", cfg);
            // The leading newline requires each key to begin a line, so a key that only appears
            // inside a comment or another key's text does not count.
            foreach (string key in Keys) Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("# How many officer-and-dog pairs are out on patrol at once.", cfg);
            Assert.Contains("K9 Patrol mod initialized.", TestGame.Log);
            // With the default UnitCount = 2, MaxUnitCount reads 2.
            Assert.Equal(2, K9Config.MaxUnitCount);

            // The replacements match the default lines exactly; if a default's text differed,
            // Replace would leave the file unchanged and the checks after the restart would fail.
            File.WriteAllText(TestGame.ConfigPath, cfg.Replace("UnitCount = 2", "UnitCount = 5")
                .Replace("SniffRadius = 10.0", "SniffRadius = 12.5").Replace("DebugLogging = false", "DebugLogging = true"));
            TestGame.Start(world: false, keepFiles: true);

            Assert.Equal(5, K9Config.MaxUnitCount);
            Assert.Equal(12.5f, K9Config.SniffRadius.Value);
            Assert.True(K9Config.DebugLogging.Value);
            // The restart must read the edited file and keep it, not rewrite it with defaults.
            Assert.Contains("UnitCount = 5", File.ReadAllText(TestGame.ConfigPath));
        }

        [Fact]
        public void TheBundleIsListedAndTheDogIsBuiltFromIt()
        {
            TestGame game = TestGame.Start();
            Assert.Contains("AssetBundle loaded successfully. Contents:", TestGame.Log);
            Assert.Contains("- assets/bublisher/3d stylized animated dogs kit/prefabs/k9model.prefab", TestGame.Log);

            K9NPC dog = K9DogFactory.Build(game.World.OfficerA, "TestDog");

            // Passing true includes inactive children, and the renderers are picked out by name.
            Renderer body = System.Array.Find(dog.GetComponentsInChildren<Renderer>(true), r => r.name == "Body");
            Assert.Equal("3d stylized animated dogs kit - basecolor_custom", body.sharedMaterial.GetTexture("_BaseMap").name);
            Assert.True(body.sharedMaterial.IsKeywordEnabled("_NORMALMAP"));
            Material[] harness = System.Array.Find(dog.GetComponentsInChildren<Renderer>(true), r => r.name == "K9Harness").sharedMaterials;
            // The two harness materials differ in their red channel, 0.10 and 0.90, compared to
            // three decimals.
            Assert.Equal(0.10f, harness[0].GetColor("_BaseColor").r, 3);
            Assert.Equal(0.90f, harness[1].GetColor("_BaseColor").r, 3);
            Assert.DoesNotContain("K9NPC: Animator", TestGame.Log);
            Assert.DoesNotContain("K9NPC: no 'Overlay'", TestGame.Log);

            // The body mesh is 0.4 x 0.75 x 1.0 in the placeholder prefab; the box is that padded by 10 %.
            BoxCollider box = dog.GetComponent<BoxCollider>();
            // 0.4, 0.75 and 1.0 times 1.1 give 0.44, 0.825 and 1.1.
            Assert.Equal(0.44f, box.size.x, 3);
            Assert.Equal(0.825f, box.size.y, 3);
            Assert.Equal(1.1f, box.size.z, 3);
            Assert.True(box.isTrigger);
            Assert.Equal(LayerMask.NameToLayer("NPCTrigger"), dog.gameObject.layer);
            var agent = dog.GetComponent<UnityEngine.AI.NavMeshAgent>();
            Assert.Equal(K9DogTuning.BaseSpeed, agent.speed);
            Assert.Equal(K9DogTuning.AngularSpeed, agent.angularSpeed);
        }

        [Fact]
        public void AnAssetPathResolvesExactlyThenInOtherCaseThenByFileNameElseNot()
        {
            TestGame.Start(world: false);
            const string lower = "assets/bublisher/3d stylized animated dogs kit/prefabs/k9model.prefab";

            // The exact lower-case path resolves to itself, and so does K9Assets.Prefab, with no
            // 'matched' line logged for either.
            Assert.Equal(lower, AssetBundleUtils.ResolveAssetName(Core.bundle, lower));
            Assert.Equal(lower, AssetBundleUtils.ResolveAssetName(Core.bundle, K9Assets.Prefab));
            Assert.DoesNotContain("matched", TestGame.Log);

            // A path no asset has is matched on its file name alone, regardless of case, and the
            // match is logged.
            Assert.Equal(lower, AssetBundleUtils.ResolveAssetName(Core.bundle, "Assets/Moved/K9Model.prefab"));
            Assert.Contains("Asset 'Assets/Moved/K9Model.prefab' was not found at that path; matched '" + lower + "' by file name", TestGame.Log);

            // With no file-name match either, the result is null and the log gives how many assets
            // the bundle holds.
            Assert.Null(AssetBundleUtils.ResolveAssetName(Core.bundle, "Assets/Moved/Cat.prefab"));
            Assert.Contains("Asset 'Assets/Moved/Cat.prefab' is not in the bundle. It holds 6 asset(s)", TestGame.Log);
        }

        [Fact]
        public void AMissingBundleResourceUnregistersTheModNamingTheResourcesItHas()
        {
            TestGame game = TestGame.Start(world: false);

            // A resource name the assembly does not embed fails the load; the mod must then remove
            // itself and list the resources it does have.
            Assert.Null(AssetBundleUtils.LoadAssetBundle("K9_Patrol.Assets.k9model.unity3d"));

            Assert.False(game.Core.Registered);
            Assert.Null(MelonAssembly.FindMelonInstance<Core>());
            Assert.Contains("AssetBundle resource 'K9_Patrol.Assets.k9model.unity3d' not found.", TestGame.Log);
            Assert.Contains("  - K9_Patrol.Assets.Woof.mp3", TestGame.Log);
        }
    }
}
