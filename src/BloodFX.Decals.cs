using System;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;

namespace CinematicOverhaul
{
    // Particle and decal blood: spatter bursts, wound squirts, muzzle jets, drips,
    // smears and handprints.
    public partial class BloodFX : MonoBehaviour
    {
        // Directional fan for attacks with a known strike direction (spear jab,
        // shovel hit, bullet exit). Rays jitter around dir, arc down out of the
        // wound, and land as delayed spatter splats on the surfaces they reach.
        public void Spatter(Vector3 point, Vector3 dir, float frac, HitKind kind, float scale)
        {
            // A near-zero strike direction cannot be normalised into a fan, so the whole burst is
            // skipped rather than sprayed at random.
            if (!Cfg.DirectionalSpatter.Value || dir.sqrMagnitude < 0.0001f || !EnsureReady()) return;
            // BloodAmount enters only under a square root, so quadrupling it only doubles the
            // spatter. A negative setting counts as zero, which ends the call at the next check.
            float amt = Cfg.SpatterAmount.Value * Mathf.Sqrt(Mathf.Max(0f, Cfg.BloodAmount.Value));
            if (amt <= 0f) return;
            dir.Normalize();
            scale = Mathf.Clamp(scale, 0.4f, 4f);
            float spread, rays, reach, spd;
            switch (kind)
            {
                case HitKind.Bullet:
                    spread = 0.16f;
                    rays = 6f + frac * 26f;
                    reach = 4.5f;
                    spd = 11f;
                    break;
                case HitKind.Pierce:
                    spread = 0.2f;
                    rays = 4f + frac * 16f;
                    reach = 3.2f;
                    spd = 8f;
                    break;
                case HitKind.HeavyMelee:
                    spread = 0.42f;
                    rays = 6f + frac * 22f;
                    reach = 3f;
                    spd = 7f;
                    break;
                case HitKind.Heavy:
                case HitKind.Explosion:
                    spread = 0.7f;
                    rays = 10f + frac * 24f;
                    reach = 4f;
                    spd = 10f;
                    break;
                default:
                    spread = 0.32f;
                    rays = 4f + frac * 18f;
                    reach = 2.6f;
                    spd = 6f;
                    break;
            }

            // The shared ray counter resets on the first call of each new frame, so the 320 budget
            // is per frame and not per hit.
            if (Time.frameCount != spatterFrame) { spatterFrame = Time.frameCount; spatterRays = 0; }
            // Two caps bound the ray count: 40 per call, and 320 shared by every Spatter call in
            // the same frame. For example, a Bullet with frac 0.5 and amt 1 asks for 6 + 13 = 19
            // rays. If 310 rays were already spent this frame, only 10 are cast.
            int n = Mathf.Min(Mathf.RoundToInt(rays * amt), Mathf.Min(40, 320 - spatterRays));
            if (n <= 0) return;
            // The budget is charged for every planned ray, including rays that later miss or are
            // cut off by the pending cap.
            spatterRays += n;

            Vector3 side = Vector3.Cross(Vector3.up, dir);
            side = side.sqrMagnitude > 0.01f ? side.normalized : Vector3.right;
            bool smear = kind == HitKind.Melee || kind == HitKind.HeavyMelee || kind == HitKind.Unknown;
            float now = Time.time;
            float reachNow = reach * scale;
            float firstHit = float.MaxValue;
            Vector3 sfxPoint = point;
            for (int i = 0; i < n; i++)
            {
                // The pending queue is capped at 700 entries. Once it is full, the remaining rays
                // of this burst are dropped, not deferred.
                if (pending.Count >= 700) break;
                Vector3 throwDir = dir + UnityEngine.Random.insideUnitSphere * spread;
                if (smear) throwDir += side * UnityEngine.Random.Range(-0.45f, 0.45f);
                // Every ray is biased downward by a random amount, so the fan always arcs below
                // dir, even for an upward strike.
                throwDir.y -= UnityEngine.Random.Range(0.05f, 0.35f);
                throwDir.Normalize();
                // The ray starts 8 cm out along its own direction, so it begins off the hit point
                // instead of on it.
                if (!SurfaceRay(point + throwDir * 0.08f, throwDir, reachNow, out RaycastHit hit)) continue;

                float dist = hit.distance;
                float fly = spd * UnityEngine.Random.Range(0.6f, 1.2f);
                // The earliest landing time across all rays decides both where the patter sound
                // plays and how long it waits.
                if (now + dist / fly < firstHit)
                {
                    firstHit = now + dist / fly;
                    sfxPoint = hit.point;
                }

                // Near rays are fat drops, far ones thin flicks.
                float mm = Mathf.Lerp(0.065f, 0.022f, dist / reachNow) * UnityEngine.Random.Range(0.6f, 1.4f)
                           * (0.8f + Mathf.Min(frac, 1.5f) * 0.5f) * Mathf.Sqrt(scale);
                // Each landing is queued with its arrival time, and FlushPending plants it once
                // that time passes.
                pending.Add(new PendingSplat
                {
                    at = now + dist / fly,
                    point = hit.point,
                    normal = hit.normal,
                    velocity = throwDir * fly + Vector3.down * Mathf.Min(dist * 1.5f, 4f),
                    size = mm,
                    kind = Kind.Spatter,
                });
            }

            // The sound is delayed to match the first landing, but never by more than half a
            // second.
            if (firstHit < float.MaxValue)
                Sfx.Play(Sfx.Kind.Patter, sfxPoint, Mathf.Clamp(0.35f + frac * 0.5f, 0.35f, 0.85f), Mathf.Clamp(firstHit - now, 0f, 0.5f));

            // One larger spray streak thrown down along dir onto the nearest surface.
            if (frac > 0.15f || kind == HitKind.Bullet)
            {
                // The streak obeys the same 700-entry queue cap as the rays.
                if (pending.Count < 700)
                {
                    Vector3 leak = (dir + Vector3.down * UnityEngine.Random.Range(0.1f, 0.3f)).normalized;
                    if (SurfaceRay(point + leak * 0.08f, leak, reachNow * 0.8f, out RaycastHit wall))
                    {
                        // A streak's size is clamped to 0.35–0.95 before scale. It shrinks to 60%
                        // at full reach.
                        float small = Mathf.Clamp(0.35f + frac * 0.6f, 0.35f, 0.95f) * scale
                                      * UnityEngine.Random.Range(0.7f, 1.3f) * Mathf.Lerp(1f, 0.6f, wall.distance / reachNow);
                        pending.Add(new PendingSplat
                        {
                            at = now + wall.distance / spd,
                            point = wall.point, normal = wall.normal,
                            velocity = leak * spd, size = small, kind = Kind.Spray,
                        });
                    }
                }
            }
        }

