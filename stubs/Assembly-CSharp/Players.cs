// Stand-in for the game's players: Player (the local one, the list of all, its code, crime data and a
// centre point) and PlayerInventory's hotbar.
using System.Collections.Generic;
using UnityEngine;

namespace ScheduleOne.PlayerScripts
{
    public class PlayerCrimeData
    {
        public bool BodySearchPending;
    }

    public class Player : FishNet.Object.NetworkBehaviour
    {
        public static Player Local { get; set; }
        public static readonly List<Player> PlayerList = new List<Player>();

        public string PlayerCode = "0";
        public PlayerCrimeData CrimeData = new PlayerCrimeData();
        /// <summary>The body's centre, about a metre above the feet; null on a player without one.</summary>
        public Transform CenterPointTransform;

        private void Awake() => PlayerList.Add(this);
        private void OnDestroy() { PlayerList.Remove(this); if (Local == this) Local = null; }
    }

    public class PlayerInventory : MonoBehaviour
    {
        public List<ScheduleOne.PlayerInventory.HotbarSlot> hotbarSlots = new List<ScheduleOne.PlayerInventory.HotbarSlot>();
    }
}
