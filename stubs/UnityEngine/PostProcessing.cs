// Stand-in for the engine's post-processing package (UnityEngine.Rendering.PostProcessing): layers, volumes,
// profiles and effect settings whose parameters keep their value and override state. Nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    // ---- parameters ----
    public abstract class ParameterOverride
    {
        public bool overrideState;
        internal abstract void SetFrom(ParameterOverride other);
    }

    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;

        public ParameterOverride() : this(default(T), false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }

        public void Override(T x) { overrideState = true; value = x; }
        internal override void SetFrom(ParameterOverride other)
        {
            var o = (ParameterOverride<T>)other;
            value = o.value; overrideState = o.overrideState;
        }
        public override string ToString() { return (value == null ? "null" : value.ToString()) + (overrideState ? " (override)" : ""); }
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }

    /// <summary>
    /// The package also has Custom = 3, which this stub lacks.
    /// </summary>
    public enum Tonemapper { None = 0, Neutral = 1, ACES = 2 }
    /// <summary>
    /// The package also has LowDefinitionRange = 0 and External = 2, which are absent here.
    /// </summary>
    public enum GradingMode { HighDefinitionRange = 1 }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance = 0, MultiScaleVolumetricObscurance = 1 }
    public enum AmbientOcclusionQuality { Medium = 2, High = 3 }

    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    [Serializable] public sealed class AmbientOcclusionModeParameter : ParameterOverride<AmbientOcclusionMode> { }
    [Serializable] public sealed class AmbientOcclusionQualityParameter : ParameterOverride<AmbientOcclusionQuality> { }

    // ---- effect settings ----
    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = false, overrideState = true };

        private List<ParameterOverride> list;
        /// <summary>Every parameter field of the effect, found once by reflection.</summary>
        public IReadOnlyList<ParameterOverride> parameters
        {
            get
            {
                if (list == null)
                {
                    list = new List<ParameterOverride>();
                    foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                        if (typeof(ParameterOverride).IsAssignableFrom(f.FieldType) && f.GetValue(this) is ParameterOverride p) list.Add(p);
                }
                return list;
            }
        }
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public ColorParameter color = new ColorParameter { value = new Color(0f, 0f, 0f, 1f) };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter size = new FloatParameter { value = 1f };
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter temperature = new FloatParameter { value = 0f };
        public FloatParameter saturation = new FloatParameter { value = 0f };
        public FloatParameter postExposure = new FloatParameter { value = 0f };
        public FloatParameter contrast = new FloatParameter { value = 0f };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter threshold = new FloatParameter { value = 1f };
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
        public FloatParameter aperture = new FloatParameter { value = 5.6f };
        public FloatParameter focalLength = new FloatParameter { value = 50f };
    }

    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = new FloatParameter { value = 270f };
        public IntParameter sampleCount = new IntParameter { value = 10 };
    }

    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        public AmbientOcclusionModeParameter mode = new AmbientOcclusionModeParameter { value = AmbientOcclusionMode.MultiScaleVolumetricObscurance };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public ColorParameter color = new ColorParameter { value = Color.black };
        public FloatParameter thicknessModifier = new FloatParameter { value = 1f };
        public FloatParameter radius = new FloatParameter { value = 0.25f };
        public AmbientOcclusionQualityParameter quality = new AmbientOcclusionQualityParameter { value = AmbientOcclusionQuality.Medium };
    }

    // ---- profile, volume, manager ----
    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (HasSettings(effect.GetType())) throw new InvalidOperationException("Effect already exists in the stack");
            settings.Add(effect);
            return effect;
        }
        public bool HasSettings(Type type) { return settings.Exists(s => s != null && s.GetType() == type); }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public float weight = 1f;
        private PostProcessProfile m_Internal;

        /// <summary>The volume's own profile: a copy of the shared one made on first read.</summary>
        public PostProcessProfile profile
        {
            get
            {
                if (m_Internal == null)
                {
                    m_Internal = ScriptableObject.CreateInstance<PostProcessProfile>();
                    if (sharedProfile != null)
                        foreach (var s in sharedProfile.settings)
                        {
                            if (s == null) continue;
                            var c = (PostProcessEffectSettings)ScriptableObject.CreateInstance(s.GetType());
                            for (int i = 0; i < s.parameters.Count; i++) c.parameters[i].SetFrom(s.parameters[i]);
                            c.active = s.active;
                            m_Internal.settings.Add(c);
                        }
                }
                return m_Internal;
            }
            set { m_Internal = value; }
        }
    }

    public sealed class PostProcessManager
    {
        private static PostProcessManager s_Instance;
        public static PostProcessManager instance { get { return s_Instance ?? (s_Instance = new PostProcessManager()); } }

        /// <summary>Makes a hidden global volume on the given layer, holding the given settings.</summary>
        public PostProcessVolume QuickVolume(int layer, float priority, params PostProcessEffectSettings[] settings)
        {
            // The priority argument is ignored, and the volume has no priority or isGlobal field,
            // whereas the package sets both on the quick volume.
            var go = new GameObject("Quick Volume") { layer = layer, hideFlags = HideFlags.HideAndDontSave };
            var volume = go.AddComponent<PostProcessVolume>();
            var profile = volume.profile;
            foreach (var s in settings)
            {
                if (s == null) throw new ArgumentNullException(nameof(settings));
                profile.AddSettings(s);
            }
            return volume;
        }
    }

    public sealed class PostProcessResources : ScriptableObject
    {
        [Serializable]
        public sealed class Shaders
        {
            public Shader scalableAO, multiScaleAO;
        }

        [Serializable]
        public sealed class ComputeShaders
        {
            public ComputeShader multiScaleAODownsample1, multiScaleAORender, multiScaleAOUpsample;
        }

        public Shaders shaders;
        public ComputeShaders computeShaders;

        /// <summary>Stand-in only: resources with every shader present (as a full install ships them).</summary>
        public static PostProcessResources CreateDefault()
        {
            var r = CreateInstance<PostProcessResources>();
            r.name = "PostProcessResources";
            r.shaders = new Shaders();
            foreach (var f in typeof(Shaders).GetFields())
                f.SetValue(r.shaders, Shader.Find("Hidden/PostProcessing/" + char.ToUpperInvariant(f.Name[0]) + f.Name.Substring(1)));
            r.computeShaders = new ComputeShaders();
            foreach (var f in typeof(ComputeShaders).GetFields())
                f.SetValue(r.computeShaders, new ComputeShader(char.ToUpperInvariant(f.Name[0]) + f.Name.Substring(1)));
            return r;
        }
    }

    // ---- layer ----
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntialiasing = 2, TemporalAntialiasing = 3 }

        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode = Antialiasing.None;
        public TemporalAntialiasing temporalAntialiasing = new TemporalAntialiasing();
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();

        // Read by name (reflection) by code that copies a layer's resources.
        private PostProcessResources m_Resources;

        public void Init(PostProcessResources resources)
        {
            if (resources != null) m_Resources = resources;
        }

        private void Awake()
        {
            // A layer set up in a scene carries the package's resources.
            if (m_Resources == null) m_Resources = PostProcessResources.CreateDefault();
        }
    }

    [Serializable]
    public sealed class TemporalAntialiasing
    {
        public float jitterSpread = 0.75f;
        public float sharpness = 0.25f;
        public float stationaryBlending = 0.95f;
        public float motionBlending = 0.85f;
    }

    [Serializable]
    public sealed class SubpixelMorphologicalAntialiasing
    {
        public enum Quality { Medium = 1, High = 2 }
        public Quality quality = Quality.High;
    }
}
