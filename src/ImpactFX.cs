using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace CinematicOverhaul
{
    //
    // Heavy-impact particles for attacks slamming the ground: slams, blasts, shockwaves,
    // big aerial hits, even throw landings. Three camera-facing puff systems (dust puffs,
    // tight grit, settling smoke), a quick bright flash and an expanding shock ring, all made
    // with soft procedural materials so nothing needs bundled assets.
    //
    public class ImpactFX : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. If more than one component exists, the last one awake wins.
        /// </summary>
        public static ImpactFX Instance;

        ParticleSystem puffs, grit, smoke, flash, rings, sparks;
        ParticleSystem flames, ash; // flame and dark ash bursts from persistent fires

        /// <summary>
        /// Every effect entry point checks On before touching Instance, so this null test is what
        /// keeps those dereferences valid.
        /// </summary>
        static bool On { get { return Cfg.ImpactEffects.Value && Instance != null; } }
        /// <summary>
        /// The two sliders multiply, so Amount ranges from 0 to 9. For example, ImpactAmount 1.5
        /// and DustAmount 2 give 3. A zero on either slider silences every count that has no floor.
        /// </summary>
        static float Amount { get { return Mathf.Clamp(Cfg.ImpactAmount.Value, 0f, 3f) * Mathf.Clamp(Cfg.DustAmount.Value, 0f, 3f); } }
        static float Size { get { return Mathf.Clamp(Cfg.ImpactScale.Value, .2f, 3f); } }

        void Awake() { Instance = this; }

        //
        // Particle materials are built on first use instead of at plugin Awake, so an
        // overhaul that never emits an impact never allocates them.
        //
        bool ready, failed;
        // Big filthy weapon-blast set: jetting fireballs, dark rounded smoke columns rising from
        // persistent ground-burst fires, low drifting gunpowder smoke, and dirt clods with gravity
        // that kick up a little dust when they land.
        ParticleSystem clods, column, gunsmoke;

        bool EnsureReady()
        {
            if (ready) { return true; }
            // Failure is latched. After one failed build, every later call returns false at once
            // for the life of this component. Nothing resets it, so impacts stay off rather than
            // retrying every hit.
            if (failed) { return false; }
            try
            {
                var pa = Find("Legacy Shaders/Particles/Alpha Blended",
                    "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended",
                    "Sprites/Default", "UI/Default");
                var pad = Find("Legacy Shaders/Particles/Additive",
                    "Particles/Additive", "Mobile/Particles/Additive");
                if (pa == null)
                {
                    failed = true;
                    Plugin.Log.LogWarning("Impact effects: no particle shader found; impacts are off.");
                    return false;
                }
                // Without an additive shader, flashes, rings, sparks and flames fall back to alpha
                // blending instead of staying off.
                if (pad == null) pad = pa;
                // Textures, curves and the tabs flag are read only once, on the first successful
                // build. Changing TabsImpacts later alters only the per-emit choices (tints,
                // flashes, counts), not these materials or curves.
                var puffMat = Mat(pa, "CO_Puff", Cfg.TabsImpacts.Value ? Tex.Puff(64) : Tex.SoftDot(64, 0.8f));
                var gritMat = Mat(pa, "CO_Grit", Tex.SoftDot(16, 3f));
                var smokeMat = Mat(pa, "CO_Smoke", Cfg.TabsImpacts.Value ? Tex.Puff(64) : Tex.SoftDot(64, 0.6f));
                var flashMat = Mat(pad, "CO_Flash", Tex.Star(64));
                var ringMat = Mat(pad, "CO_Ring", Tex.RingTex(128));
                var sparkMat = Mat(pad, "CO_Spark", Tex.SoftDot(16, 1.6f));
                bool tabs = Cfg.TabsImpacts.Value;
                puffs = Make("CO_Puffs", puffMat, 1600, -0.05f, tabs ? PopCurve() : AnimationCurve.EaseInOut(0, .45f, 1, 1.9f), 0.15f, false, ParticleSystemRenderMode.Billboard, tabs);
                grit = Make("CO_Grit", gritMat, 1200, 1.0f, null, 0f, true, ParticleSystemRenderMode.Billboard, false);
                smoke = Make("CO_Smoke", smokeMat, 400, -0.04f, tabs ? SmokeCurve() : AnimationCurve.EaseInOut(0, .45f, 1, 2.6f), 0.05f, false, ParticleSystemRenderMode.Billboard, tabs);
                flash = Make("CO_Flash", flashMat, 200, 0f, FlashCurve(), 0f, false, ParticleSystemRenderMode.Billboard, true);
                rings = Make("CO_Rings", ringMat, 100, 0f, RingCurve(), 0f, false, ParticleSystemRenderMode.HorizontalBillboard, true);
                sparks = Make("CO_Sparks", sparkMat, 600, 0.6f, null, 0f, false, ParticleSystemRenderMode.Stretch, false);
                var flameMat = Mat(pad, "CO_Flame", Tex.SoftDot(32, 1.2f));
                flames = Make("CO_Flames", flameMat, 900, -0.35f, FlameCurve(), 0.08f, false, ParticleSystemRenderMode.Billboard, false);
                var ashMat = Mat(pa, "CO_Ash", Tex.SoftDot(16, 2.2f));
                ash = Make("CO_Ash", ashMat, 700, 0.035f, null, 0.04f, false, ParticleSystemRenderMode.Billboard, true);
                var noise = ash.noise;
                noise.enabled = true;
                noise.strength = 0.55f;
                noise.frequency = 0.9f;
                noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.4f);
                noise.quality = ParticleSystemNoiseQuality.Low;
                var spin = ash.rotationOverLifetime;
                spin.enabled = true;
                spin.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
                MakeV55(pa, puffMat, smokeMat);
                ready = true;
                return true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogError("Impact effects failed: " + e);
                return false;
            }
        }

        static Material Mat(Shader sh, string name, Texture2D tex)
        {
            var m = new Material(sh) { name = name, mainTexture = tex };
            // Legacy particle shaders multiply the vertex colour by twice _TintColor, so mid grey
            // leaves emitted colours as they are. Shaders without the property (Sprites/Default,
            // UI/Default) are left untouched.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            return m;
        }

        // Inflate then settle: a blob of dust that pops out fast and mushrooms wider as it fades.
        static AnimationCurve PopCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, .35f, 0f, 6f),
                new Keyframe(.18f, 1f, 0f, 0f),
                new Keyframe(.6f, .92f, 0f, 0f),
                new Keyframe(1f, 0f, -2f, 0f));
        }

        // Slower climb and sustained size for settling smoke.
        static AnimationCurve SmokeCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, .4f, 0f, 4f),
                new Keyframe(.25f, 1f, 0f, 0f),
                new Keyframe(.75f, 1.1f, 0f, 0f),
                new Keyframe(1f, 0f, -3f, 0f));
        }

        // Flames stay near full size for a while then lick out and fade.
        static AnimationCurve FlameCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, .55f, 0f, 3f),
                new Keyframe(.3f, 1f, 0f, 0f),
                new Keyframe(1f, .1f, -1.2f, 0f));
        }

        // Snap bright, then gone.
        static AnimationCurve FlashCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, .6f, 0f, 10f),
                new Keyframe(.25f, 1f, 0f, 0f),
                new Keyframe(1f, 0f, -1f, 0f));
        }

        // The shock ring races outward.
        static AnimationCurve RingCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, .15f, 0f, 2.5f),
                new Keyframe(1f, 1f, .4f, 0f));
        }

        /// <summary>
        /// Names are tried in order of preference. The first shader that is both found and
        /// supported on this device is used.
        /// </summary>
        static Shader Find(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                var s = Shader.Find(names[i]);
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        // One emitter. collide: dust grains that hit the ground and spread along it.
        ParticleSystem Make(string name, Material mat, int max, float gravity,
            AnimationCurve size, float drag, bool collide, ParticleSystemRenderMode mode, bool crisp)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A ParticleSystem must be stopped before main.duration is set, so this Stop has to
            // come before the main-module writes below. StopEmittingAndClear also drops anything
            // the new system may have started with.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            // Looping with emission off keeps each system playing forever as a pure simulator for
            // Emit() calls. If it stopped, emitted particles would not update.
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            // World space keeps emitted particles where they were born even if this object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = max;
            main.gravityModifier = gravity;

            // Emitters are driven entirely through Emit().
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            if (crisp)
            {
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, .7f), new GradientAlphaKey(0f, 1f) });
            }
            else
            {
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(collide ? 1f : .85f, 0f),
                        new GradientAlphaKey(collide ? 1f : .45f, .35f),
                        new GradientAlphaKey(0f, 1f) });
            }
            col.color = new ParticleSystem.MinMaxGradient(grad);

            // A null curve means constant size over the lifetime.
            if (size != null)
            {
                var sz = ps.sizeOverLifetime;
                sz.enabled = true;
                sz.size = new ParticleSystem.MinMaxCurve(1f, size);
            }

            // Rising smoke slows down and drifts instead of shooting away from the hit.
            if (!collide && drag > 0)
            {
                var lim = ps.limitVelocityOverLifetime;
                lim.enabled = true;
                lim.dampen = drag;
                lim.limit = 0.2f;
            }

            // Dust genuinely lands on terrain and spreads, instead of floating through the floor.
            if (collide)
            {
                var coll = ps.collision;
                coll.enabled = true;
                coll.type = ParticleSystemCollisionType.World;
                coll.mode = ParticleSystemCollisionMode.Collision3D;
                coll.quality = ParticleSystemCollisionQuality.Medium;
                coll.voxelSize = 0.25f;
                coll.bounce = 0.25f;
                coll.dampen = 0.6f;
                coll.lifetimeLoss = 0f;
                coll.radiusScale = 0.5f;
                coll.enableDynamicColliders = false;
                // Grit and clods collide only with the environment layers BloodFX uses, never with
                // dynamic colliders.
                coll.collidesWith = BloodFX.EnvMask;
            }

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.renderMode = mode;
            if (mode == ParticleSystemRenderMode.Stretch)
            {
                r.velocityScale = 0.04f;
                r.lengthScale = 1.5f;
            }
            // maxParticleSize is a fraction of screen size. Colliding grit is held to a tenth of
            // the screen so grains near the camera do not fill the view. Clods raise their own cap
            // afterwards.
            r.maxParticleSize = collide ? 0.1f : 2f;

            ps.Play();
            return ps;
        }

        // Realistic soil: desaturated warm brown, slight per-puff variation, no added fog.
        static Color GroundTint(float lo, float hi)
        {
            var c = Cfg.DustColor.Value;
            if (Cfg.TabsImpacts.Value) c = Color.Lerp(c, Color.white, 0.55f);
            // This also scales alpha, so alpha is reset to 1 afterwards. DustAlpha then applies
            // opacity separately in Emit.
            c *= UnityEngine.Random.Range(lo, hi);
            c.a = 1f;
            return c;
        }

        // Dust & Debris opacity slider scales the alpha of dust and smoke emits (not grit or sparks).
        static float DustAlpha { get { return Mathf.Clamp01(Cfg52.DustOpacity != null ? Cfg52.DustOpacity.Value : 1f); } }

        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color c)
        {
            var inst = Instance;
            // Matched by reference, so only these four systems are faded by the opacity slider.
            // Before the build, puffs and the others are null and never match a real system.
            if (inst != null && (ps == inst.puffs || ps == inst.smoke || ps == inst.column || ps == inst.gunsmoke))
            {
                c.a *= DustAlpha;
            }
            ps.Emit(new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = size,
                startLifetime = life,
                startColor = c,
                applyShapeToPosition = false,
            }, 1);
        }

        // A blow landing on the ground: flat puff spray along the surface plus fine grit
        // kicked around the strike, pushed out and along its deflection. normal = away from floor.
        public static void Kick(Vector3 point, Vector3 normal, Vector3 incoming)
        {
            // The order matters here: On guarantees Instance is not null before EnsureReady runs.
            // EnsureReady runs before the distance check, so the first call builds the systems
            // even when it is too far away to emit.
            if (!On || !Instance.EnsureReady() || !Near(point, 50f)) return;
            var fx = Instance;
            // A near-zero normal falls back to world up so Normalize never works on a degenerate
            // vector.
            if (normal.sqrMagnitude < .01f) normal = Vector3.up;
            normal.Normalize();
            Vector3 inDir = incoming.sqrMagnitude > .01f ? incoming.normalized : -normal;
            // Where the hit wants to go, deflected off the surface.
            Vector3 along = inDir - normal * (2f * Vector3.Dot(inDir, normal));
            float amount = Amount;
            float size = Size;
            // Mathf.RoundToInt rounds halves to even. At amount 1 that gives RoundToInt(2.5) = 2
            // puffs and 4 grit. The cap is 6 puffs.
            int puffCount = Mathf.Clamp(Mathf.RoundToInt(2.5f * amount), 0, 6);
            for (int i = 0; i < puffCount; i++)
            {
                // Low and wide: mostly along the ground, kicked out and a little up.
                Vector3 dir = normal * UnityEngine.Random.Range(0.6f, 1.6f)
                            + along * UnityEngine.Random.Range(0.2f, 0.8f)
                            + UnityEngine.Random.insideUnitSphere * 0.3f;
                Emit(fx.puffs, point + normal * 0.06f, dir,
                    UnityEngine.Random.Range(0.1f, 0.2f) * size,
                    UnityEngine.Random.Range(0.35f, 0.6f), GroundTint(0.9f, 1.05f));
            }
            int gritCount = Mathf.Clamp(Mathf.RoundToInt(4f * amount), 0, 10);
            for (int i = 0; i < gritCount; i++)
            {
                // Fast sprays along the deflection - churned earth spat by the blow.
                Vector3 dir = normal * UnityEngine.Random.Range(2f, 4f)
                            + along * UnityEngine.Random.Range(0.5f, 1.8f)
                            + UnityEngine.Random.insideUnitSphere * 1.2f;
                Emit(fx.grit, point + normal * 0.04f, dir,
                    UnityEngine.Random.Range(0.02f, 0.04f) * size,
                    UnityEngine.Random.Range(0.5f, 0.9f), GroundTint(0.45f, 0.65f));
            }
            if (Cfg.TabsImpacts.Value)
            {
                Emit(fx.flash, point + normal * 0.05f, Vector3.zero,
                    0.22f * size, 0.07f, new Color(1f, 0.95f, 0.8f, 1f));
            }
        }

        // A knockback aftershock: something punching the ground - dust charging outward
        // across the surface and, for stronger hits, a shock ring.
        public static void Slam(Vector3 point, float strength)
        {
            if (!On || !Instance.EnsureReady() || !Near(point, 50f)) return;
            var fx = Instance;
            float amount = Amount;
            float size = Size;
            // Charging dust: points spread around the hit, racing outward along the ground.
            int count = Mathf.Clamp(Mathf.RoundToInt((3f + 5f * strength) * amount), 0, 12);
            for (int i = 0; i < count; i++)
            {
                // Angles are evenly spaced around the circle with up to 0.5 rad of jitter. Max(1,
                // ...) guards the division, although the loop never runs when count is 0.
                float a = i / (float)Mathf.Max(1, count) * Mathf.PI * 2f + UnityEngine.Random.value * 0.5f;
                Vector3 ringDir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Emit(fx.puffs, point + ringDir * 0.18f * size + Vector3.up * 0.06f,
                    ringDir * UnityEngine.Random.Range(0.7f, 1.4f + 1.2f * strength)
                    + Vector3.up * UnityEngine.Random.Range(0.1f, 0.4f),
                    UnityEngine.Random.Range(0.16f, 0.26f + 0.14f * strength) * size,
                    UnityEngine.Random.Range(0.45f, 0.75f), GroundTint(0.9f, 1.05f));
            }
            // The shock ring shows only in tabs mode and only for strengths above 0.35.
            if (Cfg.TabsImpacts.Value && strength > .35f)
            {
                Emit(fx.rings, point + Vector3.up * 0.05f, Vector3.zero,
                    (0.9f + strength * 0.9f) * size, 0.28f, new Color(1f, 1f, 1f, 0.55f));
            }
        }

        // Big burst at the blast point: hot flash, white shock ring, expanding dust/smoke cloud.
        // 'radius' is the attack's damage radius.
        public static void Blast(Vector3 pos, float radius, float damage)
        {
            if (!On || !Instance.EnsureReady() || !Near(pos, 110f)) return;
            var fx = Instance;
            float amount = Amount;
            float size = Size;
            // Radius is clamped to 1–12, and most sizes and speeds follow its square root. For
            // example, r = 9 gives ×3, so a 12 m blast is not twelve times as big as a 1 m one.
            float r = Mathf.Clamp(radius, 1f, 12f);
            // Blasts with ground below them react at the floor; others keep their origin.
            Vector3 ground = pos;
            bool groundBurst = false;
            // The probe starts half a unit above the blast and reaches 3 + r down. Only blasts
            // with a hit count as ground bursts, and only those throw debris.
            if (BloodFX.GroundBelow(pos + Vector3.up * 0.5f, 3f + r, out Vector3 hit, out _))
            {
                ground = hit;
                groundBurst = true;
            }
            bool tabs = Cfg.TabsImpacts.Value;
            if (tabs)
            {
                Emit(fx.flash, pos, Vector3.zero,
                    r * 1.6f * size, 0.12f, new Color(1f, 0.85f, 0.55f, 1f));
                Emit(fx.rings, ground + Vector3.up * 0.08f, Vector3.zero,
                    r * 3.2f * size, 0.42f, new Color(1f, 0.95f, 0.85f, 0.75f));
            }
            // Max(0.3, amount) gives the ring of puffs and the smoke a floor, so a blast still
            // shows 4 puffs in tabs mode (14 × 0.3 = 4.2) even with the sliders at zero. The grit
            // count below has no such floor.
            int puffCount = Mathf.Clamp(Mathf.RoundToInt((tabs ? 14f : 24f) * Mathf.Max(0.3f, amount)), 0, 30);
            for (int i = 0; i < puffCount; i++)
            {
                float a = i / (float)Mathf.Max(1, puffCount) * Mathf.PI * 2f + UnityEngine.Random.value * .3f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Born at the burst point, charging radially outward.
                float rr = UnityEngine.Random.Range(3f, 6f) * Mathf.Sqrt(r);
                Emit(fx.puffs,
                    ground + dir * r * 0.25f + Vector3.up * 0.25f,
                    dir * rr + Vector3.up * UnityEngine.Random.Range(0.2f, 0.9f),
                    UnityEngine.Random.Range(0.45f, 0.75f) * Mathf.Sqrt(r) * size,
                    UnityEngine.Random.Range(0.6f, 1.1f), GroundTint(0.85f, 1f));
            }
            // Mushroom cap: a second wave of dust boiling up fast then drifting out and settling.
            int smokeCount = Mathf.Clamp(Mathf.RoundToInt(8f * Mathf.Max(0.3f, amount)), 0, 14);
            for (int i = 0; i < smokeCount; i++)
            {
                Vector3 p = ground + UnityEngine.Random.insideUnitSphere * r * 0.25f
                          + Vector3.up * UnityEngine.Random.Range(0.3f, 1.2f) * Mathf.Sqrt(r);
                Vector3 v = (Vector3.up * UnityEngine.Random.Range(1.2f, 3f))
                                + UnityEngine.Random.insideUnitSphere * .8f;
                Color c = tabs ? new Color(0.36f, 0.34f, 0.32f) : new Color(0.16f, 0.15f, 0.14f);
                c *= UnityEngine.Random.Range(.8f, 1.15f);
                c.a = 1f;
                Emit(fx.smoke, p, v,
                    UnityEngine.Random.Range(0.8f, 1.4f) * Mathf.Sqrt(r) * size,
                    tabs ? UnityEngine.Random.Range(1.4f, 2.4f) : UnityEngine.Random.Range(4f, 7f),
                    c);
            }
            int gritCount = Mathf.Clamp(Mathf.RoundToInt(16f * amount), 0, 40);
            for (int i = 0; i < gritCount; i++)
            {
                // Fast sprays thrown up out of the centre.
                Vector3 dir = Vector3.up * UnityEngine.Random.Range(4f, 10f)
                            + UnityEngine.Random.insideUnitSphere * 5f;
                Emit(fx.grit, ground + Vector3.up * 0.2f, dir,
                    UnityEngine.Random.Range(0.03f, 0.07f) * size,
                    UnityEngine.Random.Range(1.2f, 2.4f), GroundTint(0.3f, 0.55f));
            }
            if (tabs)
            {
                // Thin hot streaks punching up out of the blast.
                int sparkCount = Mathf.RoundToInt(12f * Mathf.Max(0.3f, amount));
                for (int i = 0; i < sparkCount; i++)
                {
                    Emit(fx.sparks, pos,
                        UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(6f, 14f) + Vector3.up * 3f,
                        UnityEngine.Random.Range(0.04f, 0.08f) * size,
                        UnityEngine.Random.Range(0.25f, 0.6f), new Color(1f, 0.7f, 0.3f, 1f));
                }
            }
            // Dirt clods thrown out of the ground.
            if (groundBurst) fx.Debris(ground, r, damage);
        }

        // Melee clash: a hot bright pop where blades collide, a directional spray of sparks
        // and dust in the struck direction, plus a small floor burst if there is ground
        // nearby. scale grows for heavier attacks so power reads through size and density.
        public static void Clash(Vector3 point, Vector3 dir, float scale)
        {
            if (!On || !Instance.EnsureReady() || !Near(point, 80f)) return;
            var fx = Instance;
            // Clashes are floored at 0.4 and clamped to at least 6 sparks and 8 embers, so a clash
            // always reads even with the sliders at zero.
            float amount = Mathf.Max(0.4f, Amount);
            float size = Size * scale;

            // The hit itself: an instant white pop with a fast gold ember behind it.
            Emit(fx.flash, point, Vector3.zero, 1.15f * size, 0.11f, new Color(1f, 0.98f, 0.9f, 1f));
            Emit(fx.flash, point, Vector3.zero, 0.6f * size, 0.22f, new Color(1f, 0.8f, 0.42f, 1f));

            // Spark spray leaning the way the hit was travelling, with a forward bias so the
            // impact feels like it has direction.
            Vector3 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // side is perpendicular to the hit and to world up. A hit straight up or down gives a
            // zero cross product, so that case falls back to world right.
            Vector3 side = Vector3.Cross(d, Vector3.up);
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            side.Normalize();
            // up completes a frame with side, perpendicular to d. The lateral spray below is
            // therefore a ring around the hit direction.
            Vector3 up = Vector3.Cross(d, side);
            int sparkCount = Mathf.Clamp(Mathf.RoundToInt(14f * amount), 6, 22);
            for (int i = 0; i < sparkCount; i++)
            {
                // sparkCount is at least 6, so the division never sees zero.
                float a = i / (float)sparkCount * Mathf.PI * 2f + UnityEngine.Random.value * 0.25f;
                Vector3 lateral = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                var c = UnityEngine.Random.value < 0.55f
                    ? new Color(1f, UnityEngine.Random.Range(0.78f, 0.9f), UnityEngine.Random.Range(0.4f, 0.55f), 1f)
                    : new Color(1f, 0.97f, 0.9f, 1f);
                Emit(fx.puffs,
                    point + lateral * 0.12f * size,
                    lateral * UnityEngine.Random.Range(2.6f, 4.2f) * Mathf.Sqrt(scale),
                    UnityEngine.Random.Range(0.16f, 0.28f) * size,
                    UnityEngine.Random.Range(0.25f, 0.45f), c);
            }
            int hotCount = Mathf.Clamp(Mathf.RoundToInt(22f * amount), 8, 40);
            for (int i = 0; i < hotCount; i++)
            {
                Vector3 v = (UnityEngine.Random.onUnitSphere + Vector3.up * 0.4f)
                          * UnityEngine.Random.Range(5f, 12f) * Mathf.Sqrt(scale);
                Emit(fx.sparks, point, v,
                    UnityEngine.Random.Range(0.03f, 0.07f) * size,
                    UnityEngine.Random.Range(0.2f, 0.55f), new Color(1f, UnityEngine.Random.Range(0.7f, 0.95f), 0.4f, 1f));
            }

            // Floor burst for heavier clashes near the ground.
            if (BloodFX.GroundBelow(point + Vector3.up * 0.3f, 3f * scale, out Vector3 floor, out _))
            {
                Emit(fx.rings, floor + Vector3.up * 0.06f, Vector3.zero, 2.8f * size, 0.38f, new Color(1f, 0.97f, 0.9f, 0.75f));
                Slam(floor, 0.9f);
            }
        }

        // A lone flash for a normal protected hit, so even side clashes register at a glance.
        public static void HitFlash(Vector3 point, float strength)
        {
            // A lone flash exists only in tabs mode. Otherwise a normal protected hit emits
            // nothing.
            if (!On || !Cfg.TabsImpacts.Value || !Instance.EnsureReady() || !Near(point, 45f)) return;
            Emit(Instance.flash, point, Vector3.zero,
                (0.25f + 0.35f * Mathf.Clamp01(strength)) * Size,
                0.08f, new Color(1f, 1f, 1f, 0.9f));
        }

        // Riser for wind-up pulses: fine embers drifting up from the attacker while a heavy
        // windup charges, a growing announcement of the blow about to land.
        public static void Embers(Vector3 point, float scale)
        {
            if (!On || !Instance.EnsureReady() || !Near(point, 60f)) return;
            var fx = Instance;
            Emit(fx.sparks, point,
                Vector3.up * UnityEngine.Random.Range(1.5f, 3f) + UnityEngine.Random.insideUnitSphere * 0.8f,
                UnityEngine.Random.Range(0.03f, 0.06f) * scale, UnityEngine.Random.Range(0.4f, 0.9f),
                new Color(1f, UnityEngine.Random.Range(0.35f, 0.6f), 0.1f, 1f));
            // Occasional thin smoke wisp from a body that is cooking.
            if (UnityEngine.Random.value < 0.3f)
            {
                var c = new Color(0.3f, 0.28f, 0.27f, 1f);
                Emit(fx.smoke, point + Vector3.up * 0.2f,
                    Vector3.up * UnityEngine.Random.Range(0.8f, 1.6f),
                    UnityEngine.Random.Range(0.25f, 0.45f) * scale, UnityEngine.Random.Range(0.8f, 1.4f), c);
            }
        }

        // Persistent hotspot flame: a per-frame particle dribble from the fire system, rising and
        // flickering around 'point'. k is the current flame strength (0 = just lit, 1 = full blaze);
        // as a fire dies and k falls the flames get thinner and smaller.
        public static void Flame(Vector3 point, float scale, float k)
        {
            // Flames can be null if the build stopped partway, so this guard checks the system as
            // well as readiness.
            if (!On || !Instance.EnsureReady() || Instance.flames == null || !Near(point, 70f)) return;
            var fx = Instance;
            float t = Mathf.Clamp01(k);
            Color tint = Color.Lerp(new Color(1f, 0.32f, 0.06f, 1f), new Color(1f, 0.62f, 0.18f, 1f),
                UnityEngine.Random.value);
            tint.a = Mathf.Lerp(0.45f, 0.9f, t);
            Emit(fx.flames, point + UnityEngine.Random.insideUnitSphere * 0.05f * scale,
                Vector3.up * UnityEngine.Random.Range(0.6f, 1.5f) * Mathf.Sqrt(Mathf.Max(0.3f, scale))
                + UnityEngine.Random.insideUnitSphere * 0.25f,
                UnityEngine.Random.Range(0.12f, 0.24f) * scale * Mathf.Lerp(0.6f, 1.15f, t),
                UnityEngine.Random.Range(0.3f, 0.6f), tint);
        }

        // Persistent hotspot smoke: a soft rising plume from 'point'; k is the fire strength,
        // a stronger fire gives a denser, bigger plume and the odd spark.
        public static void Smoulder(Vector3 point, float scale, float k)
        {
            if (!On || !Instance.EnsureReady() || !Near(point, 60f)) return;
            var fx = Instance;
            float t = Mathf.Clamp01(k);
            // Dark sooty smoke.
            float grey = UnityEngine.Random.Range(0.16f, 0.26f);
            var c = new Color(grey, grey * 0.96f, grey * 0.92f, Mathf.Lerp(0.35f, 0.8f, t));
            Emit(fx.smoke, point + Vector3.up * 0.05f * scale,
                Vector3.up * UnityEngine.Random.Range(0.35f, 0.8f) + UnityEngine.Random.insideUnitSphere * 0.12f,
                UnityEngine.Random.Range(0.18f, 0.36f) * scale * Mathf.Lerp(0.7f, 1.2f, t),
                UnityEngine.Random.Range(1.8f, 3.4f), c);
            // Occasional small spark rising out of the plume.
            if (UnityEngine.Random.value < 0.25f * t)
            {
                Emit(fx.sparks, point,
                    Vector3.up * UnityEngine.Random.Range(0.6f, 1.6f) + UnityEngine.Random.insideUnitSphere * 0.4f,
                    UnityEngine.Random.Range(0.02f, 0.04f) * scale, UnityEngine.Random.Range(0.5f, 1.1f),
                    new Color(1f, UnityEngine.Random.Range(0.3f, 0.5f), 0.08f, 1f));
            }
        }

        // Dark ash that falls from the flame area while a persistent fire burns and settles after it
        // dies: a handful of near-black, blown-around flakes (occasional dim ember mixed in while the
        // fire is still hot). 'point' is the flame point, k the flame strength (1 = still burning).
        public static void Ash(Vector3 point, float scale, float k)
        {
            if (!On || !Instance.EnsureReady() || Instance.ash == null || !Near(point, 55f)) return;
            float drop = Mathf.Clamp01(k);
            // A zero or negative ash density turns off both the flakes and the lingering smoke.
            float dens = Cfg54.Ash;
            if (dens <= 0f) return;
            var fx = Instance;
            // 1–2.6 flakes per call times density, capped at 6. For example, density 2 gives 2 to
            // 5 flakes.
            int count = Mathf.Clamp(Mathf.RoundToInt(UnityEngine.Random.Range(1f, 2.6f) * dens), 0, 6);
            for (int i = 0; i < count; i++)
            {
                // Mostly near-black flakes; now and then a dim glowing bit while it is hot.
                float grey = UnityEngine.Random.Range(0.42f, 0.78f);
                // The chance of a glowing ember is 12% at full flame strength and falls to zero as
                // k drops.
                Color c = UnityEngine.Random.value < 0.12f * drop
                    ? new Color(1f, 0.45f, 0.15f, 1f)
                    : new Color(grey, grey * 0.97f, grey * 0.93f, UnityEngine.Random.Range(0.55f, 0.9f));
                Vector3 vel = Vector3.up * UnityEngine.Random.Range(0.25f, 0.9f) * Mathf.Lerp(0.5f, 1.2f, drop)
                            + Flat3(UnityEngine.Random.insideUnitSphere) * 0.35f;
                Emit(fx.ash, point + UnityEngine.Random.insideUnitSphere * 0.08f * scale, vel,
                    UnityEngine.Random.Range(0.012f, 0.03f) * scale,
                    UnityEngine.Random.Range(2.5f, 5f), c);
            }
            // Lingering dark smoke still boiling out of a hot fire that is just settling.
            if (UnityEngine.Random.value < 0.18f * dens)
            {
                float grey = UnityEngine.Random.Range(0.45f, 0.6f);
                Emit(fx.smoke, point, Vector3.up * UnityEngine.Random.Range(0.15f, 0.4f)
                            + UnityEngine.Random.insideUnitSphere * 0.1f,
                    UnityEngine.Random.Range(0.12f, 0.22f) * scale, UnityEngine.Random.Range(1f, 1.8f),
                    new Color(grey, grey, grey * 0.97f, 0.45f));
            }
        }

        /// <summary>
        /// Drops the vertical part so the random drift stays horizontal, while the rise comes only
        /// from the up term.
        /// </summary>
        static Vector3 Flat3(Vector3 v) { v.y = 0f; return v; }

        // Cool idle sparks around a body: a couple of brief cyan pops from a random joint.
        public static void Sparks(Vector3 point, float scale)
        {
            if (!On || !Instance.EnsureReady() || !Near(point, 60f)) return;
            var fx = Instance;
            for (int i = 0; i < 2; i++)
            {
                Emit(fx.sparks, point, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 5f),
                    UnityEngine.Random.Range(0.02f, 0.05f) * scale, UnityEngine.Random.Range(0.08f, 0.2f),
                    new Color(0.6f, 0.8f, 1f, 1f));
            }
            if (UnityEngine.Random.value < 0.25f)
            {
                Emit(fx.flash, point, Vector3.zero, 0.3f * scale, 0.05f, new Color(0.6f, 0.8f, 1f, 1f));
            }
        }

        static bool Near(Vector3 p, float range)
        {
            var cam = Cinematics.ActiveCamera;
            // With no active camera, every effect counts as near. Otherwise the point must be
            // within range, compared squared, and visible with a margin of max(2, 4% of range).
            // For example, 50 gives 2 and 110 gives 4.4.
            return cam == null || ((cam.transform.position - p).sqrMagnitude < range * range
                && ViewCull.Visible(p, Mathf.Max(2f, range * 0.04f)));
        }

        internal void Clear()
        {
            // Before the build every system field is null, so clearing must wait for ready.
            if (!ready) return;
            puffs.Clear(); grit.Clear(); smoke.Clear(); flash.Clear(); rings.Clear(); sparks.Clear();
            // These systems are checked individually because they are made later in the build and
            // can be missing.
            ClearIf(flames); ClearIf(ash); ClearIf(clods); ClearIf(column); ClearIf(gunsmoke);
        }
        static void ClearIf(ParticleSystem ps) { if (ps != null) ps.Clear(); }

        //
        // v5.5 blast and muzzle-smoke set (driven by the v55 toggles). Three more emitter systems
        // plus a solid clod material: dirt clods with real gravity that kick up dust puffs when
        // they land, dark rounded smoke columns rising from ground-burst fires, and low drifting
        // gunpowder smoke from weapon discharges.
        //
        void MakeV55(Shader alpha, Material puffMat, Material smokeMat)
        {
            // Clods are SOLID chunks: alpha shader so only the texture's own jagged fragment
            // (with soft edges) shows, never a square.
            var clodMat = Mat(alpha, "CO_Clod", ClodTex());
            clods = Make("CO_Clods", clodMat, 500, 1.0f, null, 0f,
                true, ParticleSystemRenderMode.Billboard, true);
            var cc = clods.collision;
            cc.bounce = 0.18f;
            cc.dampen = 0.7f;
            cc.radiusScale = 0.6f;
            // Clods slowed below 0.7 by a collision are removed instead of sliding or jittering on
            // the ground.
            cc.minKillSpeed = 0.7f;
            clods.GetComponent<ParticleSystemRenderer>().maxParticleSize = 0.4f;
            var clodSpin = clods.rotationOverLifetime;
            clodSpin.enabled = true;
            clodSpin.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            // One quick dust puff per clod hit, driven from the clod system's own collision.
            cc.sendCollisionMessages = true;
            clods.gameObject.AddComponent<ClodReceiver>().owner = this;
            // Dark rounded smoke columns: soft mushroom puffs, no dust collision (a column must be able
            // to rise off the ground), a touch of rise via negative gravity, slow shearing rotation.
            column = Make("CO_SmokeColumn", smokeMat, 360, -0.015f,
                new AnimationCurve(new Keyframe(0f, .35f, 0f, 2.2f), new Keyframe(.4f, 1f, 1f, 1f),
                    new Keyframe(1f, 1.7f, .5f, 0f)), 0.03f, false, ParticleSystemRenderMode.Billboard, false);
            // Fade in, hold to ~55% at a lowered alpha, then fade out so the column thins out and
            // vanishes instead of dying at full strength in plain view.
            SetFade(column, .12f, .55f, .75f);
            var colSpin = column.rotationOverLifetime;
            colSpin.enabled = true;
            colSpin.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            // Gunpowder smoke: low and fast-expanding, drifts with wind.
            gunsmoke = Make("CO_GunSmoke", smokeMat, 700, -0.02f,
                new AnimationCurve(new Keyframe(0f, .3f, 0f, 3f), new Keyframe(.3f, 1f, 1f, 1f),
                    new Keyframe(1f, 2.1f, .6f, 0f)), 0.28f, false, ParticleSystemRenderMode.Billboard, false);
            // Quick fade in, hold to ~40%, then fade out so the smoke thins out and vanishes
            // instead of dying at full strength.
            SetFade(gunsmoke, .05f, .4f, .7f);
        }

        // Per-emitter fade envelope for the new smoke systems: ramp in until inAt, ease to
        // holdAlpha by holdTo, then fade to zero by lifetime end.
        static void SetFade(ParticleSystem ps, float inAt, float holdTo, float holdAlpha)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inAt),
                    new GradientAlphaKey(holdAlpha, holdTo), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        // Clod texture: a jagged chunk whose outline radius varies per angular sector (seeded so it is
        // the same every run) with a sharp but soft-edged cutoff, filled with a light, slightly shaded
        // noisy grey so particle tinting gives the colour.
        static Texture2D ClodTex(int n = 32)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp, name = "CO_ClodTex"
            };
            // The fixed seed gives the same clod outline on every run.
            var rng = new System.Random(77);
            var edge = new float[12];
            // There are twelve sector radii between 0.62 and 0.92 of the half-width, so the chunk
            // always stays inside the texture.
            for (int i = 0; i < edge.Length; i++) edge[i] = 0.62f + 0.3f * (float)rng.NextDouble();
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + .5f) / n * 2f - 1f, dy = (y + .5f) / n * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Outline radius blended between the two neighbouring sectors.
                    float sector = (Mathf.Atan2(dy, dx) / 6.2832f + .5f) * edge.Length;
                    int s = (int)sector % edge.Length;
                    float rim = Mathf.Lerp(edge[s], edge[(s + 1) % edge.Length], sector - Mathf.Floor(sector));
                    // The edge softens over about 1/9 of the half-width. Pixels outside the rim
                    // are fully transparent.
                    float alpha = Mathf.Clamp01((rim - d) * 9f);
                    // Soft per-pixel noise: synthesized here instead of allocated per clod.
                    float v = Mathf.Lerp(.55f, 1.05f, Mathf.Clamp01(.5f + dy * .6f))
                        * (.85f + .15f * Mathf.PerlinNoise(x * .5f, y * .5f));
                    px[y * n + x] = new Color(v, v, v, alpha);
                }
            }
            t.SetPixels32(px);
            // This builds mipmaps and releases the CPU copy, so the texture cannot be read or
            // changed after this point.
            t.Apply(true, true);
            return t;
        }

        // One wind vector per weapon battle, shared by the gunsmoke and smoke-column systems so
        // everyone on the field drifts the same way.
        float windBattle = -1f;
        /// <summary>
        /// This default is used by the smoke column until a Wind() call has rolled a battle wind.
        /// </summary>
        static Vector3 wind = new Vector3(0.4f, 0, 0.2f);
        void Wind()
        {
            // The wind is re-rolled once per battle in a random direction at 0.25–0.7, shared by
            // every caller.
            if (windBattle != OverhaulManager.BattleStartTime)
            {
                windBattle = OverhaulManager.BattleStartTime;
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                wind = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * UnityEngine.Random.Range(0.25f, 0.7f);
            }
        }
        internal static Vector3 WindVelocity { get { return wind; } }

        // Dirt clods flung out and AWAY from the blast: real gravity arcs, living 2.5-4.5s with a
        // CollisionModule bounce and a tiny dust puff via ClodReceiver, plus one "Clod" sound.
        void Debris(Vector3 ground, float radius, float damage)
        {
            // Blasts under 40 damage throw no clods. force is damage/250 clamped to 0.4–2, so 100
            // damage gives 0.4 and 250 gives 1. At amount 1 that means 14 × force clods, between 4
            // and 40.
            if (!Cfg55.On(Cfg55.BlastDebris) || clods == null || damage < 40f) return;
            float amount = Mathf.Max(0.3f, Amount);
            float size = Size;
            float force = Mathf.Clamp(damage / 250f, 0.4f, 2f);
            Color c = GroundTint(0.35f, 0.55f);
            int count = Mathf.Clamp(Mathf.RoundToInt(14f * force * amount), 4, 40);
            for (int i = 0; i < count; i++)
            {
                // Outward hemisphere with the up bias (clods arc up a moment and come down).
                Vector3 dir = (UnityEngine.Random.insideUnitSphere * 0.75f
                               + Vector3.up * UnityEngine.Random.Range(0.6f, 1.2f)).normalized;
                float speed = UnityEngine.Random.Range(5f, 13f) * Mathf.Sqrt(force);
                // Dark brown-grey split across the GroundTint range.
                Color cc = c * UnityEngine.Random.Range(0.75f, 1.15f); cc.a = 1f;
                Emit(clods, ground + Vector3.up * 0.25f + UnityEngine.Random.insideUnitSphere * radius * 0.2f,
                    dir * speed,
                    UnityEngine.Random.Range(0.05f, 0.16f) * size * Mathf.Sqrt(force),
                    UnityEngine.Random.Range(2.5f, 4.5f), cc);
            }
            // Volume follows force, 0.57 at force 0.4 up to 1. The pitch varies per blast.
            Sfx.Play(Sfx.Kind.Clod, ground, Mathf.Clamp(0.45f + 0.3f * force, 0.4f, 1f),
                UnityEngine.Random.Range(0.75f, 1.15f));
        }

        // Throttle for the dust burst each landed clod puffs up around where it hit - many bounces
        // pile up in the same spot, so the burst is capped per frame instead of running flat-out.
        readonly List<ParticleCollisionEvent> clodEvents = new List<ParticleCollisionEvent>(32);
        int clodDustFrame = -1;
        int clodDustCount;

        // Main-thread collision callback from the clod system: a quick low dust puff where a clod hits.
        internal void OnClodCollision(GameObject other)
        {
            // Collision messages can arrive before the build finishes or for a destroyed collider.
            // In either case nothing is emitted.
            if (!ready || clods == null || other == null) return;
            int n = clods.GetCollisionEvents(other, clodEvents);
            // The counter resets on a new frame, so the cap of 24 puffs covers every collision
            // callback within one frame, not each call separately.
            if (Time.frameCount != clodDustFrame) { clodDustFrame = Time.frameCount; clodDustCount = 0; }
            for (int i = 0; i < n && clodDustCount < 24; i++)
            {
                var ev = clodEvents[i];
                // Clods hitting at under 2 units/s, including ones already resting, raise no dust.
                if (ev.velocity.sqrMagnitude < 4f) continue;
                clodDustCount++;
                Vector3 nrm = ev.normal.sqrMagnitude > .01f ? ev.normal : Vector3.up;
                Emit(puffs, ev.intersection + nrm * 0.05f,
                    nrm * UnityEngine.Random.Range(0.3f, 0.8f) + UnityEngine.Random.insideUnitSphere * 0.25f,
                    UnityEngine.Random.Range(0.1f, 0.2f) * Size, UnityEngine.Random.Range(0.4f, 0.7f),
                    GroundTint(0.85f, 1f));
            }
        }

        // A weapon hit lighting off fireballs with thick black smoke, and for heavy hits one
        // wide dark dome of smoke rising from the ground. radius/damage drive size.
        public static void GunpowderBlast(Vector3 pos, float radius, float damage)
        {
            if (!On || !Instance.EnsureReady() || !Near(pos, 140f)) return;
            ImpactFX fx = Instance;
            fx.Wind();
            float r = Mathf.Clamp(radius, 1f, 12f);
            float sR = Mathf.Sqrt(r);
            float size = Size;
            float amount = Mathf.Max(0.4f, Amount);

            // Fireballs: a hot core plus a wreath of licking flame.
            if (Cfg55.On(Cfg55.BlastFireballs) && fx.flames != null)
            {
                int n = Mathf.Clamp(Mathf.RoundToInt(14f * amount), 8, 26);
                for (int i = 0; i < n; i++)
                {
                    Vector3 d = UnityEngine.Random.onUnitSphere;
                    // This forces the flame directions into the upper hemisphere, with y between
                    // 0.2 and 1.0.
                    d.y = Mathf.Abs(d.y) * 0.8f + 0.2f;
                    // The first third are hot cores. For example, n = 14 gives 4 cores and 10
                    // wreath flames.
                    bool core = i < n / 3;
                    Color c = core
                        ? new Color(1f, 0.92f, 0.62f, 1f)
                        : Color.Lerp(new Color(1f, 0.5f, 0.12f, 1f), new Color(0.9f, 0.25f, 0.05f, 1f),
                            UnityEngine.Random.value);
                    Emit(fx.flames, pos + d * 0.2f * sR,
                        d * UnityEngine.Random.Range(core ? 1.5f : 2.5f, core ? 3f : 5.5f) * sR
                        + Vector3.up * UnityEngine.Random.Range(0.5f, 1.8f),
                        UnityEngine.Random.Range(0.55f, 1.1f) * sR * size * (core ? 0.8f : 1f),
                        UnityEngine.Random.Range(0.35f, 0.7f), c);
                }
                // Thick black smoke boiling alongside the flames.
                int sk = Mathf.Clamp(Mathf.RoundToInt(8f * amount), 4, 14);
                for (int i = 0; i < sk; i++)
                {
                    float g = UnityEngine.Random.Range(0.07f, 0.14f);
                    Emit(fx.smoke, pos + UnityEngine.Random.insideUnitSphere * 0.4f * sR + Vector3.up * 0.4f * sR,
                        Vector3.up * UnityEngine.Random.Range(1.6f, 3.4f) + UnityEngine.Random.insideUnitSphere * 1.2f,
                        UnityEngine.Random.Range(0.9f, 1.6f) * sR * size,
                        UnityEngine.Random.Range(2.2f, 3.6f), new Color(g, g * 0.95f, g * 0.9f, 0.9f));
                }
            }

            // One rounded dark smoke dome rising from the ground, for hits of 90 damage and up.
            if (Cfg55.On(Cfg55.SmokeColumns) && fx.column != null && damage >= 90f)
            {
                Vector3 groundPos = pos;
                if (BloodFX.GroundBelow(pos + Vector3.up * 0.5f, 3f + r, out Vector3 hit, out _))
                    groundPos = hit;
                // ONE cloud per blast, not dribbles: a dense burst of big overlapping long-lived puffs
                // stacked upward, so the dome forms all at once.
                int puffs = Mathf.Clamp(Mathf.RoundToInt(10f * Mathf.Clamp(damage / 250f, 0.6f, 1.8f)), 6, 18);
                for (int i = 0; i < puffs; i++)
                {
                    // t runs from 0 up to just under 1 and stacks later puffs higher,
                    // slower-rising and darker.
                    float t = i / (float)puffs;
                    float g = UnityEngine.Random.Range(.2f, .3f) - 0.08f * t;
                    Vector3 v = Vector3.up * UnityEngine.Random.Range(0.7f, 1.6f) * (1f - 0.4f * t)
                              + wind * UnityEngine.Random.Range(0.6f, 1.2f)
                              + UnityEngine.Random.insideUnitSphere * 0.15f;
                    Emit(fx.column, groundPos + UnityEngine.Random.insideUnitSphere * r * 0.35f
                        + Vector3.up * (0.4f + t * 1.6f * sR), v,
                        UnityEngine.Random.Range(1.1f, 1.9f) * sR * size,
                        UnityEngine.Random.Range(10f, 18f),
                        new Color(g, g * .96f, g * .92f, .5f));
                }
            }
        }

        // A weapon discharging: a short-lived cloud at the muzzle billowing out along the shot
        // then drifting with the wind. size scales the cloud; larger weapons get more smoke.
        public static void MuzzleSmoke(Vector3 pos, Vector3 dir, float size)
        {
            // This path does not go through On, so muzzle smoke follows only its own toggle and
            // runs even with ImpactEffects off. That is why it checks Instance itself.
            if (!Cfg55.On(Cfg55.MuzzleSmoke) || Instance == null || !Instance.EnsureReady()
                || Instance.gunsmoke == null || !Near(pos, 70f)) return;
            ImpactFX fx = Instance;
            fx.Wind();
            Vector3 d = dir.sqrMagnitude > .0001f ? dir.normalized : Vector3.forward;
            float sS = Mathf.Clamp(size, 0.5f, 4f);
            // Larger weapons get a beat more smoke; small ones only a couple of puffs.
            int n = sS > 2f ? Mathf.RoundToInt(6f + 3f * sS) : UnityEngine.Random.Range(2, 4);
            for (int i = 0; i < n; i++)
            {
                // Light grey powder smoke.
                float g = UnityEngine.Random.Range(0.62f, 0.8f);
                Vector3 v = d * UnityEngine.Random.Range(1.2f, 3.5f) * Mathf.Sqrt(sS)
                          + UnityEngine.Random.insideUnitSphere * 0.4f * sS + wind * 0.5f + Vector3.up * 0.15f;
                Emit(fx.gunsmoke, pos + d * UnityEngine.Random.Range(0.05f, 0.25f) * sS, v,
                    UnityEngine.Random.Range(0.12f, 0.22f) * sS * Size,
                    UnityEngine.Random.Range(1.4f, 2.8f) * Mathf.Lerp(1f, 1.8f, (sS - 1f) / 3f),
                    new Color(g, g, g * .97f, .5f));
            }
            // Large weapons kick the shared ground-impact puffs too when there is ground to hit.
            if (sS > 2f && BloodFX.GroundBelow(pos + Vector3.up * 0.3f, 3f, out var floor, out _))
                Slam(floor, Mathf.Clamp01(0.35f + 0.15f * sS));
        }
    }
}
