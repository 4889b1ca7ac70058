// Stand-in for the game engine (UnityEngine): lights and reflection probes (settings kept, nothing lit).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    /// <summary>A reflection probe. RenderProbe hands out render ids; a time-sliced render finishes
    /// after a few frames, a whole render in the same frame.</summary>
    public class ReflectionProbe : Behaviour
    {
        private static int nextId = 1;
        private int lastId, lastFrame;
        private ReflectionProbeTimeSlicingMode lastSlicing;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public int resolution { get; set; } = 128;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public int importance { get; set; } = 1;
        public bool hdr { get; set; } = true;
        public bool boxProjection { get; set; }
        public float shadowDistance { get; set; } = 100f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float blendDistance { get; set; } = 1f;
        public float intensity { get; set; } = 1f;

        public int RenderProbe() { return RenderProbe(null); }
        /// <summary>
        /// Unlike Unity, which renders the probe into targetTexture when one is given, this stub
        /// ignores the texture and draws nothing; it only records a new id, the frame and the
        /// slicing mode.
        /// </summary>
        public int RenderProbe(RenderTexture targetTexture)
        {
            lastId = nextId++;
            lastFrame = Time.frameCount;
            lastSlicing = timeSlicingMode;
            return lastId;
        }

        public bool IsFinishedRendering(int renderId)
        {
            // Finishing is only a count of frames here, and any id but the latest reports
            // finished.
            if (renderId != lastId) return true;
            int frames = lastSlicing == ReflectionProbeTimeSlicingMode.IndividualFaces ? 14
                : lastSlicing == ReflectionProbeTimeSlicingMode.AllFacesAtOnce ? 9 : 0;
            return Time.frameCount - lastFrame >= frames;
        }
    }
}
