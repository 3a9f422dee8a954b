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

        private static readonly List<string> _propertyNames = new List<string>();

        /// <summary>A number standing for a property name; the same name always gives the same number.</summary>
        public static int PropertyToID(string name)
        {
            int id = _propertyNames.IndexOf(name);
            if (id >= 0) return id;
            _propertyNames.Add(name);
            return _propertyNames.Count - 1;
        }

        internal static string PropertyName(int id) => _propertyNames[id];
    }

    public enum MaterialGlobalIlluminationFlags
    {
        None,
        RealtimeEmissive,
        EmissiveIsBlack
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height)
        {
            _pixels = new Color[width * height];
            _width = width;
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        /// <summary>Uploads the pixels to the GPU; nothing to do here.</summary>
        public void Apply()
        {
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private HashSet<string> _keywords = new HashSet<string>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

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
            _keywords = new HashSet<string>(source._keywords);
            _textures = new Dictionary<string, Texture>(source._textures);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }

        public void SetTexture(string name, Texture value) => _textures[name] = value;

        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) ? t : null;

        /// <summary>The texture under "_MainTex".</summary>
        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public void SetColor(string name, Color value) => _colors[name] = value;

        public void SetColor(int nameID, Color value) => SetColor(Shader.PropertyName(nameID), value);

        /// <summary>The colour set under that name, or black.</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public Color GetColor(int nameID) => GetColor(Shader.PropertyName(nameID));

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy._colors = new Dictionary<string, Color>(_colors);
            copy._keywords = new HashSet<string>(_keywords);
            copy._textures = new Dictionary<string, Texture>(_textures);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => _colors[name] = value;

        public void SetColor(int nameID, Color value) => SetColor(Shader.PropertyName(nameID), value);

        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;

        /// <summary>The texture set under that property, or null.</summary>
        public Texture GetTexture(string name) => _textures.TryGetValue(Shader.PropertyToID(name), out Texture t) ? t : null;

        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;

        /// <summary>Copies other's values; a null block clears them all.</summary>
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            _textures.Clear();
            if (other == null) return;
            foreach (KeyValuePair<string, Color> kv in other._colors) _colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Texture> kv in other._textures) _textures[kv.Key] = kv.Value;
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

        /// <summary>This renderer's own copy of its first material (see materials); setting it makes
        /// value the renderer's only material.</summary>
        public Material material
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => sharedMaterial = value;
        }

        /// <summary>Copies the renderer's property block into properties.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        /// <summary>Keeps a copy of properties as the renderer's property block; null clears it.</summary>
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

    public class SkinnedMeshRenderer : Renderer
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
