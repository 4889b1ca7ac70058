// Stand-in for the game engine (UnityEngine.Rendering): spherical harmonics and the rendering enums.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum BlendMode
    {
        One = 1, SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
    public enum CullMode { Off = 0 }
    public enum CompareFunction { Always = 8 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { BlendProbes = 1, BlendProbesAndSkybox = 2 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, ViaScripting = 2 }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, IndividualFaces = 1 }
    public enum ReflectionProbeClearFlags { Skybox = 1 }
    public enum LightShadowResolution { FromQualitySettings = -1, VeryHigh = 3 }

    /// <summary>Second-order spherical harmonics for red, green and blue (9 coefficients each),
    /// evaluated as irradiance seen by a surface with the given normal.</summary>
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        private float[] c;   // 27 values: channel * 9 + coefficient; null means all zero

        private float[] C { get { if (c == null) c = new float[27]; return c; } }

        // Copy on write: a struct copy must not share its coefficients with the original.
        private void Own() { if (c != null) c = (float[])c.Clone(); }

        public void Clear() { c = null; }

        private static void Basis(Vector3 n, float[] y)
        {
            float x = n.x, yy = n.y, z = n.z;
            y[0] = 0.282095f;
            y[1] = 0.488603f * yy;
            y[2] = 0.488603f * z;
            y[3] = 0.488603f * x;
            y[4] = 1.092548f * x * yy;
            y[5] = 1.092548f * yy * z;
            y[6] = 0.315392f * (3f * z * z - 1f);
            y[7] = 1.092548f * x * z;
            y[8] = 0.546274f * (x * x - yy * yy);
        }

        public void AddAmbientLight(Color color)
        {
            Own();
            float[] a = C;
            a[0] += color.r / 0.282095f; a[9] += color.g / 0.282095f; a[18] += color.b / 0.282095f;
        }

        /// <summary>Adds the cosine lobe of a light arriving from <paramref name="direction"/>
        /// (the direction towards the light).</summary>
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            Own();
            float[] a = C;
            float[] y = new float[9];
            Basis(direction.normalized, y);
            // Convolved with the clamped cosine (band factors pi, 2pi/3, pi/4), so a surface facing the
            // light reads about color * intensity, as direct diffuse light of that intensity would give.
            for (int i = 0; i < 9; i++)
            {
                float band = i == 0 ? (float)Math.PI : i < 4 ? 2f * (float)Math.PI / 3f : (float)Math.PI / 4f;
                float k = y[i] * band * intensity;
                a[i] += color.r * k; a[9 + i] += color.g * k; a[18 + i] += color.b * k;
            }
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            if (directions == null || results == null) throw new ArgumentNullException();
            int n = Math.Min(directions.Length, results.Length);
            float[] y = new float[9];
            for (int d = 0; d < n; d++)
            {
                Basis(directions[d].normalized, y);
                float r = 0f, g = 0f, b = 0f;
                if (c != null)
                    for (int i = 0; i < 9; i++) { r += c[i] * y[i]; g += c[9 + i] * y[i]; b += c[18 + i] * y[i]; }
                results[d] = new Color(r, g, b, 1f);
            }
        }

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 lhs, float rhs)
        {
            var r = new SphericalHarmonicsL2();
            if (lhs.c != null) { r.c = new float[27]; for (int i = 0; i < 27; i++) r.c[i] = lhs.c[i] * rhs; }
            return r;
        }

        public static bool operator ==(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs)
        {
            for (int i = 0; i < 27; i++)
                if ((lhs.c != null ? lhs.c[i] : 0f) != (rhs.c != null ? rhs.c[i] : 0f)) return false;
            return true;
        }
        public static bool operator !=(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) { return !(lhs == rhs); }
        public bool Equals(SphericalHarmonicsL2 other) { return this == other; }
        public override bool Equals(object obj) { return obj is SphericalHarmonicsL2 o && this == o; }
        public override int GetHashCode()
        {
            int h = 17;
            if (c != null) for (int i = 0; i < 27; i++) h = h * 31 + c[i].GetHashCode();
            return h;
        }
    }
}
