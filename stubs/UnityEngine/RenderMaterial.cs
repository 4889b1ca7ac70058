// Stand-in for the game engine (UnityEngine): shaders, materials and material property blocks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A named shader from a fixed table: its declared properties and default queue.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();

        internal readonly HashSet<string> props;
        private readonly int queue;

        /// <summary>
        /// Fixed at true in this stub, whereas Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported { get { return true; } }
        public int renderQueue { get { return queue; } }

        internal Shader(string name, int queue, params string[] properties)
        {
            this.name = name;
            this.queue = queue;
            props = new HashSet<string>(properties);
        }

        // Property sets of the shader families the stand-in knows.
        private static readonly string[] StandardProps = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel",
            "_Metallic", "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap",
            "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale",
            "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
        private static readonly string[] ParticleProps = { "_TintColor", "_MainTex", "_InvFade" };
        private static readonly string[] ParticleStdProps = { "_Color", "_MainTex", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull",
            "_EmissionColor", "_SoftParticlesNearFadeDistance", "_SoftParticlesFarFadeDistance" };
        private static readonly string[] MulProps = { "_MainTex", "_InvFade" };
        private static readonly string[] SpriteProps = { "_MainTex", "_Color", "PixelSnap", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha" };
        private static readonly string[] UIProps = { "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_StencilWriteMask",
            "_StencilReadMask", "_ColorMask", "_UseUIAlphaClip" };
        private static readonly string[] ColoredProps = { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias" };
        private static readonly string[] DiffuseProps = { "_Color", "_MainTex" };
        private static readonly string[] VertexLitProps = { "_Color", "_SpecColor", "_Emission", "_Shininess", "_MainTex" };
        private static readonly string[] UnlitTexProps = { "_MainTex" };
        private static readonly string[] UnlitColorProps = { "_Color" };
        private static readonly string[] SkyProps = { "_SunSize", "_SunSizeConvergence", "_AtmosphereThickness", "_SkyTint", "_GroundColor", "_Exposure" };
        private static readonly string[] PostProps = { "_MainTex" };

        private static Shader Make(string name)
        {
            switch (name)
            {
                case "Standard":
                case "Standard (Specular setup)":
                case "Autodesk Interactive":
                    return new Shader(name, 2000, StandardProps);
                case "Legacy Shaders/Particles/Additive":
                case "Legacy Shaders/Particles/Alpha Blended":
                case "Legacy Shaders/Particles/Additive (Soft)":
                case "Legacy Shaders/Particles/Alpha Blended Premultiply":
                case "Particles/Additive":
                case "Particles/Alpha Blended":
                case "Mobile/Particles/Additive":
                case "Mobile/Particles/Alpha Blended":
                    return new Shader(name, 3000, ParticleProps);
                case "Legacy Shaders/Particles/Multiply":
                case "Particles/Multiply":
                case "Mobile/Particles/Multiply":
                    return new Shader(name, 3000, MulProps);
                case "Particles/Standard Unlit":
                case "Particles/Standard Surface":
                    return new Shader(name, 3000, ParticleStdProps);
                case "Sprites/Default":
                    return new Shader(name, 3000, SpriteProps);
                case "UI/Default":
                    return new Shader(name, 3000, UIProps);
                case "Hidden/Internal-Colored":
                    return new Shader(name, 2000, ColoredProps);
                case "Legacy Shaders/Diffuse":
                case "Diffuse":
                case "Mobile/Diffuse":
                    return new Shader(name, 2000, DiffuseProps);
                case "Legacy Shaders/VertexLit":
                case "VertexLit":
                case "Mobile/VertexLit":
                    return new Shader(name, 2000, VertexLitProps);
                case "Legacy Shaders/Transparent/Diffuse":
                    return new Shader(name, 3000, DiffuseProps);
                case "Unlit/Texture":
                    return new Shader(name, 2000, UnlitTexProps);
                case "Unlit/Transparent":
                    return new Shader(name, 3000, UnlitTexProps);
                case "Unlit/Color":
                    return new Shader(name, 2000, UnlitColorProps);
                case "Skybox/Procedural":
                    return new Shader(name, 1000, SkyProps);
                default:
                    if (name.StartsWith("Hidden/PostProcessing/", StringComparison.Ordinal)) return new Shader(name, 2000, PostProps);
                    return null;
            }
        }

        /// <summary>The shader of that name, or null when the stand-in has no such shader.</summary>
        public static Shader Find(string name)
        {
            // Only names handled by Make resolve; Unity finds any shader included in the build, so
            // a project's own shader gives null here where Unity would return it.
            if (string.IsNullOrEmpty(name)) return null;
            lock (found)
            {
                if (found.TryGetValue(name, out Shader s) && s != null) return s;
                s = Make(name);
                if (s != null) found[name] = s;
                return s;
            }
        }

        /// <summary>A stable id per property name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (ids.TryGetValue(name, out int id)) return id;
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
                return id;
            }
        }
    }

    /// <summary>Stand-in compute shader object (nothing runs; it exists for availability checks).</summary>
    public sealed class ComputeShader : Object
    {
        internal ComputeShader(string name) { this.name = name; }
    }

    /// <summary>Named property values shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyBag
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal PropertyBag Copy()
        {
            var b = new PropertyBag();
            foreach (var kv in values) b.values[kv.Key] = kv.Value;
            return b;
        }
        internal void Set(string n, object v) { values[n] = v; }
        internal bool Has(string n) { return values.ContainsKey(n); }
        internal T Get<T>(string n, T fallback)
        {
            if (values.TryGetValue(n, out object v))
            {
                if (v is T t) return t;
                if (typeof(T) == typeof(float) && v is int i) return (T)(object)(float)i;
                if (typeof(T) == typeof(int) && v is float f) return (T)(object)(int)f;
                if (typeof(T) == typeof(Color) && v is Vector4 vv) return (T)(object)(Color)vv;
                if (typeof(T) == typeof(Vector4) && v is Color cc) return (T)(object)(Vector4)cc;
            }
            return fallback;
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        internal PropertyBag bag = new PropertyBag();
        private HashSet<string> keywords = new HashSet<string>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private int queue = -1;

        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
            name = "";
            // Defaults come from the fixed list in SetDefaults rather than from the shader's
            // declared defaults as in Unity, so a declared property missing from that list reads
            // as its getter's fallback, such as clear black for a colour, until it is set.
            SetDefaults();
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        // Instantiate copies the properties, keywords and tags, not just the references to them.
        internal override Object CloneInternal()
        {
            var m = (Material)base.CloneInternal();
            m.bag = bag.Copy();
            m.keywords = new HashSet<string>(keywords);
            m.tags = new Dictionary<string, string>(tags);
            return m;
        }

        private void SetDefaults()
        {
            if (m_Shader.props.Contains("_Color")) bag.Set("_Color", Color.white);
            if (m_Shader.props.Contains("_TintColor")) bag.Set("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (m_Shader.props.Contains("_SrcBlend")) bag.Set("_SrcBlend", 1f);
            if (m_Shader.props.Contains("_DstBlend")) bag.Set("_DstBlend", 0f);
            if (m_Shader.props.Contains("_ZWrite")) bag.Set("_ZWrite", 1f);
            if (m_Shader.props.Contains("_Glossiness")) bag.Set("_Glossiness", 0.5f);
            if (m_Shader.props.Contains("_GlossyReflections")) bag.Set("_GlossyReflections", 1f);
            if (m_Shader.props.Contains("_SpecularHighlights")) bag.Set("_SpecularHighlights", 1f);
            if (m_Shader.props.Contains("_Shininess")) bag.Set("_Shininess", 0.7f);
            if (m_Shader.props.Contains("_Cull")) bag.Set("_Cull", 2f);
            if (m_Shader.props.Contains("_ZTest")) bag.Set("_ZTest", 4f);
            if (m_Shader.props.Contains("_InvFade")) bag.Set("_InvFade", 1f);
            if (m_Shader.props.Contains("_Cutoff")) bag.Set("_Cutoff", 0.5f);
            if (m_Shader.props.Contains("_EmissionColor")) bag.Set("_EmissionColor", Color.black);
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { if (value != null) m_Shader = value; }
        }

        /// <summary>-1 in the inspector means "from shader"; reading gives the effective queue.</summary>
        public int renderQueue
        {
            get { return queue >= 0 ? queue : m_Shader != null ? m_Shader.renderQueue : 2000; }
            set { queue = value; }
        }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        public void SetOverrideTag(string tag, string val) { tags[tag] = val; }
        /// <summary>Nothing is drawn; reports the pass as ready.</summary>
        public bool SetPass(int pass) { return pass == 0; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            bag = mat.bag.Copy();
            keywords.Clear(); foreach (var k in mat.keywords) keywords.Add(k);
            tags.Clear(); foreach (var kv in mat.tags) tags[kv.Key] = kv.Value;
            queue = mat.queue;
            enableInstancing = mat.enableInstancing;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }

        // A property exists when the shader declares it or this material was given a value for it.
        public bool HasProperty(string name) { return (m_Shader != null && m_Shader.props.Contains(name)) || bag.Has(name); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }
        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public void SetFloat(string name, float value) { bag.Set(name, value); }
        public void SetInt(string name, int value) { bag.Set(name, (float)value); }
        public int GetInt(string name) { return (int)bag.Get(name, 0f); }
        public void SetColor(string name, Color value) { bag.Set(name, value); }
        public Color GetColor(string name) { return bag.Get(name, new Color(0f, 0f, 0f, 0f)); }
        public void SetTexture(string name, Texture value) { bag.Set(name, value); }
        public Texture GetTexture(string name) { return bag.Get<Texture>(name, null); }
        /// <summary>
        /// Scale and offset are kept under their own keys here, whereas Unity keeps both in the
        /// single vector property named with the _ST suffix.
        /// </summary>
        public void SetTextureScale(string name, Vector2 value) { bag.Set(name + "_ST.scale", value); }
        public Vector2 GetTextureScale(string name) { return bag.Get(name + "_ST.scale", Vector2.one); }
        public void SetTextureOffset(string name, Vector2 value) { bag.Set(name + "_ST.offset", value); }
        public Vector2 GetTextureOffset(string name) { return bag.Get(name + "_ST.offset", Vector2.zero); }
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { EmissiveIsBlack = 4 }

    /// <summary>Per-renderer property overrides.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal PropertyBag bag = new PropertyBag();
        public void SetColor(string name, Color value) { bag.Set(name, value); }
    }
}
