/*
 * Turns wounds into blood: Spurt and OffscreenStream spray droplet and mist particles or trace
 * drops ballistically to the ground, and queue splats at the time and place each drop would land.
 * Both entry points first call EnsureReady, which builds shaders, decal materials, quads and the
 * two particle systems once, or latches a failure that turns blood off. Static caches keyed by
 * collider and transform instance ids decide which colliders take blood, and OnSceneLoaded drops
 * them because those ids belong to the old scene. Each LateUpdate flushes and advances everything
 * queued during the frame, then resets the per-frame decal budget.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CinematicOverhaul
{
    public partial class BloodFX : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last BloodFX to wake is the one static callers reach.
        /// </summary>
        public static BloodFX Instance;

        /// <summary>
        /// Resolved lazily and cached in envMask, where 0 means not yet resolved. With a Map layer
        /// the mask is that layer plus layer 0, e.g. Map on layer 8 gives 256 | 1 = 257. Without
        /// one it is every layer but layer 2.
        /// </summary>
        public static int EnvMask { get { if (envMask == 0) { int m = LayerMask.GetMask("Map"); envMask = m != 0 ? m | 1 : ~4; } return envMask; } }

        /// <summary>
        /// Never below 2000 decals, even if the config asks for fewer.
        /// </summary>
        int Capacity => Mathf.Max(2000, Cfg.DecalCapacity.Value);

        /// <summary>
        /// Worker limit taken from quality and spare cores (all cores minus one, at least 1). On a
        /// 4-core machine cores = 3, so High allows 3, Medium 2 and Low 1. On a single core every
        /// quality gets 1.
        /// </summary>
        static int MaxBakers
        {
            get
            {
                int cores = Math.Max(1, Environment.ProcessorCount - 1);
                switch (Quality)
                {
                    case BloodQuality.Low: return 1;
                    case BloodQuality.High: return Math.Min(4, cores);
                    default: return Math.Min(2, cores);
                }
            }
        }

        /// <summary>
        /// An unbound config entry counts as on.
        /// </summary>
        static bool Threaded => Cfg.ThreadedBlood == null || Cfg.ThreadedBlood.Value;

        /// <summary>
        /// Clamped at zero so that lowering quality while more bakers are live reads as none free,
        /// not a negative count.
        /// </summary>
        int FreeBakers => Math.Max(0, MaxBakers - bakeLive.Count);

        /// <summary>
        /// Medium when the config entry is not bound.
        /// </summary>
        static BloodQuality Quality => Cfg.BloodGraphics == null ? BloodQuality.Medium : Cfg.BloodGraphics.Value;

        internal static bool SurfacesOff => Quality == BloodQuality.Off;

        static bool LitPoolsOn => Cfg.LitPools == null || Cfg.LitPools.Value;

        /// <summary>
        /// Built on first use only. poolMatTried is set before the attempt, so a missing shader or
        /// an exception is not retried every call, and the property keeps returning null.
        /// </summary>
        static Material PoolMaterial
        {
            get
            {
                if (poolMat == null && !poolMatTried)
                {
                    poolMatTried = true;
                    try
                    {
                        Shader std = Shader.Find("Standard");
                        if (std == null || !std.isSupported)
                        {
                            Plugin.Log.LogInfo("Blood: no Standard shader in this build; liquid pools keep the flat look.");
                            return null;
                        }
                        poolStandard = true;
                        poolMat = new Material(std) { name = "CO_BloodPoolSheen" };
                        // Opaque mode with source and destination blend both One makes the sheen
                        // add onto what lies behind it. Depth writes are off, so pools underneath
                        // stay visible.
                        poolMat.SetFloat("_Mode", 0f);
                        poolMat.SetInt("_SrcBlend", 1);
                        poolMat.SetInt("_DstBlend", 1);
                        poolMat.SetInt("_ZWrite", 0);
                        poolMat.DisableKeyword("_ALPHATEST_ON");
                        poolMat.DisableKeyword("_ALPHABLEND_ON");
                        poolMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        poolMat.SetOverrideTag("RenderType", "Transparent");
                        // Each property is set only when the shader has it, so a Standard variant
                        // lacking one does not fail.
                        if (poolMat.HasProperty("_Metallic")) poolMat.SetFloat("_Metallic", 1f);
                        if (poolMat.HasProperty("_GlossyReflections")) poolMat.SetFloat("_GlossyReflections", 1f);
                        if (poolMat.HasProperty("_SpecularHighlights")) poolMat.SetFloat("_SpecularHighlights", 1f);
                        poolMat.enableInstancing = false;
                        // Tints the new material and picks its queue from the current config.
                        RefreshPoolLook();
                        Plugin.Log.LogInfo("Blood: liquid pools use a lit wet sheen (Standard).");
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Blood: lit pools unavailable: " + e.Message);
                        poolMat = null;
                    }
                }
                return poolMat;
            }
        }

        /// <summary>
        /// True without a main camera, so queue choice has a default before any camera exists.
        /// </summary>
        static bool OpaqueQueues
        {
            get
            {
                Camera cam = Camera.main;
                return cam == null || cam.actualRenderingPath == RenderingPath.Forward;
            }
        }

        /// <summary>
        /// Safe to call at any time: it does nothing until PoolMaterial has built poolMat.
        /// </summary>
        internal static void RefreshPoolLook()
        {
            if (poolMat == null) return;
            float shine = Mathf.Clamp(Cfg.PoolShine != null ? Cfg.PoolShine.Value : 1f, 0f, 1.5f);
            Color fresh = BloodPalette.Fresh;
            // Divides fresh blood by its brightest channel so only the hue is kept. The floor of
            // 0.001 avoids dividing by zero on black.
            float peak = Mathf.Max(0.001f, Mathf.Max(fresh.r, Mathf.Max(fresh.g, fresh.b)));
            Color hue = new Color(fresh.r / peak, fresh.g / peak, fresh.b / peak, 1f);
            // Example: fresh (0.5, 0.05, 0.05) gives hue (1, 0.1, 0.1). Lerping 62% from white
            // gives (1, 0.442, 0.442), and shine 1 scales that by 0.34 to about (0.34, 0.15,
            // 0.15). Shine 0 gives black, which adds nothing.
            Color c = Color.Lerp(Color.white, hue, 0.62f) * (0.34f * Mathf.Clamp01(shine));
            // Multiplying the Color also scaled alpha, so it is put back to 1.
            c.a = 1f;
            poolMat.color = c;
            if (poolMat.HasProperty("_Glossiness"))
                poolMat.SetFloat("_Glossiness", Mathf.Clamp(0.84f * Mathf.Max(0.3f, shine), 0.2f, 0.95f));
            // Under forward rendering pools go just past the opaque queue. Otherwise they are
            // pushed to 2999, ahead of the decal queues set in EnsureReady.
            poolMat.renderQueue = OpaqueQueues ? 2451 : 2999;
        }

        /// <summary>
        /// ready and failed are both set only by EnsureReady. Once failed is true, initialisation
        /// is never attempted again.
        /// </summary>
        bool ready, failed;

        ParticleSystem droplets, mist;
        Mesh quadCenter, quadTop;
        Transform decalRoot;
        MaterialPropertyBlock mpb;
        int recentCursor;
        int decalsThisFrame;
        float nextFadeCheck;
        int smearCursor, trailCursor, trailSerial;
        Material trailMat;
        bool multiply;
        int spatterFrame, spatterRays;
        /// <summary>
        /// Zero means unresolved. OnSceneLoaded sets it back so EnvMask looks up the Map layer
        /// again.
        /// </summary>
        static int envMask;
        const int ChunkQuads = 1024;
        static Vector2[] chunkUV;
        static int[] chunkTris;
        int poolSerial;
        int bakersMade;
        const float TileSize = 2f;
        const float FieldT = 0.421875f;
        const float FilmMM = 0.28f;
        const float WetMM = 0.05f;
        Transform fRoot;
        int fSimCursor, fCheckCursor, fSerial;
        QSet fq;
        static int fWarn;
        int neighbourRequests;
        float neighbourFrame;
        /// <summary>
        /// Static, so one pool material is shared by every BloodFX and survives scene loads.
        /// </summary>
        static Material poolMat;
        static bool poolMatTried;
        static bool poolStandard;
        float fNextBalance;
        FTile fStepping;
        static bool[] reached;
        internal static bool envEmit;
        /// <summary>
        /// Counts traced drops in the frame stored in virtualFrame. VirtualDrop stops at 36 per
        /// frame.
        /// </summary>
        int virtualCount;
        const float Gravity = 9.81f;

        /// <summary>
        /// Replaces a simulated particle with a ballistic trace. It finds the ground under the
        /// start, solves the fall time, then probes the ground again at the drifted landing spot.
        /// The splat is queued with the time it would have landed.
        /// </summary>
        void VirtualDrop(Vector3 pos, Vector3 vel)
        {
            if (SurfacesOff) return;
            if (virtualFrame != Time.frameCount) { virtualFrame = Time.frameCount; virtualCount = 0; }
            if (virtualCount >= 36) return;
            virtualCount++;
            // Starting 0.1 above the drop still finds ground when the drop is already touching it.
            if (!GroundBelow(pos + Vector3.up * 0.1f, 30f, out Vector3 gy, out Vector3 probe)) return;
            float drop = Mathf.Max(0f, pos.y - gy.y);
            float vy = vel.y;
            // Positive root of drop = vy·t − g·t²/2. From 1.8 above ground with vy = 0, t =
            // √(2·9.81·1.8)/9.81 ≈ 0.61 s. With vy = 2, t = (2 + 6.27)/9.81 ≈ 0.84 s.
            float t = (vy + Mathf.Sqrt(Mathf.Max(0f, vy * vy + 2f * Gravity * drop))) / Gravity;
            // Kept between 0.05 and 3 s so the splat neither appears instantly nor waits for a
            // nearly endless fall.
            t = Mathf.Clamp(t, 0.05f, 3f);
            Vector3 air = pos + new Vector3(vel.x, 0f, vel.z) * t;
            // The second probe starts 0.6 above the higher of the start and the first ground
            // point, and reaches drop + 4, so it catches slopes and ledges at the landing spot.
            if (!GroundBelow(new Vector3(air.x, Mathf.Max(pos.y, gy.y) + 0.6f, air.z), drop + 4f, out Vector3 at, out Vector3 norm)) return;
            Vector3 hitVel = new Vector3(vel.x, vy - Gravity * t, vel.z);
            float hitSpeed = hitVel.magnitude;
            // The base size of 0.05–0.13 is scaled by 0.6 + speed·0.1, clamped to 0.6–1.6. A 10
            // m/s impact therefore gives 1.6×. About one drop in twelve is then doubled.
            float size = UnityEngine.Random.Range(0.05f, 0.13f) * Mathf.Clamp(0.6f + hitSpeed * 0.1f, 0.6f, 1.6f);
            if (UnityEngine.Random.value < 0.08f) size *= 2f;
            // A drop that hits at over 1.5 m/s and strikes more than about 35° off the normal
            // (|cos| < 0.82) runs as a drip. Otherwise fast hits over 5 m/s spray 40% of the time,
            // small drops spatter 30% of the time, and of the rest 35% are directional, the others
            // blobs.
            Kind kind = (hitSpeed > 0.01f && Mathf.Abs(Vector3.Dot(hitVel / hitSpeed, norm)) < 0.82f && hitSpeed > 1.5f) ? Kind.DripRun :
                        hitSpeed > 5f && UnityEngine.Random.value < 0.4f ? Kind.Spray :
                        size < 0.08f && UnityEngine.Random.value < 0.3f ? Kind.Spatter :
                        UnityEngine.Random.value < 0.35f ? Kind.Directional : Kind.Blob;
            pending.Add(new PendingSplat { at = Time.time + t, point = at, normal = norm, velocity = hitVel, size = size, kind = kind });
        }

        /// <summary>
        /// Sends a burst of traced drops, for blood sources the camera cannot see.
        /// </summary>
        internal void OffscreenStream(Vector3 origin, Vector3 vel, float thick, float duration)
        {
            if (!EnsureReady()) return;
            // Example: duration 0.2 and thick 0.03 give 3.6 + 1.8 = 5.4, rounded to 5 drops. The
            // count is clamped to 2–7, and each drop's velocity is jittered.
            int n = Mathf.Clamp(Mathf.RoundToInt(duration * 18f + thick * 60f), 2, 7);
            for (int i = 0; i < n; i++)
                VirtualDrop(origin, vel * UnityEngine.Random.Range(0.8f, 1.05f) + UnityEngine.Random.insideUnitSphere * 0.25f);
        }

        /// <summary>
        /// Only static, non-trigger colliders with something visible take blood. A collider on a
        /// rigidbody is rejected before the cache is consulted.
        /// </summary>
        public static bool IsSurface(Collider c)
        {
            if (c == null || c.isTrigger || c.attachedRigidbody != null) return false;
            int id = c.GetInstanceID();
            if (surfaceCache.TryGetValue(id, out bool renders)) return renders;
            // Terrain colliders are recognised by type name. The answer is cached per instance id
            // until the next scene load.
            renders = c.GetType().Name == "TerrainCollider" || HasVisibleRenderer(c);
            surfaceCache[id] = renders;
            return renders;
        }

        /// <summary>
        /// Checks, in order: the collider's own renderer, an enabled MeshRenderer on itself or a
        /// parent, one in its children, a Terrain component up the hierarchy, and finally
        /// overlapping renderers nearby.
        /// </summary>
        static bool HasVisibleRenderer(Collider c)
        {
            Renderer own = c.GetComponent<Renderer>();
            if (own != null && own.enabled && !(own is ParticleSystemRenderer)) return true;
            // An own renderer that is not a MeshRenderer (e.g. a particle renderer) ends the
            // search as not a surface.
            if (own != null && !(own is MeshRenderer)) return false;
            MeshRenderer mr = c.GetComponentInParent<MeshRenderer>();
            if (mr != null && mr.enabled) return true;
            mr = c.GetComponentInChildren<MeshRenderer>();
            if (mr != null && mr.enabled) return true;
            Transform t = c.transform;
            while (t != null)
            {
                // Terrain is matched by type name on every component of each ancestor.
                foreach (var comp in t.GetComponents<Component>())
                    if (comp != null && comp.GetType().Name == "Terrain") return true;
                t = t.parent;
            }
            return NearVisibleGeometry(c);
        }

        // Colliders that carry no renderer (static guns, rocks, decorations on an empty
        // parent) sit tight against or inside a nearby visible object, so an enabled
        // renderer up to three levels above that overlaps the collider counts. The result
        // is cached per collider, this only runs on the first contact with each one.
        static bool NearVisibleGeometry(Collider c)
        {
            Bounds b;
            try { b = c.bounds; } catch { return false; }
            // A zero-size bounds has nothing to overlap with.
            if (b.size.sqrMagnitude < 1e-6f) return false;
            // Bounds.Expand grows the size, so each face moves out by 0.05, allowing for renderers
            // that sit just beside the collider.
            b.Expand(0.1f);
            Transform t = c.transform.parent;
            // Stops before the scene root (t.parent != null), so a top-level object's whole
            // subtree is never scanned.
            for (int up = 0; up < 3 && t != null && t.parent != null; up++)
            {
                int key = t.GetInstanceID();
                // The renderer list of each ancestor is cached by its instance id, so siblings
                // reuse one GetComponentsInChildren call until the scene changes.
                if (!subtreeRenderers.TryGetValue(key, out MeshRenderer[] mrs))
                {
                    mrs = t.GetComponentsInChildren<MeshRenderer>(false);
                    subtreeRenderers[key] = mrs;
                }
                foreach (var mr in mrs)
                    if (mr != null && mr.enabled && mr.bounds.Intersects(b)) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// RaycastNonAlloc returns hits in no set order, so the loop keeps the nearest one that
        /// passes IsSurface. Nearer hits on triggers, rigidbodies or invisible colliders are
        /// skipped rather than blocking the ray.
        /// </summary>
        public static bool SurfaceRay(Vector3 from, Vector3 dir, float dist, out RaycastHit best)
        {
            best = default(RaycastHit);
            int n = Physics.RaycastNonAlloc(from, dir, rayHits, dist, EnvMask, QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue;
            bool found = false;
            for (int h = 0; h < n; h++)
            {
                RaycastHit hit = rayHits[h];
                if (hit.distance >= bestD || !IsSurface(hit.collider)) continue;
                bestD = hit.distance;
                best = hit;
                found = true;
            }
            return found;
        }

        void Awake()
        {
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Unhooks the static scene event so it does not call a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // These caches are keyed by instance ids from the old scene, so they are dropped.
            surfaceCache.Clear();
            subtreeRenderers.Clear();
            UnitSplatter.Clear();
            envMask = 0; // re-resolve the Map layer bit for the new scene
            BloodLight.Reset();
            // The nav grids are per scene.
            Nav.Clear();
            HitClassifier.Clear();
            // Additive loads keep existing blood; only a single-scene load wipes it.
            if (m == LoadSceneMode.Single) Clear();
        }

        /// <summary>
        /// Straight-down probe for static ground that takes blood, the same test SurfaceRay makes:
        /// the nearest surface within dist below from.
        /// </summary>
        public static bool GroundBelow(Vector3 from, float dist, out Vector3 point, out Vector3 normal)
        {
            if (SurfaceRay(from, Vector3.down, dist, out RaycastHit hit))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            // On a miss the outputs are the start point and straight up, which callers must not
            // treat as ground.
            point = from;
            normal = Vector3.up;
            return false;
        }

        /// <summary>
        /// The middle of a body: halfway between chest and hips when both are known.
        /// </summary>
        internal static Vector3 BodyPoint(OverhaulUnit u)
        {
            // Falls back to the root position without a torso, and to the torso alone without a
            // hip.
            if (u.torso == null) return u.transform.position;
            return u.hip != null ? (u.torso.position + u.hip.position) * 0.5f : u.torso.position;
        }

        // Everything planted during the frame's physics and updates is flushed, grown, simulated
        // and uploaded here, after all of it, and the per-frame decal budget starts over.
        void LateUpdate()
        {
            float now = Time.time;
            try
            {
                UpdatePools(now);
                // Pools are updated even before initialisation. The decal and fluid steps run only
                // after EnsureReady has succeeded.
                if (ready)
                {
                    FlushPending();
                    UpdateGrowing(now);
                    UpdateFluid(now);
                    UpdateDrips(now);
                    UploadDecals();
                }
            }
            catch (Exception e)
            {
                // fWarn is static and shared with other warnings, so after three messages errors
                // are swallowed silently.
                if (fWarn++ < 3) Plugin.Log.LogWarning("Blood update: " + e);
            }
            // Runs outside the try, so the budget resets even in a frame that threw.
            decalsThisFrame = 0;
        }

        /// <summary>
        /// Wipes all blood: splats and their batches, pending landings, growing runs, the fluid
        /// layer with its sources and slides, drips, smears and ribbons, streams and pools.
        /// </summary>
        public void Clear()
        {
            pending.Clear();
            growing.Clear();
            dripSources.Clear();
            poolTracks.Clear();
            livePools.Clear();
            quadAnchors.Clear();
            anchorTime.Clear();
            liveTrails.Clear();
            // Ribbon meshes and their objects are destroyed outright, unlike decal batches.
            for (int i = 0; i < trails.Count; i++)
            {
                if (trails[i].mesh != null) UnityEngine.Object.Destroy(trails[i].mesh);
                if (trails[i].go != null) UnityEngine.Object.Destroy(trails[i].go);
            }
            trails.Clear();
            // Overwrites the ring of recent splats rather than resizing it.
            for (int i = 0; i < recentSplats.Length; i++) recentSplats[i] = default(Recent);
            // Batches keep their meshes; every slot version is bumped so no old handle stays
            // alive, and the chunks upload empty on the next frame.
            foreach (var b in batches.Values)
            {
                // A born time of -1 marks the slot as empty.
                for (int s = 0; s < b.cap; s++) { b.ver[s]++; b.born[s] = -1f; }
                b.cursor = 0;
                b.count = 0;
                for (int c = 0; c < b.chunks.Count; c++)
                {
                    var ch = b.chunks[c];
                    Array.Clear(ch.v, 0, ch.v.Length);
                    Array.Clear(ch.c, 0, ch.c.Length);
                    ch.dirtyV = ch.dirtyC = true;
                }
            }
            ClearFluid();
            BloodStreams.ClearAll();
            // Stop-and-clear removes airborne drops. Play is called again because Emit is the only
            // source of particles and the system must keep running.
            if (droplets != null) { droplets.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); droplets.Play(); }
            if (mist != null) { mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); mist.Play(); }
            decalsThisFrame = 0;
        }

        /// <summary>
        /// Initialises at most once. Entry points call it first and return when it is false.
        /// </summary>
        bool EnsureReady()
        {
            if (ready) return true;
            if (failed) return false;
            try
            {
                Shader decalShader = null;
                // Multiply is used only if configured and a multiply shader exists. Otherwise
                // decals fall back to alpha-blended shaders, tried in order.
                if (string.Equals(Cfg.DecalBlend.Value, "Multiply", StringComparison.OrdinalIgnoreCase))
                {
                    decalShader = FindShader("Legacy Shaders/Particles/Multiply", "Particles/Multiply", "Mobile/Particles/Multiply");
                    multiply = decalShader != null;
                    if (decalShader == null) Plugin.Log.LogInfo("Blood: no multiply shader in this build, drawing blood with alpha blending.");
                }
                if (decalShader == null)
                    decalShader = FindShader("Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "UI/Default");
                Shader particleShader = FindShader("Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended", "Sprites/Default", "UI/Default");
                if (decalShader == null || particleShader == null)
                {
                    failed = true;
                    Plugin.Log.LogError("Blood: no usable shader found in this build; blood disabled.");
                    return false;
                }
                Plugin.Log.LogInfo($"Blood: decal shader '{decalShader.name}', particle shader '{particleShader.name}'.");

                mpb = new MaterialPropertyBlock();
                quadCenter = BuildQuad(false);
                quadTop = BuildQuad(true);
                decalRoot = new GameObject("BloodDecals").transform;
                decalRoot.SetParent(transform, false);

                // Each kind gets one material per texture, and Pick chooses one at random. Queues
                // order the layers: pools 2998, smears 2999, most splats 3000, directional, drip
                // and spatter 3001, handprints 3002 on top.
                Make(decalShader, Kind.Blob,        3000, Tex.Splat(64, false), Tex.Splat(101, false), Tex.Splat(138, false));
                Make(decalShader, Kind.Radial,      3000, Tex.Splat(175, true), Tex.Splat(212, true));
                Make(decalShader, Kind.Directional, 3001, Tex.Directional(7), Tex.Directional(19), Tex.Directional(33));
                Make(decalShader, Kind.Dots,        3000, Tex.Dots(5), Tex.Dots(77));
                Make(decalShader, Kind.Crown,       3000, Tex.Crown(3), Tex.Crown(41));
                Make(decalShader, Kind.DripRun,     3001, Tex.DripRun(9), Tex.DripRun(23), Tex.DripRun(57));
                Make(decalShader, Kind.Smear,       2999, Tex.Smear(13), Tex.Smear(71));
                Make(decalShader, Kind.Hand,        3002, Tex.Handprint(17, false), Tex.Handprint(17, true), Tex.Handprint(83, false));
                Make(decalShader, Kind.Pool,        2998, Tex.Pool(11), Tex.Pool(29));
                Make(decalShader, Kind.Spatter,     3001, Tex.Spatter(5), Tex.Spatter(27), Tex.Spatter(61), Tex.Spatter(88));
                Make(decalShader, Kind.Spray,       3000, Tex.Spray(3), Tex.Spray(47), Tex.Spray(91));

                Material dropMat = new Material(particleShader) { name = "BloodDrop", mainTexture = Tex.SoftDot(32, 2.2f) };
                Material mistMat = new Material(particleShader) { name = "BloodMist", mainTexture = Tex.SoftDot(64, 1.0f) };
                // Ribbons share the decal shader when multiply is active, so they darken the way
                // decals do.
                Material trail = new Material(multiply ? decalShader : particleShader) { name = "BloodSmearRibbon", mainTexture = Tex.SmearStrip(13) };
                trailMat = trail;
                trailMat.renderQueue = 2999;
                // Half grey is the neutral tint for the legacy particle shaders. Shaders with only
                // _Color get white instead.
                if (trailMat.HasProperty("_TintColor")) trailMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                else if (trailMat.HasProperty("_Color")) trailMat.color = Color.white;
                // Body wounds always use the alpha-blended fallback chain, whatever the multiply
                // setting.
                BodyWounds.DecalShader = FindShader("Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "UI/Default");
                droplets = MakeSystem("BloodDroplets", dropMat, true);
                mist = MakeSystem("BloodMist", mistMat, false);
                // The droplet system sends collision messages, and this receiver is the one
                // BloodFX hands them to.
                droplets.gameObject.AddComponent<BloodCollisionReceiver>().owner = this;
                ready = true;
                return true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogError($"Blood init failed: {e}");
                return false;
            }
        }

        void Make(Shader sh, Kind k, int queue, params Texture2D[] texs)
        {
            Material[] arr = new Material[texs.Length];
            for (int i = 0; i < texs.Length; i++)
            {
                // idx is a copy of i. Both address the same slot.
                int idx = i;
                arr[idx] = new Material(sh) { name = "Blood" + k + i, mainTexture = texs[i] };
                arr[i].renderQueue = queue;
                if (arr[i].HasProperty("_TintColor")) arr[i].SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            mats[k] = arr;
        }

        Material Pick(Kind k)
        {
            Material[] a = mats[k];
            return a[UnityEngine.Random.Range(0, a.Length)];
        }

        /// <summary>
        /// Returns the first name that both exists and is supported on this hardware, or null when
        /// none qualify.
        /// </summary>
        static Shader FindShader(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Shader s = Shader.Find(names[i]);
                if (s != null && s.isSupported) return s;
            }
            return null;
        }

        /// <summary>
        /// Emission and shape are disabled, so particles exist only through Emit calls. The collide
        /// flag builds either heavy droplets that stop on the world, or floating mist.
        /// </summary>
        ParticleSystem MakeSystem(string name, Material mat, bool collide)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // Droplets get 24000 slots and full gravity. Mist gets 4000 and nearly floats.
            main.maxParticles = collide ? 24000 : 4000;
            main.gravityModifier = collide ? 1.0f : 0.05f;
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.75f, 0.7f, 0.7f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(collide ? 1f : 0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            if (!collide)
            {
                var sol = ps.sizeOverLifetime; sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.8f));
                // Mist grows from 0.6 to 1.8 of its size and is slowed hard toward 0.2 m/s, so it
                // hangs briefly.
                var lv = ps.limitVelocityOverLifetime; lv.enabled = true; lv.dampen = 0.15f; lv.limit = 0.2f;
            }
            else
            {
                var co = ps.collision;
                co.enabled = true;
                co.type = ParticleSystemCollisionType.World;
                co.mode = ParticleSystemCollisionMode.Collision3D;
                co.quality = ParticleSystemCollisionQuality.Medium;
                co.voxelSize = 0.25f;
                co.bounce = 0f;
                // With dampen and lifetimeLoss at 1, a droplet dies on its first static hit.
                // enableDynamicColliders is off, and collidesWith uses the EnvMask value at
                // creation time.
                co.dampen = 1f;
                co.lifetimeLoss = 1f;
                co.radiusScale = 0.5f;
                co.enableDynamicColliders = false;
                co.collidesWith = EnvMask;
                co.sendCollisionMessages = true;
            }
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            if (collide)
            {
                // Stretched droplets streak along their motion while flying.
                pr.renderMode = ParticleSystemRenderMode.Stretch;
                pr.velocityScale = 0.05f;
                pr.lengthScale = 1.15f;
            }
            else
            {
                pr.renderMode = ParticleSystemRenderMode.Billboard;
            }
            pr.maxParticleSize = 0.5f;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// The top-pivot quad spans z 0 to 1, so scaling it grows away from its anchor. The centred
        /// quad spans −0.5 to 0.5. Both lie flat in XZ, facing up.
        /// </summary>
        static Mesh BuildQuad(bool topPivot)
        {
            float z0 = topPivot ? 0f : -0.5f;
            float z1 = topPivot ? 1f : 0.5f;
            Mesh m = new Mesh { name = topPivot ? "BloodQuadTop" : "BloodQuad" };
            m.vertices = new[] { new Vector3(-0.5f, 0f, z0), new Vector3(-0.5f, 0f, z1), new Vector3(0.5f, 0f, z1), new Vector3(0.5f, 0f, z0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            m.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateBounds();
            return m;
        }

        Color BloodTint(float lo, float hi)
        {
            // Half a fixed shade from the range midpoint, half random. For (0.8, 1.15) the
            // midpoint maps to 0.78, so the shade falls between 0.39 and 0.89. For (0.55, 0.85) it
            // falls between 0.22 and 0.72.
            return BloodPalette.Shade(Mathf.Lerp(Mathf.Clamp01(((lo + hi) * 0.5f - 0.35f) / 0.8f), UnityEngine.Random.value, 0.5f));
        }

        Color DecalTint(float lo, float hi)
        {
            return BloodTint(lo, hi);
        }

        /// <summary>
        /// Uses envEmit as the default flag.
        /// </summary>
        internal static bool Wet(Vector3 p, float amount) { return Wet(p, amount, envEmit); }
        // Explicit flag, for emitters that generate blood over several frames.
        internal static bool Wet(Vector3 p, float amount, bool env)
        {
            // Returning true tells the caller the blood fell into water and was consumed.
            if (!WaterZones.Any || !WaterZones.Under(p, out float surf)) return false;
            // An environmental emitter always clouds the water; other blood only near a fresh hit.
            if (env || WaterFX.FreshHitNear(p, 12f, 2.5f)) WaterFX.BloodCloud(new Vector3(p.x, surf, p.z), amount);
            return true;
        }

        // Unit blood just above a water surface with no fresh hit nearby is skipped.
        static bool DryUnitBlood(Vector3 p)
        {
            // Blood from environmental emitters is never dropped here.
            if (!WaterZones.Any || envEmit) return false;
            if (!WaterZones.SurfaceAt(p - Vector3.up * 0.7f, out float s)) return false;
            // The probe 0.7 down finds water just below. Blood less than 1.2 above that surface is
            // skipped unless a hit happened nearby.
            return p.y < s + 1.2f && !WaterFX.FreshHitNear(p, 12f, 2.5f);
        }

        void EmitDrop(Vector3 pos, Vector3 vel, float size, float life)
        {
            // Underwater drops become a cloud at twice and a half their size, and are not emitted.
            if (Wet(pos, size * 2.5f)) return;
            // Off-screen drops are traced straight to the ground instead of simulated.
            if (!ViewCull.Visible(pos, 3f)) { VirtualDrop(pos, vel); return; }
            // Visible drops are real particles, tinted by the light at their position.
            var emit = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = size,
                startLifetime = life,
                startColor = (Color32)BloodLight.Tint(BloodTint(0.8f, 1.15f), BloodLight.Air(pos)),
                applyShapeToPosition = false
            };
            droplets.Emit(emit, 1);
        }

        public void Spurt(Vector3 point, Vector3 dir, Vector3 outward, float frac, bool explosive)
        {
            if (!EnsureReady()) return;
            // A zero direction falls back to outward. Normalising comes after, so a zero outward
            // stays zero.
            if (dir.sqrMagnitude < 0.0001f) dir = outward;
            dir.Normalize();
            // Explosive hits carry 1.6 times the configured amount.
            float amt = Cfg.BloodAmount.Value * (explosive ? 1.6f : 1f);

            ScreenFX.SpurtNear(point, dir, frac);

            // Heavier non-explosive wounds also get a stream; the spray is thinned to match.
            if (Cfg.BloodStreams.Value && frac >= 0.06f && !explosive)
            {
                Vector3 sdir = (dir * 0.8f + outward * 0.35f).normalized;
                BloodStreams.Spawn(point, sdir, Vector3.zero,
                    Mathf.Clamp(3f + frac * 8f, 3f, 8f),
                    Mathf.Clamp(0.018f + frac * 0.03f, 0.018f, 0.045f),
                    Mathf.Clamp(0.06f + frac * 0.2f, 0.06f, 0.22f));
                // The spray is cut to 65% once a stream takes part of the blood.
                amt *= 0.65f;
            }

            // Example: frac 0.2 and amount 1 give 8 + 18 = 26 drops, or 17 with a stream (26 ×
            // 0.65 = 16.9). The base count is clamped to 8–70 before scaling.
            int drops = Mathf.RoundToInt(Mathf.Clamp(8f + frac * 90f, 8f, 70f) * amt);
            // frac 0.2 caps speed at 6.8. The cap never passes 10, or 13 for explosive hits.
            float speedCap = Mathf.Min(5f + frac * 9f, explosive ? 13f : 10f);
            for (int i = 0; i < drops; i++)
            {
                // About 18% are a slower shower, thrown outward and back against the hit direction
                // with wide spread. The rest follow the hit in a tighter cone.
                bool shower = UnityEngine.Random.value < 0.18f;
                Vector3 baseDir = shower ? (outward * 0.7f - dir * 0.5f) : (dir * 0.85f + outward * 0.25f);
                if (baseDir.sqrMagnitude < 0.0001f) baseDir = dir;
                float spread = shower ? 0.5f : UnityEngine.Random.Range(0.16f, 0.32f);
                Vector3 d = (baseDir.normalized + UnityEngine.Random.insideUnitSphere * spread).normalized;
                // A small upward kick is added after the cone, so drops arc before falling.
                d.y += UnityEngine.Random.Range(0.02f, 0.25f);
                float speed = UnityEngine.Random.Range(1.5f, speedCap) * (shower ? 0.45f : 1f);
                float size = UnityEngine.Random.value < 0.2f ? UnityEngine.Random.Range(0.04f, 0.075f) : UnityEngine.Random.Range(0.014f, 0.04f);
                EmitDrop(point, d.normalized * speed, size * (1f + frac * 0.6f), UnityEngine.Random.Range(1.2f, 2.2f));
            }

            // With frac 0.2 and amount 0.65 this is 3.6 × 0.65 = 2.34, rounded to 2 puffs. The
            // amount factor is capped at 1.5.
            int mistCount = Mathf.RoundToInt(Mathf.Clamp(2f + frac * 8f, 2f, 8f) * Mathf.Min(1.5f, amt));
            for (int i = 0; i < mistCount; i++)
            {
                var emit = new ParticleSystem.EmitParams
                {
                    position = point + UnityEngine.Random.insideUnitSphere * 0.04f,
                    velocity = (dir * 0.9f + outward * 0.3f) * UnityEngine.Random.Range(0.6f, 1.8f) + UnityEngine.Random.insideUnitSphere * 0.3f,
                    startSize = UnityEngine.Random.Range(0.12f, 0.3f) * (1f + frac),
                    startLifetime = UnityEngine.Random.Range(0.3f, 0.6f),
                    startColor = (Color32)BloodLight.Tint(BloodTint(0.55f, 0.85f), BloodLight.Air(point)),
                    applyShapeToPosition = false
                };
                // Mist that is off screen is simply skipped, unlike drops, which are traced.
                if (!ViewCull.Visible(emit.position, 2f)) continue;
                mist.Emit(emit, 1);
            }
        }
    }
}