        // Impact sound by drop size and speed: big fast drops splat, slow ones
        // mostly drip, the rest pat.
        private static void DropSound(Vector3 p, float size, float speed)
        {
            // The splat sound needs both a big drop and a fast one. A slow drop drips only 55% of
            // the time, otherwise it pats.
            if (size > 0.11f && speed > 4f)
                Sfx.Play(Sfx.Kind.Splat, p, Mathf.Clamp(0.35f + size * 2f, 0.35f, 0.75f));
            else if (speed < 3.5f && UnityEngine.Random.value < 0.55f)
                Sfx.Play(Sfx.Kind.Drip, p, Mathf.Clamp(0.25f + size * 3f, 0.25f, 0.6f));
            else
                Sfx.Play(Sfx.Kind.Pat, p, Mathf.Clamp(0.3f + size * 3f, 0.3f, 0.7f));
        }

        // Spray bursts land in pieces, not one instant disc: each drop gets its own
        // flight time over its hit distance.
        private void FlushPending()
        {
            if (pending.Count == 0) return;
            float now = Time.time;
            int emitted = 0;
            // The loop walks backwards because RemoveAt shifts the later entries down.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var p = pending[i];
                if (p.at > now) continue;
                pending.RemoveAt(i);
                // Entries that are due are removed even when over the 160-per-flush or 300-decal
                // budget, so the excess is discarded rather than retried next frame.
                if (emitted++ >= 160 || decalsThisFrame >= 300) continue;
                Splat(p.point, p.normal, p.velocity, p.size, p.kind);
            }
        }

        // One rhythmic surge of the wound.
        public void Squirt(Vector3 point, Vector3 outward, Vector3 baseVel, float intensity)
        {
            if (intensity <= 0.02f || !EnsureReady()) return;
            // Nothing is emitted when the unit's blood is dry or when Wet reports true for this
            // point.
            if (DryUnitBlood(point) || Wet(point, Mathf.Clamp(intensity * 0.5f, 0.05f, 0.8f))) return;
            // Strong surges become a stream; weaker ones throw loose drops.
            if (Cfg.BloodStreams.Value && intensity > 0.2f)
            {
                BloodStreams.Spawn(point, (outward + Vector3.up * 0.25f).normalized, baseVel,
                    1.3f + intensity * 2.6f, 0.012f + intensity * 0.016f, 0.09f + intensity * 0.12f);
                return;
            }
            // The drop count scales linearly with BloodAmount. For example, intensity 0.5 at
            // amount 1 gives 5 drops, and at amount 0 gives none.
            int n = Mathf.RoundToInt((2f + intensity * 6f) * Cfg.BloodAmount.Value);
            for (int i = 0; i < n; i++)
            {
                // Fan out from the wound, mostly away from the surface, with a jet feel.
                Vector3 dir = (outward + UnityEngine.Random.insideUnitSphere * 0.15f).normalized + Vector3.up * 0.2f;
                EmitDrop(point, baseVel + dir * UnityEngine.Random.Range(1f, 1.5f + intensity * 2.5f),
                    UnityEngine.Random.Range(0.02f, 0.05f), UnityEngine.Random.Range(1f, 1.8f));
            }
        }

        // Muzzle water jet: a tighter, faster cone with a per-frame cap so a held
        // trigger keeps a focused stream.
        public void Jet(Vector3 point, Vector3 dir, Vector3 baseVel, float strength)
        {
            if (strength <= 0.02f || !EnsureReady()) return;
            if (Wet(point, Mathf.Clamp(strength * 0.4f, 0.05f, 0.8f))) return;
            // A zero direction falls back to straight up so that Normalize has something to work
            // on.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
            dir.Normalize();
            // Held trigger: the continuous column rides the jet (drops still fall).
            if (Cfg.BloodStreams.Value && BloodStreams.JetReady(this, point))
                BloodStreams.Spawn(point + dir * 0.02f, dir, baseVel, 3f + strength * 3.5f, 0.016f + strength * 0.02f, 0.14f);
            // The frame factor is 1 at 60 fps and 2 at 30 fps. It is clamped to 0.25–3 so frame
            // hitches cannot burst or starve the jet.
            float n = (1f + strength * 2f) * Cfg.BloodAmount.Value
                      * Mathf.Clamp(Time.deltaTime * 60f, 0.25f, 3f) // frame-rate independent
                      * (Cfg.BloodStreams.Value ? 0.5f : 1f);
            // The fraction is rounded stochastically. An n of 2.3 gives 2 drops, plus a third 30%
            // of the time, so the average stays 2.3 per frame.
            int count = Mathf.FloorToInt(n) + (UnityEngine.Random.value < n - Mathf.Floor(n) ? 1 : 0);
            count = Mathf.Min(count, 12);
            for (int i = 0; i < count; i++)
            {
                Vector3 v = (dir + UnityEngine.Random.insideUnitSphere * 0.07f).normalized * UnityEngine.Random.Range(3f, 4.5f + strength * 3.5f) + Vector3.up * 0.5f;
                EmitDrop(point + dir * 0.02f, baseVel + v, UnityEngine.Random.Range(0.03f, 0.065f), UnityEngine.Random.Range(1.4f, 2.2f));
            }
        }

