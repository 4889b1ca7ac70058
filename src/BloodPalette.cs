/*
 * Supplies the blood colours, read from configuration with built-in fallbacks. Fresh gets a
 * brightness floor, Dark is a second tone, and ToneAmount is a mix amount clamped to 0–2. Match
 * pulls red-dominant colours towards these tones. Mix and Shade blend fresh into dark for new
 * drops, and Aged darkens a colour as it ages.
 */
using UnityEngine;

namespace CinematicOverhaul
{
    internal static class BloodPalette
    {
        public static readonly Color DefaultFresh = new Color(0.47f, 0.028f, 0.035f, 1f);
        public static Color Fresh
        {
            get
            {
                // Saturation preserved; brightness floored so dim pickings still read as blood.
                Color c = Cfg.BloodColor != null ? Cfg.BloodColor.Value : DefaultFresh;
                float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                // If the brightest channel is 0.11, k is 2 and every channel doubles, so the hue
                // ratios stay and the peak becomes 0.22; the 0.001 floor keeps black from dividing
                // by zero.
                if (mx < 0.22f) { float k = 0.22f / Mathf.Max(0.001f, mx); c.r *= k; c.g *= k; c.b *= k; }
                c.a = 1f;
                return c;
            }
        }
        public static Color Dark { get { Color c = Cfg.BloodColor2 != null ? Cfg.BloodColor2.Value : new Color(0.16f, 0.012f, 0.03f, 1f); c.a = 1f; return c; } }
        public static float ToneAmount => Cfg.ToneMix != null ? Mathf.Clamp(Cfg.ToneMix.Value, 0f, 2f) : 1f;
        // Recolours red-dominant pixels by their channel mix towards the fresh/dark tones; others stay untouched.
        public static Color Match(Color c, Color fresh)
        {
            if (c.r <= 0.004f) { return c; }
            float g = Mathf.Max(c.g, c.b) / c.r;
            // g compares the strongest other channel with red: w is 1 when g is 0.25 or less and 0
            // from 0.45 up, so (0.4, 0.14, 0.1) gives g 0.35 and w 0.5.
            float w = Mathf.Clamp01((0.45f - g) / 0.2f);
            if (w <= 0f) { return c; }
            float h = Mathf.Clamp(c.r / 0.42f, 0f, 1.5f);
            Color bright = fresh * (h * 0.82f);
            Color sleeve = Dark * Mathf.Clamp01(h / 0.35f);
            // Up to a red-scaled h of 0.3 the darker lerp wins; from 0.7 the fully bright tone is
            // used.
            float pool = Mathf.Clamp01((h - 0.3f) / 0.4f);
            float a = Mathf.Clamp01(ToneAmount);
            Color tone = Color.Lerp(Color.Lerp(fresh * (Mathf.Max(h, 0.05f) * 0.82f), sleeve, a), bright, pool);
            tone.a = c.a;
            return Color.Lerp(c, tone, w * w * (3f - 2f * w));
        }
        public static Color Mix(float t) { Color c = Color.Lerp(Fresh, Dark, Mathf.Clamp01(t * ToneAmount)); c.a = 1f; return c; }
        // Every fresh drop is seeded: mostly fresh, a small share leaning towards the dark tone.
        public static Color Shade(float v) { Color c = Mix(Random.value * Random.value * 0.45f) * Mathf.Lerp(0.88f, 1.04f, Mathf.Clamp01(v)); c.a = 1f; return c; }
        public static Color Random01() => Shade(Random.value);
        /// <summary>
        /// At age01 of 1 the colour channels drop to 62 percent; alpha is left as it was.
        /// </summary>
        public static Color Aged(Color c, float age01) { float k = Mathf.Lerp(1f, 0.62f, Mathf.Clamp01(age01)); c.r *= k; c.g *= k; c.b *= k; return c; }
        public static bool IsOldDefault(Color c) => Mathf.Abs(c.r - 0.19f) < 0.02f && c.g < 0.02f && c.b < 0.03f;
    }
}
