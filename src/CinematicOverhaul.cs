/*
 * Draws first-person blood on screen and muffles the audio. Static entry points (GoreNear,
 * SpurtNear, LensSplat, HitFrom, Muffle) write into the single ScreenFX instance that Awake
 * registers. They do nothing until that instance exists and the config switches and battle state
 * allow it. Update decays the hit strengths and muffle, slides lens drops and retunes a low-pass
 * filter on the current audio listener. OnGUI then paints edge vignettes and drops on repaint
 * events, using textures built lazily on first use.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Harmony field references that read and write private fields of game types by field name.
    /// </summary>
    internal static class Ref
    {
        // The health handler's data reference; falls back to the handler's
        // own DataHandler component when the field is empty.
        public static readonly AccessTools.FieldRef<HealthHandler, DataHandler> HealthDataRef =
            AccessTools.FieldRefAccess<HealthHandler, DataHandler>("data");

        public static DataHandler HealthData(HealthHandler h)
        {
            var d = HealthDataRef(h);
            if (d == null) d = h.GetComponent<DataHandler>();
            return d;
        }
        public static readonly AccessTools.FieldRef<UnitAPI, DataHandler> ApiData =
            AccessTools.FieldRefAccess<UnitAPI, DataHandler>("m_unitData");
        public static readonly AccessTools.FieldRef<UnitAPI, GeneralInput> ApiInput =
            AccessTools.FieldRefAccess<UnitAPI, GeneralInput>("m_input");
        public static readonly AccessTools.FieldRef<UnitAPI, Unit> ApiUnit =
            AccessTools.FieldRefAccess<UnitAPI, Unit>("m_unit");
        public static readonly AccessTools.FieldRef<DataHandler, float> DontMoveFor =
            AccessTools.FieldRefAccess<DataHandler, float>("dontMoveFor");
    }

    // First-person blood on the camera: lens drops and hit-side edge
    // vignettes drawn from OnGUI, plus a muffle low-pass on the live audio
    // listener.
    public class ScreenFX : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake; every static entry point checks it, directly or through Active or
        /// LensActive.
        /// </summary>
        private static ScreenFX inst;
        /// <summary>
        /// Live lens drops, capped at 14 by LensSplat and pruned in Update when they expire or the
        /// lens turns off.
        /// </summary>
        private readonly List<Drop> drops = new List<Drop>();
        private Texture2D[] dropTex;
        private Texture2D streak;
        // Cavity-mask edges: white feathered toward one side, used as an
        // alpha mask and tinted dark red per grazing side.
        private Texture2D edgeL, edgeR, edgeT, edgeB;
        /// <summary>
        /// Per-side vignette strengths, raised to the strongest recent hit and decayed by 1.8 per
        /// second, so a hit of 1 fades in about 0.56 s.
        /// </summary>
        private float hitL, hitR, hitT, hitB;
        /// <summary>
        /// Muffle amount from 0 to 1; it decays by 0.3 per second, so full muffle clears in about
        /// 3.3 s.
        /// </summary>
        private float muffle;
        private AudioLowPassFilter lpf;
        private AudioListener listener;
        private float nextListenerSearch;
        /// <summary>
        /// Set after texture creation throws, so Ready stops retrying and the effects stay off.
        /// </summary>
        private bool failed;

        /// <summary>
        /// Gates the edge vignettes and hit input: first-person mode with effects on, a
        /// first-person unit and a running battle.
        /// </summary>
        private static bool Active
        {
            get { return inst != null && Cfg.FirstPersonFX.Value && Cfg.FirstPerson.Value
                        && Cinematics.FPUnit != null && OverhaulManager.InBattle; }
        }

        private void Awake() { inst = this; }

        private bool Ready()
        {
            if (dropTex != null) return true;
            if (failed) return false;
            try
            {
                dropTex = new Texture2D[] { Tex.Splat(401, true), Tex.Splat(433, false), Tex.Splat(467, true), Tex.Dots(491) };
                streak = Tex.DripRun(503);
                edgeL = Edge(true, false); edgeR = Edge(true, true);
                edgeT = Edge(false, false); edgeB = Edge(false, true);
                return true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Screen effects: " + e.Message);
                return false;
            }
        }

        // White strip whose alpha falls off cubically along its length;
        // tinted when drawn.
        private static Texture2D Edge(bool horizontal, bool flip)
        {
            // With n = 64, pixel 0 has alpha 1, pixel 32 has along near 0.49 and alpha near 0.12,
            // and pixel 63 has alpha 0; flip reverses which end is opaque.
            int n = 64;
            var t = new Texture2D(horizontal ? n : 1, horizontal ? 1 : n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int i = 0; i < n; i++)
            {
                float along = 1f - i / (float)(n - 1);
                if (flip) along = 1f - along;
                float a = along * along * along;
                var c = new Color(1f, 1f, 1f, a);
                if (horizontal) t.SetPixel(i, 0, c);
                else t.SetPixel(0, i, c);
            }
            t.Apply(); return t;
        }

        // Lens drops show in first person, or during director shots when
        // that option is on.
        private static bool LensActive
        {
            get
            {
                if (inst == null || !OverhaulManager.InBattle) return false;
                return Active || (Cinematics.Directing && Cfg55.On(Cfg55.DirectorLensBlood));
            }
        }

        public static void ClearLens()
        {
            // Drops are kept while in first person; only lens blood from other views is wiped.
            if (inst != null && !Active) inst.drops.Clear();
        }

        // Gore close to the camera splats the lens; nearer and stronger
        // gore lands more drops.
        public static void GoreNear(Vector3 point, Vector3 dir, float power)
        {
            // Returns while Active, so this path only feeds director-shot lens blood. Example:
            // power 1 gives radius 3.0, and at distance 0.6 closeness is 0.8, so count = round(2 +
            // 5 × 0.8 × 1) = 6 and intensity = 0.9.
            if (!LensActive || Active || !Cfg.LensBlood.Value) return;
            var cam = Cinematics.ActiveCamera;
            if (cam == null) return;
            float dist = Vector3.Distance(cam.transform.position, point);
            float radius = 2.2f + Mathf.Clamp(power, 0f, 3f) * 0.8f;
            if (dist >= radius) return;
            LensSplat(Mathf.RoundToInt(2 + 5 * (1 - dist / radius) * Mathf.Clamp(power, 0.5f, 2f)),
                      Mathf.Clamp01(0.5f + 0.5f * (1 - dist / radius)));
        }

        public static void LensSplat(int count, float intensity)
        {
            if (!LensActive || !Cfg.LensBlood.Value || !inst.Ready()) return;
            for (int i = 0; i < count; i++)
            {
                // Extra drops beyond the cap of 14 are discarded, not swapped for old ones.
                if (inst.drops.Count >= 14) break;
                Vector2 p = new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
                // Most rolls are pushed into a band along one edge.
                if (UnityEngine.Random.value < 0.75f)
                {
                    // Half of the edge rolls land in a left or right column and half in a top or
                    // bottom row; the other coordinate stays uniform.
                    if (UnityEngine.Random.value < 0.5f)
                        p.x = UnityEngine.Random.value < 0.5f
                            ? UnityEngine.Random.Range(0.02f, 0.22f) : UnityEngine.Random.Range(0.78f, 0.98f);
                    else
                        p.y = UnityEngine.Random.value < 0.5f
                            ? UnityEngine.Random.Range(0.02f, 0.25f) : UnityEngine.Random.Range(0.7f, 0.95f);
                }
                // Size scales 0.7 to 1.3 times with intensity; 60 percent of drops get a run speed
                // and later slide; tex picks one of four textures.
                inst.drops.Add(new Drop
                {
                    pos = p,
                    size = UnityEngine.Random.Range(0.04f, 0.11f) * Mathf.Lerp(0.7f, 1.3f, intensity),
                    born = Time.unscaledTime,
                    life = UnityEngine.Random.Range(3.5f, 6.5f),
                    vy = 0f,
                    run = UnityEngine.Random.value < 0.6f ? UnityEngine.Random.Range(0.02f, 0.06f) : 0f,
                    alpha = UnityEngine.Random.Range(0.55f, 0.85f) * Mathf.Lerp(0.7f, 1f, intensity),
                    angle = UnityEngine.Random.Range(0f, 360f),
                    tex = UnityEngine.Random.Range(0, 4)
                });
            }
        }

        // Arterial spray pointed at the camera splats the lens; closer is
        // heavier.
        public static void SpurtNear(Vector3 point, Vector3 dir, float frac)
        {
            if (!LensActive || !Cfg.LensBlood.Value) return;
            var cam = Cinematics.ActiveCamera;
            if (cam == null) return;
            // Radius is tighter in first person (1.8) than in director shots (2.6).
            float radius = Active ? 1.8f : 2.6f;
            Vector3 toCam = cam.transform.position - point;
            float dist = toCam.magnitude;
            if (dist > radius || dist < 0.01f) return;
            if (Vector3.Dot(dir.normalized, toCam / dist) < 0.25f) return; // not pointed at us
            // Example in first person: frac 0.5 at distance 0.8 gives count = round(1 + 0.5 × 4 ×
            // 1.0) = 3 and intensity 0.8.
            LensSplat(Mathf.RoundToInt(1 + frac * 4 * (radius - dist)), Mathf.Clamp01(frac + 0.3f));
        }

        // Direction is unit-local; each edge keeps the strongest recent hit
        // from its side.
        public static void HitFrom(Vector3 dirLocal, float k)
        {
            if (!Active) return;
            // Negating the hit direction gives the side it came from. Example: k = 1 from (0, 0,
            // -1) sets hitB to 1 and hitL and hitR to 0.5, while positive z or y fills the top
            // edge at 80 percent.
            Vector3 from = -dirLocal;
            if (from.x < -0.3f) inst.hitL = Mathf.Max(inst.hitL, k);
            if (from.x > 0.3f) inst.hitR = Mathf.Max(inst.hitR, k);
            if (from.z > 0.3f || from.y > 0.3f) inst.hitT = Mathf.Max(inst.hitT, k * 0.8f);
            if (from.z < -0.3f)
            {
                inst.hitB = Mathf.Max(inst.hitB, k);
                inst.hitL = Mathf.Max(inst.hitL, k * 0.5f);
                inst.hitR = Mathf.Max(inst.hitR, k * 0.5f);
            }
        }

        public static void Muffle(float k)
        {
            // Takes the larger value, so overlapping calls never weaken an ongoing muffle.
            if (inst == null || !Cfg.FirstPersonFX.Value) return;
            inst.muffle = Mathf.Max(inst.muffle, Mathf.Clamp01(k));
        }

        // Same as Muffle, without the FirstPersonFX switch.
        public static void MuffleRaw(float k)
        {
            if (inst != null) inst.muffle = Mathf.Max(inst.muffle, Mathf.Clamp01(k));
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            hitL = Mathf.MoveTowards(hitL, 0f, dt * 1.8f);
            hitR = Mathf.MoveTowards(hitR, 0f, dt * 1.8f);
            hitT = Mathf.MoveTowards(hitT, 0f, dt * 1.8f);
            hitB = Mathf.MoveTowards(hitB, 0f, dt * 1.8f);
            float now = Time.unscaledTime;
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var d = drops[i];
                if (now - d.born > d.life || !LensActive) { drops.RemoveAt(i); continue; }
                // Running drops wait 0.4 s, then speed up toward run at 0.05 per second while run
                // decays. They wobble sideways with angle as phase, and y grows downward in the
                // top-left viewport.
                if (d.run > 0f && now - d.born > 0.4f)
                {
                    d.vy = Mathf.MoveTowards(d.vy, d.run, dt * 0.05f);
                    d.pos.y += d.vy * dt;
                    d.pos.x += Mathf.Sin((now - d.born) * 3f + d.angle) * 0.002f * dt * 60f * d.vy;
                    d.run *= 1f - dt * 0.25f;
                }
            }
            UpdateMuffle(dt);
        }

        private void UpdateMuffle(float dt)
        {
            muffle = Mathf.MoveTowards(muffle, 0f, dt * 0.3f);
            // With no muffle and no filter yet, skips the listener search, so no filter is added
            // before a muffle is asked for.
            if (muffle <= 0.001f && lpf == null) return;
            try
            {
                // A listener that went inactive drops its filter before the
                // references are cleared.
                if (listener != null && !listener.isActiveAndEnabled)
                {
                    if (lpf != null) lpf.enabled = false;
                    listener = null; lpf = null; nextListenerSearch = 0f;
                }
                if (listener == null && Time.unscaledTime >= nextListenerSearch)
                {
                    nextListenerSearch = Time.unscaledTime + 2f;
                    listener = Sfx.LiveListener();
                    if (listener != null)
                    {
                        lpf = listener.GetComponent<AudioLowPassFilter>();
                        if (lpf == null) lpf = listener.gameObject.AddComponent<AudioLowPassFilter>();
                    }
                }
                if (lpf != null)
                {
                    // Squaring keeps low values gentle: muffle 0.5 gives c = 0.25 and a cutoff of
                    // 16675 Hz, while full muffle gives 700 Hz.
                    float c = muffle * muffle;
                    lpf.cutoffFrequency = Mathf.Lerp(22000f, 700f, c);
                    // The filter is disabled at zero muffle but kept for reuse.
                    lpf.enabled = muffle > 0.001f;
                }
            }
            catch (Exception e) { muffle = 0f; lpf = null; Plugin.Log.LogWarning("Muffle: " + e.Message); }
        }

        private void OnGUI()
        {
            // OnGUI runs for several event types per frame; drawing happens on Repaint only.
            if (!LensActive || Event.current == null
                || Event.current.type != EventType.Repaint || !Ready()) return;

            GUI.depth = -900;
            bool fresh = Active;
            float w = Screen.width, h = Screen.height;
            var prev = GUI.color;
            Color blood = BloodPalette.Fresh;

            // Cavity-mask edges first: these read as occlusion in the scene,
            // not HUD. Player eyes only.
            float ew = w * 0.22f, eh = h * 0.22f;
            if (fresh && hitL > 0.01f)
            { GUI.color = new Color(0.55f, 0.02f, 0.02f, hitL * 0.55f); GUI.DrawTexture(new Rect(0, 0, ew, h), edgeL); }
            if (fresh && hitR > 0.01f)
            { GUI.color = new Color(0.55f, 0.02f, 0.02f, hitR * 0.55f); GUI.DrawTexture(new Rect(w - ew, 0, ew, h), edgeR); }
            if (fresh && hitT > 0.01f)
            { GUI.color = new Color(0.55f, 0.02f, 0.02f, hitT * 0.45f); GUI.DrawTexture(new Rect(0, 0, w, eh), edgeB); }
            if (fresh && hitB > 0.01f)
            { GUI.color = new Color(0.55f, 0.02f, 0.02f, hitB * 0.5f); GUI.DrawTexture(new Rect(0, h - eh, w, eh), edgeT); }

            float now = Time.unscaledTime;
            // Sizing by the smaller screen side keeps drops square on wide screens.
            float sh = Mathf.Min(w, h);
            for (int i = 0; i < drops.Count; i++)
            {
                var d = drops[i];
                float age = now - d.born;
                // Soft blot-in rather than a hard pop; fades out over the
                // last 1.5 s of its life.
                float pop = Mathf.Clamp01(age / 0.08f);
                // Example: with a life of 5 s at age 4 s, fade is 0.67; pop ramps alpha up over
                // the first 0.08 s.
                float fade = Mathf.Clamp01((d.life - age) / 1.5f);
                float a = d.alpha * pop * fade;
                if (a <= 0.01f) continue;
                float s = d.size * sh;
                float t = Mathf.Clamp01(age / d.life);
                // Red starts at 1.6 times the palette value and eases to 0.9 times by end of life.
                var c = new Color(blood.r * Mathf.Lerp(1.6f, 0.9f, t), blood.g, blood.b, a);
                GUI.color = c;
                float px = d.pos.x * w, py = d.pos.y * h;
                GUI.DrawTexture(new Rect(px - s * 0.5f, py - s * 0.5f, s, s), dropTex[d.tex]);
                if (d.vy > 0.001f && streak != null)
                {
                    // The streak extends upward by (age − 0.4) × vy, capped at 35 percent of
                    // screen height, and is skipped while under 2 pixels.
                    float len = Mathf.Min(0.35f, (age - 0.4f) * d.vy) * h;
                    if (len > 2f)
                    {
                        GUI.color = new Color(c.r, c.g, c.b, a * 0.8f);
                        GUI.DrawTexture(new Rect(px - s * 0.15f, py - len, s * 0.3f, len), streak);
                    }
                }
            }
            GUI.color = prev;
        }

        private class Drop
        {
            public Vector2 pos;   // viewport 0..1, top-left; drift is screen-space
            public float size;    // fraction of screen min dimension
            public float born, life;
            /// <summary>
            /// vy is the current slide speed in viewport units per second, and run is its target,
            /// which is zero for drops that never slide.
            /// </summary>
            public float vy, run;
            public float alpha;
            /// <summary>
            /// Phase of the sideways wobble in Update; drops are drawn unrotated.
            /// </summary>
            public float angle;
            public int tex;
        }
    }
}
