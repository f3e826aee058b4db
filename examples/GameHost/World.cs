// The example host's small fixed world, the same in every process so that ids agree: a police station,
// officer A who starts a foot patrol a few seconds in and walks a 60 m loop past the players, officer B
// who stays inside, an item registry, a CombatManager, a wall on a vision-blocking layer beside the route,
// and the players. Single-player: the local player carries product in the hotbar and more in a backpack.
// In a lobby every member gets a player under its Steam id; the members who did not open the lobby carry.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using ScheduleOne;
using ScheduleOne.Combat;
using ScheduleOne.Core.Items.Framework;
using ScheduleOne.ItemFramework;
using ScheduleOne.Map;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Behaviour;
using ScheduleOne.NPCs.Responses;
using ScheduleOne.PlayerInventory;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Police;
using ScheduleOne.Product;
using ScheduleOne.Product.Packaging;
using ScheduleOne.Storage;
using ScheduleOne.Vision;
using Steamworks;
using UnityEngine;

namespace GameHost
{
    /// <summary>
    /// Built once by the host after the mods load, and Program calls Tick before each engine step.
    /// The constructor's order matters: the registry comes first because the hotbar and backpacks
    /// index _items by id, and the station comes before the officers because each officer enters it
    /// as it is made.
    /// </summary>
    public sealed class World
    {
        /// <summary>Seconds after the world is built that officer A starts the foot patrol.</summary>
        public const float PatrolStartsAt = 3f;
        /// <summary>
        /// Where the lobby owner's player stands.
        /// </summary>
        private static readonly Vector3 HostSpot = new Vector3(-8f, 0f, 6f);
        /// <summary>
        /// Spots for everyone else. The lone player takes the first, and lobby members who did not
        /// open the lobby take them in order of ascending Steam id, wrapping after the third.
        /// </summary>
        private static readonly Vector3[] MemberSpots = { new Vector3(14f, 0f, 16f), new Vector3(-6f, 0f, -4f), new Vector3(24f, 0f, 6f) };

        /// <summary>
        /// Item definitions by id. An id that BuildRegistry did not add throws KeyNotFoundException
        /// wherever it is indexed.
        /// </summary>
        private readonly Dictionary<string, ItemDefinition> _items = new Dictionary<string, ItemDefinition>();
        /// <summary>
        /// One player per Steam id. Its count also numbers the players' network objects.
        /// </summary>
        private readonly Dictionary<ulong, Player> _players = new Dictionary<ulong, Player>();
        /// <summary>
        /// Time.time at construction plus PatrolStartsAt, which Tick compares against. A world
        /// built at 0.5 s starts the patrol on the first tick at or after 3.5 s.
        /// </summary>
        private readonly float _patrolAt;
        private bool _patrolStarted;

        public PoliceStation Station { get; }
        public PoliceOfficer OfficerA { get; }
        public PoliceOfficer OfficerB { get; }
        public IReadOnlyDictionary<string, ItemDefinition> Items => _items;

        public World()
        {
            BuildRegistry();
            var combat = new GameObject("CombatManager").AddComponent<CombatManager>();
            // The two masks differ only in Building, the layer the wall below is put on.
            combat.MeleeLayerMask = LayerMask.GetMask("Default", "NPC", "NPCTrigger", "Player");
            combat.RangedWeaponLayerMask = LayerMask.GetMask("Default", "NPC", "NPCTrigger", "Player", "Building");

            Station = new GameObject("Police Station").AddComponent<PoliceStation>();
            Station.BuildingName = "Police Station";
            _patrolAt = Time.time + PatrolStartsAt;
            // Object ids and GUIDs are fixed literals rather than generated ones, so the two
            // officers match in every process.
            OfficerA = MakeOfficer("Officer A", 101, new Guid("0a11ce00-0000-4000-8000-00000000000a"));
            OfficerB = MakeOfficer("Officer B", 102, new Guid("0b0b0000-0000-4000-8000-00000000000b"));

            // The box spans x 8.85 to 9.15, y 0 to 3 and z 13.5 to 17.5. An officer's eyes at (5,
            // 1.6, 12) looking at the centre of a player at (14, 0, 16) cross x = 9 at z ≈ 13.8
            // and y ≈ 1.3, inside the wall, and Building is one of the officers' vision-blocking
            // layers.
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Building") };
            wall.transform.position = new Vector3(9f, 1.5f, 15.5f);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.3f, 3f, 4f);

            var inventory = new GameObject("PlayerInventory").AddComponent<PlayerInventory>();
            // Eight empty hotbar slots. The scene holds one PlayerInventory, and the body search
            // reads its hotbar only for Player.Local, so these slots count as the local player's
            // alone.
            for (int i = 0; i < 8; i++) inventory.hotbarSlots.Add(new HotbarSlot());

