/*
 * Draws script-driven water effects: splash droplets and rings, rising bubbles, and blood that
 * settles on the surface, hangs just under it and drifts with the stream. The public static entry
 * points check config, a per-frame budget and visibility before calling Get, which creates the
 * hidden host object and its seven particle systems on first use. Particles only appear through
 * EmitParams. AddInflow adds blood sources to a shared static list, and Update drains that list
 * into BloodCloud calls. Every 0.1 s Update also reapplies render queues and runs Flow, which
 * rewrites the live blood particles against the water helpers. If building ever throws, Get
 * returns null from then on, so the effect calls return without emitting.
 */
using UnityEngine;
using System.Collections.Generic;

namespace CinematicOverhaul
{
    // Water feedback: splash drops and rings, rising bubbles, and blood spreading on and under
    // the surface. All particles are emitted and moved from script.
    internal class WaterFX : MonoBehaviour
    {
        /// <summary>
        /// A blood source. p is its surface point, away is a flat unit direction or zero, amount is
        /// the blood left, until is its expiry time and next is its next emission time. It is a
        /// class, so the changes Update makes through a list element are kept.
        /// </summary>
        class Inflow { public Vector3 p, away; public float amount, until, next; }
        /// <summary>
        /// The single host instance, created lazily by Get.
        /// </summary>
        private static WaterFX inst;
        /// <summary>
        /// Latches after a failed build, so Get does not try to rebuild on every call.
        /// </summary>
        private static bool failed;
        // blood sources that keep feeding clouds for a while, drifting away from the body
        private static readonly List<Inflow> inflows = new List<Inflow>();

        private ParticleSystem drops;   // splash droplets, stretched along their velocity
        private ParticleSystem rings;   // expanding splash circles
        private ParticleSystem core, wisps, tint, inside, bubbles;
        /// <summary>
        /// These size curves are also given to Flow, so it can work out a particle's current drawn
        /// size from the same curve the renderer uses.
        /// </summary>
        private AnimationCurve coreCurve, wispCurve, tintCurve, insideCurve;
        /// <summary>
        /// Reused for GetParticles. Flow grows it when a system holds more particles than it fits,
        /// and it never shrinks.
        /// </summary>
        private ParticleSystem.Particle[] buf = new ParticleSystem.Particle[1024];
        /// <summary>
        /// The time of the next 10 Hz flow pass.
        /// </summary>
        private float nextFlow;
        /// <summary>
        /// Counts flow passes and staggers the shoreline size checks in Flow across particles.
        /// </summary>
        private int flowTick;

        /// <summary>
        /// True only while water effects are enabled and a battle is running. A missing config
        /// entry counts as off.
        /// </summary>
        private static bool On => Cfg.WaterEffects != null && Cfg.WaterEffects.Value &&
                                  OverhaulManager.InBattle;
        /// <summary>
        /// Blood opacity multiplier: 1 when the config entry is missing, otherwise clamped to 0–3.
        /// BloodCloud emits nothing at 0.
        /// </summary>
        private static float Strength =>
            Cfg.WaterBloodAmount == null ? 1f : Mathf.Clamp(Cfg.WaterBloodAmount.Value, 0f, 3f);

        /// <summary>
        /// Returns the host, building it the first time it is needed.
        /// </summary>
        private static WaterFX Get()
        {
            if (inst != null) return inst;
            if (failed) return null;
            try
            {
                var go = new GameObject("CinematicOverhaul.WaterFX");
                // Keeps the host and its child particle systems alive across scene loads.
                DontDestroyOnLoad(go);
                inst = go.AddComponent<WaterFX>();
                inst.Build();
            }
            catch (System.Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Water effects unavailable: " + e.Message);
                // If the component was added but Build threw, the half-built object is destroyed
                // so no broken instance is left.
                if (inst != null) Destroy(inst.gameObject);
                inst = null;
            }
            return inst;
        }

        private static int frame = -1, splashes, clouds;
        /// <summary>
        /// The first call in each new frame resets both counters. Clouds get 20 slots per frame and
        /// splashes get 10. Because of the post-increment, the 11th splash request sees 10 and is
        /// refused. Bubbles draws on the cloud slots and its ring on the splash slots.
        /// </summary>
        private static bool Budget(bool cloud)
        {
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                splashes = 0;
                clouds = 0;
            }
            return cloud ? clouds++ < 20 : splashes++ < 10;
        }

