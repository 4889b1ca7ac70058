/*
 * Swaps dark, non-additive particle materials for faded see-through copies. Tick runs a throttled
 * sweep over every ParticleSystemRenderer in the scene, while FadeFireChildren handles one
 * object's particles directly. Both pass each renderer to Consider, which classifies it from its
 * names, shader and colour, and then to Faded, which makes or reuses one copy per source material.
 * The seen set and the faded cache are shared by both paths and are emptied when the opacity
 * setting moves. Exceptions are caught, and only the first four are logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Smoke fade: the game's smoke and soot particles drawn transparent instead of solid. A periodic
    // sweep over all particle renderers swaps each smoke material for a faded alpha-blended copy.
    // Name + base colour decide what a particle renderer is: smoke names always fade, names such as
    // blood or sparks never, and a fire particle fades only when it reads as dark soot rather than
    // flame.
    internal static class SmokeFade
    {
        private static readonly string[] SmokeWords = new string[]
        {
            "smoke", "dust", "puff", "cloud", "soot", "steam", "fog", "dirt", "poof", "vapor", "vapour", "smog"
        };

        private static readonly string[] FireWords = new string[] { "fire", "flame", "burn", "blaze", "torch" };

        private static readonly string[] NeverWords = new string[]
            { "blood", "spark", "ember", "flash", "glow", "light", "lightning", "muzzle" };

        /// <summary>
        /// Instance IDs of renderers already considered, so each is checked once; emptied by Clear,
        /// on an opacity change, or once it passes 30000 entries.
        /// </summary>
        private static readonly HashSet<int> seen = new HashSet<int>();
        /// <summary>
        /// Faded copy per source material instance ID, holding null when no blended shader was
        /// found.
        /// </summary>
        private static readonly Dictionary<int, Material> faded = new Dictionary<int, Material>();
        private static float nextScan;
        private static float lastOpacity = -1f;
        private static Shader blend;
        private static bool shaderLooked;
        private static int errors;

        /// <summary>
        /// A missing setting counts as fully opaque.
        /// </summary>
        private static float Opacity =>
            Mathf.Clamp01(Cfg52.SmokeOpacity != null ? Cfg52.SmokeOpacity.Value : 1f);

        internal static void Clear() { seen.Clear(); }

        internal static void Tick()
        {
            if (!Cfg5.On || Cfg52.SmokeOpacity == null) return;
            float opacity = Opacity;
            // Near full opacity, fading is skipped entirely.
            if (opacity >= 0.98f) return;
            float now = Time.unscaledTime;
            if (now < nextScan) return;
            // Unscaled time keeps the sweep rate independent of slow motion: every 0.5 s in
            // battle, every 2 s otherwise.
            nextScan = now + (OverhaulManager.InBattle ? 0.5f : 2f);
            // A move of more than 0.01 empties both caches, so copies made from then on use the
            // new opacity and every renderer is checked again.
            if (Mathf.Abs(opacity - lastOpacity) > 0.01f)
            {
                lastOpacity = opacity;
                faded.Clear();
                seen.Clear();
            }

            try
            {
                if (seen.Count > 30000) seen.Clear();
                foreach (var r in UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>())
                {
                    // HashSet.Add returns false for an ID already present, so this both tests and
                    // marks the renderer.
                    if (r == null || !seen.Add(r.GetInstanceID())) continue;
                    Consider(r, false);
                }
            }
            catch (System.Exception e)
            {
                if (errors++ < 4) Plugin.Log.LogWarning("Smoke fade: " + e.Message);
            }
        }

        internal static void FadeFireChildren(GameObject root)
        {
            if (root == null || Cfg52.SmokeOpacity == null || Opacity >= 0.98f) return;
            try
            {
                // Includes inactive children; marking them seen keeps the sweep from reconsidering
                // them, and underFire lets dark particles fade without a fire word.
                var rs = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    if (rs[i] == null) continue;
                    seen.Add(rs[i].GetInstanceID());
                    Consider(rs[i], true);
                }
            }
            catch (System.Exception e)
            {
                if (errors++ < 4) Plugin.Log.LogWarning("Fire smoke fade: " + e.Message);
            }
        }

        private static void Consider(ParticleSystemRenderer r, bool underFire)
        {
            var m = r.sharedMaterial;
            // Skips this mod's own objects and materials, including copies named "CO_Faded_", so a
            // swapped renderer is never faded twice.
            if (m == null || m.name.StartsWith("CO_") || r.gameObject.name.StartsWith("CO_")
                || r.transform.root.name.StartsWith("CinematicOverhaul")) return;
            string names = Names(r.transform) + " " + m.name.ToLowerInvariant();
            // Words match as substrings, and a smoke word overrides a never word, so "smoke_flash"
            // still fades while "blood_spray" does not.
            if (Any(names, NeverWords) && !Any(names, SmokeWords)) return;
            if (IsAdditive(m)) return;
            bool smoke = Any(names, SmokeWords);
            if (!smoke)
            {
                if (!underFire && !Any(names, FireWords)) return;
                // A non-smoke particle fades only when dark and not already blended: colour (0.2,
                // 0.2, 0.2) has luminance 0.2 and fades, while an orange flame (1, 0.5, 0) has
                // 0.595 and is kept.
                if (Lum(ColorOf(m)) > 0.3f || IsBlended(m)) return;
            }
            var sub = Faded(m);
            if (sub != null) r.sharedMaterial = sub;
        }

        // the particle's own name plus its two ancestors, stopping at the unit root so a rig bone a few
        // hops up cannot decide
        private static string Names(Transform t)
        {
            string n = t.gameObject.name;
            var p = t.parent;
            for (int i = 0; i < 2 && p != null; p = p.parent, i++)
            {
                // A parent holding a Unit component ends the walk before its name is added.
                if (p.GetComponent<Landfall.TABS.Unit>() != null) break;
                n += " " + p.gameObject.name;
            }

            return n.ToLowerInvariant();
        }

        private static bool Any(string s, string[] words)
        {
            for (int i = 0; i < words.Length; i++) if (s.Contains(words[i])) return true;
            return false;
        }

        private static bool IsAdditive(Material m)
        {
            string sh = m.shader != null ? m.shader.name.ToLowerInvariant() : "";
            // Additive by shader name, or by blend factors: destination One with source One or
            // SrcAlpha.
            if (sh.Contains("additive") || (sh.Contains("add") && sh.Contains("particle"))) return true;
            if (m.HasProperty("_DstBlend") && m.HasProperty("_SrcBlend"))
            {
                int dst = m.GetInt("_DstBlend"), src = m.GetInt("_SrcBlend");
                if (dst == (int)UnityEngine.Rendering.BlendMode.One
                    && (src == (int)UnityEngine.Rendering.BlendMode.One
                        || src == (int)UnityEngine.Rendering.BlendMode.SrcAlpha)) return true;
            }

            return false;
        }

        private static bool IsBlended(Material m)
        {
            string sh = m.shader != null ? m.shader.name.ToLowerInvariant() : "";
            if (sh.Contains("alpha") || sh.Contains("blend") || sh.Contains("fade") || sh.Contains("transparent")) return true;
            // A queue of 2900 or above is treated as already transparent.
            return m.renderQueue >= 2900;
        }

        private static Color ColorOf(Material m)
        {
            if (m.HasProperty("_Color")) return m.GetColor("_Color");
            if (m.HasProperty("_BaseColor")) return m.GetColor("_BaseColor");
            if (m.HasProperty("_TintColor"))
            {
                var c = m.GetColor("_TintColor");
                // The tint is doubled here and halved again when Faded writes _TintColor, so the
                // value round-trips.
                return new Color(c.r * 2f, c.g * 2f, c.b * 2f, c.a * 2f);
            }

            return Color.white;
        }

        /// <summary>
        /// Luma weights 0.3, 0.59 and 0.11; white gives 1.
        /// </summary>
        private static float Lum(Color c) { return c.r * 0.3f + c.g * 0.59f + c.b * 0.11f; }

        private static Shader Blend
        {
            get
            {
                // The lookup runs only once; the first supported shader in list order wins, and a
                // null result is kept.
                if (!shaderLooked)
                {
                    shaderLooked = true;
                    var names = new string[]
                    {
                        "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended",
                        "Mobile/Particles/Alpha Blended", "Sprites/Default"
                    };
                    for (int i = 0; i < names.Length; i++)
                    {
                        var s = Shader.Find(names[i]);
                        if (s != null && s.isSupported) { blend = s; break; }
                    }

                    if (blend == null) Plugin.Log.LogWarning("Smoke fade: no blended particle shader; game smoke stays solid.");
                }
                return blend;
            }
        }

        // the smoke texture (or soot, under fire) rendered blend-alpha: the same dark puffs the game
        // draws, only see-through. A null stays cached so a material is not retried every sweep.
        private static Material Faded(Material src)
        {
            int key = src.GetInstanceID();
            Material m;
            if (faded.TryGetValue(key, out m)) return m;
            var shader = Blend;
            // A null is cached too, so a material is not retried on every sweep.
            if (shader == null) { faded[key] = null; return null; }
            float op = Opacity;
            var c = ColorOf(src);
            // Floors each channel so black soot is drawn as dark grey.
            c.r = Mathf.Max(c.r, 0.14f);
            c.g = Mathf.Max(c.g, 0.135f);
            c.b = Mathf.Max(c.b, 0.13f);
            // A source alpha near zero counts as 1. For example, source (0.05, 0.05, 0.05, 0.8) at
            // opacity 0.5 gives colour (0.14, 0.135, 0.13) and alpha 0.4, written to _TintColor as
            // (0.07, 0.0675, 0.065, 0.2).
            float a = (c.a <= 0.01f ? 1f : Mathf.Clamp01(c.a)) * op;
            m = new Material(shader);
            m.name = "CO_Faded_" + src.name;
            if (src.HasProperty("_MainTex") && src.mainTexture != null)
            {
                m.mainTexture = src.mainTexture;
                m.mainTextureScale = src.mainTextureScale;
                m.mainTextureOffset = src.mainTextureOffset;
            }
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, a * 0.5f));
            else if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(c.r, c.g, c.b, a));
            // The transparent queue makes the copy draw after opaque geometry.
            m.renderQueue = 3000;
            faded[key] = m;
            return m;
        }
    }
}
