/*
 * Lights battles with a pool of point lights owned by one component. The static Blast and Muzzle
 * reach that component through inst. Spawn gets a slot from Take: a free slot, a new one while
 * under the budget, or the currently least important slot if it ranks below the new light. Each
 * frame Update trims the pool to the budget, frees every slot outside battle, and rescans burning
 * units every quarter second. It then dims each slot by kind: timed flashes by age, fire lights by
 * a fade while they track their unit. Any exception sets failed, which stops all further work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Item 55. A weapon's flash, a blast that lights a battle, and fire you can see from 40 metres.
    public class FxLights : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static entry points do nothing while it is null.
        /// </summary>
        private static FxLights inst;
        /// <summary>
        /// Once set, Update and both static entry points return at once.
        /// </summary>
        private bool failed;

        private void Awake()
        {
            inst = this;
        }

        private static Camera Cam { get { return Cinematics.ActiveCamera; } }

        private enum Use { Free, Flash, Glow, Muzzle, Fire }

        private static readonly Color FlashColor = new Color(1f, 0.86f, 0.62f);
        private static readonly Color GlowColor = new Color(1f, 0.46f, 0.14f);
        private static readonly Color MuzzleColor = new Color(1f, 0.72f, 0.38f);
        private static readonly Color FireColor = new Color(1f, 0.5f, 0.17f);

        public static void Blast(Vector3 pos, float radius, float damage, bool gunpowder)
        {
            if (inst == null || inst.failed || !Cfg55.On(Cfg55.BlastLights)) return;
            // Blasts 140 m or more from the camera get no light; Near returns true when there is
            // no camera.
            if (!Near(pos, 140f)) return;

            // Example, a gunpowder blast of radius 5 and damage 300 with LightMul 1: the light
            // sits 1.05 up. The flash has intensity 7.5, range 22 and lasts 0.16 s. The glow has
            // 3.2, range 18 and lasts 1.15 s.
            float rad = Mathf.Clamp(radius, 1f, 14f);
            float glow = Mathf.Clamp(damage / 300f, 0.35f, 1.6f) * Cfg55.LightMul;
            Vector3 at = pos + Vector3.up * Mathf.Min(1.5f, 0.3f + rad * 0.15f);
            inst.Spawn(Use.Flash, at, FlashColor, (gunpowder ? 7.5f : 4.5f) * glow, rad * 3.2f + 6f, gunpowder ? 0.16f : 0.1f, null);
            if (gunpowder)
                inst.Spawn(Use.Glow, at + Vector3.up * 0.4f, GlowColor, 3.2f * glow, rad * 2.6f + 5f, 0.9f + 0.5f * Mathf.Clamp01(damage / 600f), null);
        }

        public static void Muzzle(Vector3 pos, float size)
        {
            if (inst == null || inst.failed || !Cfg55.On(Cfg55.MuzzleFlashes)) return;
            if (!Near(pos, 55f)) return;
            // At size 4, a muzzle light gets intensity 5.2 and range 13.5 and lasts 0.13 s.
            float s = Mathf.Clamp(size, 0.5f, 4f);
            inst.Spawn(Use.Muzzle, pos, MuzzleColor, 2.6f * Mathf.Sqrt(s) * Cfg55.LightMul, 3.5f + 2.5f * s, 0.05f + 0.02f * s, null);
        }

        private static bool Near(Vector3 p, float range)
        {
            Camera c = Cam;
            // Squared distances avoid a square root.
            return c == null || (c.transform.position - p).sqrMagnitude < range * range;
        }

        // ----- The pool -----

        private sealed class Slot
        {
            public Light light;
            public Use use;
            /// <summary>
            /// born is Time.time at spawn, life is in seconds, peak is the starting intensity, and
            /// seed offsets the Perlin noise per slot.
            /// </summary>
            public float born, life, peak, range, seed;
            public OverhaulUnit follow;
            /// <summary>
            /// Only fire slots use fade, from 0 (dark) to 1 (full).
            /// </summary>
            public float fade = 1f;
        }

        /// <summary>
        /// Grows one slot at a time up to LightBudget; slots and their lights are reused.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>(24);

        // Importance is how bright it was times how much is left of it. A flash a frame old is bigger than
        // a burning unit, so one that is about to end becomes the one to take.
        private void Spawn(Use use, Vector3 pos, Color color, float intensity, float range, float life, OverhaulUnit follow)
        {
            try
            {
                // A new light is ranked as if it had its whole life left.
                Slot s = Take(Importance(use, intensity, 1f));
                if (s == null) return;
                s.use = use; s.born = Time.time; s.life = Mathf.Max(0.02f, life); s.peak = intensity;
                s.range = range; s.seed = UnityEngine.Random.value * 100f; s.follow = follow; s.fade = 1f;
                Light l = s.light;
                l.transform.position = pos;
                l.color = color;
                l.range = range;
                l.intensity = intensity;
                // Flash and glow lights are forced to per-pixel; other kinds leave the choice to
                // Unity.
                l.renderMode = use == Use.Flash || use == Use.Glow ? LightRenderMode.ForcePixel : LightRenderMode.Auto;
                l.enabled = true;
            }
            catch (Exception e) { failed = true; Plugin.Log.LogWarning("Lights off: " + e.Message); }
        }

        private static float Importance(Use use, float intensity, float left)
        {
            float w;
            switch (use)
            {
                case Use.Flash: w = 4f; break;     // A blast pulls attention more than a fire.
                case Use.Glow: w = 2.5f; break;
                case Use.Fire: w = 1.5f; break;
                case Use.Muzzle: w = 1f; break;
                default: w = 0f; break;
            }
            // A fresh flash of 7.5 scores 30, while a full fire light of 1.9 scores 2.85; Free
            // slots score 0.
            return w * intensity * Mathf.Clamp01(left);
        }

        private Slot Take(float importance)
        {
            // A free slot is reused before anything else, whatever its importance.
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].use == Use.Free) return slots[i];
            if (slots.Count < Cfg55.LightBudget)
            {
                GameObject go = new GameObject("CO_FxLight" + slots.Count);
                go.transform.SetParent(transform, false);
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;            // Real-time shadows are the whole cost of a light.
                l.enabled = false;
                Slot ns = new Slot { light = l };
                slots.Add(ns);
                return ns;
            }

            // At the budget: the slot whose light would have mattered least is the one that goes.
            Slot worst = null;
            // Starting at the new light's importance means only a strictly less important slot is
            // replaced; otherwise null comes back and Spawn drops the new light.
            float worstImp = importance;
            float now = Time.time;
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                // A 7.5 flash halfway through its life scores 15, while a fire slot is weighed by
                // its current fade.
                float left = s.use == Use.Fire ? s.fade : 1f - (now - s.born) / s.life;
                float imp = Importance(s.use, s.peak, left);
                if (imp < worstImp) { worstImp = imp; worst = s; }
            }
            return worst;
        }

        /// <summary>
        /// The light is disabled but kept for reuse.
        /// </summary>
        private void Free(Slot s) { s.use = Use.Free; s.follow = null; if (s.light != null) s.light.enabled = false; }

        // ----- Item 55.A — the fire itself --------------------------------------------------

        private float nextFireScan;
        private readonly List<OverhaulUnit> burning = new List<OverhaulUnit>(16);

        // The nearest burning units within 40 metres of the camera, up to a third of the budget, get a fire light.
        private void ScanFires()
        {
            burning.Clear();
            Camera cam = Cam;
            if (Cfg55.On(Cfg55.FireLight) && cam != null)
            {
                Vector3 cp = cam.transform.position;
                List<OverhaulUnit> all = OverhaulUnit.All;
                for (int i = 0; i < all.Count; i++)
                {
                    OverhaulUnit u = all[i];
                    if (u == null || u.torso == null || !u.V5Burning) continue;
                    if ((u.torso.position - cp).sqrMagnitude >= 40f * 40f) continue;
                    burning.Add(u);
                }
                if (burning.Count > 1) burning.Sort((a, b) =>
                {
                    Vector3 da = a.torso.position - cp, db = b.torso.position - cp;
                    return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
                });
                // Keeps up to a third of the budget, at least one: a budget of 12 keeps the 4
                // nearest.
                int keep = Mathf.Min(burning.Count, Mathf.Max(1, Cfg55.LightBudget / 3));
                if (burning.Count > keep) burning.RemoveRange(keep, burning.Count - keep);
            }

            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                if (s.use != Use.Fire) continue;
                // A fire slot whose unit is no longer among the nearest loses its target, and
                // TickFire then fades it out.
                if (s.follow == null || !burning.Contains(s.follow)) s.follow = null;
            }
            for (int i = 0; i < burning.Count; i++)
            {
                OverhaulUnit u = burning[i];
                bool have = false;
                for (int j = 0; j < slots.Count; j++)
                    if (slots[j].use == Use.Fire && slots[j].follow == u) { have = true; break; }
                if (!have)
                {
                    // After the spawn, the new slot's fade is set to 0 so the light rises in
                    // rather than popping on. If Spawn got no slot, the search finds nothing.
                    Spawn(Use.Fire, u.torso.position, FireColor, 1.9f * Cfg55.LightMul, 4.5f * Mathf.Max(0.6f, u.Scale), 1f, u);
                    for (int j = 0; j < slots.Count; j++)
                        if (slots[j].use == Use.Fire && slots[j].follow == u) { slots[j].fade = 0f; break; }
                }
            }
        }

        private void TickFire(Slot s)
        {
            // Unscaled, so the fade keeps going when something slows time.
            float dt = Time.unscaledDeltaTime;
            bool alive = s.follow != null && s.follow.torso != null;
            // Fading in takes 0.4 s at 2.5 per second, and fading out about 0.63 s at 1.6 per
            // second.
            s.fade = Mathf.MoveTowards(s.fade, alive ? 1f : 0f, dt * (alive ? 2.5f : 1.6f));
            // A slot is freed only after its light has fully faded.
            if (!alive && s.fade <= 0.001f) { Free(s); return; }

            // It follows the unit's torso.
            if (alive) s.light.transform.position = s.follow.torso.position + Vector3.up * 0.45f * s.follow.Scale;

            float t = Time.time;
            // The two noise terms give a flicker of roughly 0.56 to 1.06.
            float flick = 0.62f + 0.38f * Mathf.PerlinNoise(s.seed, t * 9f) + 0.12f * (Mathf.PerlinNoise(t * 23f, s.seed) - 0.5f);
            s.light.intensity = s.peak * s.fade * flick;
            // The range wavers by about a tenth with the same flicker.
            s.light.range = s.range * (0.9f + 0.1f * flick);
        }

        // ----- Driving it ------------------------------------------------------------------

        private void Update()
        {
            if (failed) return;
            try
            {
                // Lowering the budget removes slots from the end.
                while (slots.Count > Cfg55.LightBudget)
                {
                    Slot last = slots[slots.Count - 1];
                    if (last.light != null) UnityEngine.Object.Destroy(last.light.gameObject);
                    slots.RemoveAt(slots.Count - 1);
                }

                // Outside battle, every active slot is freed and nothing else runs.
                if (!OverhaulManager.InBattle)
                {
                    for (int i = 0; i < slots.Count; i++) if (slots[i].use != Use.Free) Free(slots[i]);
                    return;
                }

                // Fire lights are rescanned every 0.25 unscaled seconds rather than every frame.
                if (Time.unscaledTime >= nextFireScan) { nextFireScan = Time.unscaledTime + 0.25f; ScanFires(); }

                float now = Time.time;
                for (int si = 0; si < slots.Count; si++)
                {
                    Slot s = slots[si];
                    if (s.use == Use.Free) continue;
                    // A slot whose light object has been destroyed is marked free.
                    if (s.light == null) { s.use = Use.Free; continue; }

                    if (s.use == Use.Fire) { TickFire(s); continue; }

                    // k is the fraction of the light's life used so far, on scaled time.
                    float k = (now - s.born) / s.life;
                    if (k >= 1f) { Free(s); continue; }
                    float bright;
                    switch (s.use)
                    {
                        // A flash falls off quadratically: halfway through its life it is at a
                        // quarter of its peak.
                        case Use.Flash: bright = (1f - k) * (1f - k); break;
                        case Use.Muzzle: bright = 1f - k; break;
                        // For a glow at k=0.1, brightness is 0.6 × 0.9^1.6 ≈ 0.51 before flicker.
                        // It peaks near k=1/6, where the swell term reaches 1.
                        default:
                            // A blast glow swells quickly, then fades with a flicker.
                            bright = Mathf.Clamp01(k * 6f) * Mathf.Pow(1f - k, 1.6f) * (0.82f + 0.18f * Mathf.PerlinNoise(s.seed, now * 14f));
                            break;
                    }
                    s.light.intensity = s.peak * bright;
                    // The glow drifts upward 0.8 units per second of scaled time.
                    if (s.use == Use.Glow) s.light.transform.position += Vector3.up * Time.deltaTime * 0.8f;
                }
            }
            catch (Exception e) { failed = true; Plugin.Log.LogWarning("Lights off: " + e.Message); }
        }
    }
}
