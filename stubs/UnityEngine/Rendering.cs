// Stand-in for Unity's rendering types. Nothing is drawn: Shader.Find knows the game's pipeline shader
// and its property names; Material, Texture2D, Renderer, Mesh and MeshFilter hold what is set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal readonly HashSet<string> Properties;
        private Shader(string name, params string[] properties) { this.name = name; Properties = new HashSet<string>(properties); }

        private static readonly Shader UrpLit = new Shader("Universal Render Pipeline/Lit",
            "_BaseMap", "_BaseColor", "_BumpMap", "_Metallic", "_Smoothness", "_MainTex", "_Color");

        /// <summary>
        /// Any name but the URP Lit shader gives null here, while Unity finds any shader included
        /// in the build; HasProperty then knows only the listed properties.
        /// </summary>
        public static Shader Find(string name) => name == UrpLit.name ? UrpLit : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        private readonly Shader _shader;
        public Material(Shader shader) { _shader = shader; name = shader?.name; }

        public bool HasProperty(string property) => _shader != null && _shader.Properties.Contains(property);
        public void SetTexture(string property, Texture value) => _values[property] = value;
        public Texture GetTexture(string property) => _values.TryGetValue(property, out object v) ? v as Texture : null;
        public void SetColor(string property, Color value) => _values[property] = value;
        public Color GetColor(string property) => _values.TryGetValue(property, out object v) && v is Color c ? c : default;
        public void SetFloat(string property, float value) => _values[property] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Texture : Object { }

    public class Texture2D : Texture { }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }
}