            ulong me = SteamAPI.UserId;
            bool lobby = SteamMatchmaking.InLobby;
            // Alone, the local player always carries. In a lobby only a member who is not the
            // owner carries, so a search of the owner's player comes up clear.
            bool carries = !lobby || SteamMatchmaking.GetLobbyOwner().m_SteamID != me;
            Player.Local = MakePlayer(me, carries);
            if (carries)
            {
                // Slot 0 holds 20 of a product, slot 1 three bagged units of another and slot 2 a
                // legal item. The first two are controlled substances, so a search of this player
                // finds items.
                inventory.hotbarSlots[0].ItemInstance = new ProductItemInstance { Definition = _items["ogkush"], Quantity = 20 };
                inventory.hotbarSlots[1].ItemInstance = new ProductItemInstance { Definition = _items["meth"], Quantity = 3, AppliedPackaging = (PackagingDefinition)_items["baggie"] };
                inventory.hotbarSlots[2].ItemInstance = new ItemInstance { Definition = _items["cuke"], Quantity = 2 };
            }
        }

        /// <summary>Runs before each frame: starts the patrol on time and keeps a player for each lobby member.</summary>
        public void Tick()
        {
            // The flag makes the patrol start only once; Route() builds a new route object on each
            // call.
            if (!_patrolStarted && Time.time >= _patrolAt)
            {
                _patrolStarted = true;
                OfficerA.FootPatrolBehaviour.Begin(Route());
            }
            // Out of a lobby, the set of players never changes after construction.
            if (!SteamMatchmaking.InLobby) return;
            ulong owner = SteamMatchmaking.GetLobbyOwner().m_SteamID;
            var members = SteamMatchmaking.GetMembers().Select(m => m.m_SteamID).ToList();
            foreach (ulong id in members)
                if (!_players.ContainsKey(id)) MakePlayer(id, id != owner);
            // The keys are copied with ToList because entries are removed inside the loop. The
            // local player stays even when it is missing from the member list.
            foreach (ulong id in _players.Keys.ToList())
                if (!members.Contains(id) && id != SteamAPI.UserId) { UnityEngine.Object.Destroy(_players[id].gameObject); _players.Remove(id); }
        }

        /// <summary>The foot patrol: a 60 m loop out of the station, past the players and back in.</summary>
        public FootPatrolRoute Route()
        {
            // Officers are made at the origin, and this route ends there: 12 m out to (0, 0, 12),
            // 18 m east, 12 m south and 18 m back, 60 m in all. After that, the patrol enters
            // Station.
            var route = new FootPatrolRoute { Station = Station };
            route.Waypoints.AddRange(new[] { new Vector3(0f, 0f, 12f), new Vector3(18f, 0f, 12f), new Vector3(18f, 0f, 0f), Vector3.zero });
            return route;
        }

        /// <summary>The local player punches the nearest damageable thing within reach.</summary>
        public bool PunchNearestDamageable()
        {
            Player me = Player.Local;
            // Every PhysicsDamageable in the scene is ordered by distance from the local player,
            // and the closest wins. With none, the method returns false and Main tries again on
            // the next frame.
            PhysicsDamageable target = UnityEngine.Object.FindObjectsOfType<PhysicsDamageable>()
                .OrderBy(d => Vector3.Distance(d.transform.position, me.transform.position)).FirstOrDefault();
            if (target == null) return false;
            Debug.Log($"Player {me.PlayerCode} punches {target.name}.");
            // A punch of 10 damage and 150 force that hits at the target's own position. It names
            // the local player as attacker, which IsPlayerImpact then reports.
            target.ReceiveImpact(new Impact(EImpactType.Punch, 10f, 150f, me) { HitPoint = target.transform.position });
            return true;
        }

        private Vector3 SpotOf(ulong id)
        {
            // Out of a lobby the only player is the local one, at MemberSpots[0].
            if (!SteamMatchmaking.InLobby) return MemberSpots[0];
            ulong owner = SteamMatchmaking.GetLobbyOwner().m_SteamID;
            if (id == owner) return HostSpot;
            // Non-owners are sorted by id so every process assigns the same spots. With others 5,
            // 9, 12 and 20, member 20 is at index 3, and 3 % 3 = 0 gives (14, 0, 16). An id not
            // yet in the member list gets index -1, which is clamped to 0.
            var others = SteamMatchmaking.GetMembers().Select(m => m.m_SteamID).Where(m => m != owner).OrderBy(m => m).ToList();
            return MemberSpots[Math.Max(0, others.IndexOf(id)) % MemberSpots.Length];
        }

