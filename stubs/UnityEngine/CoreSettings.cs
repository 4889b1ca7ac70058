// Stand-in for the game engine (UnityEngine): RenderSettings, QualitySettings and SystemInfo (plain values, nothing rendered).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { ExponentialSquared = 3 }
    public enum ShadowQuality { All = 2 }
    public enum ShadowResolution { Medium = 1, High = 2, VeryHigh = 3 }
    public enum ShadowProjection { StableFit = 1 }
    public enum AnisotropicFiltering { Enable = 1, ForceEnable = 2 }

    public static class RenderSettings
    {
        public static Light sun;
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static Color ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity = 1f;
        public static SphericalHarmonicsL2 ambientProbe;
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity = 0.01f;
        public static float fogStartDistance;
        public static float fogEndDistance = 300f;
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows = ShadowQuality.All;
        public static ShadowResolution shadowResolution = ShadowResolution.Medium;
        public static ShadowProjection shadowProjection = ShadowProjection.StableFit;
        public static float shadowDistance = 150f;
        public static int shadowCascades = 2;
        public static float shadowCascade2Split = 1f / 3f;
        public static Vector3 shadowCascade4Split = new Vector3(0.0667f, 0.2f, 0.4667f);
        public static int pixelLightCount = 4;
        public static int antiAliasing;
        public static AnisotropicFiltering anisotropicFiltering = AnisotropicFiltering.Enable;
        public static float lodBias = 1f;
        public static bool softParticles;
        public static bool realtimeReflectionProbes = true;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// All three answer true on every call, whatever format is passed. Unity's SystemInfo asks
        /// the graphics device instead.
        /// </summary>
        public static bool supportsComputeShaders => true;
        public static bool supportsMotionVectors => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