        // Occasional stray droplet falling from a low wound.
        public void Drip(Vector3 point, Vector3 baseVel)
        {
            if (!EnsureReady()) return;
            if (DryUnitBlood(point)) return;
            EmitDrop(point + UnityEngine.Random.insideUnitSphere * 0.08f, baseVel * 0.5f + Vector3.down * 0.3f,
                UnityEngine.Random.Range(0.03f, 0.05f), 2.5f);
        }

        // Droplet particles hitting colliders: water gets a blood cloud, static
        // geometry a splat or a wall drip.
        internal void OnDropletCollision(GameObject other)
        {
            if (!ready || other == null) return;
            // The events list is refilled for each collider. Its entries are valid only within
            // this call.
            droplets.GetCollisionEvents(other, events);
            for (int i = 0; i < events.Count; i++)
            {
                // This shares the 300-per-frame decal budget with Splat, Smear and the other decal
                // planters.
                if (decalsThisFrame >= 300) break;
                var ev = events[i];
                var col = ev.colliderComponent as Collider;
                // World-water zones aren't wet surfaces: a drop meeting one clouds
                // the water at the zone's surface instead of planting a splat decal.
                if (col != null && WaterZones.IsWater(col))
                {
                    Vector3 ip = ev.intersection;
                    float surf = ip.y;
                    // When no zone surface height is found, the cloud is placed at the collision
                    // height instead.
                    if (WaterZones.SurfaceAt(ip, out float top)) surf = top;
                    WaterFX.BloodCloud(new Vector3(ip.x, surf, ip.z), 0.08f);
                    continue;
                }
                // A landing point just inside wet water is swallowed without a decal.
                if (WaterZones.Any && Wet(ev.intersection + Vector3.up * 0.03f, 0.08f)) continue;
                // Static geometry only: a drop that clipped a rigidbody ragdoll
                // would splat mid-air next to a body.
                if (col != null && col.attachedRigidbody == null && !col.isTrigger)
                {
                    Vector3 n = ev.normal.sqrMagnitude > 0.01f ? ev.normal.normalized : Vector3.up;
                    Vector3 p = ev.intersection;
                    // Re-plant on the real surface: the collision point ignores per-drop
                    // size, so a drop grazing a slanted wall lands decals in free air.
                    Vector3 vel = ev.velocity;
                    Vector3 fly = vel.sqrMagnitude > 0.01f ? vel.normalized : -n;
                    // The first probe casts back along the flight path. If it fails, a second
                    // probe casts along the surface normal. When both miss, the drop leaves no
                    // mark.
                    if (!(SurfaceRay(p - fly * 0.3f, fly, 0.75f, out RaycastHit back) ||
                          SurfaceRay(p + n * 0.3f, -n, 0.75f, out back)))
                        continue;
                    p = back.point;
                    n = back.normal;
                    float speed = vel.magnitude;
                    // Drop size grows with impact speed; now and then a much bigger one.
                    float size = UnityEngine.Random.Range(0.05f, 0.13f) * Mathf.Clamp(0.6f + speed * 0.1f, 0.6f, 1.6f);
                    // About one drop in twelve is doubled in size.
                    if (UnityEngine.Random.value < 0.08f) size *= 2f;
                    DropSound(p, size, speed);

                    // A wall drip needs a surface within 60 degrees of vertical (|n.y| < 0.5). It
                    // also needs a drop bigger than 0.08 and passes a 35% roll.
                    if (Mathf.Abs(n.y) < 0.5f && Cfg.WallDrips.Value && size > 0.08f && UnityEngine.Random.value < 0.35f)
                    {
                        DripRun(p, n, size);
                        continue;
                    }

                    // A glancing hit gives Spatter: the angle between velocity and normal is over
                    // about 35 degrees (|cos| < 0.82) at a speed over 1.5. Otherwise fast drops
                    // may Spray, small ones may be Dots, and the rest are Radial or Blob.
                    Kind k = (speed > 0.01f ? Mathf.Abs(Vector3.Dot(vel / speed, n)) : 1f) < 0.82f && speed > 1.5f ? Kind.Spatter :
                             speed > 5f && UnityEngine.Random.value < 0.4f ? Kind.Spray :
                             size < 0.08f && UnityEngine.Random.value < 0.3f ? Kind.Dots :
                             UnityEngine.Random.value < 0.35f ? Kind.Radial : Kind.Blob;
                    Splat(p, n, vel, size, k);

                    // Fast glancing drops also plant smaller spatters ahead of the splat.
                    if (k == Kind.Spatter && speed > 3.5f && UnityEngine.Random.value < 0.45f)
                    {
                        // Spatter is chosen only with speed over 1.5, so the tangential part here
                        // is normally non-zero.
                        Vector3 along = Vector3.ProjectOnPlane(vel, n).normalized;
                        Vector3 side = Vector3.Cross(n, along);
                        int pieces = UnityEngine.Random.Range(1, 4);
                        for (int s = 0; s < pieces; s++)
                        {
                            Vector3 sp = p + along * size * UnityEngine.Random.Range(1.3f, 3.4f)
                                + side * UnityEngine.Random.Range(-0.3f, 0.3f) * size + n * 0.15f;
                            // A satellite is kept only if a surface lies within 30 cm under it.
                            // Satellites past an edge are dropped.
                            if (!SurfaceRay(sp, -n, 0.3f, out RaycastHit hit2)) continue;
                            Splat(hit2.point, hit2.normal, vel, size * UnityEngine.Random.Range(0.18f, 0.35f), Kind.Spatter);
                        }
                    }
                }
            }
        }

        // ------------------------------------------------------------ decal pool ---