        private Player MakePlayer(ulong id, bool carries)
        {
            var go = new GameObject("Player " + id);
            go.transform.position = SpotOf(id);
            // Numbered from _players.Count before this player is added, so the first player gets
            // 1000 and the second 1001.
            go.AddComponent<NetworkObject>().ObjectId = 1000 + _players.Count;
            // A child one metre above the feet serves as the body's centre point.
            var centre = new GameObject("Center");
            centre.transform.SetParent(go.transform, false);
            centre.transform.localPosition = new Vector3(0f, 1f, 0f);
            Player p = go.AddComponent<Player>();
            p.PlayerCode = id.ToString();
            p.CenterPointTransform = centre.transform;
            if (carries)
            {
                // The backpack is a child StorageEntity, which the body search collects through
                // GetComponentsInChildren. It holds two jars of a controlled product, one
                // controlled item that is not a product, and one empty slot.
                var bag = new GameObject("Backpack");
                bag.transform.SetParent(go.transform, false);
                var storage = bag.AddComponent<StorageEntity>();
                storage.StorageEntityName = "Backpack";
                storage.ItemSlots.Add(new ItemSlot { ItemInstance = new ProductItemInstance { Definition = _items["cocaine"], Quantity = 2, AppliedPackaging = (PackagingDefinition)_items["jar"] } });
                storage.ItemSlots.Add(new ItemSlot { ItemInstance = new ItemInstance { Definition = _items["sporesyringe"], Quantity = 1 } });
                storage.ItemSlots.Add(new ItemSlot());
            }
            // Replaces any earlier entry for the same id.
            _players[id] = p;
            return p;
        }

        private PoliceOfficer MakeOfficer(string name, int objectId, Guid guid)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("NPC") };
            go.AddComponent<NetworkObject>().ObjectId = objectId;
            // The eyes sit 1.6 m above the feet and are the vision cone's origin.
            var eyes = new GameObject("Eyes");
            eyes.transform.SetParent(go.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            PoliceOfficer o = go.AddComponent<PoliceOfficer>();
            o.GUID = guid;
            o.Health = go.AddComponent<NPCHealth>();
            o.Movement = go.AddComponent<NPCMovement>();
            o.Awareness = go.AddComponent<NPCAwareness>();
            o.Awareness.VisionCone = go.AddComponent<VisionCone>();
            o.Awareness.VisionCone.VisionOrigin = eyes.transform;
            // Building is included, so the wall beside the route blocks the officer's sight.
            o.Awareness.VisionCone.VisibilityBlockingLayers = LayerMask.GetMask("Default", "Terrain", "Building");
            o.Responses = go.AddComponent<NPCResponses>();
            o.BodySearchBehaviour = go.AddComponent<BodySearchBehaviour>();
            o.FootPatrolBehaviour = go.AddComponent<FootPatrolBehaviour>();
            // Each officer starts inside the station, which K9Manager.IsOfficerInStation reads as
            // being in the station. Beginning the foot patrol takes officer A out of it.
            o.EnterBuilding(Station);
            return o;
        }

        private void BuildRegistry()
        {
            var registry = new GameObject("Registry").AddComponent<Registry>();
            // Gives each definition the same id as its ID and its Unity name, and files it both in
            // the game's Registry and in _items.
            void Add(ItemDefinition d, string id, EItemCategory cat, ELegalStatus legal)
            {
                d.ID = id; d.name = id; d.Category = cat; d.legalStatus = legal;
                registry.Items.Add(d);
                _items[id] = d;
            }
            Add(new ProductDefinition { DrugTypes = { EDrugType.Marijuana } }, "ogkush", EItemCategory.Product, ELegalStatus.ControlledSubstance);
            Add(new ProductDefinition { DrugTypes = { EDrugType.Methamphetamine } }, "meth", EItemCategory.Product, ELegalStatus.ControlledSubstance);
            Add(new ProductDefinition { DrugTypes = { EDrugType.Cocaine } }, "cocaine", EItemCategory.Product, ELegalStatus.ControlledSubstance);
            // Three packagings, all Legal, each with its own stealth level and a rising Quantity
            // of 1, 5 and 20. The brick is registered but given to no one.
            Add(new PackagingDefinition { StealthLevel = EStealthLevel.Low, Quantity = 1 }, "baggie", EItemCategory.Packaging, ELegalStatus.Legal);
            Add(new PackagingDefinition { StealthLevel = EStealthLevel.Medium, Quantity = 5 }, "jar", EItemCategory.Packaging, ELegalStatus.Legal);
            Add(new PackagingDefinition { StealthLevel = EStealthLevel.None, Quantity = 20 }, "brick", EItemCategory.Packaging, ELegalStatus.Legal);
            Add(new ItemDefinition(), "cuke", EItemCategory.Consumable, ELegalStatus.Legal);
            // This item is not a product but is still a ControlledSubstance, so the body search's
            // legal-status check flags it just as it flags the drugs.
            Add(new ItemDefinition(), "sporesyringe", EItemCategory.Growing, ELegalStatus.ControlledSubstance);
        }
    }
}
