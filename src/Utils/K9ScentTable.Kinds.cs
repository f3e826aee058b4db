using ScheduleOne.ItemFramework;

namespace K9_Patrol.Source.Utils
{
    internal static partial class K9ScentTable
    {
        /// <summary>
        /// The item's category in the game as its kind's key, or OtherKey when it can't be read.
        /// </summary>
        private static string SafeCategoryKey(ItemDefinition def)
        {
            try { return def.Category.ToString(); }
            catch { return OtherKey; }
        }
    }
}