        // Decals are batched per material into chunked meshes with a ring buffer of
        // slots. Runtime FX meshes have no shadow casting of their own.
        private DecalBatch Batch(Material m, bool pool)
        {
            // There is one batch per material. The pool flag only matters on the first request for
            // that material.
            if (batches.TryGetValue(m, out DecalBatch b)) return b;
            // The ring size is Capacity/10 for pool batches and Capacity/6 for splat batches, and
            // never below one chunk. For example, with a Capacity of 6000, pools get 600 slots and
            // splats get 1000.
            int cap = Mathf.Max(ChunkQuads, Capacity / (pool ? 10 : 6));
            b = new DecalBatch
            {
                mat = m, pool = pool, cap = cap,
                ver = new int[cap], born = new float[cap], col = new Color[cap],
            };
            batches[m] = b;
            return b;
        }

        private DecalChunk Chunk(DecalBatch b, int index)
        {
            while (b.chunks.Count <= index)
            {
                // The UV and triangle layouts are identical for every chunk, so they are built
                // once and shared by all meshes.
                if (chunkUV == null)
                {
                    chunkUV = new Vector2[ChunkQuads * 4];
                    chunkTris = new int[ChunkQuads * 6];
                    for (int q = 0; q < ChunkQuads; q++)
                    {
                        chunkUV[q * 4 + 0] = new Vector2(0, 0);
                        chunkUV[q * 4 + 1] = new Vector2(0, 1);
                        chunkUV[q * 4 + 2] = new Vector2(1, 1);
                        chunkUV[q * 4 + 3] = new Vector2(1, 0);
                        chunkTris[q * 6 + 0] = q * 4;
                        chunkTris[q * 6 + 1] = q * 4 + 1;
                        chunkTris[q * 6 + 2] = q * 4 + 2;
                        chunkTris[q * 6 + 3] = q * 4;
                        chunkTris[q * 6 + 4] = q * 4 + 2;
                        chunkTris[q * 6 + 5] = q * 4 + 3;
                    }
                }
                var go = new GameObject(b.pool ? "BloodPools" : "BloodSplats");
                go.transform.SetParent(decalRoot, false);
                var mesh = new Mesh { name = "BloodDecals" };
                mesh.MarkDynamic();
                var ch = new DecalChunk
                    { go = go, mesh = mesh, v = new Vector3[ChunkQuads * 4], c = new Color32[ChunkQuads * 4] };
                mesh.vertices = ch.v;
                mesh.uv = chunkUV;
                mesh.colors32 = ch.c;
                mesh.triangles = chunkTris;
                // HugeBounds stops the renderer from culling a chunk whose quads are spread across
                // the map. It is reapplied after every vertex upload.
                mesh.bounds = HugeBounds;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = b.mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                b.chunks.Add(ch);
            }
            return b.chunks[index];
        }

        private Decal Alloc(Material m, bool pool = false)
        {
            var b = Batch(m, pool);
            int slot = b.cursor;
            // The ring cursor wraps, so once a batch is full each new decal overwrites the oldest
            // slot.
            b.cursor = (b.cursor + 1) % b.cap;
            if (b.count < b.cap) b.count++;
            // Bumping the slot version invalidates any handle still held for the previous occupant
            // of that slot.
            b.ver[slot]++;
            b.born[slot] = Time.time;
            return new Decal { batch = b, slot = slot, ver = b.ver[slot], born = Time.time };
        }

        // Finalise a decal's pose; collapses it (no geometry) if its centre is
        // under water, otherwise bakes the surface light into its colour once.
        private void Commit(Decal d)
        {
            // Under-water is tested 4 cm above the decal centre, so a decal lying right at the
            // water line still counts as submerged.
            if (d.Alive && WaterZones.Any && WaterZones.Under(d.pos + Vector3.up * 0.04f, out float surf))
            {
                Kill(d.batch, d.slot);
                // Submerged spills seed the water cloud instead of vanishing: when fed
                // by the environment, near a fresh hit, or half the time otherwise.
                if (envEmit || WaterFX.FreshHitNear(d.pos, 12f, 2.5f) || UnityEngine.Random.value < 0.5f)
                    WaterFX.BloodCloud(new Vector3(d.pos.x, surf, d.pos.z),
                        Mathf.Clamp(Mathf.Max(d.scale.x, d.scale.z) * 1.2f, 0.04f, 0.8f));
                return;
            }

            // Alive guards a stale handle from re-tinting another decal's slot.
            if (d.Alive)
            {
                // Surface light is baked into the colour only once, at commit, and only when not
                // in multiply mode.
                if (!multiply)
                {
                    float shade = BloodLight.Surface(d.pos, d.rot * Vector3.up);
                    d.color.r *= shade; d.color.g *= shade; d.color.b *= shade;
                }
                d.batch.col[d.slot] = d.color;
                WriteQuad(d);
                WriteColor(d.batch, d.slot, d.color);
            }
        }

        private void WriteQuad(Decal d)
        {
            var ch = Chunk(d.batch, d.slot / ChunkQuads);
            // Each slot owns four consecutive vertices in chunk slot / ChunkQuads.
            int i = (d.slot % ChunkQuads) * 4;
            // Fluid decals are drawn by the fluid sheet; one that lost its surface
            // falls back to a plain quad.
            if (d.fluid && !FluidTouch(d)) d.fluid = false;
            if (d.fluid)
            {
                // Collapsing all four corners to the origin yields a zero-area quad that renders
                // nothing.
                ch.v[i + 0] = Vector3.zero;
                ch.v[i + 1] = Vector3.zero;
                ch.v[i + 2] = Vector3.zero;
                ch.v[i + 3] = Vector3.zero;
                ch.dirtyV = true;
                return;
            }
            // Oriented quad; top quads start at pos and extend along +forward,
            // the others are centred on pos.
            float z0 = d.top ? 0f : -0.5f;
            float z1 = d.top ? 1f : 0.5f;
            Vector3 ex = d.rot * Vector3.right * (d.scale.x * 0.5f);
            Vector3 ez = d.rot * Vector3.forward * d.scale.z;
            ch.v[i + 0] = d.pos - ex + ez * z0;
            ch.v[i + 1] = d.pos - ex + ez * z1;
            ch.v[i + 2] = d.pos + ex + ez * z1;
            ch.v[i + 3] = d.pos + ex + ez * z0;
            ch.dirtyV = true;
        }

