// Stand-in for the game engine (UnityEngine): animation curves and colour gradients.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>A cubic Hermite curve through its keys, clamped outside them.</summary>
    public class AnimationCurve
    {
        private readonly List<Keyframe> k = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys) { if (keys != null) { k.AddRange(keys); Sort(); } }

        private void Sort() { k.Sort((a, b) => a.time.CompareTo(b.time)); }

        public float Evaluate(float time)
        {
            int n = k.Count;
            if (n == 0) return 0f;
            if (n == 1 || time <= k[0].time) return k[0].value;
            if (time >= k[n - 1].time) return k[n - 1].value;
            int i = 0;
            while (i < n - 2 && time > k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;   // stepped
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f, h10 = s3 - 2f * s2 + s, h01 = -2f * s3 + 3f * s2, h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys blended (or stepped) over 0..1.</summary>
    public class Gradient
    {
        private GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode = GradientMode.Blend;

        /// <summary>
        /// Keys are kept in any number here; Unity keeps at most eight colour and eight alpha keys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            ck = (GradientColorKey[])colorKeys.Clone(); Array.Sort(ck, (p, q) => p.time.CompareTo(q.time));
            ak = (GradientAlphaKey[])alphaKeys.Clone(); Array.Sort(ak, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (ck.Length > 0)
            {
                int i = Span(time, ck.Length, j => ck[j].time, out float f);
                c = mode == GradientMode.Fixed || f <= 0f ? ck[i].color : Color.Lerp(ck[i].color, ck[i + 1].color, f);
            }
            float a = 1f;
            if (ak.Length > 0)
            {
                int i = Span(time, ak.Length, j => ak[j].time, out float f);
                a = mode == GradientMode.Fixed || f <= 0f ? ak[i].alpha : Mathf.Lerp(ak[i].alpha, ak[i + 1].alpha, f);
            }
            c.a = a;
            return c;
        }

        // Index of the key at or before time, and the blend fraction towards the next one.
        private int Span(float t, int n, Func<int, float> at, out float f)
        {
            f = 0f;
            if (t <= at(0)) return 0;
            if (t >= at(n - 1)) return n - 1;
            int i = 0;
            while (i < n - 2 && t > at(i + 1)) i++;
            if (mode == GradientMode.Fixed)
            {
                // Fixed mode takes the first key at or after the time.
                return t > at(i) ? i + 1 : i;
            }
            float d = at(i + 1) - at(i);
            f = d <= 0f ? 1f : (t - at(i)) / d;
            return i;
        }
    }
}
