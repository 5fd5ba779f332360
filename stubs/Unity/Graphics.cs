// Stand-in for Unity's textures, materials, renderers, lights and cameras, written from this project's calls.
// It is not Unity: nothing is drawn; objects only keep the state the add-ons read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public class Texture : Object
    {
        internal Texture() { name = ""; }
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }

        public void SetPixel(int x, int y, Color color) { pixels[Index(x, y)] = color; }
        public void Apply() { }

        internal void Resize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            pixels = new Color[width * height];
        }

        private int Index(int x, int y)
        {
            return Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from the PNG's IHDR header (the pixels are not decoded); false for non-PNG bytes.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG is read here, so JPG bytes, which Unity's LoadImage also accepts, give
            // false.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++) if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }

        private static int BigEndian(byte[] b, int at) { return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        private Shader() { }

        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }

        /// <summary>A stable id per property name, never 0.</summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { Texture t; return textures.TryGetValue(name, out t) ? t : null; }
        /// <summary>
        /// True only for textures set on this material, while in Unity it is true for any property
        /// the shader declares, textures or not.
        /// </summary>
        public bool HasProperty(string name) { return textures.ContainsKey(name); }
        /// <summary>
        /// Lists only the texture names set so far, not those the shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames() { return textures.Keys.ToArray(); }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public bool isEmpty { get { return textures.Count == 0; } }
        public void SetTexture(int nameID, Texture value) { textures[nameID] = value; }
        public Texture GetTexture(int nameID) { Texture t; return textures.TryGetValue(nameID, out t) ? t : null; }
        public void Clear() { textures.Clear(); }

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            foreach (KeyValuePair<int, Texture> p in textures) dest.textures[p.Key] = p.Value;
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled = true;

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            MaterialPropertyBlock block;
            if (blocks.TryGetValue(materialIndex, out block)) block.CopyTo(dest);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            properties.CopyTo(copy);
            blocks[materialIndex] = copy;
        }

        /// <summary>The texture a slot shows: its property block's first texture, else its material's main texture.</summary>
        internal Texture TextureInEffect(int slot)
        {
            MaterialPropertyBlock block;
            if (blocks.TryGetValue(slot, out block))
                foreach (Texture t in block.textures.Values) if (t != null) return t;
            Material m = slot >= 0 && slot < materials.Length ? materials[slot] : null;
            return m != null ? m.mainTexture : null;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Mesh : Object
    {
        public int vertexCount { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Flare : Object { }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Flare flare;
    }

    public class LensFlare : Behaviour
    {
        public float brightness = 1f;
        public Flare flare;
    }

    /// <summary>
    /// Camera.main here takes the first enabled camera and ignores the MainCamera tag that Unity's
    /// Camera.main looks for.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first live, enabled camera on an active object, or null.</summary>
        public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); } }
    }
}