        private void WriteColor(DecalBatch b, int slot, Color color)
        {
            var ch = Chunk(b, slot / ChunkQuads);
            int i = (slot % ChunkQuads) * 4;
            var c32 = (Color32)color;
            ch.c[i + 0] = c32;
            ch.c[i + 1] = c32;
            ch.c[i + 2] = c32;
            ch.c[i + 3] = c32;
            ch.dirtyC = true;
        }

        // Collapse a slot to a zero-area quad so retired decals render nothing.
        private void Kill(DecalBatch b, int slot)
        {
            var ch = Chunk(b, slot / ChunkQuads);
            int i = (slot % ChunkQuads) * 4;
            for (int k = 0; k < 4; k++) ch.v[i + k] = Vector3.zero;
            ch.dirtyV = true;
            // After this bump, handles to the slot no longer match its version.
            b.ver[slot]++;
        }

        // One vertex/colour upload per dirty chunk per frame.
        private void UploadDecals()
        {
            foreach (var b in batches.Values)
                for (int i = 0; i < b.chunks.Count; i++)
                {
                    var ch = b.chunks[i];
                    if (ch.dirtyV)
                    {
                        ch.mesh.vertices = ch.v;
                        ch.mesh.bounds = HugeBounds;
                        ch.dirtyV = false;
                    }
                    if (ch.dirtyC)
                    {
                        ch.mesh.colors32 = ch.c;
                        ch.dirtyC = false;
                    }
                }
        }

        // Plant a quad aligned to the surface: tangent axes from the travel
        // direction projected on the plane (random spin for static hits).

        private void Splat(Vector3 point, Vector3 normal, Vector3 velocity, float size, Kind k)
        {
            if (!EnsureReady() || SurfacesOff || PlaneOf(normal) < 0) return;
            const bool fluid = true; // surface water sheet: spills grow along the plane
            if (!fluid && Cfg.PoolMerging.Value)
            {
                bool round = k == Kind.Blob || k == Kind.Radial || k == Kind.Dots || k == Kind.Crown;
                // Merging is limited to round kinds on near-floor surfaces (normal.y above 0.7).
                if (round && normal.y > 0.7f && JoinSplat(point, size)) return;
            }
            decalsThisFrame++;

            Vector3 slope = Vector3.ProjectOnPlane(velocity, normal);
            // Streak kinds without travel along the plane are planted round.
            bool hasDir = slope.sqrMagnitude > 0.01f;
            // Streak kinds with no travel along the plane fall back to Blob, which gets a random
            // spin instead of a direction.
            if (k == Kind.Spatter || k == Kind.Spray) { if (!hasDir) k = Kind.Blob; }

            float stretch;
            Quaternion rot;
            switch (k)
            {
                case Kind.Spatter:
                    // Stretch by the impact angle, capped.
                    float cos = velocity.sqrMagnitude > 0.0001f
                                    ? Mathf.Abs(Vector3.Dot(velocity.normalized, normal))
                                    : 1f;
                    // Stretch is the inverse of the impact cosine, limited to 1.05–4.5. A
                    // 60-degree hit (cos 0.5) stretches 2x, and anything grazing below cos 0.22
                    // caps at 4.5.
                    stretch = Mathf.Clamp(1f / Mathf.Max(0.22f, cos), 1.05f, 4.5f);
                    break;
                case Kind.Directional: stretch = 1f + Mathf.Clamp(slope.magnitude * 0.12f, 0f, 1f); size *= 1.5f; break;
                case Kind.Spray: stretch = 1.15f; break;
                case Kind.Crown: stretch = 1f; break;
                case Kind.Dots: stretch = 1f; size *= 1.8f; break;
                default: stretch = 1f + Mathf.Clamp(slope.magnitude * 0.3f, 0f, 2f); break;
            }
            // Crown and Dots always take a random spin, even when they have travel along the
            // plane.
            rot = (hasDir && k != Kind.Crown && k != Kind.Dots)
                ? Quaternion.LookRotation(slope.normalized, normal)
                : Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up);

            var d = Alloc(Pick(k));
            // Lift off the surface; Spray quads start a little behind the hit
            // point along the streak.
            d.pos = point + normal * UnityEngine.Random.Range(0.012f, 0.02f);
            // A Spray quad is anchored at its tail, so it is pulled back along the slope to keep
            // the hit point inside the streak.
            if (k == Kind.Spray) { d.top = true; d.pos -= slope.normalized * size * 0.08f; }
            d.rot = rot;

            // scale.z is the elongation axis (local +forward).
            d.scale = new Vector3(size, 1f, size * stretch);

            // Source tint varies a little spot to spot.
            d.color = DecalTint(0.6f, 0.95f);
            // Spray is a little more transparent.
            d.color.a = k == Kind.Spray ? UnityEngine.Random.Range(0.75f, 0.95f) : UnityEngine.Random.Range(0.88f, 1f);
            if (fluid) { d.fluid = true; d.fk = FluidKindOf(k); }
            Commit(d);

            if (fluid)
            {
                float size0 = size * 0.19f; // seed for contact scale
                // Eta is 0 on surfaces flatter than normal.y 0.97 and reaches 1 at normal.y 0.37
                // or steeper.
                float eta = Mathf.Clamp01((0.97f - normal.y) / 0.6f);
                // Round splats deposit their mass into the fluid heightfield, more
                // on steeper surfaces.
                if (k == Kind.Blob || k == Kind.Radial || k == Kind.Crown)
                    FluidDeposit(point, normal, size0, Mathf.PI * size0 * size0 * Mathf.Lerp(0.26f, 1.5f, eta));
                // Steep surfaces let the decal slide, except Dots and Spray. Flat Directional and
                // Spatter hits instead leave a small deposit behind the hit point.
                if (eta > 0.05f && k != Kind.Dots && k != Kind.Spray)
                    MaybeSlide(d, normal, size);
                else if (k == Kind.Directional || k == Kind.Spatter)
                    FluidDeposit(point - slope.normalized * size * 0.1f, normal, size0 * 0.8f, Mathf.PI * size0 * size0 * 0.15f);
            }

