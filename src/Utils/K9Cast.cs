namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// Typed casts used across the mod. Each one returns null when the object
    /// is missing or is not of the requested type, so callers only need their
    /// usual null check.
    /// </summary>
    internal static class K9Cast
    {
        /// <summary>
        /// ItemInstance is not a Unity object, so the cast alone is its null check: it yields null
        /// for a missing item and for other item types.
        /// </summary>
        internal static ScheduleOne.Product.ProductItemInstance AsProduct(ScheduleOne.ItemFramework.ItemInstance item)
        {
            return item as ScheduleOne.Product.ProductItemInstance;
        }
        internal static ScheduleOne.Product.ProductDefinition AsProductDefinition(ScheduleOne.ItemFramework.ItemDefinition definition)
        {
            // Comparing through UnityEngine.Object uses Unity's overloaded equality, so a
            // destroyed definition counts as null here even though the reference itself is still
            // set.
            if (definition == null) return null;
            return definition as ScheduleOne.Product.ProductDefinition;
        }
        internal static ScheduleOne.Product.Packaging.PackagingDefinition AsPackaging(ScheduleOne.ItemFramework.ItemDefinition definition)
        {
            if (definition == null) return null;
            return definition as ScheduleOne.Product.Packaging.PackagingDefinition;
        }
        internal static ScheduleOne.Police.PoliceOfficer AsOfficer(ScheduleOne.NPCs.NPC npc)
        {
            // Unity-aware null check: a destroyed NPC returns null rather than being cast and
            // handed on.
            if (npc == null) return null;
            return npc as ScheduleOne.Police.PoliceOfficer;
        }
        internal static UnityEngine.SkinnedMeshRenderer AsSkinnedMesh(UnityEngine.Renderer renderer)
        {
            if (renderer == null) return null;
            return renderer as UnityEngine.SkinnedMeshRenderer;
        }
    }
}
