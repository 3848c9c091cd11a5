// Stand-in for the Unity engine's renderer side: shaders, materials, property blocks, renderers,
// asset bundles (here a zip of ShaderLab sources), textures and sprites. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>False for a shader with no pass this renderer could run.</summary>
        public bool isSupported { get; }

        internal Shader(string name, bool supported)
        {
            this.name = name;
            isSupported = supported;
        }

        /// <summary>One stable id a name, for the life of the process.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { ids[name] = id = ids.Count + 1; }
                return id;
            }
        }

        /// <summary>The game's own shaders, by name.</summary>
        public static Shader Find(string name)
        {
            // A name is never missing in this stub: an unknown one gets a new, supported shader,
            // while Unity returns null.
            if (!found.TryGetValue(name, out Shader shader)) { found[name] = shader = new Shader(name, true); }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        /// <summary>Geometry, until the material sets its own.</summary>
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) => this.shader = shader;

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float value) ? value : 0f;
        /// <summary>A property counts once the material holds a value for it.</summary>
        public bool HasProperty(int nameID) => floats.ContainsKey(nameID);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public bool isEmpty => floats.Count == 0;

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float value) ? value : 0f;
        public void Clear() => floats.Clear();

        /// <summary>Replaces the other block's values with this one's.</summary>
        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.Clear();
            foreach (KeyValuePair<int, float> pair in floats) { other.floats[pair.Key] = pair.Value; }
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        /// <summary>Copied both ways, so a caller may refill its array afterwards.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public bool HasPropertyBlock() => !properties.isEmpty;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => this.properties.CopyTo(properties);

        /// <summary>Null clears the renderer's block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { this.properties.Clear(); }
            else { properties.CopyTo(this.properties); }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Here a zip of ShaderLab sources, each asset named after its file.</summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string> sources;

        private AssetBundle(Dictionary<string, string> sources) => this.sources = sources;

        /// <summary>Null for data that is not a bundle.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(binary)))
                {
                    return new AssetBundle(zip.Entries.ToDictionary(e => Path.GetFileNameWithoutExtension(e.Name),
                                                                    e => new StreamReader(e.Open()).ReadToEnd()));
                }
            }
            catch (InvalidDataException) { return null; }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(Shader) || !sources.TryGetValue(name, out string source)) { return null; }
            Match header = Regex.Match(source, "Shader\\s+\"([^\"]+)\"");
            return header.Success ? new Shader(header.Groups[1].Value, Regex.IsMatch(source, "\\bPass\\b")) as T : null;
        }

        /// <summary>
        /// The argument is ignored and shaders already loaded stay usable, while Unity, given true,
        /// destroys the objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => sources.Clear();
    }

    public class Texture2D : Object
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>
        /// The format and mip-chain arguments are ignored and no pixels are kept, only the size.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size from a PNG's header; false for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is recognised in this stub, while Unity's LoadImage also takes JPG.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) { return false; }
            if (System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") { return false; }
            width = BigEndian(data, 16);
            height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped, whereas a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}
