using System;
using MelonLoader;
using UnityEngine;

namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// Paths of every asset the mod loads from the bundle, and the
    /// single place that turns a hardcoded path into the bundle's own asset name.
    /// </summary>
    internal static class K9Assets
    {
        /// <summary>
        /// Full bundle path; a moved prefab still loads by file name, with a warning.
        /// </summary>
        internal const string Prefab =
            "Assets/Bublisher/3D Stylized Animated Dogs Kit/Prefabs/K9Model.prefab";

        internal const string AlbedoTexture =
            "Assets/Bublisher/3D Stylized Animated Dogs Kit/Textures/3D Stylized Animated Dogs Kit - BaseColor_Custom.png";

        internal const string NormalTexture =
            "Assets/Bublisher/3D Stylized Animated Dogs Kit/Textures/3D Stylized Animated Dogs Kit - Normal.png";

        internal const string BarkClip =
            "Assets/ModContent/K9/Audio/Woof.mp3";

        internal const string AlertClip = 
            "Assets/ModContent/K9/Audio/TheyHaveDrugs.mp3";

        internal const string OwClip =
            "Assets/ModContent/K9/Audio/ow.mp3";

        /// <summary>Loads the dog prefab, or <c>null</c>.</summary>
        internal static UnityEngine.GameObject LoadPrefab()
        {
            if (Core.bundle == null) { Logger.Error("LoadPrefab: bundle is null."); return null; }

            string resolved = AssetBundleUtils.ResolveAssetName(Core.bundle, Prefab);
            // Null when the path cannot be resolved; the caller treats that as no dog.
            return resolved == null ? null : Core.bundle.LoadAsset<GameObject>(resolved);
        }

        /// <summary>Loads a texture by its HARDCODED path, resolved against the bundle's real one. Null on miss.</summary>
        internal static Texture2D LoadTexture(string path)
        {
            if (Core.bundle == null) return null;
            string resolved = AssetBundleUtils.ResolveAssetName(Core.bundle, path);
            return resolved == null ? null : Core.bundle.LoadAsset<Texture2D>(resolved);
        }

        /// <summary>Loads an audio clip by its file name, matched anywhere in the bundle. Null on miss.</summary>
        internal static AudioClip LoadAudio(string path)
        {
            if (Core.bundle == null) return null;

            try
            {
                // Matched by file name alone, without the path.
                string[] names = Core.bundle.GetAllAssetNames();
                if (names == null) return null;

                // Only the file name is used; the folder part of the given path is ignored, and no
                // warning is logged on a folder mismatch.
                string file = path.Substring(path.LastIndexOf('/') + 1);
                foreach (string n in names)
                {
                    string leaf = n.Substring(n.LastIndexOf('/') + 1);
                    if (string.Equals(leaf, file, StringComparison.OrdinalIgnoreCase)) return Core.bundle.LoadAsset<AudioClip>(n);
                }
            }
            catch (Exception ex) { Logger.Debug("K9Assets.LoadAudio('" + path + "') failed: " + ex.Message); }

            return null;
        }
    }
}
