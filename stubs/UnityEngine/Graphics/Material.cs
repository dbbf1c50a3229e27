// A stand-in for the Unity engine's API (not the engine): materials, shaders and property blocks are property bags that
// keep what is set and hand it back. There are no compiled shaders: a material "has" a property once it has been set,
// and Shader.Find knows the shader names the game asks for plus those of shaders loaded from Resources.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();

        // The pipeline's own shaders and the game's, as a player build would include them.
        static readonly string[] s_included =
        {
            "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit",
            "CitySim/Building", "CitySim/Foliage", "CitySim/FrostedGlass", "CitySim/Logo", "CitySim/LogoBackdrop",
        };

        internal Shader(string name) { this.name = name; }

        // The same object for the same name; null for a shader the build does not hold.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_shaders.TryGetValue(name, out var s) && s != null) return s;
            if (System.Array.IndexOf(s_included, name) < 0) return null;
            return s_shaders[name] = new Shader(name);
        }

        // A shader loaded from a file is found by name from then on.
        internal static Shader Register(string name)
        {
            return Find(name) ?? (s_shaders[name] = new Shader(name));
        }

        // Stable for the run, distinct per name.
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out var id)) { id = s_ids.Count + 1; s_ids[name] = id; }
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (s_ids)
                foreach (var kv in s_ids) if (kv.Value == id) return kv.Key;
            return null;
        }

        public static void SetGlobalFloat(string name, float value) { s_globals[PropertyToID(name)] = value; }
        public static void SetGlobalFloat(int nameID, float value) { s_globals[nameID] = value; }
        public static void SetGlobalColor(int nameID, Color value) { s_globals[nameID] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) { s_globals[nameID] = value; }
        public static void SetGlobalFloatArray(int nameID, float[] values) { s_globals[nameID] = values == null ? null : (float[])values.Clone(); }
    }

    // Values by property id; shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyBag
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        internal PropertyBag() { }

        internal void Put(int id, object value) { Values[id] = value; }

        internal T Get<T>(int id)
        {
            return Values.TryGetValue(id, out var v) && v is T t ? t : default(T);
        }

        internal static Vector4[] Copy(Vector4[] values) { return values == null ? null : (Vector4[])values.Clone(); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyBag Bag = new PropertyBag();

        public void SetVector(int nameID, Vector4 value) { Bag.Put(nameID, value); }
        public void SetVectorArray(int nameID, Vector4[] values) { Bag.Put(nameID, PropertyBag.Copy(values)); }
        public void SetColor(int nameID, Color value) { Bag.Put(nameID, value); }
    }

    public class Material : Object
    {
        readonly PropertyBag _bag = new PropertyBag();
        readonly HashSet<int> _textureIds = new HashSet<int>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly HashSet<string> _disabledPasses = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        Shader _shader;

        public Material(Shader shader)
        {
            if (shader == null) throw new System.ArgumentNullException(nameof(shader));
            _shader = shader;
        }

        // A copy of every property, keyword, tag and setting of source.
        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            foreach (var kv in source._bag.Values)
                _bag.Put(kv.Key, kv.Value is Vector4[] a ? PropertyBag.Copy(a) : kv.Value);
            _textureIds.UnionWith(source._textureIds);
            _keywords.UnionWith(source._keywords);
            _disabledPasses.UnionWith(source._disabledPasses);
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader
        {
            get { return _shader; }
            set { _shader = value; }
        }

        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        // The pipeline's main colour and main texture properties.
        public Color color
        {
            get { return _bag.Get<Color>(Shader.PropertyToID("_BaseColor")); }
            set { SetColor("_BaseColor", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_BaseMap"); }
            set { SetTexture("_BaseMap", value); }
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { _bag.Put(nameID, value); }
        public float GetFloat(string name) { return _bag.Get<float>(Shader.PropertyToID(name)); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { _bag.Put(nameID, value); }

        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { _bag.Put(nameID, value); }

        public void SetVectorArray(string name, Vector4[] values) { _bag.Put(Shader.PropertyToID(name), PropertyBag.Copy(values)); }

        public void SetTexture(string name, Texture value)
        {
            int id = Shader.PropertyToID(name);
            _bag.Put(id, value);
            _textureIds.Add(id);
        }

        public Texture GetTexture(string name) { return _bag.Get<Texture>(Shader.PropertyToID(name)); }

        // Kept where the engine keeps it: in the texture's "_ST" vector (scale in x and y, offset in z and w).
        public void SetTextureScale(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name + "_ST");
            var st = _bag.Values.ContainsKey(id) ? _bag.Get<Vector4>(id) : new Vector4(1f, 1f, 0f, 0f);
            _bag.Put(id, new Vector4(value.x, value.y, st.z, st.w));
        }

        // The texture properties set on this material.
        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            foreach (int id in _textureIds) names.Add(Shader.NameOf(id));
            return names.ToArray();
        }

        public bool HasProperty(string name) { return _bag.Values.ContainsKey(Shader.PropertyToID(name)); }

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }

        public void SetOverrideTag(string tag, string val) { _tags[tag] = val; }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) _disabledPasses.Remove(passName); else _disabledPasses.Add(passName);
        }
    }
}