            if (k == Kind.Blob || k == Kind.Radial || k == Kind.Dots || k == Kind.Crown)
            {
                // Round splats go into a fixed ring that JoinSplat searches. Older entries are
                // overwritten in order.
                recentSplats[recentCursor] = new Recent { d = d, time = Time.time };
                recentCursor = (recentCursor + 1) % recentSplats.Length;
            }
        }

        // Grow the nearest fresh splat toward point if one is close enough;
        // false means nothing eligible and the caller plants normally.
        private bool JoinSplat(Vector3 point, float size)
        {
            float now = Time.time;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < recentSplats.Length; i++)
            {
                var r = recentSplats[i];
                // Only live splats from the last 25 seconds, within 12 cm in height, can be
                // joined.
                if (r.d == null || now - r.time > 25f || !r.d.Alive) continue;
                Vector3 gap = r.d.pos - point;
                if (Mathf.Abs(gap.y) > 0.12f) continue;
                gap.y = 0f;
                // The join reach is 75% of the two half-sizes combined.
                float reach = (r.d.scale.x * 0.5f + size * 0.5f) * 0.75f;
                float dist = gap.magnitude;
                if (dist < reach && dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            if (best < 0) return false;

            var target = recentSplats[best].d;
            float side = target.scale.x;
            // Splats wider than 0.7 stop absorbing, and growth is capped at 0.75.
            if (side > 0.7f) return false;

            // Area merge: grow the one quad by the added area and shift it toward point.
            float newSide = Mathf.Min(0.75f, Mathf.Sqrt(side * side + size * size * 0.7f));
            Vector3 shift = point - target.pos;
            shift.y = 0f;
            // The centre moves toward the new drop by half the fraction of growth, and never
            // vertically.
            target.pos += shift * Mathf.Clamp01((newSide - side) / Mathf.Max(0.01f, newSide)) * 0.5f;

            // Both axes scale by the same factor, so a stretched splat keeps its aspect ratio.
            float k = newSide / Mathf.Max(0.001f, side);
            target.scale = new Vector3(target.scale.x * k, 1f, target.scale.z * k);
            WriteQuad(target);
            // Refreshing the time restarts the 25-second window, so a steady burst keeps feeding
            // one splat.
            recentSplats[best].time = now; // keep chasing until the burst settles
            return true;
        }

        // ---------------- fluid-height cooperation ---------------

        // A blood-stream drop leaving the stream becomes an ordinary particle droplet.
        internal void StreamDrop(Vector3 pos, Vector3 vel, float size)
        {
            if (!EnsureReady()) return;
            EmitDrop(pos, vel, size, UnityEngine.Random.Range(1f, 1.8f));
        }

        // Stream drop hitting a surface: sound, then a wall drip or a splat,
        // smeared if it slides fast along the surface.
        internal void StreamLand(Vector3 point, Vector3 normal, Vector3 vel, float size)
        {
            if (!EnsureReady() || decalsThisFrame >= 300) return;
            DropSound(point, size, vel.magnitude);
            if (Mathf.Abs(normal.y) < 0.5f && Cfg.WallDrips.Value && UnityEngine.Random.value < 0.4f)
            {
                DripRun(point, normal, size);
                return;
            }
            // A landing counts as a smear only when it slides faster than 3 along the surface.
            Kind k = Vector3.ProjectOnPlane(vel, normal).magnitude > 3f ? Kind.Smear : Kind.Blob;
            Splat(point, normal, vel, size, k);
        }

        // Gravity-chasing drip run: a splat plus a fluid seed that slides down as a
        // heightfield current. With surfaces off, a streak decal grows downhill.
        public void DripRun(Vector3 point, Vector3 normal, float size)
        {
            if (!EnsureReady()) return;
            if (!SurfacesOff)
            {
                // When surfaces are on, the run is carried by the fluid deposit, and the splat
                // here is only its starting mark.
                Splat(point, normal, Vector3.zero, size * 0.6f, Kind.Blob);
                float seedS = Mathf.Max(0.03f, size * 0.22f);
                FluidDeposit(point, normal, seedS, Mathf.PI * seedS * seedS * UnityEngine.Random.Range(1.4f, 2.4f));
                return;
            }

            Vector3 down = Vector3.ProjectOnPlane(Vector3.down, normal);
            // On a near-flat surface there is no downhill direction, so a plain blob is planted
            // instead.
            if (down.sqrMagnitude < 0.01f)
            {
                Splat(point, normal, Vector3.zero, size, Kind.Blob);
                return;
            }
            down.Normalize();
            decalsThisFrame++;
            float width = size * UnityEngine.Random.Range(0.9f, 1.4f);

            var d = Alloc(Pick(Kind.DripRun));
            d.top = true;
            d.pos = point + normal * UnityEngine.Random.Range(0.013f, 0.02f) - down * width * 0.1f;
            d.rot = Quaternion.LookRotation(down, normal);
            var startScale = new Vector3(width, 1f, width * 0.35f);
            // The end length is 0.25–0.95 times a size-based factor clamped to 0.5–1.5. For
            // example, a 0.1 drop ends 0.175–0.665 long.
            var endScale = new Vector3(width, 1f, UnityEngine.Random.Range(0.25f, 0.95f) * Mathf.Clamp(size * 7f, 0.5f, 1.5f));
            d.scale = startScale;
            d.color = DecalTint(0.72f, 1f);
            d.color.a = UnityEngine.Random.Range(0.85f, 1f);
            Commit(d);
            growing.Add(new Growing
            {
                d = d, start = Time.time, duration = UnityEngine.Random.Range(1.5f, 4.5f),
                @from = startScale, to = endScale,
            });
        }

        // Finger/blood streak dragged along a surface (weapon drag, carryable drag):
        // thin elongated quad between the contact points, projected on the plane.
        public void Smear(Vector3 a, Vector3 b, Vector3 normal, float width, float bloodLevel)
        {
            if (!EnsureReady() || !Cfg.Smears.Value) return;
            if (SurfacesOff) return;
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            normal.Normalize();
            Vector3 seg = Vector3.ProjectOnPlane(b - a, normal);
            float len = seg.magnitude;
            // Drags shorter than 2 cm after projection leave no mark.
            if (len < 0.02f) return;
            Vector3 dir = seg / len;
            decalsThisFrame++;
            float thick = width * UnityEngine.Random.Range(0.85f, 1.15f);

            var d = Alloc(Pick(Kind.Smear));
            d.top = true;
            d.pos = a - dir * thick * 0.2f + normal * (0.009f + UnityEngine.Random.value * 0.003f);
            d.rot = Quaternion.LookRotation(dir, normal);
            // The quad starts 0.2 of the width before a and runs 0.45 of the width past b, so it
            // covers both contacts.
            d.scale = new Vector3(thick, 1f, len + thick * 0.45f); // heads start, trails end
            d.color = DecalTint(0.65f, 0.95f);
            d.color.a = Mathf.Clamp(0.4f + bloodLevel * 0.55f, 0.35f, 0.95f);
            // Only surfaces that map to a known plane join the fluid sheet. Others stay plain
            // quads.
            if (PlaneOf(normal) >= 0) { d.fluid = true; d.fk = FluidKindOf(Kind.Smear); }
            Commit(d);
        }

        // Palm-print stamp pressed onto a surface by a body carry: fingers point
        // along fingersToward projected on the plane, jittered a few degrees.
        public void Handprint(Vector3 point, Vector3 normal, Vector3 fingersToward, float size)
        {
            if (!EnsureReady() || !Cfg.Handprints.Value) return;
            if (SurfacesOff) return;
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            normal.Normalize();
            Vector3 f = Vector3.ProjectOnPlane(fingersToward, normal);
            // When the finger direction is along the normal, a random direction in the plane is
            // used instead.
            if (f.sqrMagnitude < 0.001f)
                f = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, normal);
            decalsThisFrame++;

            var d = Alloc(Pick(Kind.Hand));
            d.pos = point + normal * 0.016f;
            d.rot = Quaternion.LookRotation(f.normalized, normal) * Quaternion.AngleAxis(UnityEngine.Random.Range(-25f, 25f), Vector3.up);
            d.scale = new Vector3(size, 1f, size);
            d.color = DecalTint(0.7f, 0.95f);
            d.color.a = UnityEngine.Random.Range(0.75f, 0.95f);
            Commit(d);
        }
        // A burst of blood where a limb comes off: a spurt and spatter thrown along dir, and
        // heavy gouts landing under the cut a moment later.
        public void GoreBurst(Vector3 point, Vector3 dir, float power)
        {
            ScreenFX.GoreNear(point, dir, power);
            if (power <= 0f || !EnsureReady()) return;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
            dir.Normalize();
            // Power 1 gives frac 0.45; the spurt saturates at power 2.2.
            float frac = Mathf.Clamp(power * 0.45f, 0.1f, 1f);
            Spurt(point, dir, dir, frac, false);
            Spatter(point, dir, frac, HitKind.Heavy, Mathf.Clamp(power, 0.6f, 1.6f));
            if (SurfacesOff || pending.Count >= 700) return;
            if (!GroundBelow(point + Vector3.up * 0.1f, 3f, out Vector3 g, out Vector3 n)) return;
            int gouts = Mathf.Clamp(Mathf.RoundToInt(1f + power * 1.5f), 1, 4);
            float fall = Mathf.Sqrt(2f * Mathf.Max(0.05f, point.y - g.y) / Gravity);
            for (int i = 0; i < gouts; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * 0.25f * Mathf.Clamp(power, 0.5f, 1.5f);
                Vector3 at = g + new Vector3(dir.x, 0f, dir.z) * 0.15f + new Vector3(off.x, 0f, off.y);
                // Each gout is re-planted on the real surface; gouts past an edge are dropped.
                if (!SurfaceRay(at + n * 0.3f, -n, 0.6f, out RaycastHit hit)) continue;
                pending.Add(new PendingSplat
                {
                    at = Time.time + fall * UnityEngine.Random.Range(0.9f, 1.3f),
                    point = hit.point, normal = hit.normal,
                    velocity = dir * 1.5f + Vector3.down * 3f,
                    size = Mathf.Clamp(0.16f * power, 0.1f, 0.4f) * UnityEngine.Random.Range(0.7f, 1.2f),
                    kind = i == 0 ? Kind.Crown : Kind.Blob,
                });
            }
        }

        // A bloody mass hitting a surface: one splat shaped by how it struck, and a few droplets
        // thrown ahead of it along the surface.
        public void ImpactSplat(Vector3 p, Vector3 n, Vector3 vel, float size)
        {
            if (size <= 0f || !EnsureReady() || SurfacesOff || decalsThisFrame >= 300) return;
            if (n.sqrMagnitude < 0.01f) n = Vector3.up;
            n.Normalize();
            Vector3 slide = Vector3.ProjectOnPlane(vel, n);
            float along = slide.magnitude;
            // Sliding impacts streak, straight ones crown or spread round.
            Kind k = along > 3f ? Kind.Directional : UnityEngine.Random.value < 0.45f ? Kind.Crown : Kind.Radial;
            Splat(p, n, vel, size, k);
            int drops = Mathf.Clamp(Mathf.RoundToInt(size * 8f + vel.magnitude * 0.2f), 0, 5);
            Vector3 fwd = along > 0.1f ? slide / along : Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, n).normalized;
            Vector3 side = Vector3.Cross(n, fwd);
            for (int i = 0; i < drops; i++)
            {
                Vector3 sp = p + fwd * size * UnityEngine.Random.Range(0.7f, 2.2f)
                    + side * size * UnityEngine.Random.Range(-1f, 1f) + n * 0.15f;
                if (!SurfaceRay(sp, -n, 0.3f, out RaycastHit hit)) continue;
                Splat(hit.point, hit.normal, vel, size * UnityEngine.Random.Range(0.12f, 0.3f), Kind.Spatter);
            }
        }

        // A keyed drag: each call continues the key's smear from where it last left off. With
        // SmearRibbons it extends one continuous ribbon, otherwise it lays smear stamps.
        public void SmearPoint(object key, Vector3 p, Vector3 n, float width, float amount)
        {
            if (key == null || !EnsureReady() || !Cfg.Smears.Value || SurfacesOff) return;
            // A dry body leaves nothing, and ends the drag.
            if (amount <= 0.02f) { EndSmear(key); return; }
            if (n.sqrMagnitude < 0.01f) n = Vector3.up;
            n.Normalize();
            float now = Time.time;
            // A drag not fed for over a second is a new one.
            if (anchorTime.TryGetValue(key, out float seen) && now - seen > 1f) EndSmear(key);
            anchorTime[key] = now;
            if (Cfg.SmearRibbons.Value) { RibbonPoint(key, p, n, width, amount); return; }
            if (!quadAnchors.TryGetValue(key, out Vector3 a) || (p - a).sqrMagnitude > 1f)
            {
                quadAnchors[key] = p;
                return;
            }
            // A stamp is laid once the drag has moved at least half the smear's width.
            if ((p - a).sqrMagnitude < width * width * 0.25f || decalsThisFrame >= 300) return;
            Smear(a, p, n, width, amount);
            quadAnchors[key] = p;
        }

        public void EndSmear(object key)
        {
            if (key == null) return;
            quadAnchors.Remove(key);
            anchorTime.Remove(key);
            liveTrails.Remove(key);
        }

        private void RibbonPoint(object key, Vector3 p, Vector3 n, float width, float amount)
        {
            Vector3 at = p + n * (0.01f + (trailSerial % 7) * 0.0005f);
            if (!liveTrails.TryGetValue(key, out Trail tr))
            {
                tr = NewTrail(width);
                tr.last = at;
                liveTrails[key] = tr;
                return;
            }
            Vector3 seg = at - tr.last;
            float len = seg.magnitude;
            // A jump of over a metre starts a new ribbon; short moves wait to build up.
            if (len > 1f) { liveTrails.Remove(key); RibbonPoint(key, p, n, width, amount); return; }
            if (len < Mathf.Max(0.03f, tr.width * 0.3f)) return;
            Vector3 side = Vector3.Cross(n, seg / len);
            if (side.sqrMagnitude < 1e-4f) return;
            side = side.normalized * (tr.width * 0.5f);
            float shade = multiply ? 1f : BloodLight.Surface(at, n);
            Color c = tr.tint;
            c.r *= shade; c.g *= shade; c.b *= shade;
            if (tr.v.Count == 0)
            {
                // The ribbon starts faded in at its first point.
                Color c0 = c; c0.a = 0f;
                tr.v.Add(tr.last - side); tr.v.Add(tr.last + side);
                tr.uv.Add(new Vector2(0f, 0f)); tr.uv.Add(new Vector2(1f, 0f));
                tr.col.Add(c0); tr.col.Add(c0);
            }
            tr.dist += len;
            c.a = Mathf.Clamp(0.4f + amount * 0.55f, 0.35f, 0.95f);
            tr.v.Add(at - side); tr.v.Add(at + side);
            // The strip texture repeats every four widths along the drag.
            float vv = tr.dist / Mathf.Max(0.01f, tr.width * 4f);
            tr.uv.Add(new Vector2(0f, vv)); tr.uv.Add(new Vector2(1f, vv));
            tr.col.Add(c); tr.col.Add(c);
            int b = tr.v.Count - 4;
            tr.tri.Add(b); tr.tri.Add(b + 2); tr.tri.Add(b + 3);
            tr.tri.Add(b); tr.tri.Add(b + 3); tr.tri.Add(b + 1);
            tr.mesh.SetVertices(tr.v);
            tr.mesh.SetUVs(0, tr.uv);
            tr.mesh.SetColors(tr.col);
            tr.mesh.SetTriangles(tr.tri, 0);
            tr.mesh.RecalculateBounds();
            tr.last = at;
            // Long ribbons are closed off; the drag goes on in a fresh one from here.
            if (tr.v.Count >= 256)
            {
                Trail next = NewTrail(tr.width);
                next.last = at;
                next.dist = tr.dist;
                liveTrails[key] = next;
            }
        }

        private Trail NewTrail(float width)
        {
            // At most 96 ribbons stay on the map; the oldest goes first.
            if (trails.Count >= 96)
            {
                Trail old = trails[0];
                trails.RemoveAt(0);
                if (old.mesh != null) UnityEngine.Object.Destroy(old.mesh);
                if (old.go != null) UnityEngine.Object.Destroy(old.go);
            }
            var tr = new Trail { width = Mathf.Max(0.02f, width), serial = ++trailSerial, tint = DecalTint(0.65f, 0.95f) };
            tr.go = new GameObject("CO_SmearRibbon");
            tr.go.transform.SetParent(decalRoot, false);
            tr.mesh = new Mesh { name = "CO_SmearRibbon" };
            tr.mesh.MarkDynamic();
            tr.go.AddComponent<MeshFilter>().sharedMesh = tr.mesh;
            var mr = tr.go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = trailMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            trails.Add(tr);
            return tr;
        }

        // Drip runs planted without the fluid layer lengthen down their wall over their duration.
        private void UpdateGrowing(float now)
        {
            for (int i = growing.Count - 1; i >= 0; i--)
            {
                Growing g = growing[i];
                if (!g.d.Alive) { growing.RemoveAt(i); continue; }
                float k = Mathf.Clamp01((now - g.start) / Mathf.Max(0.01f, g.duration));
                // Eased out, so a run slows as it thins.
                g.d.scale = Vector3.Lerp(g.from, g.to, 1f - (1f - k) * (1f - k));
                WriteQuad(g.d);
                if (k >= 1f) growing.RemoveAt(i);
            }
        }
    }
}