        // Latest hit positions; blood decals near one are the hit's, not ground or water.
        private struct Recent { public Vector3 p; public float t; }
        /// <summary>
        /// A ring buffer of the last 64 hit positions, with the oldest overwritten. Entries with t
        /// at or below 0 count as empty.
        /// </summary>
        private static readonly Recent[] hitsNear = new Recent[64];
        private static int hitCursor;
        // Recent blood clouds, used to thin out repeats at the same spot.
        private static readonly Recent[] recent = new Recent[32];
        private static int recentCursor;
        /// <summary>
        /// Stores a hit, then advances the cursor and wraps it.
        /// </summary>
        public static void NoteHit(Vector3 p)
        {
            hitsNear[hitCursor].p = p;
            hitsNear[hitCursor++].t = Time.time;
            hitCursor %= hitsNear.Length;
        }
        /// <summary>
        /// Scans all 64 slots. The vertical gap is halved before the distance test, so the reach
        /// upward is twice the range. With range 2.5, a hit 4 m directly above still matches,
        /// because 0.5 × 4 = 2 &lt; 2.5.
        /// </summary>
        public static bool FreshHitNear(Vector3 p, float seconds = 10f, float range = 2.5f)
        {
            var now = Time.time;
            var r2 = range * range;
            for (var i = 0; i < hitsNear.Length; i++)
            {
                if (hitsNear[i].t > 0 && now - hitsNear[i].t < seconds)
                {
                    var d = hitsNear[i].p - p;
                    d.y *= 0.5f;
                    if (d.sqrMagnitude < r2) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries the shader names in order and returns the first one found and supported. Null
        /// makes Build throw, which Get turns into a permanent failure.
        /// </summary>
        private static Shader AlphaShader()
        {
            string[] names =
            {
                "Legacy Shaders/Particles/Alpha Blended","Particles/Alpha Blended",
                "Mobile/Particles/Alpha Blended","Sprites/Default"
            };
            foreach (var n in names)
            {
                var s = Shader.Find(n);
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        // ---- textures -------------------------------------------------

        private static Texture2D Ring(int n)
        {
            // Alpha-only texture in white. The visible color comes from each particle's start
            // color and gradient.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            var c = (n - 1) * 0.5f;
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    // The radius is normalized so r is 1 at the middle of each edge. Corners go
                    // past 1 and end up transparent.
                    var r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    // The main band peaks at r = 0.82, with a fainter inner band at 0.62.
                    var ring = Mathf.Exp(-(r - 0.82f) * (r - 0.82f) / 0.006f);
                    ring += 0.25f * Mathf.Exp(-(r - 0.62f) * (r - 0.62f) / 0.004f);
                    // This fades alpha to zero over the last twelfth of the radius, so the band
                    // never touches the texture edge.
                    ring *= Mathf.Clamp01((1f - r) * 12f);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(ring) * 255));
                }
            t.SetPixels32(px);
            // The texture was created with mipmaps. Apply(true) generates them, so the ring stays
            // smooth when drawn small.
            t.Apply(true);
            return t;
        }

        // Wisp: soft ellipse with a few dark internal blobs; blob scale and seed vary per build.
        private static Texture2D Wisp(int n, int seed, float soft)
        {
            // Alpha-only like Ring. The seed shifts where the Perlin noise is sampled, and soft is
            // the exponent of the edge falloff.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            var c = (n - 1) * 0.5f;
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    var nx = (x - c) / c;
                    var ny = (y - c) / c;
                    // Noise warps the sample coordinates, so the outline is an irregular blob
                    // rather than a circle.
                    var u = nx + 0.35f * (Mathf.PerlinNoise(x * 0.035f + seed, y * 0.035f) - 0.5f);
                    var v = ny + 0.35f * (Mathf.PerlinNoise(x * 0.035f, y * 0.035f + seed * 1.7f) - 0.5f);
                    var d = Mathf.Sqrt(u * u + v * v);
                    var shape = Mathf.Pow(Mathf.Clamp01(1f - d), soft);
                    var n1 = Mathf.PerlinNoise(x * 0.08f + seed * 5.3f, y * 0.08f - seed * 2.1f);
                    var n2 = Mathf.PerlinNoise(x * 0.22f - seed, y * 0.22f + seed * 0.7f);
                    // Internal mottling keeps a floor of 0.35 of the shape's alpha and rises
                    // toward full where both noise layers are high.
                    var density = shape * Mathf.Clamp01(0.35f + 0.9f * n1 * (0.6f + 0.6f * n2));
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(density) * 255));
                }
            t.SetPixels32(px);
            t.Apply(true);
            return t;
        }

        // ---- build ----------------------------------------------------

        private void Build()
        {
            // A missing shader throws here, so Get marks the effects as failed instead of building
            // half of them.
            var shader = AlphaShader();
            if (shader == null) throw new System.Exception("no particle shader");

            // Drops are the only system with gravity (1.1). They are stretched along their
            // velocity, and faster drops draw longer.
            drops = Make("CO_SplashDrops", Mat(shader, Tex.SoftDot(32, 2.2f)), 1.1f, false, 3000);
            var dr = drops.GetComponent<ParticleSystemRenderer>();
            dr.renderMode = ParticleSystemRenderMode.Stretch;
            dr.velocityScale = 0.04f;
            dr.lengthScale = 1.3f;

            // rings: expand and fade on the surface
            rings = Make("CO_WaterRings", Mat(shader, Ring(128)), 0, true, 600);
            // Rings start at 0.2 of their start size and widen to full size by the end of their
            // life.
            Grow(rings, new AnimationCurve(new Keyframe(0, 0.2f, 0, 2.6f), new Keyframe(1f, 1f, 0.2f, 0)));
            Fade(rings, Color.white, new Color(0.9f, 0.95f, 1f), 0.08f, 0.35f);

            // the blood patch: settles as a large thin clear disc, so it reads through the
            // water rather than as an opaque paint circle
            coreCurve = new AnimationCurve(
                new Keyframe(0f, 0.3f, 0f, 3.5f),
                new Keyframe(0.4f, 0.8f, 0.8f, 0.8f),
                new Keyframe(1.0f, 1.0f, 0.10f, 0f));
            // Each blood system gets its own Wisp seed and softness, so the core, wisps, tint and
            // inside blobs do not share one pattern.
            core = Make("CO_WaterBloodCore", Mat(shader, Wisp(128, 2, 1.6f)), 0, true, 300);
            Grow(core, coreCurve);
            Fade(core, Color.white, new Color(1f, 0.9f, 0.9f), 0.04f, 0.45f);
            // Spin gives each particle its own random rotation speed between -0.35 and 0.35.
            Spin(core, 0.35f);

            // blobby wisps: mottled variants so the diffusion reads as organic, not as one
            // repeated splat
            wispCurve = new AnimationCurve(
                new Keyframe(0f, 0.25f, 0f, 2.2f),
                new Keyframe(0.45f, 0.75f, 0.7f, 0.7f),
                new Keyframe(1f, 1f, 0.20f, 0f));
            wisps = Make("CO_WaterBloodWisps", Mat(shader, Wisp(128, 7, 1.15f)), 0, true, 1000);
            Grow(wisps, wispCurve);
            Fade(wisps, Color.white, new Color(1f, 0.93f, 0.92f), 0.1f, 0.6f);
            Spin(wisps, 0.18f);

            // tint: large, very pale, fades faster than the wisps
            tintCurve = AnimationCurve.EaseInOut(0f, 0.45f, 1f, 1f);
            tint = Make("CO_WaterBloodTint", Mat(shader, Wisp(64, 13, 0.8f)), 0, true, 260);
            Grow(tint, tintCurve);
            Fade(tint, Color.white, Color.white, 0.25f, 0.65f);

            // inside tint: billboarded blobs below the surface, read as the color suspended
            // in the water column; rendered before the water
            insideCurve = new AnimationCurve(
                new Keyframe(0f, 0.3f, 0f, 2f), new Keyframe(1f, 1f, 0.3f, 0));
            inside = Make("CO_WaterBloodInside", Mat(shader, Wisp(64, 19, 1.3f)), 0, false, 400);
            Grow(inside, insideCurve);
            Fade(inside, Color.white, new Color(1f, 0.9f, 0.9f), 0.12f, 0.55f);
            Spin(inside, 0.2f);
            // Raises the 0.5 screen-size cap that Make sets for non-flat systems, so large
            // sub-surface blobs are not clipped.
            inside.GetComponent<ParticleSystemRenderer>().maxParticleSize = 1.5f;

            // bubbles: small bright discs with a highlight, wobbling as they rise
            bubbles = Make("CO_WaterBubbles", Mat(shader, Bubble(48)), 0, false, 900);
            Fade(bubbles, Color.white, new Color(0.9f, 0.97f, 1f), 0.05f, 0.9f);
            var nz = bubbles.noise;
            nz.enabled = true;
            nz.strength = 0.35f;
            nz.frequency = 1.6f;
            nz.scrollSpeed = 0.6f;
            nz.damping = false;
            // Called last because it writes to every system's material.
            ApplyQueues();
        }

        // Surface effects render after the water (at least queue 3001); the inside tint and
        // bubbles render just before it. Re-applied when the water's queue changes.
        private int queueBuilt = -1;
        /// <summary>
        /// Worked example: water queue 3000 gives tint, wisps and core 3001, rings 3002, drops
        /// 3003, and inside and bubbles 2999. A queue of 2500 or less still uses 3001 and 2999. A
        /// queue of 3100 gives 3101 and 3099.
        /// </summary>
        private void ApplyQueues()
        {
            var q = WaterZones.WaterQueue;
            if (q == queueBuilt) return;
            queueBuilt = q;
            var under = Mathf.Max(3001, q + 1);
            var above = q > 2500 ? q - 1 : 2999;
            drops.GetComponent<ParticleSystemRenderer>().sharedMaterial.renderQueue = under + 2;
            rings.GetComponent<ParticleSystemRenderer>().sharedMaterial.renderQueue = under + 1;
            tint.GetComponent<ParticleSystemRenderer>().sharedMaterial.renderQueue = under;
            wisps.GetComponent<ParticleSystemRenderer>().sharedMaterial.renderQueue = under;
            core.GetComponent<ParticleSystemRenderer>().sharedMaterial.renderQueue = under;
            inside.GetComponent<ParticleSystemRenderer>().sharedMaterial.renderQueue = above;
            bubbles.GetComponent<ParticleSystemRenderer>().sharedMaterial.renderQueue = above;
        }

        /// <summary>
        /// Each call makes its own material, so each system can get its own render queue. The
        /// legacy particle shaders scale color by twice _TintColor, so 0.5 grey leaves particle
        /// colors unchanged.
        /// </summary>
        private static Material Mat(Shader sh, Texture2D tex)
        {
            var m = new Material(sh) { name = "CO_Water_" + tex.GetInstanceID() };
            m.mainTexture = tex;
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return m;
        }

        /// <summary>
        /// The system is parented to the host, so it survives scene loads with it.
        /// </summary>
        private ParticleSystem Make(string name, Material mat, float gravity, bool flat, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, since Unity rejects changing the duration
            // while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            // World space means emitted particles stay where they were placed and do not follow
            // the host transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            var em = ps.emission;
            // Emission and shape are off, so particles only come from explicit Emit calls.
            em.enabled = false;
            var sh = ps.shape;
            sh.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // Flat systems take each particle's rotation3D in world space, so a quad can lie on
            // the water plane instead of facing the camera.
            if (flat)
            {
                main.startRotation3D = true;
                r.alignment = ParticleSystemRenderSpace.World;
            }
            r.maxParticleSize = flat ? 4f : 0.5f;
            r.sortMode = ParticleSystemSortMode.OldestInFront;
            // Playing is needed for emitted particles to simulate. Looping with a 1 s duration
            // keeps the system alive indefinitely.
            ps.Play();
            return ps;
        }

        /// <summary>
        /// The curve is multiplied by 1, so it scales each particle's start size directly.
        /// </summary>
        private static void Grow(ParticleSystem ps, AnimationCurve c)
        {
            var m = ps.sizeOverLifetime;
            m.enabled = true;
            m.size = new ParticleSystem.MinMaxCurve(1f, c);
        }

        private static void Spin(ParticleSystem ps, float r)
        {
            var m = ps.rotationOverLifetime;
            m.enabled = true;
            m.z = new ParticleSystem.MinMaxCurve(-r, r);
        }

        /// <summary>
        /// Alpha rises from 0 to 1 at fadeIn, drops to mid at 55% of life and reaches 0 at death.
        /// Color blends from c0 to c1. Both multiply the particle's start color.
        /// </summary>
        private static void Fade(ParticleSystem ps, Color c0, Color c1, float fadeIn, float mid)
        {
            var m = ps.colorOverLifetime;
            m.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(c0, 0f), new GradientColorKey(c1, 1f) },
                new[]
                {
                    new GradientAlphaKey(0, 0), new GradientAlphaKey(1, fadeIn),
                    new GradientAlphaKey(mid, 0.55f), new GradientAlphaKey(0, 1)
                });
            m.color = new ParticleSystem.MinMaxGradient(g);
        }

        // ---- events ---------------------------------------------------

        private static bool Seen(Vector3 p, float r) => ViewCull.Visible(p, r);

        /// <summary>
        /// The cheap checks run before Get, so a rejected splash never creates the host. A budget
        /// slot is used up even if the spot then turns out not to be visible.
        /// </summary>
        public static void Splash(Vector3 surface, float strength, Vector3 vel)
        {
            if (!On || !Budget(false) || !Seen(surface, 3f)) return;
            var fx = Get();
            if (fx == null) return;
            strength = Mathf.Clamp(strength, 0.1f, 2.5f);
            // Snaps the emit point to the visible water top, 3 cm above, whatever height the
            // caller passed.
            surface.y = WaterZones.VisualTop(surface, WaterZones.HeightAt(surface, surface.y)) + 0.03f;
            // Drop count: strength 0.1 gives 11, 1 gives 34 and 2.5 gives 73.
            var n = Mathf.RoundToInt(8f + 26f * strength);
            var ep = new ParticleSystem.EmitParams();
            // 15% of the incoming horizontal velocity carries over into the spray.
            var tvel = new Vector3(vel.x, 0f, vel.z) * 0.15f;
            var water = WaterZones.WaterTint;
            var waterDrop = Color.Lerp(new Color(0.88f, 0.94f, 1f), water, 0.25f);
            for (var i = 0; i < n; i++)
            {
                var dir = Random.insideUnitCircle;
                ep.position = surface + new Vector3(dir.x, 0, dir.y) * 0.25f * Mathf.Sqrt(strength);
                ep.velocity = new Vector3(dir.x, 0, dir.y) * Random.Range(0.6f, 2.6f) * strength
                    + Vector3.up * Random.Range(1.8f, 4.2f + 2f * strength) * Mathf.Sqrt(strength) + tvel;
                // Lerp clamps its factor, so the size multiplier rises from 0.8 to 1.4 and stays
                // at 1.4 for strength 2 and above. Strength 1 gives 1.1.
                ep.startSize = Random.Range(0.035f, 0.1f) * Mathf.Lerp(0.8f, 1.4f, strength * 0.5f);
                ep.startLifetime = Random.Range(0.45f, 1.1f);
                waterDrop.a = Random.Range(0.55f, 0.9f);
                ep.startColor = waterDrop;
                ep.applyShapeToPosition = false;
                fx.drops.Emit(ep, 1);
            }
            // Outer ring size at strength 1 is 2.3. Stronger splashes (over 0.6) add a smaller,
            // shorter inner ring.
            Ring(fx, surface, Mathf.Lerp(1.2f, 3.4f, strength * 0.5f), 1.3f, 0.75f);
            if (strength > 0.6f)
                Ring(fx, surface, Mathf.Lerp(0.8f, 2.2f, strength * 0.5f), 0.9f, 0.6f);
        }

        // ---- bubbles --------------------------------------------------

        private static Texture2D Bubble(int n)
        {
            // Alpha-only bubble: a faint 0.18 fill, a bright rim peaking at d = 0.86 and a
            // highlight spot, all cut to zero at the edge.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[n * n];
            var c = (n - 1) * 0.5f;
            for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    var nx = (x - c) / c;
                    var ny = (y - c) / c;
                    var d = Mathf.Sqrt(nx * nx + ny * ny);
                    var body = 0.18f + 0.82f * Mathf.Exp(-(d - 0.86f) * (d - 0.86f) / 0.01f);
                    var hx = nx + 0.35f; // light comes from upper-left
                    var hy = ny - 0.35f;
                    body += 0.9f * Mathf.Exp(-(hx * hx + hy * hy) / 0.02f);
                    body *= Mathf.Clamp01((1f - d) * 14f);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(body) * 255));
                }
            t.SetPixels32(px);
            t.Apply(true);
            return t;
        }

        // Up to 24 bubbles around `from` rise to the surface at `top`; a larger cluster close
        // to the surface also leaves a small ring.
        public static void Bubbles(Vector3 from, float top, int count, float spread)
        {
            // Bubbles share the 20-per-frame cloud budget with BloodCloud.
            if (count <= 0 || !On || !Budget(true) || !Seen(from, 2f)) return;
            var fx = Get();
            if (fx == null || fx.bubbles == null) return;
            if (top - from.y < 0.04f) return; // too close to the surface to rise
            // Requests above 24 are capped. Bubbles skipped by the lifetime check below mean fewer
            // may actually appear.
            count = Mathf.Min(count, 24);
            var ep = new ParticleSystem.EmitParams();
            ep.applyShapeToPosition = false;
            for (var i = 0; i < count; i++)
            {
                var p = from + Random.insideUnitSphere * spread;
                // Keeps the spawn point 3 cm under the top, so every bubble has some distance to
                // rise.
                if (p.y > top - 0.03f) p.y = top - 0.03f;
                var size = Random.Range(0.035f, 0.11f);
                // bigger bubbles rise faster; the lifetime ends at the surface, capped at 8 s
                var speed = Random.Range(0.55f, 0.85f) + size * 6f;
                // The lifetime is the time needed to reach the top. For example, 1 m below at
                // speed 1.2 lives 0.83 s, so the bubble vanishes as it arrives.
                var lt = (top - p.y) / speed;
                // Bubbles that would live under 0.05 s are skipped.
                if (lt < 0.05f) continue;
                ep.position = p;
                ep.velocity = Vector3.up * speed;
                ep.startSize = size;
                ep.startLifetime = Mathf.Min(lt, 8f);
                ep.startColor = new Color(1f, 1f, 1f, Random.Range(0.45f, 0.8f));
                fx.bubbles.Emit(ep, 1);
            }
            // Only clusters of 4 or more that start within 0.8 of the top make a ring.
            // Budget(false) is checked last, so a splash slot is only used when a ring is actually
            // emitted. Ring size grows by 0.04 per bubble, so 24 bubbles add 0.96.
            if (count >= 4 && top - from.y < 0.8f && Budget(false))
            {
                var s = new Vector3(from.x, top, from.z);
                s.y = WaterZones.VisualTop(s, WaterZones.HeightAt(s, top)) + 0.02f;
                Ring(fx, s, Random.Range(0.35f, 0.7f) + 0.04f * count, Random.Range(0.9f, 1.3f), 0.3f);
            }
        }

        // A small ring on the surface.
        public static void Ripple(Vector3 surface, float size)
        {
            // Same gating order as Splash: config, budget, visibility, then host.
            if (!On || !Budget(false) || !Seen(surface, 2f)) return;
            var fx = Get();
            if (fx == null) return;
            surface.y = WaterZones.VisualTop(surface, WaterZones.HeightAt(surface, surface.y)) + 0.02f;
            Ring(fx, surface, size, Random.Range(1.3f, 1.9f), 0.4f);
        }

        // One ring lying flat on the surface; it widens with the size curve and fades.
        private static void Ring(WaterFX fx, Vector3 p, float size, float life, float alpha)
        {
            // The ring is oriented from the local water normal with a random angle, so repeated
            // rings at one spot do not look identical.
            var ep = new ParticleSystem.EmitParams
            {
                position = p,
                velocity = Vector3.zero,
                startSize = size,
                startLifetime = life,
                rotation3D = WaterSurface.FlatOn(WaterSurface.NormalAt(p), Random.Range(0f, 360f)),
                startColor = new Color(1, 1, 1, alpha),
                applyShapeToPosition = false
            };
            fx.rings.Emit(ep, 1);
        }

        // A blood event: leaves a faint reddish patch on the surface that slowly spreads out,
        // and mixes a milder version into the water column under it. `amount` is roughly 0.05
        // (a graze) up to 1+ (a lethal hit). Clouds per frame are capped since big fights can
        // fire many events at once.
        public static void BloodCloud(Vector3 surface, float amount)
        {
            // Calls the full overload with no drift.
            BloodCloud(surface, amount, Vector3.zero);
        }

        // `push` gives the new patches an initial drift.
        public static void BloodCloud(Vector3 surface, float amount, Vector3 push)
        {
            // The config checks come before any budget or coalescing, so disabled blood uses no
            // slots.
            if (!On || Cfg.BloodEnabled == null || !Cfg.BloodEnabled.Value || amount <= 0.001f) return;
            if (Strength <= 0f) return;

            // Small events repeating at the same spot within 0.2 s are mostly dropped.
            {
                // Each of the 32 recent clouds within 0.2 s and 0.2 m (0.04 is 0.2 squared) is a
                // separate chance to drop this one. Amounts of 0.4 or more are never dropped,
                // because Random.value never exceeds 1. At 0.1, each match drops it 75% of the
                // time.
                var coalesce = Time.time;
                for (var i = 0; i < recent.Length; i++)
                    if (coalesce - recent[i].t < 0.2f && (recent[i].p - surface).sqrMagnitude < 0.04f
                        && Random.value > amount * 2.5f) return;
            }
            if (!Budget(true) || !Seen(surface, 4f)) return;
            var fx = Get();
            if (fx == null) return;
            // Only clouds that pass budget and visibility are recorded for coalescing.
            recent[recentCursor].p = surface;
            recent[recentCursor++].t = Time.time;
            recentCursor %= recent.Length;
            // scale is a square root, so patch size grows slower than amount: 0.25 gives 0.5 and 1
            // gives 1. The Lerps below clamp, so a scale above 1 sizes like 1 but still raises
            // alpha.
            amount = Mathf.Clamp(amount, 0.02f, 1.5f);
            var scale = Mathf.Sqrt(amount);
            var gain = Strength;

            var surfaceTop = WaterZones.VisualTop(surface, WaterZones.HeightAt(surface, surface.y));
            var onWater = WaterSurface.NormalAt(surface);
            // near the bank the patches stay smaller so they don't spill onto land
            var depthAtten = Mathf.Max(0.25f, WaterField.BankDistance(
                new Vector3(surface.x, surfaceTop, surface.z), 1.2f));

            var fresh = BloodPalette.Fresh;
            var dark = BloodPalette.Dark;
            var water = WaterZones.WaterTint;

            // The core patch on the surface, then wisps that spread slowly, drift, then fade.
            var right = Color.Lerp(dark, fresh, 0.35f);
            // Core alpha at amount 1 and gain 1 is 0.63. Gain 2 or more clamps it to 1.
            right.a = Mathf.Clamp01((0.38f + 0.25f * scale) * gain);
            // ep is reused. Each block below resets position, velocity, size, lifetime, rotation
            // and color before emitting.
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            ep.position = new Vector3(surface.x, surfaceTop + 0.03f, surface.z);
            ep.velocity = push * 0.6f;
            ep.startSize = Mathf.Min(Mathf.Lerp(0.22f, 0.7f, scale), depthAtten * 1.3f);
            ep.startLifetime = Random.Range(2.5f, 4.5f);
            ep.rotation3D = WaterSurface.FlatOn(onWater, Random.Range(0f, 360f));
            ep.startColor = right;
            fx.core.Emit(ep, 1);

            // Amount 0.2 gives 3 wisps. Amount 1 reaches the cap of 7.
            var wispCount = Mathf.Clamp(2 + Mathf.RoundToInt(amount * 5f), 2, 7);
            for (var i = 0; i < wispCount; i++)
            {
                var dir = Random.insideUnitCircle.normalized;
                var c = Color.Lerp(Color.Lerp(fresh, dark, Random.Range(0f, 0.35f)), water,
                    Random.Range(0.15f, 0.35f));
                c.a = Mathf.Clamp01(Random.Range(0.18f, 0.3f) * (0.75f + 0.5f * scale) * gain);
                // Each wisp sits 2 mm above the previous one, so the stacked flat quads are not
                // coplanar.
                ep.position = new Vector3(surface.x + dir.x * 0.08f, surfaceTop + 0.025f + 0.002f * i,
                    surface.z + dir.y * 0.08f);
                // Wisps drift outward at 0.06–0.22 scaled by 0.6 + scale, plus the full push. The
                // core takes 0.6 of the push, inside blobs 0.5 and the tint 0.4.
                ep.velocity = new Vector3(dir.x, 0f, dir.y) * Random.Range(0.06f, 0.22f) * (0.6f + scale)
                    + push;
                ep.startSize = Mathf.Min(Mathf.Lerp(0.45f, 1.5f, scale) * Random.Range(0.75f, 1.2f),
                    depthAtten * 1.8f);
                // Lifetime is 8 s for the smallest events and 16 s at scale 1, each varied by
                // ±20%.
                ep.startLifetime = Mathf.Lerp(8f, 16f, scale) * Random.Range(0.8f, 1.2f);
                ep.rotation3D = WaterSurface.FlatOn(onWater, Random.Range(0f, 360f));
                ep.startColor = c;
                fx.wisps.Emit(ep, 1);
            }

            // sub-surface haze: billboarded blobs just under the surface, tinting the water
            // column from above; a bigger event adds a second one
            var insideCount = amount > 0.25f ? 2 : 1;
            for (var i = 0; i < insideCount; i++)
            {
                var off = Random.insideUnitCircle * 0.2f;
                var c = Color.Lerp(fresh, dark, 0.4f);
                c.a = Mathf.Clamp01(0.3f * gain);
                ep.position = new Vector3(surface.x + off.x,
                    surfaceTop - Random.Range(0.06f, 0.3f), surface.z + off.y);
                ep.velocity = new Vector3(off.x, Random.Range(-0.03f, 0.02f), off.y) * 0.5f + push * 0.5f;
                ep.startSize = Mathf.Lerp(0.25f, 0.8f, scale);
                ep.startLifetime = Random.Range(5f, 9f);
                // Inside blobs are billboards, so they take a 2D rotation instead of a surface
                // orientation.
                ep.rotation = Random.Range(0f, 360f);
                ep.startColor = c;
                fx.inside.Emit(ep, 1);
            }

            // a large pale tint that lingers after a bigger event, sometimes after a small one
            if (amount > 0.2f || Random.value < 0.2f)
            {
                var tintColor = Color.Lerp(Color.Lerp(fresh, dark, 0.2f), water, 0.45f);
                // At amount 1 and gain 1, tint alpha is 0.136. It stays faint and lives 22–38 s.
                tintColor.a = Mathf.Clamp01(0.08f * gain * (0.7f + scale));
                ep.position = new Vector3(surface.x, surfaceTop + 0.02f, surface.z);
                ep.velocity = push * 0.4f;
                ep.startSize = Mathf.Min(Mathf.Lerp(1.6f, 3.2f, scale), depthAtten * 2.2f + 0.6f);
                ep.startLifetime = Random.Range(22f, 38f);
                ep.rotation3D = WaterSurface.FlatOn(onWater, Random.Range(0f, 360f));
                ep.startColor = tintColor;
                fx.tint.Emit(ep, 1);
            }
        }

        // Blood leaking from a hit body registers a source that keeps emitting small clouds,
        // pushed away from the body, for as long as it flows.
        public static void AddInflow(Vector3 surface, Vector3 away, float amount, float seconds)
        {
            // The away direction is flattened and normalized. A nearly vertical one becomes zero,
            // so those clouds get no push.
            if (!On || amount <= 0f) return;
            away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.zero;
            for (var i = 0; i < inflows.Count; i++)
            {
                var f = inflows[i];
                if ((f.p - surface).sqrMagnitude < 0.09f) // ~30 cm of it
                {
                    // A new leak within 0.3 m merges into the existing source. The amount adds up
                    // to at most 1.5 and the time is extended, while that source's position and
                    // direction are kept.
                    f.amount = Mathf.Min(1.5f, f.amount + amount);
                    f.until = Mathf.Max(f.until, Time.time + seconds);
                    return;
                }
            }
            // At most 48 sources. Further ones are ignored.
            if (inflows.Count < 48)
            {
                inflows.Add(new Inflow { p = surface, away = away, amount = Mathf.Min(1.5f, amount),
                    until = Time.time + seconds, next = Time.time });
                Get(); // make sure the effect object exists to host the stream
            }
        }

        private void Update()
        {
            // While On is false, sources are neither fed nor expired. The until test drops stale
            // ones on the first frame On is true again.
            if (!On) return;
            var now = Time.time;

            // feed the sources: each emits a small cloud every 0.25-0.5 s until used up
            for (var i = inflows.Count - 1; i >= 0; i--)
            {
                var f = inflows[i];
                if (now > f.until || f.amount <= 0.01f) { inflows.RemoveAt(i); continue; }
                if (now < f.next) continue;
                f.next = now + Random.Range(0.25f, 0.5f);
                // take is 18% of the remaining amount, clamped to 0.03–0.25, and only 60% of it is
                // deducted. Amount 1 gives take 0.18 and leaves 0.892. The amount is used up even
                // if BloodCloud then drops the cloud for budget or coalescing.
                var take = Mathf.Clamp(f.amount * 0.18f, 0.03f, 0.25f);
                f.amount -= take * 0.6f;
                var slide = f.away * Random.Range(0.08f, 0.18f);
                // The cloud starts 8 cm out along away with up to 5 cm of jitter, and slide
                // becomes its push.
                BloodCloud(f.p + f.away * 0.08f + Random.insideUnitSphere * 0.05f, take, slide);
            }
            if (now >= nextFlow)
            {
                // Flow always gets dt = 0.1, whatever time actually passed since the last pass.
                nextFlow = now + 0.1f;
                flowTick++;
                ApplyQueues(); // picks up a changed config value before the frame renders
                Flow(wisps, wispCurve, 0.1f, true, 0.025f);
                Flow(core, coreCurve, 0.1f, true, 0.030f);
                Flow(tint, tintCurve, 0.1f, true, 0.020f);
                // Inside blobs are not flat and get no lift, so Flow sinks them under the surface
                // instead of pinning them to it.
                Flow(inside, insideCurve, 0.1f, false, 0f);
            }
        }

        // ---- flow module ----------------------------------------------
        // Each living blood particle follows the water's stream (WaterZones.StreamAt) plus a
        // little noise, is turned back at the shoreline, kept on (or just under) the surface,
        // and shrunk where little water is left around it. Runs at 10 Hz.
        private void Flow(ParticleSystem ps, AnimationCurve curve, float dt, bool flat, float lift)
        {
            // Reads every live particle, steers it and writes it back. Position and velocity are
            // both set, so Unity's own movement between passes follows the new velocity.
            var n = ps.particleCount;
            if (n == 0) return;
            // Grows the buffer with 256 spare slots to avoid resizing on each small increase.
            if (buf.Length < n) buf = new ParticleSystem.Particle[n + 256];
            var count = ps.GetParticles(buf);
            var now = Time.time;
            for (var i = 0; i < count; i++)
            {
                var p = buf[i];
                var pos = p.position;
                var v = p.velocity;
                var stream = WaterZones.StreamAt(pos);
                var seed = p.randomSeed; // GetParticles returns engine seeds; SetParticles restores them
                // The seed gives each particle its own noise offset, so neighbours wander apart.
                // The term is at most ±0.06.
                var px = (Mathf.PerlinNoise(pos.x * 0.6f + (seed % 1000u) * 0.01f,
                              now * 0.15f) - 0.5f) * 0.12f;
                var pz = (Mathf.PerlinNoise(pos.z * 0.6f - (seed % 1000u) * 0.01f,
                              now * 0.15f + 7.3f) - 0.5f) * 0.12f;
                var lat = new Vector3(v.x, 0, v.z);
                // The horizontal velocity eases toward the stream. With still water the blend per
                // pass is about 3.4%. With a stream of 1 it is about 11.8%.
                lat = Vector3.Lerp(lat, stream,
                    1f - Mathf.Exp(-dt * (0.35f + stream.magnitude * 0.9f)));
                // Per pass this keeps about 98.8% of the velocity.
                lat *= Mathf.Exp(-dt * 0.12f); // residual push fades slowly
                lat.x += px * dt * 2f;
                lat.z += pz * dt * 2f;

                // directional shoreline stops (no corner beaching), then the generic rule:
                // never integrate lateral drift onto land; redirect, or die on land
                var next = pos + lat * dt * 2f;
                if (!WaterField.IsWater(next))
                {
                    // If only one axis leads onto land, that component is reversed at 30%. If each
                    // axis alone is water, the diagonal corner is land, so the whole drift is
                    // reversed at 30%.
                    var axisX = WaterField.IsWater(new Vector3(next.x, pos.y, pos.z));
                    var axisZ = WaterField.IsWater(new Vector3(pos.x, pos.y, next.z));
                    if (!axisX) lat.x = -lat.x * 0.3f;
                    if (!axisZ) lat.z = -lat.z * 0.3f;
                    if (axisX && axisZ) lat *= -0.3f;
                }
                // A particle already on land is pushed 0.12 toward the sum of the wet directions
                // found 0.4 m away in 8 directions. If none are wet, its remaining life is cut to
                // 0.4 s.
                if (!WaterField.IsWater(pos))
                {
                    var away = Vector3.zero;
                    for (var a = 0; a < 8; a++)
                    {
                        var ang = a * (Mathf.PI / 4f);
                        var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                        if (WaterField.IsWater(pos + dir * 0.4f)) away += dir;
                    }
                    if (away.sqrMagnitude > 0.01f) lat += away.normalized * 0.12f;
                    else p.remainingLifetime = Mathf.Min(p.remainingLifetime, 0.4f);
                }

                // Only a return value of 1 counts as a sampled height. Otherwise, or on slopes
                // whose normal has y under 0.2, flat up is used.
                var sampled = WaterSurface.Height(pos, out var wh, out var wn) == 1;
                if (!sampled || wn.y < 0.2f) wn = Vector3.up;
                // keep tilted planes attached instead of letting diving blobs fly off them
                var ydrift = sampled ? -(wn.x * lat.x + wn.z * lat.z) / wn.y : 0f;
                var wy = WaterZones.VisualTop(pos, sampled ? wh : pos.y);
                if (flat)
                {
                    // Flat particles are pinned above the visible top by lift plus 0–9 mm per
                    // seed. The offset is divided by the normal's y, never less than 0.35, so it
                    // grows on tilted water.
                    pos.y = wy + (lift + (seed % 7) * 0.0015f) / Mathf.Max(0.35f, wn.y);
                    // Re-aligns to the current normal and keeps the particle's existing spin
                    // angle.
                    p.rotation3D = WaterSurface.FlatOn(wn, p.rotation3D.z);
                }
                else
                {
                    // sub-surface blobs ease toward a depth just under the surface
                    var sink = 0.06f + (seed % 100u) * 0.0025f;
                    pos.y = Mathf.Lerp(pos.y, wy - sink, 0.2f);
                }
                p.position = pos;
                // Flat particles, and sampled sub-surface ones, move along the plane vertically.
                // Unsampled sub-surface blobs keep 90% of their old vertical speed.
                p.velocity = new Vector3(lat.x, flat ? ydrift : (sampled ? ydrift : v.y * 0.9f), lat.z);
                var lt = p.startLifetime;
                // Normalized age from 0 to 1. A zero start lifetime counts as fully aged.
                var age = lt > 0 ? Mathf.Clamp01(1f - p.remainingLifetime / lt) : 1f;
                // The 0.05 floor keeps the division below from blowing up.
                var mul = Mathf.Max(0.05f, curve.Evaluate(age));
                // shoreline thinning: a particle can never be bigger than the water left around
                // it would allow; each one is checked every 5th cycle
                if ((uint)((int)seed + flowTick) % 5u == 0)
                {
                    var distLand = WaterField.BankDistance(pos, 1.6f);
                    // At a bank distance of 0.5, a flat particle may draw at most 1.45. If it is
                    // bigger, the start size is cut so the drawn size equals the limit. Sizes only
                    // shrink here.
                    var limit = flat ? distLand * 2.2f + 0.35f : distLand * 2f + 0.3f;
                    if (p.startSize * mul > limit) p.startSize = Mathf.Max(0.05f, limit / mul);
                }
                buf[i] = p;
            }
            // Writes back only the particles that were read.
            ps.SetParticles(buf, count);
        }

        /// <summary>
        /// Resets the shared static state even when no host exists. Moving hit times to -100 makes
        /// FreshHitNear ignore every slot.
        /// </summary>
        internal static void ClearAll()
        {
            inflows.Clear();
            WaterField.Clear();
            for (var i = 0; i < hitsNear.Length; i++) hitsNear[i].t = -100;
            if (inst == null) return;
            inst.drops.Clear();
            inst.rings.Clear();
            inst.core.Clear();
            inst.wisps.Clear();
            inst.tint.Clear();
            inst.inside.Clear();
            // Bubbles are checked for null separately from the other systems.
            if (inst.bubbles != null) inst.bubbles.Clear();
        }
    }
}
