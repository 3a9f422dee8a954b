// Stand-in for the Unity engine: renderers, materials, property blocks, meshes, shaders and textures.
// Nothing is drawn; the values the mod sets are held so a test can read them back.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private Shader()
        {
        }

        /// <summary>A shader of that name (the stand-in has them all).</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        /// <summary>A copy of source, with its own property values.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Shader shader { get; set; }

        public void SetColor(string name, Color value) => _colors[name] = value;

        /// <summary>The colour set under that name, or black.</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy._colors = new Dictionary<string, Color>(_colors);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => _colors[name] = value;

        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            foreach (KeyValuePair<string, Color> kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _sharedMaterials = new Material[0];
        private bool _ownsMaterials;
        private MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_sharedMaterials.Clone();
            set
            {
                _sharedMaterials = (Material[])(value ?? new Material[0]).Clone();
                _ownsMaterials = false;
            }
        }

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>This renderer's own materials: on first use the shared ones are copied, so changing
        /// them changes only this renderer.</summary>
        public Material[] materials
        {
            get
            {
                if (!_ownsMaterials)
                {
                    for (int i = 0; i < _sharedMaterials.Length; i++)
                    {
                        if (_sharedMaterials[i] != null) _sharedMaterials[i] = new Material(_sharedMaterials[i]) { name = _sharedMaterials[i].name + " (Instance)" };
                    }
                    _ownsMaterials = true;
                }
                return (Material[])_sharedMaterials.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>Copies the renderer's property block into properties.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        /// <summary>Keeps a copy of properties as the renderer's property block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);

        internal override Object CloneObject()
        {
            var copy = (Renderer)base.CloneObject();
            copy._sharedMaterials = (Material[])_sharedMaterials.Clone();
            copy._ownsMaterials = false;
            copy._block = new MaterialPropertyBlock();
            copy._block.CopyFrom(_block);
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
