/*
 * Registers the mod with MelonLoader, using the version constant below.
 */
using System.Runtime.CompilerServices;

[assembly: MelonLoader.MelonInfo(typeof(K9_Patrol.Source.Core), "K9 Patrol", K9_Patrol.BuildVersion.Value, "NormeTo")]

namespace K9_Patrol;

internal static class BuildVersion
{
    /// <summary>
    /// Must stay const, because attribute arguments require compile-time constants.
    /// </summary>
    internal const string Value = "1.1.1";
}
