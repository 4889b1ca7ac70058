/*
 * Runs an end-of-battle scene from a single component whose latest instance is reachable through
 * static members. Begin tallies each side's fallen and standing units, takes the centre of the
 * dead, builds the caption strings, and creates hidden crows that appear one by one. Update drives
 * everything each frame. It ends the scene when the battle or its setting goes away, and it eases
 * the Blend value. It rebuilds the dead and alive lists every 1.5 s, plays wind and steps each
 * crow through its state machine. Every 0.25 s it emits fly particles over nearby corpses, even
 * when no aftermath is running. The dead and alive lists are shared by the flies, the crows'
 * choice of landing spot and their shooing check. OnGUI draws the caption from strings fixed at
 * the start, and any exception in Update switches the whole component off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Once a battle is over, the field is left with what's left. Crows circle the dead, come down to
    /// peck beside them, and fly off when the camera, or anything alive, gets too close. Flies gather
    /// over the fallen and a buzz goes with them. A caption shows each side's toll.
    ///
    /// Crows are meshes built here: a shaded body with two wings hung off it that flap in turn, each
    /// crow with its own size, orbit and flap rate.
    /// </summary>
    public class Aftermath : MonoBehaviour
    {
        /// <summary>
        /// The instance set by the most recent Awake; Begin and the static properties all go
        /// through it.
        /// </summary>
        private static Aftermath inst;
        private bool active;
        private float start;
        /// <summary>
        /// Eased value behind Blend. While running it climbs toward a target that starts at 1.5 s
        /// and reaches 1 at 7.5 s; after End it is zeroed at once.
        /// </summary>
        private float blend;
        /// <summary>
        /// Mean torso position of the fallen when the scene began, or the last kill's position if
        /// none had a torso; crows orbit and arrive around it.
        /// </summary>
        private Vector3 centre;
        /// <summary>
        /// Latched by the catch in Update and never cleared in this class, so one exception stops
        /// all later updates.
        /// </summary>
        private bool failed;
        private string title;
        private string tollRed;
        private string tollBlue;
        private string standing;
        private GUIStyle titleStyle;
        private GUIStyle lineStyle;
        private Texture2D white;
        private Material crowMat;
        private Mesh bodyMesh;
        private Mesh wingMesh;
        /// <summary>
        /// Unscaled time of the next RefreshBodies call.
        /// </summary>
        private float nextBodies;
        private ParticleSystem flies;
        /// <summary>
        /// Latched when fly setup fails, so FliesReady returns false at once from then on instead
        /// of retrying.
        /// </summary>
        private bool fliesFailed;
        private float nextFlies;
        private float nextBuzz;
        private float nextWind;

        private readonly List<Crow> crows = new List<Crow>();
        /// <summary>
        /// Rebuilt by RefreshBodies. Dead units feed the flies and PickBody; living ones can shoo a
        /// feeding crow.
        /// </summary>
        private readonly List<OverhaulUnit> dead = new List<OverhaulUnit>(64);
        private readonly List<OverhaulUnit> alive = new List<OverhaulUnit>(32);
        /// <summary>
        /// Scratch list reused by each TickFlies call for the corpses near the camera.
        /// </summary>
        private readonly List<OverhaulUnit> fly = new List<OverhaulUnit>(32);

        /// <summary>
        /// One of these is picked at random per scene and letter-spaced by Spaced.
        /// </summary>
        private static readonly string[] Titles =
        {
            "THE FIELD FELL SILENT", "AND THEN, SILENCE", "IT WAS OVER", "NO ONE CHEERED", "THE DUST SETTLED", "THE GUNS WENT QUIET"
        };

        public static bool Active => inst != null && inst.active;
        /// <summary>Seconds since it began, 0 when not running.</summary>
        public static float Age => Active ? Time.unscaledTime - inst.start : 0f;
        /// <summary>0 to 1, easing in once it has begun.</summary>
        public static float Blend => inst != null ? inst.blend : 0f;

        /// <summary>
        /// Each Awake overwrites inst, so with several instances the statics follow the last one
        /// awakened.
        /// </summary>
        private void Awake() { inst = this; }

        /// <summary>Called with where the last kill happened. Does nothing twice.</summary>
        public static void Begin(Vector3 lastKill)
        {
            // The inst.active check is what makes a second call a no-op while a scene is running.
            if (inst == null || inst.active || !Cfg55.On(Cfg55.Aftermath)) return;
            if (!OverhaulManager.InBattle) return;
            // A throw during setup is logged as a warning rather than reaching the caller; active
            // is already set by then.
            try { inst.StartAftermath(lastKill); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Aftermath: " + e.Message); }
        }

        private void StartAftermath(Vector3 lastKill)
        {
            active = true;
            // Recorded on the unscaled clock so every Age-based timing ignores time scale.
            start = Time.unscaledTime;

            // A mount and its rider count once: only mounts beyond the riders' count are added.
            int[] men = new int[2], beasts = new int[2], riders = new int[2];
            // The l-prefixed arrays count the living in the same three buckets.
            int[] lMen = new int[2], lBeasts = new int[2], lRiders = new int[2];

            Vector3 sum = Vector3.zero; int n = 0;
            var units = OverhaulUnit.All;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u == null || u.data == null || u.unit == null) continue;
                // Team value 0 is side 0, reported as RED; every other team value is pooled into
                // side 1, BLUE.
                int sd = (int)u.unit.Team == 0 ? 0 : 1;
                // A rider is never a beast here, so riders always land in men. Riders are also
                // tallied separately so that one mount per rider can be cancelled out below.
                bool beast = u.IsBeast && !u.unit.IsRider;
                bool rider = u.unit.IsRider;
                // Mortal counts as fallen here as well as Dead. Only fallen units with a torso
                // move the centre.
                if (u.data.Dead || u.Mortal)
                {
                    if (beast) beasts[sd]++; else men[sd]++;
                    if (rider) riders[sd]++;
                    if (u.torso != null) { sum += u.torso.position; n++; }
                }
                else
                {
                    if (beast) lBeasts[sd]++; else lMen[sd]++;
                    if (rider) lRiders[sd]++;
                }
            }
            // Worked case: 2 footmen plus 3 riders fell with 4 mounts, so men is 5, beasts 4 and
            // riders 3. The toll is 5 + max(0, 4 - 3) = 6. With only 3 mounts down it would be 5.
            int fallen = men[0] + Mathf.Max(0, beasts[0] - riders[0]);
            int fallenB = men[1] + Mathf.Max(0, beasts[1] - riders[1]);
            // Both sides are added into one standing figure, each side's spare beasts clamped at
            // zero like the tolls.
            int standingLeft = lMen[0] + lMen[1] + Mathf.Max(0, lBeasts[0] - lRiders[0]) + Mathf.Max(0, lBeasts[1] - lRiders[1]);
            centre = n > 0 ? sum / n : lastKill;

            title = Spaced(Titles[Random.Range(0, Titles.Length)]);
            tollRed = "RED   " + fallen + " FALLEN";
            tollBlue = "BLUE   " + fallenB + " FALLEN";
            // Exactly 1 and 0 get worded forms; any other count is printed as a number.
            standing = standingLeft == 1 ? "ONE LEFT STANDING"
                     : standingLeft == 0 ? "NONE LEFT STANDING"
                     : standingLeft + " STILL STANDING";

            // Crows are created here but kept inactive until their spawn time comes round in
            // TickCrows.
            SpawnCrows();
        }

        private static string Spaced(string s)
        {
            // Centred across the screen, so it wants letter spacing the way a title card does.
            char[] c = new char[s.Length * 2];
            int j = 0;
            // A space goes between characters but not after the last, so "IT" becomes "I T". The
            // buffer holds 2n chars but only 2n - 1 are used, hence the explicit length j.
            for (int i = 0; i < s.Length; i++) { c[j++] = s[i]; if (i < s.Length - 1) c[j++] = ' '; }
            return new string(c, 0, j);
        }

        private void End()
        {
            // Blend is zeroed outright rather than eased down.
            active = false;
            blend = 0f;
            // Crow objects are destroyed, but the material and meshes stay cached for the next
            // Begin.
            for (int i = 0; i < crows.Count; i++)
                if (crows[i].root != null) Destroy(crows[i].root.gameObject);
            crows.Clear();
            // Only the live particles are cleared; the particle system keeps running for the flies
            // that Update still emits outside the scene.
            if (flies != null) flies.Clear();
        }

        // -- main loop ---------------------------------------------------------------------------

        private void Update()
        {
            if (failed) return;
            try
            {
                // A running scene ends as soon as the battle ends or the setting is switched off
                // mid-way.
                if (active && (!OverhaulManager.InBattle || !Cfg55.On(Cfg55.Aftermath))) End();

                float fdt = Time.unscaledDeltaTime;
                // The target is (Age - 1.5) / 6 clamped to 0..1; at Age 4.5 it is 0.5. MoveTowards
                // caps the change at 1 per second while active and 2 per second otherwise.
                blend = Mathf.MoveTowards(blend, active ? Mathf.Clamp01((Age - 1.5f) / 6f) : 0f, fdt * (active ? 1f : 2f));

                // Who lies dead and who still stands, refreshed now and then.
                if (OverhaulManager.InBattle && Time.unscaledTime >= nextBodies)
                {
                    // Refreshed on a battle timer even when no scene is running, because the flies
                    // read the dead list too.
                    nextBodies = Time.unscaledTime + 1.5f;
                    RefreshBodies();
                }

                // Wind, now and then, around the camera.
                if (active && Cfg56.AftermathWind != null && Cfg56.AftermathWind.Value && Age > 2.5f && Time.unscaledTime >= nextWind)
                {
                    // The next gust comes 3.2 to 5.5 s later. It is placed 4 units from the camera
                    // in a random horizontal direction. If the random vector was vertical,
                    // normalized yields zero and the sound plays at the camera itself.
                    nextWind = Time.unscaledTime + Random.Range(3.2f, 5.5f);
                    var cam = Cinematics.ActiveCamera;
                    if (cam != null)
                    {
                        Vector3 d = Random.insideUnitSphere; d.y = 0f;
                        Sfx.Play(Sfx.Kind.Wind, cam.transform.position + d.normalized * 4f, Random.Range(0.45f, 0.7f), 0f);
                    }
                }

                // Crows move on scaled delta time capped at 0.05 s, so they freeze while time is
                // stopped and never leap after a long frame. Their state timers use Age, which
                // keeps counting meanwhile.
                if (active) TickCrows(Mathf.Min(Time.deltaTime, 0.05f));

                // Flies also need blood to be enabled, and they run four times a second regardless
                // of whether a scene is active.
                if (OverhaulManager.InBattle && Cfg55.On(Cfg55.CorpseFlies) && Cfg.BloodEnabled.Value && Time.unscaledTime >= nextFlies)
                {
                    nextFlies = Time.unscaledTime + 0.25f;
                    TickFlies();
                }
            }
            catch (System.Exception e) { failed = true; End(); Plugin.Log.LogWarning("Aftermath/flies off: " + e.Message); }
        }

        /// <summary>
        /// Only data.Dead decides the dead list here, unlike the tally in StartAftermath, which
        /// also counts Mortal units. Units without a torso are left out of both lists.
        /// </summary>
        private void RefreshBodies()
        {
            dead.Clear(); alive.Clear();
            var units = OverhaulUnit.All;
            for (int i = 0; i < units.Count; i++)
            {
                var u = units[i];
                if (u == null || u.torso == null || u.data == null) continue;
                if (u.data.Dead) dead.Add(u);
                else alive.Add(u);
            }
        }

        // -- Flies -------------------------------------------------------------------------------

        private bool FliesReady()
        {
            // Builds the particle system on first need and caches it; after a failure it stays
            // off.
            if (flies != null) return true;
            if (fliesFailed) return false;
            try
            {
                // The shaders are tried in order; if none is found, flies are disabled for good.
                Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                         ?? Shader.Find("Particles/Alpha Blended")
                         ?? Shader.Find("Sprites/Default");
                if (sh == null) { fliesFailed = true; return false; }

                var go = new GameObject("CO_Flies");
                go.transform.SetParent(transform, false);
                flies = go.AddComponent<ParticleSystem>();
                // The system is stopped and cleared before configuring, and emission stays off
                // below. Particles therefore come only from the explicit Emit calls in TickFlies.
                flies.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = flies.main;
                main.loop = true;
                main.playOnAwake = false;
                main.startSpeed = 0f;
                // World simulation space keeps each emitted fly where it was put, independent of
                // this object's transform.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 500;
                main.gravityModifier = 0f;

                var em = flies.emission; em.enabled = false;

                var sh2 = flies.shape; sh2.enabled = false;

                // Noise gives the wandering motion, and the velocity limit with damping keeps the
                // flies hovering near where they were emitted.
                var noise = flies.noise;
                noise.enabled = true;
                noise.strength = 1.6f;
                noise.frequency = 1.8f;
                noise.scrollSpeed = 1.3f;
                noise.damping = true;
                noise.quality = ParticleSystemNoiseQuality.Medium;

                var lv = flies.limitVelocityOverLifetime;
                lv.enabled = true;
                lv.limit = 1.2f;
                lv.dampen = 0.4f;

                var col = flies.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                // Alpha ramps up over the first 10% of each fly's life and down over the last 15%.
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) });
                col.color = g;

                var rend = go.GetComponent<ParticleSystemRenderer>();
                var mat = new Material(sh) { name = "CO_Fly", mainTexture = Tex.SoftDot(16, 3f) };
                // The tint is set only when the shader exposes _TintColor.
                if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                rend.sharedMaterial = mat;
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                // Keeps each fly from shrinking below a small share of the viewport when seen from
                // far off.
                rend.minParticleSize = 0.0015f;

                flies.Play();
                return true;
            }
            catch (System.Exception e) { fliesFailed = true; Plugin.Log.LogWarning("Flies off: " + e.Message); return false; }
        }

        private void TickFlies()
        {
            var cam = Cinematics.ActiveCamera;
            // With no camera or no known dead there is nothing to do.
            if (cam == null || dead.Count == 0) return;

            // Seconds a body must have been dead before flies come; it defaults to 10 without the
            // setting, and negatives clamp to 0.
            float after = Cfg55.FliesAfter != null ? Mathf.Max(0f, Cfg55.FliesAfter.Value) : 10f;
            Vector3 cp = cam.transform.position;

            // Nearest few to the camera. Flies far off screen are wasted particles.
            float now = Time.time;
            fly.Clear();
            for (int i = 0; i < dead.Count; i++)
            {
                var u = dead[i];
                if (u == null || u.torso == null || u.Bloodless) continue;
                // The body must have been dead strictly longer than the delay; bloodless bodies
                // never get flies.
                if (now - u.DeathTime <= after) continue;
                // Only bodies within 18 units of the camera qualify.
                if ((u.torso.position - cp).sqrMagnitude < 18f * 18f) { fly.Add(u); }
            }
            // The particle system is built only once there is something to emit.
            if (fly.Count == 0 || !FliesReady()) return;
            // Past 14 candidates the list is sorted by squared distance to the camera and trimmed
            // to the nearest 14.
            if (fly.Count > 14)
            {
                fly.Sort((a, b) =>
                {
                    Vector3 da = a.torso.position - cp; float na = da.sqrMagnitude;
                    return na.CompareTo((b.torso.position - cp).sqrMagnitude);
                });
                fly.RemoveRange(14, fly.Count - 14);
            }

            OverhaulUnit closest = null; float closestSq = float.MaxValue;
            for (int i = 0; i < fly.Count; i++)
            {
                var u = fly[i];
                // Scale is floored at 0.5 so small units still get a visible cloud.
                float scale = Mathf.Max(0.5f, u.Scale);
                // Few at first, more as time goes on.
                float ramp = Mathf.Clamp01((now - u.DeathTime - after) / 25f);
                // The chance of emitting is 0.4 + 0.6 × ramp, and given an emit, the chance of two
                // is 0.35 × ramp. At ramp 0 that is a 40% chance of one fly and never two; at ramp
                // 1 there is always one, and two 35% of the time. This is per body per
                // quarter-second tick.
                int n = Random.value < 0.4f + 0.6f * ramp ? (Random.value < 0.35f * ramp ? 2 : 1) : 0;
                for (int k = 0; k < n; k++)
                {
                    // Spawned within 0.35 × scale of the torso and lifted 0.15 × scale.
                    Vector3 p = u.torso.position + Random.insideUnitSphere * (0.35f * scale) + Vector3.up * (0.15f * scale);
                    flies.Emit(new ParticleSystem.EmitParams
                    {
                        position = p,
                        velocity = Random.insideUnitSphere * 0.4f,
                        startSize = Random.Range(0.018f, 0.028f),
                        startLifetime = Random.Range(1.8f, 3.4f),
                        startColor = new Color(0.03f, 0.03f, 0.035f, 1f),
                        applyShapeToPosition = false
                    }, 1);
                }
                // The nearest kept body is tracked so the buzz plays where flies are thickest near
                // the camera.
                float dsq = (u.torso.position - cp).sqrMagnitude;
                if (dsq < closestSq) { closestSq = dsq; closest = u; }
            }

            // The buzz, occasionally, close up.
            if (closest != null && closestSq < 7f * 7f && Time.unscaledTime >= nextBuzz)
            {
                nextBuzz = Time.unscaledTime + Random.Range(1.6f, 3.4f);
                Vector3 at = closest.torso.position + Random.insideUnitSphere * 0.4f;
                Sfx.Play(Sfx.Kind.Buzz, at, Random.Range(0.35f, 0.6f), 0f);
            }
        }

        // -- Crows -------------------------------------------------------------------------------

        private bool CrowsReady()
        {
            // The material doubles as the built flag; the meshes are built once alongside it. The
            // shader is borrowed from Gore.Flesh, so while that is null no crows spawn and setup
            // is retried on the next Begin.
            if (crowMat != null) return true;
            var flesh = Gore.Flesh;
            if (flesh == null) return false;
            // No texture, so the crow is the flat dark colour set below.
            crowMat = new Material(flesh.shader) { name = "CO_Crow", mainTexture = null };
            if (crowMat.HasProperty("_Color")) crowMat.color = new Color(0.035f, 0.035f, 0.045f);
            if (crowMat.HasProperty("_Glossiness")) crowMat.SetFloat("_Glossiness", 0.55f);
            if (crowMat.HasProperty("_Metallic")) crowMat.SetFloat("_Metallic", 0.1f);

            bodyMesh = BuildBody();
            wingMesh = BuildWing();
            return true;
        }

        /// <summary>
        /// Torso, head, beak, tail and legs, each a small diamond (y up, +z forward toward the head).
        /// </summary>
        private static Mesh BuildBody()
        {
            // The six diamonds add eight triangles each; every triangle has its own three
            // vertices, so RecalculateNormals gives flat facets.
            var v = new List<Vector3>(128);
            var t = new List<int>(192);

            // Torso: longer than it is deep or wide, with a gentle taper to the tail.
            Diamond(v, t, new Vector3(0f, 0.010f, -0.010f), 0.070f, 0.065f, 0.170f, 0.110f);
            // Head: a small rounded lump ahead of the shoulders, no neck.
            Diamond(v, t, new Vector3(0f, 0.065f, 0.150f), 0.042f, 0.042f, 0.055f, 0.045f);
            // Beak: a thin wedge tucked in against the head.
            Diamond(v, t, new Vector3(0f, 0.058f, 0.215f), 0.012f, 0.014f, 0.055f, 0.005f);
            // Tail: broad and flat off the back.
            Diamond(v, t, new Vector3(0f, 0.020f, -0.220f), 0.060f, 0.012f, 0.100f, 0.040f);
            // Legs, short.
            Diamond(v, t, new Vector3(0.025f, -0.06f, 0f), 0.008f, 0.040f, 0.008f, 0.008f);
            Diamond(v, t, new Vector3(-0.025f, -0.06f, 0f), 0.008f, 0.040f, 0.008f, 0.008f);

            var m = new Mesh { name = "CO_CrowBody" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A flat wing fanned out from a hinge near its root, extending along local +x. The mirrored
        /// copy's negative scale flips the triangle facing, so every triangle is built for both sides.
        /// </summary>
        private static Mesh BuildWing()
        {
            // Nine outline points. Fanning each neighbouring pair from the hinge gives eight
            // segments, and two opposite-wound triangles per segment make 16 triangles in all.
            Vector3[] root = {
                new Vector3(0f, 0f, 0.06f), new Vector3(0.16f, 0.010f, 0.065f), new Vector3(0.32f, 0f, 0.02f),
                new Vector3(0.43f, -0.010f, -0.04f), new Vector3(0.38f, -0.010f, -0.07f), new Vector3(0.41f, -0.010f, -0.10f),
                new Vector3(0.33f, 0f, -0.11f), new Vector3(0.16f, 0f, -0.12f), new Vector3(0f, 0f, -0.07f),
            };
            var v = new List<Vector3>(); var t = new List<int>();
            Vector3 hinge = new Vector3(0.05f, 0.005f, -0.01f);
            for (int i = 0; i < root.Length - 1; i++)
            {
                int b = v.Count;
                v.Add(hinge); v.Add(root[i]); v.Add(root[i + 1]); t.Add(b); t.Add(b + 1); t.Add(b + 2);
                int b2 = v.Count;
                v.Add(hinge); v.Add(root[i + 1]); v.Add(root[i]); t.Add(b2); t.Add(b2 + 1); t.Add(b2 + 2);
            }
            var m = new Mesh { name = "CO_CrowWing" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Six points around c: forward and back tips at fwd and back along z, half-width x and
        /// half-height y. Four faces meet at each tip.
        /// </summary>
        private static void Diamond(List<Vector3> v, List<int> t, Vector3 c, float x, float y, float fwd, float back)
        {
            Vector3 f = c + new Vector3(0f, 0f, fwd), b = c + new Vector3(0f, 0f, -back);
            Vector3 up = c + new Vector3(0f, y, 0f), dn = c + new Vector3(0f, -y, 0f);
            Vector3 lf = c + new Vector3(-x, 0f, 0f), rt = c + new Vector3(x, 0f, 0f);
            Tri(v, t, f, up, rt); Tri(v, t, f, rt, dn); Tri(v, t, f, dn, lf); Tri(v, t, f, lf, up);
            Tri(v, t, b, rt, up); Tri(v, t, b, dn, rt); Tri(v, t, b, lf, dn); Tri(v, t, b, up, lf);
        }

        private static void Tri(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c)
        {
            // Vertices are stored as a, c, b, so the winding is the reverse of the argument order,
            // and nothing is shared between triangles.
            int i = v.Count; v.Add(a); v.Add(c); v.Add(b); t.Add(i); t.Add(i + 1); t.Add(i + 2);
        }

        private void SpawnCrows()
        {
            // Nothing spawns when the setting is off or the material can't be built yet.
            if (!Cfg55.On(Cfg55.AftermathCrows) || !CrowsReady()) return;
            // Defaults to 7 without the setting and is clamped to 0..16.
            int n = Mathf.Clamp(Cfg55.CrowCount != null ? Cfg55.CrowCount.Value : 7, 0, 16);
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("CO_Crow");
                go.transform.SetParent(transform, true);
                var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = bodyMesh;
                var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = crowMat;
                var c = new Crow
                {
                    root = go.transform,
                    // Wings are children of the body, flapped by their own local rotation.
                    wingL = Wing(go.transform, true), wingR = Wing(go.transform, false),
                    state = CrowState.Waiting,
                    spawnAt = 3.5f + i * Random.Range(0.9f, 2.2f),
                    orbitAngle = Random.Range(0f, 360f),
                    orbitRadius = Random.Range(6f, 15f),
                    orbitHeight = Random.Range(8f, 16f),
                    orbitDir = Random.value < 0.5f ? -1f : 1f,
                    flapRate = Random.Range(4f, 5.2f),
                    size = Random.Range(0.9f, 1.15f),
                    nextCaw = Random.Range(1f, 6f)
                };
                // The whole crow, wings included, is scaled by its size.
                go.transform.localScale = Vector3.one * c.size;
                // Hidden until TickCrows finds its spawn time has passed.
                go.SetActive(false);
                crows.Add(c);
            }
        }

        private Transform Wing(Transform parent, bool left)
        {
            var g = new GameObject(left ? "WingL" : "WingR");
            // Local placement so the pivot is set relative to the body.
            g.transform.SetParent(parent, false);
            // Pivot tucked in alongside the body's shoulders; the left wing is the mirrored copy.
            g.transform.localPosition = new Vector3(left ? -0.055f : 0.055f, 0.045f, 0.03f);
            // Negative x scale makes the left wing a mirror of the right from the same mesh.
            g.transform.localScale = new Vector3(left ? -1f : 1f, 1f, 1f);
            var mf = g.AddComponent<MeshFilter>(); mf.sharedMesh = wingMesh;
            var mr = g.AddComponent<MeshRenderer>(); mr.sharedMaterial = crowMat;
            return g.transform;
        }

        private void TickCrows(float dt)
        {
            float age = Age;
            var cam = Cinematics.ActiveCamera;
            // Without a camera, the shoo and flee logic uses a point 50 units above the centre in
            // its place.
            Vector3 cp = cam != null ? cam.transform.position : centre + Vector3.up * 50f;

            for (int i = 0; i < crows.Count; i++)
            {
                var c = crows[i];
                if (c.root == null) continue;

                if (c.state == CrowState.Waiting)
                {
                    // Waiting crows are skipped entirely until spawnAt; after that they never
                    // return to Waiting.
                    if (age < c.spawnAt) continue;
                    // Appear out at the edge and start for the orbit.
                    float h = Random.Range(0f, Mathf.PI * 2f);
                    // They start 55 to 75 units out horizontally and 22 to 32 up. They head toward
                    // the centre at 9 units per second.
                    Vector3 from = centre + new Vector3(Mathf.Cos(h), 0f, Mathf.Sin(h)) * Random.Range(55f, 75f)
                                 + Vector3.up * Random.Range(22f, 32f);
                    c.root.position = from;
                    c.vel = (centre - from).normalized * 9f;
                    c.root.rotation = Quaternion.LookRotation(c.vel);
                    c.root.gameObject.SetActive(true);
                    Enter(c, CrowState.Approach, 0f);
                }

                StepCrow(c, dt, cp);
            }
        }

        /// <summary>
        /// stateUntil is an Age deadline. Entering Descend picks a body and landing spot, and it
        /// falls back to Circle for 4 to 8 s when neither can be had.
        /// </summary>
        private void Enter(Crow c, CrowState s, float duration)
        {
            c.state = s;
            c.stateUntil = Age + duration;
            if (s == CrowState.Descend)
            {
                c.body = PickBody();
                if (c.body == null) { c.state = CrowState.Circle; c.stateUntil = Age + Random.Range(4f, 8f); return; }
                // Land on the ground beside the body, not inside it, and not in water.
                Vector3 at = c.body.torso.position;
                // The offset is 0.35 to 0.8 units in a random direction, multiplied by the body's
                // scale floored at 0.6.
                Vector2 off = Random.insideUnitCircle.normalized * Random.Range(0.35f, 0.8f) * Mathf.Max(0.6f, c.body.Scale);
                // The landing point must come from BloodFX.GroundBelow, probed from 2 units above
                // the offset spot. It is rejected if WaterZones reports water just above it.
                if (BloodFX.GroundBelow(at + new Vector3(off.x, 0f, off.y) + Vector3.up * 2f, 6f, out var g, out _)
                    && !(WaterZones.Any && WaterZones.Under(g + Vector3.up * 0.05f, out _)))
                    c.target = g;
                else { c.state = CrowState.Circle; c.stateUntil = Age + Random.Range(4f, 8f); }
            }
        }

        /// <summary>
        /// Up to six random draws; it can return null even when a usable body exists.
        /// </summary>
        private OverhaulUnit PickBody()
        {
            if (dead.Count == 0) return null;
            for (int t = 0; t < 6; t++)
            {
                var u = dead[Random.Range(0, dead.Count)];
                // A few tries at a body that still has its torso and bleeds.
                if (u != null && u.torso != null && !u.Bloodless) return u;
            }
            return null;
        }

        private void StepCrow(Crow c, float dt, Vector3 cam)
        {
            float age = Age;
            Vector3 p = c.root.position;

            bool down = c.state != CrowState.Ground;
            bool flap = true;
            Vector3 want; float speed = 8f;

            // Each state sets a wanted point and speed for the shared flight code below; Ground
            // goes through GroundCrow and returns early.
            switch (c.state)
            {
                case CrowState.Approach:
                    want = OrbitPoint(c, dt);
                    // Switches to Circle once within 5 units of the orbit point (25 is 5 squared).
                    if ((want - p).sqrMagnitude < 25f) Enter(c, CrowState.Circle, Random.Range(4f, 10f));
                    break;

                case CrowState.Circle:
                    want = OrbitPoint(c, dt);
                    speed = 7f;
                    // Noise keyed by orbit angle, so gliding comes in stretches as the crow goes
                    // round.
                    flap = Mathf.PerlinNoise(c.orbitAngle * 0.01f, c.size * 10f) > 0.45f; // most of the time, not all
                    // When the circling time runs out it tries to descend; Enter may send it
                    // straight back to Circle.
                    if (age >= c.stateUntil) Enter(c, CrowState.Descend, 0f);
                    break;

                case CrowState.Descend:
                    Vector3 to = c.target - p;
                    // Aim at the spot but curve in rather than stooping straight down.
                    want = c.target + Vector3.up * Mathf.Clamp(to.magnitude * 0.25f, 0f, 3f);
                    // Speed runs from 8 at 12 or more units away down to 2.2 at the spot; 6 units
                    // away gives 5.1.
                    speed = Mathf.Lerp(2.2f, 8f, Mathf.Clamp01(to.magnitude / 12f));
                    flap = to.magnitude < 3f; // wings working again just before touchdown
                    // Touches down within 0.35 units, snapping onto the spot and entering Ground
                    // for 7 to 16 s.
                    if (to.magnitude < 0.35f)
                    {
                        c.root.position = c.target + Vector3.up * (0.095f * c.size); // just on, not through, the surface
                        c.vel = Vector3.zero;
                        c.yaw = c.root.eulerAngles.y;
                        c.nextPeck = age + Random.Range(0.3f, 1.2f);
                        Enter(c, CrowState.Ground, Random.Range(7f, 16f));
                        Caw(c, 0.6f);
                        return;
                    }
                    break;

                case CrowState.Flee:
                    // Climbs 6 and moves 8 out along the Flat-ed offset from the camera, at 10
                    // units per second, until the flee time ends.
                    Vector3 away = OverhaulUnit.Flat(p - cam);
                    want = p + Vector3.up * 6f + away.normalized * 8f;
                    speed = 10f;
                    if (age >= c.stateUntil) Enter(c, CrowState.Circle, Random.Range(6f, 12f));
                    break;

                default:
                    GroundCrow(c, dt, cam);
                    return;
            }

            // Head for the point wanted at this state's speed.
            Vector3 aim = want - p;
            // Once at the wanted point, the current velocity is kept rather than dividing by a
            // near-zero length.
            Vector3 dirv = aim.sqrMagnitude > 1e-4f ? aim.normalized * speed : c.vel;

            // Obstacles: climb over anything just ahead, or when flying close above the ground.
            // Probed every so often rather than every frame.
            if (c.state != CrowState.Descend)
            {
                if (age >= c.nextProbe)
                {
                    // Probes run every 0.12 s of Age, and the lift found is reused between probes.
                    c.nextProbe = age + 0.12f;
                    c.lift = 0f;
                    Vector3 fwd = c.vel.sqrMagnitude > 0.01f ? c.vel.normalized : Vector3.forward;
                    // Something within 5 units ahead gives full lift; otherwise ground found below
                    // within 3.5 gives 0.6. At speed 7 full lift adds 8.4 upward.
                    if (BloodFX.SurfaceRay(p, fwd, 5f, out _)) c.lift = 1f;
                    else if (BloodFX.GroundBelow(p + Vector3.up * 0.2f, 3.5f, out Vector3 below, out _))
                        c.lift = 0.6f;
                }
                if (c.lift > 0f) dirv += Vector3.up * speed * 1.2f * c.lift;
            }

            // Bank into the turn.
            Vector3 ig = OverhaulUnit.Flat(c.vel);
            // Velocity eases toward the desired one at dt × 1.6 per step; at dt 0.02 that closes
            // 3.2% of the gap.
            c.vel = Vector3.Lerp(c.vel, dirv, dt * 1.6f);
            Vector3 og = OverhaulUnit.Flat(c.vel);
            // Turn rate is the signed change in horizontal heading in degrees per second, taken
            // only when both headings are long enough.
            float turn = ig.sqrMagnitude > 0.01f && og.sqrMagnitude > 0.01f ? Vector3.SignedAngle(ig, og, Vector3.up) / Mathf.Max(0.001f, dt) : 0f;
            // The roll target is half the turn rate, negated and clamped to ±45, then smoothed at
            // dt × 3. A 40°/s turn aims for −20.
            c.bank = Mathf.Lerp(c.bank, Mathf.Clamp(-turn * 0.5f, -45f, 45f), dt * 3f);

            p += c.vel * dt;
            c.root.position = p;
            // Orientation is left alone when nearly stopped, since LookRotation needs a direction.
            if (c.vel.sqrMagnitude > 0.01f)
            {
                var look = Quaternion.LookRotation(c.vel);
                c.root.rotation = look * Quaternion.Euler(0f, 0f, c.bank); // roll about its own long body
            }

            Wings(c, dt, flap ? 1f : 0f, !flap);

            if (down && age >= c.nextCaw) Caw(c, 1f);
        }

        private Vector3 OrbitPoint(Crow c, float dt)
        {
            // Degrees per second are 420 divided by the radius floored at 4. Radius 6 gives 70°/s
            // and radius 15 gives 28°/s, both about 7.3 units per second along the circle.
            c.orbitAngle += c.orbitDir * dt * (420f / Mathf.Max(4f, c.orbitRadius));
            float r = c.orbitAngle * Mathf.Deg2Rad;
            // Height bobs ±1.5 around orbitHeight as the angle advances.
            return centre + new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r)) * c.orbitRadius
                 + Vector3.up * (c.orbitHeight + Mathf.Sin(r * 0.7f) * 1.5f);
        }

        private void GroundCrow(Crow c, float dt, Vector3 cam)
        {
            float age = Age;
            // Fly off the moment the camera or anything alive comes close.
            bool shoo = (cam - c.root.position).sqrMagnitude < 2.5f * 2.5f;
            if (!shoo)
            {
                for (int i = 0; i < alive.Count; i++)
                {
                    var u = alive[i];
                    if (u == null || u.torso == null) continue;
                    // Living units compare squared distance with 2.6, so they shoo at about 1.6
                    // units.
                    if ((u.torso.position - c.root.position).sqrMagnitude < 2.6f) { shoo = true; break; }
                }
            }

            // Leaves when shooed, when feeding time is up, or when the body or its torso is gone.
            // Shooed crows flee for 2.5 s; the rest circle again for 5 to 10 s.
            if (shoo || age >= c.stateUntil || c.body == null || c.body.torso == null)
            {
                // An upward kick with some scatter starts the take-off before the flight code
                // takes over.
                c.vel = Vector3.up * 3f + Random.insideUnitSphere * 1.5f;
                Caw(c, 1f);
                Enter(c, shoo ? CrowState.Flee : CrowState.Circle, shoo ? 2.5f : Random.Range(5f, 10f));
                return;
            }

            // Face the body.
            Vector3 to = OverhaulUnit.Flat(c.body.torso.position - c.root.position);
            if (to.sqrMagnitude > 1e-4f)
            {
                float goal = Quaternion.LookRotation(to).eulerAngles.y;
                // The body turns toward its target at up to 240° per second.
                c.yaw = Mathf.MoveTowardsAngle(c.yaw, goal, dt * 240f);
            }

            // Peck: dip the head, every so often and not in any rhythm.
            if (age >= c.nextPeck)
            {
                // The next peck comes 0.25 to 1.4 s later.
                c.nextPeck = age + Random.Range(0.25f, 1.4f);
                c.peck = 1f;
                // Hop to a new spot nearby now and then instead of pecking one point forever.
                if (Random.value < 0.12f && BloodFX.GroundBelow(c.root.position + Quaternion.Euler(0f, c.yaw + Random.Range(-70f, 70f), 0f) * Vector3.forward * Random.Range(0.15f, 0.35f) + Vector3.up, 2f, out var hop, out _))
                    c.root.position = hop + Vector3.up * (0.095f * c.size);
            }
            c.peck = Mathf.MoveTowards(c.peck, 0f, dt * 4f);
            // Peck decays from 1 to 0 in a quarter second, and sin(peck × π) × 38 pitches from 0
            // to a 38° dip at the midpoint and back.
            float dip = Mathf.Sin(c.peck * Mathf.PI) * 38f;

            c.root.rotation = Quaternion.Euler(dip, c.yaw, 0f);
            Wings(c, dt, 0f, false, true); // folded while feeding

            // Once a caw is due, there is a 40% chance on each frame, so it follows within a few
            // frames.
            if (age >= c.nextCaw && Random.value < 0.4f) Caw(c, 0.7f);
        }

        /// <summary>
        /// Flap phase advances at flapRate cycles per second, scaled by flapAmount floored at 0.2.
        /// Gliding still moves the phase at a fifth of the rate.
        /// </summary>
        private void Wings(Crow c, float dt, float flapAmount, bool glide, bool folded = false)
        {
            float ang;
            Vector3 spread;
            if (folded)
            {
                // Folding uses a fixed −12° and shrinks the span to 38%; the phase doesn't advance
                // while folded.
                ang = -12f; spread = new Vector3(0.38f, 1f, 1f); // folded against the body
            }
            else
            {
                c.flap += dt * c.flapRate * Mathf.PI * 2f * Mathf.Max(0.2f, flapAmount);
                ang = glide
                    ? 8f + Mathf.Sin(c.flap * 0.25f) * 3f // held nearly flat while gliding
                    : Mathf.Sin(c.flap) * 52f + 8f;
                spread = Vector3.one;
            }
            c.wingR.localRotation = Quaternion.Euler(0f, 0f, ang);
            // The mirrored left wing takes the opposite angle so both wings move together.
            c.wingL.localRotation = Quaternion.Euler(0f, 0f, -ang);
            // Fold is a scale change, not the animation: the wing mesh stays identical every flap.
            c.wingR.localScale = spread;
            // The left wing keeps its negative x so the mirror survives the fold.
            c.wingL.localScale = new Vector3(-spread.x, spread.y, spread.z);
        }

        private void Caw(Crow c, float volume)
        {
            // Every caw pushes the next one 3.5 to 10 s later, and volume is scaled by 0.6 to 0.9.
            c.nextCaw = Age + Random.Range(3.5f, 10f);
            Sfx.Play(Sfx.Kind.Caw, c.root.position, volume * Random.Range(0.6f, 0.9f), 0f);
        }

        // -- caption ------------------------------------------------------------------------------

        private void OnGUI()
        {
            // Drawn only on Repaint events, once per frame, and only when the caption setting is
            // on.
            if (!active || !Cfg55.On(Cfg55.AftermathCaption) || Event.current == null || Event.current.type != EventType.Repaint) return;
            float a = Age;
            // Fades in a few seconds after it began and out again towards the end.
            float fade = Mathf.Clamp01((a - 4.5f) / 2f) * Mathf.Clamp01((15.5f - a) / 2.5f);
            if (fade <= 0.001f) return;
            // The styles are built lazily here because GUI.skin can only be read inside OnGUI.
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, richText = false };
                lineStyle = new GUIStyle(titleStyle) { fontStyle = FontStyle.Normal };
                white = Texture2D.whiteTexture;
            }
            int h = Screen.height, w = Screen.width;
            titleStyle.fontSize = Mathf.Max(14, h / 30);
            lineStyle.fontSize = Mathf.Max(11, h / 56);

            float y = h * 0.66f;
            // The title starts 1.2% of the screen height low and settles over 3 s.
            float rise = (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((a - 4.5f) / 3f))) * h * 0.012f;
            Label(new Rect(0, y + rise, w, h * 0.06f), title, titleStyle, new Color(0.92f, 0.9f, 0.86f, fade), TextAnchor.MiddleCenter);

            // The rule under the title grows to 22% of the width between 5 and 7 s, and it is
            // never thinner than 1 pixel.
            float lw = w * 0.22f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((a - 5f) / 2f));
            var prev = GUI.color;
            GUI.color = new Color(0.9f, 0.88f, 0.84f, fade * 0.5f);
            GUI.DrawTexture(new Rect((w - lw) * 0.5f, y + h * 0.065f, lw, Mathf.Max(1f, h / 900f)), white);
            GUI.color = prev;

            // The tolls fade in over 6 to 7.5 s; the standing line fades in over 7.2 to 8.7 s at
            // 85% strength.
            float ls = fade * Mathf.Clamp01((a - 6f) / 1.5f);
            float y2 = y + h * 0.08f;
            // Red is right-aligned in the left half and blue left-aligned in the right half, with
            // a gap of 2% of screen height each side of centre.
            Label(new Rect(0, y2, w * 0.5f - h * 0.02f, h * 0.04f), tollRed, lineStyle, new Color(0.95f, 0.62f, 0.56f, ls), TextAnchor.MiddleRight);
            Label(new Rect(w * 0.5f + h * 0.02f, y2, w * 0.5f - h * 0.02f, h * 0.04f), tollBlue, lineStyle, new Color(0.62f, 0.76f, 0.98f, ls), TextAnchor.MiddleLeft);

            float ls2 = fade * Mathf.Clamp01((a - 7.2f) / 1.5f);
            Label(new Rect(0, y2 + h * 0.04f, w, h * 0.04f), standing, lineStyle, new Color(0.85f, 0.83f, 0.8f, ls2 * 0.85f), TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Draws a 70% black shadow offset by fontSize / 14 (at least 1 pixel), then the text.
        /// Alignment and colour are written into the shared style and stay set after the call.
        /// </summary>
        private static void Label(Rect r, string text, GUIStyle style, Color c, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            if (string.IsNullOrEmpty(text) || c.a <= 0.001f) return;
            style.alignment = anchor;
            style.normal.textColor = new Color(0f, 0f, 0f, c.a * 0.7f);
            float off = Mathf.Max(1f, style.fontSize / 14f);
            GUI.Label(new Rect(r.x + off, r.y + off, r.width, r.height), text, style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
        }

        /// <summary>
        /// Mutable per-crow state; every time field is on the Age clock.
        /// </summary>
        private sealed class Crow
        {
            public Transform root;
            public Transform wingL;
            public Transform wingR;
            public CrowState state;
            public float stateUntil;
            public float spawnAt;
            public Vector3 vel;
            public Vector3 target;
            public float orbitAngle;
            public float orbitRadius;
            public float orbitHeight;
            public float orbitDir;
            /// <summary>
            /// Wing-beat phase in radians.
            /// </summary>
            public float flap;
            public float flapRate;
            public float bank;
            public float nextCaw;
            public float nextPeck;
            public float peck;
            public float yaw;
            public float size;
            /// <summary>
            /// Body chosen on entering Descend; GroundCrow faces it and leaves if it or its torso
            /// goes missing.
            /// </summary>
            public OverhaulUnit body;
            public float nextProbe;
            /// <summary>
            /// Last probe's upward push: 0, 0.6 or 1.
            /// </summary>
            public float lift;
        }

        /// <summary>
        /// Crows go Waiting → Approach → Circle → Descend → Ground, and Ground leads to Flee or
        /// Circle. Descend falls back to Circle when no landing spot is found.
        /// </summary>
        private enum CrowState
        {
            Waiting = 0,
            Approach = 1,
            Circle = 2,
            Descend = 3,
            Ground = 4,
            Flee = 5,
        }
    }
}
