// Stand-in for Unity's AssetBundle. The stand-in's own bundle format is a zip whose entry names are the
// asset paths: a .prefab entry is a small JSON description of a GameObject tree, .png a texture and .mp3
// an audio clip. Names are reported lower-case, as Unity reports them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> _entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) return null;
            try
            {
                var bundle = new AssetBundle();
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        if (e.FullName.EndsWith("/")) continue;
                        using var ms = new MemoryStream();
                        using (Stream s = e.Open()) s.CopyTo(ms);
                        bundle._entries[e.FullName.ToLowerInvariant()] = ms.ToArray();
                    }
                return bundle;
            }
            catch (InvalidDataException) { return null; }
        }

        public string[] GetAllAssetNames() => _entries.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Only the full entry path, in any letter case, finds an asset here; Unity also accepts
        /// the asset's file name alone.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !_entries.TryGetValue(name, out byte[] data)) return null;
            if (!_loaded.TryGetValue(name, out Object asset))
            {
                string ext = Path.GetExtension(name).ToLowerInvariant();
                string leaf = Path.GetFileNameWithoutExtension(name);
                asset = ext == ".prefab" ? Prefab.Build(JsonDocument.Parse(data).RootElement, null)
                      : ext == ".png" ? Png(leaf, data)
                      : ext == ".mp3" ? AudioClip.FromMp3(leaf, data)
                      : null;
                if (asset == null) return null;
                _loaded[name] = asset;
            }
            return asset as T;
        }

        /// <summary>
        /// Only bytes 1 to 3 of the PNG signature are checked, and the texture gets just a name;
        /// Unity decodes the image into pixels.
        /// </summary>
        private static Texture2D Png(string name, byte[] d) =>
            d.Length < 4 || d[1] != 'P' || d[2] != 'N' || d[3] != 'G' ? null : new Texture2D { name = name };

        /// <summary>
        /// A prefab node: {"name", "animator": {"parameters": {name: type}, "layers": [..]},
        /// "renderer": "skinned", "bounds": [cx,cy,cz,sx,sy,sz], "materials": n, "children": [..]}.
        /// </summary>
        private static class Prefab
        {
            internal static GameObject Build(JsonElement node, Transform parent)
            {
                var go = new GameObject(node.GetProperty("name").GetString(), true);
                if (parent != null) go.transform.SetParent(parent, false);
                if (node.TryGetProperty("animator", out JsonElement an))
                {
                    var ctrl = new RuntimeAnimatorController { name = go.name + "Controller" };
                    foreach (JsonProperty p in an.GetProperty("parameters").EnumerateObject())
                        ctrl.Parameters.Add(new AnimatorControllerParameter { name = p.Name });
                    foreach (JsonElement l in an.GetProperty("layers").EnumerateArray()) ctrl.Layers.Add(l.GetString());
                    go.AddComponent<Animator>().runtimeAnimatorController = ctrl;
                }
                if (node.TryGetProperty("renderer", out _))
                {
                    float[] b = node.GetProperty("bounds").EnumerateArray().Select(e => e.GetSingle()).ToArray();
                    var mesh = new Mesh { name = go.name, bounds = new Bounds(new Vector3(b[0], b[1], b[2]), new Vector3(b[3], b[4], b[5])) };
                    var r = go.AddComponent<SkinnedMeshRenderer>();
                    r.sharedMesh = mesh;
                    int n = node.TryGetProperty("materials", out JsonElement m) ? m.GetInt32() : 1;
                    // Every material is built with the same shader here; a Unity prefab keeps its
                    // own materials.
                    r.sharedMaterials = Enumerable.Range(0, n).Select(_ => new Material(Shader.Find("Universal Render Pipeline/Lit"))).ToArray();
                }
                if (node.TryGetProperty("children", out JsonElement children))
                    foreach (JsonElement c in children.EnumerateArray()) Build(c, go.transform);
                return go;
            }
        }
    }
}
