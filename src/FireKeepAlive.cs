using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Keeps a unit's fire effect burning while the damage status runs, lets it linger and die down after the
    /// status ends, and burns it down over a given time on a corpse. Particle emission, lights and audio are scaled
    /// against snapshots taken when the effect is first seen, and restored when the fire is stopped.
    /// </summary>
    internal static class FireKeepAlive
    {
        private sealed class Fx
        {
            public DamageOverTimeEffect d;
            public GameObject go;
            public ParticleSystem[] ps;
            public float[] rate, dist;
            public bool[] loop;
            public float lingerStart = -1f, lingerEnd, nextTouch, nextHold;
            public Light[] lights;
            public float[] lightI;
            public AudioSource[] audio;
            public float[] audioV;
            public bool corpse, faded;
        }

        /// <summary>
        /// Keyed by the effect's instance id. An entry whose GameObject has been destroyed is
        /// rebuilt on lookup or pruned by Tick.
        /// </summary>
        private static readonly Dictionary<int, Fx> map = new Dictionary<int, Fx>();
        private static readonly List<Fx> lingering = new List<Fx>();
        private static readonly List<int> dead = new List<int>();
        private static float nextSweep;

        private static bool On => Cfg5.On && Cfg52.KeepUnitFireAlive != null && Cfg52.KeepUnitFireAlive.Value;
        private static float Linger => Cfg52.UnitFireLinger == null
            ? 0f : Mathf.Clamp(Cfg52.UnitFireLinger.Value, 0f, 60f);

        /// <summary>Drops every tracked fire.</summary>
        internal static void Clear() { map.Clear(); lingering.Clear(); }

        private static Fx Get(DamageOverTimeEffect d)
        {
            if (d == null) return null;
            int id = d.GetInstanceID();
            Fx fx;
            if (map.TryGetValue(id, out fx))
            {
                // A destroyed effect's id may still be present; a fresh record replaces it.
                if (fx.go != null) return fx;
                map.Remove(id);
            }
            fx = new Fx { d = d, go = d.gameObject };
            var act = new List<ParticleSystem>(8);
            foreach (var p in d.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p == null) continue;
                var em = p.emission;
                if (!em.enabled) continue;
                // Only emitters that actually emit are kept. Their baselines are snapshotted once,
                // so later scaling always multiplies the original rates.
                if (em.rateOverTimeMultiplier > 0.01f || em.rateOverDistanceMultiplier > 0.01f) act.Add(p);
            }
            fx.ps = act.ToArray();
            fx.rate = new float[fx.ps.Length];
            fx.dist = new float[fx.ps.Length];
            fx.loop = new bool[fx.ps.Length];
            for (int i = 0; i < fx.ps.Length; i++)
            {
                var em = fx.ps[i].emission;
                fx.rate[i] = em.rateOverTimeMultiplier;
                fx.dist[i] = em.rateOverDistanceMultiplier;
                fx.loop[i] = fx.ps[i].main.loop;
            }
            // If the map grows past 600 entries, everything is dropped, including fires that are
            // still lingering.
            if (map.Count > 600) { map.Clear(); lingering.Clear(); }   // belt and braces across long sessions
            map[id] = fx;
            return fx;
        }

        /// <summary>The damage status is running: keep the fire at full strength and hold off its removal.</summary>
        internal static void Burning(DamageOverTimeEffect d, float burnLeft)
        {
            if (!On) return;
            try
            {
                var fx = Get(d);
                if (fx == null || fx.corpse) return;
                // A new burn during linger cancels the fade and restores full strength.
                if (fx.lingerStart >= 0f) { fx.lingerStart = -1f; lingering.Remove(fx); }   // a fresh burn arrived
                SetStrength(fx, 1f, true);
                // The removal hold is refreshed at most once a second.
                if (Time.time >= fx.nextHold)
                {
                    fx.nextHold = Time.time + 1f;
                    // The timer is pushed past the remaining burn plus the linger, plus 2.5 s of
                    // slack, so the object outlives the fade.
                    HoldRemoval(fx.go, burnLeft + Linger + 2.5f);
                }
            }
            catch (Exception e) { V5Hooks.Report("fire keep-alive", e); }
        }

        /// <summary>Damage source removed on a living unit — the fire still runs out its linger.</summary>
        internal static void BurnEnded(DamageOverTimeEffect d)
        {
            if (!On || d == null) return;
            try
            {
                var fx = Get(d);
                if (fx == null || fx.lingerStart >= 0f || fx.corpse) return;
                float lg = Linger;
                // A linger under 0.1 s means no lingering, so the fire stops at once.
                if (lg < 0.1f) { Stop(fx); return; }
                fx.lingerStart = Time.time;
                // A random ±20% on the duration keeps several fires from going out together.
                fx.lingerEnd = Time.time + lg * UnityEngine.Random.Range(0.8f, 1.2f);
                lingering.Add(fx);
                // The removal hold of 1.25 × linger + 1.5 s covers the longest random linger (1.2
                // ×).
                HoldRemoval(fx.go, lg * 1.25f + 1.5f);
            }
            catch (Exception e) { V5Hooks.Report("fire linger", e); }
        }

        /// <summary>Death allowance: the unit's remaining time is the burn-down width.</summary>
        internal static void BurnDownCorpse(DamageOverTimeEffect d, float seconds)
        {
            // Unlike the other entry points, this ignores the On switch, so corpse fires always
            // burn down.
            if (d == null) return;
            try
            {
                var fx = Get(d);
                if (fx == null) return;
                fx.corpse = true;
                if (seconds < 0.1f) { lingering.Remove(fx); fx.lingerStart = -1f; Stop(fx); return; }
                // A linger that would already end within the window is left unchanged.
                if (fx.lingerStart >= 0f && fx.lingerEnd <= Time.time + seconds) return;
                float k = 1f;                                            // re-fit the remaining fuel to this window
                if (fx.lingerStart >= 0f)
                    k = Mathf.Clamp01(1f - Mathf.Clamp01((Time.time - fx.lingerStart) /
                                                         Mathf.Max(0.1f, fx.lingerEnd - fx.lingerStart)));
                // The start is backdated so the current fuel k is kept. Example: with k = 0.5 and
                // 4 s, the start is 2 s ago and the end is 2 s ahead.
                fx.lingerStart = Time.time - (1f - k) * seconds;
                fx.lingerEnd = fx.lingerStart + seconds;
                if (!lingering.Contains(fx)) lingering.Add(fx);
            }
            catch (Exception e) { V5Hooks.Report("fire corpse", e); }
        }

        /// <summary>Shut a tracked fire down now.</summary>
        internal static void Douse(DamageOverTimeEffect d)
        {
            if (d == null) return;
            try
            {
                Fx fx;
                if (map.TryGetValue(d.GetInstanceID(), out fx)) { lingering.Remove(fx); fx.lingerStart = -1f; Stop(fx); }
            }
            catch (Exception e) { V5Hooks.Report("fire douse", e); }
        }

        internal static void Tick()
        {
            float now = Time.time;
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = lingering.Count - 1; i >= 0; i--)
            {
                var fx = lingering[i];
                if (fx == null || fx.go == null) { lingering.RemoveAt(i); continue; }
                if (now < fx.nextTouch) continue;                       // update throttle
                fx.nextTouch = now + 0.15f;
                // k is the remaining fuel fraction, from 1 down to 0 over the linger window.
                float k = 1f - Mathf.Clamp01((now - fx.lingerStart) / Mathf.Max(0.1f, fx.lingerEnd - fx.lingerStart));
                // Living-unit fires stop when the option is turned off; corpse fires still finish
                // their burn-down.
                if (k <= 0.02f || (!On && !fx.corpse))                  // burned out, or the option was switched off
                {
                    Stop(fx);
                    fx.lingerStart = -1f;
                    lingering.RemoveAt(i);
                    continue;
                }
                // quadratic fuel decay with per-unit flicker while it lasts (deterministic in the instance id)
                float strength = fx.corpse ? k * k
                    : k * k * (0.75f + 0.5f * Mathf.PerlinNoise(now * 1.7f, fx.go.GetInstanceID() * 0.013f));
                SetStrength(fx, strength, !fx.corpse || On);
            }
            if (now >= nextSweep)                                       // prune destroyed objects' entries
            {
                nextSweep = now + 10f;
                dead.Clear();
                foreach (var kv in map) if (kv.Value == null || kv.Value.go == null) dead.Add(kv.Key);
                for (int i = 0; i < dead.Count; i++) map.Remove(dead[i]);
                dead.Clear();
            }
        }

        /// <summary>k: 1 = as the effect presents (emission at baseline); 0 = nothing on screen.</summary>
        private static void SetStrength(Fx fx, float k, bool keepGoing)
        {
            for (int i = 0; i < fx.ps.Length; i++)
            {
                var p = fx.ps[i];
                if (p == null || !p.gameObject.activeInHierarchy) continue;
                var m = p.main;
                // Loop is forced on while burning; Stop restores the snapshotted value.
                if (keepGoing && !m.loop) m.loop = true;                // keep one-shot emitters running
                var em = p.emission;
                em.rateOverTimeMultiplier = fx.rate[i] * k;
                em.rateOverDistanceMultiplier = fx.dist[i] * k;
                if (keepGoing && !p.isEmitting) p.Play(false);          // it may have self-stopped
            }
            Fade(fx, k);
        }

        /// <summary>Lights and audio scale against their own snapshots.</summary>
        private static void Fade(Fx fx, float k)
        {
            // At full strength, lights and audio are left alone until a fade has started, so their
            // values are not snapshotted too early.
            if (k >= 0.999f && !fx.faded) return;
            fx.faded = k < 0.999f;                                      // only touch lights and audio once a fade has begun
            // Lights and audio are snapshotted at the first fade, while still at their presented
            // values.
            if (fx.lights == null && fx.go != null)
            {
                fx.lights = fx.go.GetComponentsInChildren<Light>(true);
                fx.lightI = new float[fx.lights.Length];
                for (int i = 0; i < fx.lights.Length; i++)
                    fx.lightI[i] = fx.lights[i] != null ? fx.lights[i].intensity : 0f;
                fx.audio = fx.go.GetComponentsInChildren<AudioSource>(true);
                fx.audioV = new float[fx.audio.Length];
                for (int i = 0; i < fx.audio.Length; i++)
                    fx.audioV[i] = fx.audio[i] != null ? fx.audio[i].volume : 0f;
            }
            if (fx.lights != null)
                for (int i = 0; i < fx.lights.Length; i++)
                {
                    var l = fx.lights[i];
                    if (l != null) { l.intensity = fx.lightI[i] * k; l.enabled = k > 0.01f; }
                }
            if (fx.audio != null)
                for (int i = 0; i < fx.audio.Length; i++)
                {
                    var a = fx.audio[i];
                    if (a != null) a.volume = fx.audioV[i] * Mathf.Clamp01(k);
                }
        }

        /// <summary>All emission off, loops restored; corpses also stop every other active emitter.</summary>
        private static void Stop(Fx fx)
        {
            for (int i = 0; i < fx.ps.Length; i++)
            {
                var p = fx.ps[i];
                if (p == null) continue;
                var m = p.main;
                m.loop = fx.loop[i];
                var em = p.emission;
                // Emission rates go back to baseline because the particle systems may be reused
                // after this fire ends.
                em.rateOverTimeMultiplier = fx.rate[i];
                em.rateOverDistanceMultiplier = fx.dist[i];
                if (p.isEmitting) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            Fade(fx, 0f);
            if (fx.corpse && fx.go != null)
                foreach (var p in fx.go.GetComponentsInChildren<ParticleSystem>())
                    if (p != null && p.isEmitting) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>Only ever extend the removal counter, never shorten it.</summary>
        private static void HoldRemoval(GameObject go, float seconds)
        {
            if (go == null || V52Hooks.RemoveCounter == null) return;
            foreach (var r in go.GetComponentsInChildren<RemoveAfterSeconds>(false))
                if (r != null && V52Hooks.RemoveCounter.Invoke(r) < seconds)
                    V52Hooks.RemoveCounter.Invoke(r) = seconds;
        }
    }
}
