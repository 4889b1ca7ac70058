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
        public ParameterOverride(T value) : this(value, false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }

        public void Override(T x) { overrideState = true; value = x; }
        internal override void SetFrom(ParameterOverride other)
        {
            var o = (ParameterOverride<T>)other;
            value = o.value; overrideState = o.overrideState;
        }

        public static implicit operator T(ParameterOverride<T> prop) { return prop.value; }
        public override string ToString() { return (value == null ? "null" : value.ToString()) + (overrideState ? " (override)" : ""); }
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class Vector2Parameter : ParameterOverride<Vector2> { }
    [Serializable] public sealed class Vector3Parameter : ParameterOverride<Vector3> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }
    [Serializable] public sealed class TextureParameter : ParameterOverride<Texture> { }
    [Serializable] public sealed class SplineParameter : ParameterOverride<AnimationCurve> { }

    public enum Tonemapper { None = 0, Neutral = 1, ACES = 2, Custom = 3 }
    public enum GradingMode { LowDefinitionRange = 0, HighDefinitionRange = 1, External = 2 }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance = 0, MultiScaleVolumetricObscurance = 1 }
    public enum AmbientOcclusionQuality { Lowest = 0, Low = 1, Medium = 2, High = 3, Ultra = 4 }
    public enum VignetteMode { Classic = 0, Masked = 1 }
    public enum KernelSize { Small = 0, Medium = 1, Large = 2, VeryLarge = 3 }
    public enum EyeAdaptation { Progressive = 0, Fixed = 1 }

    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    [Serializable] public sealed class AmbientOcclusionModeParameter : ParameterOverride<AmbientOcclusionMode> { }
    [Serializable] public sealed class AmbientOcclusionQualityParameter : ParameterOverride<AmbientOcclusionQuality> { }
    [Serializable] public sealed class VignetteModeParameter : ParameterOverride<VignetteMode> { }
    [Serializable] public sealed class KernelSizeParameter : ParameterOverride<KernelSize> { }
    [Serializable] public sealed class EyeAdaptationParameter : ParameterOverride<EyeAdaptation> { }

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

        public void SetAllOverridesTo(bool state, bool excludeEnabled = true)
        {
            foreach (var p in parameters)
                if (!(excludeEnabled && ReferenceEquals(p, enabled))) p.overrideState = state;
        }

        public virtual bool IsEnabledAndSupported(PostProcessRenderContext context) { return enabled.value; }
    }

    public sealed class PostProcessRenderContext { }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public VignetteModeParameter mode = new VignetteModeParameter { value = VignetteMode.Classic };
        public ColorParameter color = new ColorParameter { value = new Color(0f, 0f, 0f, 1f) };
        public Vector2Parameter center = new Vector2Parameter { value = new Vector2(0.5f, 0.5f) };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
        public FloatParameter roundness = new FloatParameter { value = 1f };
        public BoolParameter rounded = new BoolParameter { value = false };
        public TextureParameter mask = new TextureParameter();
        public FloatParameter opacity = new FloatParameter { value = 1f };
        public override bool IsEnabledAndSupported(PostProcessRenderContext context) { return enabled.value && intensity.value > 0f; }
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public BoolParameter colored = new BoolParameter { value = true };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter size = new FloatParameter { value = 1f };
        public FloatParameter lumContrib = new FloatParameter { value = 0.8f };
        public override bool IsEnabledAndSupported(PostProcessRenderContext context) { return enabled.value && intensity.value > 0f; }
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public TextureParameter spectralLut = new TextureParameter();
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public BoolParameter fastMode = new BoolParameter { value = false };
        public override bool IsEnabledAndSupported(PostProcessRenderContext context) { return enabled.value && intensity.value > 0f; }
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TextureParameter externalLut = new TextureParameter();
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter toneCurveToeStrength = new FloatParameter { value = 0f };
        public FloatParameter toneCurveToeLength = new FloatParameter { value = 0.5f };
        public FloatParameter toneCurveShoulderStrength = new FloatParameter { value = 0f };
        public FloatParameter toneCurveShoulderLength = new FloatParameter { value = 0.5f };
        public FloatParameter toneCurveShoulderAngle = new FloatParameter { value = 0f };
        public FloatParameter toneCurveGamma = new FloatParameter { value = 1f };
        public TextureParameter ldrLut = new TextureParameter();
        public FloatParameter ldrLutContribution = new FloatParameter { value = 1f };
        public FloatParameter temperature = new FloatParameter { value = 0f };
        public FloatParameter tint = new FloatParameter { value = 0f };
        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
        public FloatParameter hueShift = new FloatParameter { value = 0f };
        public FloatParameter saturation = new FloatParameter { value = 0f };
        public FloatParameter brightness = new FloatParameter { value = 0f };
        public FloatParameter postExposure = new FloatParameter { value = 0f };
        public FloatParameter contrast = new FloatParameter { value = 0f };
        public FloatParameter mixerRedOutRedIn = new FloatParameter { value = 100f };
        public FloatParameter mixerGreenOutGreenIn = new FloatParameter { value = 100f };
        public FloatParameter mixerBlueOutBlueIn = new FloatParameter { value = 100f };
        public Vector4Parameter lift = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gamma = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gain = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter threshold = new FloatParameter { value = 1f };
        public FloatParameter softKnee = new FloatParameter { value = 0.5f };
        public FloatParameter clamp = new FloatParameter { value = 65472f };
        public FloatParameter diffusion = new FloatParameter { value = 7f };
        public FloatParameter anamorphicRatio = new FloatParameter { value = 0f };
        public ColorParameter color = new ColorParameter { value = Color.white };
        public BoolParameter fastMode = new BoolParameter { value = false };
        public TextureParameter dirtTexture = new TextureParameter();
        public FloatParameter dirtIntensity = new FloatParameter { value = 0f };
        public override bool IsEnabledAndSupported(PostProcessRenderContext context) { return enabled.value && intensity.value > 0f; }
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
        public FloatParameter aperture = new FloatParameter { value = 5.6f };
        public FloatParameter focalLength = new FloatParameter { value = 50f };
        public KernelSizeParameter kernelSize = new KernelSizeParameter { value = KernelSize.Medium };
    }

    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = new FloatParameter { value = 270f };
        public IntParameter sampleCount = new IntParameter { value = 10 };
        public override bool IsEnabledAndSupported(PostProcessRenderContext context)
        { return enabled.value && shutterAngle.value > 0f && sampleCount.value > 1 && SystemInfo.supportsMotionVectors; }
    }

    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        public AmbientOcclusionModeParameter mode = new AmbientOcclusionModeParameter { value = AmbientOcclusionMode.MultiScaleVolumetricObscurance };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public ColorParameter color = new ColorParameter { value = Color.black };
        public BoolParameter ambientOnly = new BoolParameter { value = true };
        public FloatParameter noiseFilterTolerance = new FloatParameter { value = 0f };
        public FloatParameter blurTolerance = new FloatParameter { value = -4.6f };
        public FloatParameter upsampleTolerance = new FloatParameter { value = -12f };
        public FloatParameter thicknessModifier = new FloatParameter { value = 1f };
        public FloatParameter directLightingStrength = new FloatParameter { value = 0f };
        public FloatParameter radius = new FloatParameter { value = 0.25f };
        public AmbientOcclusionQualityParameter quality = new AmbientOcclusionQualityParameter { value = AmbientOcclusionQuality.Medium };
        public override bool IsEnabledAndSupported(PostProcessRenderContext context) { return enabled.value && intensity.value > 0f; }
    }

    public sealed class AutoExposure : PostProcessEffectSettings
    {
        public Vector2Parameter filtering = new Vector2Parameter { value = new Vector2(50f, 95f) };
        public FloatParameter minLuminance = new FloatParameter { value = 0f };
        public FloatParameter maxLuminance = new FloatParameter { value = 0f };
        public FloatParameter keyValue = new FloatParameter { value = 1f };
        public EyeAdaptationParameter eyeAdaptation = new EyeAdaptationParameter { value = EyeAdaptation.Progressive };
        public FloatParameter speedUp = new FloatParameter { value = 2f };
        public FloatParameter speedDown = new FloatParameter { value = 1f };
    }

    // ---- profile, volume, manager ----
    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty = true;

        public T AddSettings<T>() where T : PostProcessEffectSettings { return (T)AddSettings(typeof(T)); }
        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (HasSettings(type)) throw new InvalidOperationException("Effect already exists in the stack");
            var e = (PostProcessEffectSettings)CreateInstance(type);
            e.name = type.Name;
            settings.Add(e);
            isDirty = true;
            return e;
        }
        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (HasSettings(effect.GetType())) throw new InvalidOperationException("Effect already exists in the stack");
            settings.Add(effect);
            isDirty = true;
            return effect;
        }
        public void RemoveSettings<T>() where T : PostProcessEffectSettings { RemoveSettings(typeof(T)); }
        public void RemoveSettings(Type type)
        {
            if (settings.RemoveAll(s => s != null && s.GetType() == type) == 0) throw new InvalidOperationException("Effect doesn't exist in the profile");
            isDirty = true;
        }
        public bool HasSettings<T>() where T : PostProcessEffectSettings { return HasSettings(typeof(T)); }
        public bool HasSettings(Type type) { return settings.Exists(s => s != null && s.GetType() == type); }
        public T GetSetting<T>() where T : PostProcessEffectSettings
        {
            foreach (var s in settings) if (s is T t && s.GetType() == typeof(T)) return t;
            return null;
        }
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = GetSetting<T>();
            return outSetting != null;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float blendDistance;
        public float weight = 1f;
        public float priority;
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

        public bool HasInstantiatedProfile() { return m_Internal != null; }
        internal PostProcessProfile ProfileInUse { get { return m_Internal ?? sharedProfile; } }
    }

    public sealed class PostProcessManager
    {
        private static PostProcessManager s_Instance;
        public static PostProcessManager instance { get { return s_Instance ?? (s_Instance = new PostProcessManager()); } }

        /// <summary>Makes a hidden global volume on the given layer, holding the given settings.</summary>
        public PostProcessVolume QuickVolume(int layer, float priority, params PostProcessEffectSettings[] settings)
        {
            var go = new GameObject("Quick Volume") { layer = layer, hideFlags = HideFlags.HideAndDontSave };
            var volume = go.AddComponent<PostProcessVolume>();
            volume.priority = priority;
            volume.isGlobal = true;
            var profile = volume.profile;
            foreach (var s in settings)
            {
                if (s == null) throw new ArgumentNullException(nameof(settings));
                profile.AddSettings(s);
            }
            return volume;
        }

        /// <summary>Stand-in only: live volumes on the layers of the mask, by priority.</summary>
        public List<PostProcessVolume> GetActiveVolumes(LayerMask mask)
        {
            var r = new List<PostProcessVolume>();
            foreach (var v in Object.FindObjectsOfType<PostProcessVolume>())
                if (v.isActiveAndEnabled && ((mask.value >> v.gameObject.layer) & 1) != 0) r.Add(v);
            r.Sort((a, b) => a.priority.CompareTo(b.priority));
            return r;
        }
    }

    public sealed class PostProcessResources : ScriptableObject
    {
        [Serializable]
        public sealed class Shaders
        {
            public Shader bloom, copy, copyStd, copyStdFromTexArray, copyStdFromDoubleWide, discardAlpha, depthOfField,
                finalPass, grainBaker, motionBlur, temporalAntialiasing, subpixelMorphologicalAntialiasing, texture2dLerp,
                uber, lut2DBaker, lightMeter, gammaHistogram, waveform, vectorscope, debugOverlays, deferredFog,
                scalableAO, multiScaleAO, screenSpaceReflections;
        }

        [Serializable]
        public sealed class ComputeShaders
        {
            public ComputeShader autoExposure, exposureHistogram, lut3DBaker, texture3dLerp, gammaHistogram, waveform,
                vectorscope, multiScaleAODownsample1, multiScaleAODownsample2, multiScaleAORender, multiScaleAOUpsample, gaussianDownsample;
        }

        public Texture2D[] blueNoise64, blueNoise256;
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
        public bool stopNaNPropagation = true;
        public bool finalBlitToCameraTarget;
        public Antialiasing antialiasingMode = Antialiasing.None;
        public TemporalAntialiasing temporalAntialiasing = new TemporalAntialiasing();
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();
        public FastApproximateAntialiasing fastApproximateAntialiasing = new FastApproximateAntialiasing();
        public Fog fog = new Fog();

        // Read by name (reflection) by code that copies a layer's resources.
        private PostProcessResources m_Resources;
        private bool m_Initialized;

        public bool isInitialized { get { return m_Initialized; } }

        public void Init(PostProcessResources resources)
        {
            if (resources != null) m_Resources = resources;
            m_Initialized = true;
        }

        private void Awake()
        {
            // A layer set up in a scene carries the package's resources.
            if (m_Resources == null) m_Resources = PostProcessResources.CreateDefault();
            m_Initialized = true;
        }

        public void ResetHistory() { }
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
        public enum Quality { Low = 0, Medium = 1, High = 2 }
        public Quality quality = Quality.High;
    }

    [Serializable]
    public sealed class FastApproximateAntialiasing
    {
        public bool fastMode;
        public bool keepAlpha;
    }

    [Serializable]
    public sealed class Fog
    {
        public bool enabled = true;
        public bool excludeSkybox = true;
    }
}
