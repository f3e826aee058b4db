// Stand-in for the game's item framework: definitions with a legal status and a category, products with
// drug types, packaging with a stealth level, item instances and slots, storage, the item Registry, and
// the game's Singleton, PlayerSingleton and NetworkSingleton.
using System.Collections.Generic;
using UnityEngine;

namespace ScheduleOne.Core.Items.Framework
{
    public enum ELegalStatus { Legal = 0, ControlledSubstance = 1 }
    public enum EItemCategory { Product, Packaging, Growing, Consumable }
}

namespace ScheduleOne.ItemFramework
{
    using ScheduleOne.Core.Items.Framework;

    public class ItemDefinition : Object
    {
        public string ID;
        public ELegalStatus legalStatus;
        public EItemCategory Category;
    }

    public class ItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity = 1;
        public string ID => Definition?.ID;
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance;
    }
}

namespace ScheduleOne.Product
{
    using ScheduleOne.ItemFramework;

    public enum EDrugType { Marijuana = 0, Methamphetamine = 1, Cocaine = 2, MDMA = 3, Shrooms = 4, Heroin = 5 }

    public class ProductDefinition : ItemDefinition
    {
        public List<EDrugType> DrugTypes = new List<EDrugType>();
        public EDrugType DrugType => DrugTypes[0];
    }

    public class ProductItemInstance : ItemInstance
    {
        public Packaging.PackagingDefinition AppliedPackaging;
    }
}

namespace ScheduleOne.Product.Packaging
{
    public enum EStealthLevel { None = 0, Low = 1, Medium = 2 }

    public class PackagingDefinition : ScheduleOne.ItemFramework.ItemDefinition
    {
        public EStealthLevel StealthLevel;
        public int Quantity = 1;
    }
}

namespace ScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public string StorageEntityName = "Storage";
        public List<ScheduleOne.ItemFramework.ItemSlot> ItemSlots = new List<ScheduleOne.ItemFramework.ItemSlot>();
    }
}

namespace ScheduleOne.PlayerInventory
{
    public class HotbarSlot : ScheduleOne.ItemFramework.ItemSlot { }
}

namespace ScheduleOne
{
    public class Registry : MonoBehaviour
    {
        public List<ScheduleOne.ItemFramework.ItemDefinition> Items = new List<ScheduleOne.ItemFramework.ItemDefinition>();
        public List<ScheduleOne.ItemFramework.ItemDefinition> GetAllItems() => new List<ScheduleOne.ItemFramework.ItemDefinition>(Items);
    }
}

namespace ScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Object
    {
        /// <summary>
        /// This stub searches the scene on every read, so Instance is whichever live T it finds and
        /// needs no registration. The game's Singleton instead holds the instance set in its own
        /// Awake.
        /// </summary>
        public static T Instance => Object.FindObjectOfType<T>();
        public static bool InstanceExists => Instance != null;
    }

    public class PlayerSingleton<T> : Singleton<T> where T : Object { }
    public class NetworkSingleton<T> : Singleton<T> where T : Object { }
}
