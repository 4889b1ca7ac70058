/*
 * Blood is handled here as liquid on floors and walls. Surfaces are bucketed by plane and by
 * 2-unit cells into tiles, and each tile holds a heightfield `h` of liquid plus the list of decals
 * ("prims") that reach it. Liquid comes in through FluidDeposit, which is fed by timed sources
 * under still corpses and by fluid decals sliding down steep surfaces; FluidTouch links decals to
 * the tiles they cover. UpdateFluid spends a per-frame millisecond budget on four things: sweeping
 * a few tiles, building meshes, stepping the simulation, and handing dirty tiles to bake jobs,
 * whose results FinishBakes later copies into each tile's texture. Released tiles go to `fSpare`
 * with `serial` bumped, so a bake that finishes after its tile was reused is dropped.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>Blood as fluid: puddles on floors and walls that spread, pool and run down anything steep.</summary>
    public partial class BloodFX : MonoBehaviour
    {
        /// <summary>
        /// Walks `bakeLive` backwards so that `RemoveAt(i)` never skips an entry; jobs whose `done`
        /// is still false stay in the list for a later frame. The budget test reads `fWatch`, which
        /// UpdateFluid starts before calling this.
        /// </summary>
        private void FinishBakes(float budget)
        {
            var timer = fWatch; int finished = 0;
            for (int i = bakeLive.Count - 1; i >= 0; i--)
            {
                var j = bakeLive[i]; if (!j.done) continue;
                // Only the first two completions are unbudgeted. Beyond that, while the frame is already
                // over budget a completion whose tile is off-screen waits a frame. On-screen completions
                // never wait, so nothing visible goes stale.
                if (finished >= 2 && timer.Elapsed.TotalMilliseconds > budget
                    && j.tile != null && !j.tile.vis)
                    continue;
                finished++;
                bakeLive.RemoveAt(i);
                // The job's tile reference is cleared before the job goes back to `bakePool`, so a
                // pooled job holds no tile.
                var t = j.tile; j.tile = null;
                if (t != null)
                {
                    // `baking` is cleared even when the result is thrown away, so the tile can be
                    // scheduled again.
                    t.baking = false;
                    // TileAt, ReleaseTile and ClearFluid all increment `serial`. A job prepared
                    // for an earlier use of this tile object fails this test, and its pixels are
                    // dropped.
                    if (t.live && t.serial == j.serial && t.go != null && t.tex != null)
                    {
                        if (j.error != null)
                        { if (fWarn++ < 3) Plugin.Log.LogWarning("Blood fluid paint: " + j.error); }
                        else
                        {
                            // A job painted at a pending `wantRes` size switches the tile to that
                            // size before its pixels are written.
                            if (j.N != t.res) ApplyRes(t, j.N);
                            if (j.nothing)
                            {
                                if (t.go.activeSelf) t.go.SetActive(false);
                                // A min of 1048576 with a max of -1 is an empty span, so the next
                                // bake has nothing old to clear.
                                t.shown = false; t.bx0 = 1048576; t.bx1 = -1; t.by0 = 1048576; t.by1 = -1;
                                HidePool(t);
                            }
                            else
                            {
                                // Only the painted rectangle is uploaded. For example, bx 10..19
                                // and by 5..8 writes a 10×4 block from `j.block`.
                                t.tex.SetPixels32(j.bx0, j.by0, j.bx1 - j.bx0 + 1, j.by1 - j.by0 + 1, j.block);
                                // Mip levels are rebuilt only when the tier uses them, and the
                                // texture stays readable because the second argument is false.
                                t.tex.Apply(fq.mips, false);
                                // The span just painted becomes the old span that the next bake
                                // clears.
                                t.bx0 = j.nx0; t.bx1 = j.nx1; t.by0 = j.ny0; t.by1 = j.ny1;
                                // The tile counts as shown when the bake painted any pixel or when
                                // `j.pv` has entries.
                                bool any = t.shown = j.anyPx || j.pv.Count > 0;
                                if (t.go.activeSelf != any) t.go.SetActive(any);
                                ApplyPool(t, j);
                            }
                        }
                    }
                }
                // Every completed job returns to `bakePool`, whether its result was applied or
                // dropped.
                bakePool.Push(j);
            }
        }

        /// <summary>
        /// Only the tiles' `baking` flags are reset; the jobs stay in `bakeLive`. Because
        /// ClearFluid bumps each tile's `serial` right after this, FinishBakes later discards those
        /// results.
        /// </summary>
        private void ClearBakes()
        {
            for (int i = 0; i < bakeLive.Count; i++) { var j = bakeLive[i]; if (j.tile != null) j.tile.baking = false; }
        }
        // ---------------- the fluid layer proper ----------------
        // This layer makes the liquid a single body — one heightfield a tile at a time — so streams run
        // into pools and middles pile deeper.

        /// <summary>Three tiers of the same idea: Low, Standard (the default) and High.</summary>
        private static QSet Q(BloodQuality q)
        {
            // Fields used in this file include the texture sizes `tex` and `liteTex`, the sim grid
            // `sim`, `mips`, `smooth`, the frame budget `budgetMs`, the minimum re-bake interval,
            // `maxTiles` (sharp tiles before new ones get `liteTex`) and `maxAll` (the cap on all
            // tiles). The higher tiers allow fewer tiles in total.
            QSet set = q switch
            {
                BloodQuality.Low => new QSet
                { tex = 32, sim = 16, grid = 5, point = true, mips = false, aniso = 0, smooth = false,
                  minInterval = 0.30f, budgetMs = 0.8f, maxTiles = 160, liteTex = 32, maxAll = 3000 },
                BloodQuality.High => new QSet
                { tex = 320, sim = 64, grid = 17, point = false, mips = true, aniso = 16, smooth = true,
                  minInterval = 0.10f, budgetMs = 3.5f, maxTiles = 200, liteTex = 80, maxAll = 1400 },
                _ => new QSet
                { tex = 128, sim = 40, grid = 11, point = false, mips = true, aniso = 2, smooth = true,
                  minInterval = 0.18f, budgetMs = 1.8f, maxTiles = 240, liteTex = 48, maxAll = 2400 },
            };
            ApplyTileLimits(ref set);
            return set;
        }

        /// <summary>Which plane a surface lies in, by which way its normal points. -1 = ceilings,
        /// which get no fluid tiles.</summary>
        private static int PlaneOf(Vector3 n) =>
            n.y >= 0.55f ? 0 : n.y < -0.5f ? -1
            : Mathf.Abs(n.x) >= Mathf.Abs(n.z) ? (n.x > 0 ? 1 : 2) : (n.z > 0 ? 3 : 4);

        /// <summary>
        /// The plane sits from bit 58 up, `iu` is masked to 29 bits at bits 29..57, and `iv` to 29
        /// bits at bits 0..28. The masks keep negative indices inside their own field: with plane
        /// 1, iu 2 and iv -1 the key is (1&lt;&lt;58) ^ (2&lt;&lt;29) ^ 0x1fffffff.
        /// </summary>
        private static long CellKey(int plane, int iu, int iv) =>
            ((long)plane << 58) ^ ((long)(iu & 0x1fffffff) << 29) ^ (iv & 0x1fffffff);

        /// <summary>
        /// Maps decal kinds to fluid codes 1 to 6, and any other kind to 0. Directional, Spatter
        /// and Spray share code 5, and DripRun and Smear share code 6.
        /// </summary>
        private static int FluidKindOf(Kind k)
        {
            switch (k)
            {
                case Kind.Radial: return 1;
                case Kind.Dots: return 2;
                case Kind.Crown: return 3;
                case Kind.Pool: return 4;
                case Kind.Directional: case Kind.Spatter: case Kind.Spray: return 5;
                case Kind.DripRun: case Kind.Smear: return 6;
                default: return 0;
            }
        }

        /// <summary>
        /// On a tier change, `fq` is recomputed and every tile is torn down, because existing tiles
        /// carry `h` arrays and textures sized for the old tier. Spares count as well, since they
        /// keep old-size textures.
        /// </summary>
        private void SyncQuality()
        {
            BloodQuality q = Quality;
            if (q == fQuality) return;
            bool had = fTiles.Count > 0 || fSpare.Count > 0;
            fQuality = q; fq = Q(q);
            if (had) DestroyFluid();
        }

        /// <summary>
        /// One cell key can hold several tiles at different depths along the plane normal. A tile
        /// matches when its depth is within 0.6 on floors or 0.3 on walls: a floor tile at depth 0
        /// takes a deposit at 0.5, but a deposit at 0.7 gets a new tile in the same cell.
        /// </summary>
        private FTile TileAt(int plane, int iu, int iv, float depth, bool create)
        {
            long k = CellKey(plane, iu, iv);
            float wall = plane == 0 ? 0.6f : 0.3f;
            if (fCells.TryGetValue(k, out var list))
                for (int i = 0; i < list.Count; i++)
                    if (Mathf.Abs(list[i].depth - depth) < wall) return list[i];
            if (!create) return null;
            // At the `maxAll` cap a tile has to be evicted first; if none can be, no tile is made
            // and null is returned.
            if (fTiles.Count >= fq.maxAll && !RecycleOldest()) return null;
            FTile t = NewTile(); if (t == null) return null;
            if (list == null) { list = new List<FTile>(1); fCells[k] = list; }
            t.plane = plane; t.iu = iu; t.iv = iv; t.depth = depth; t.live = true;
            // Bumping `serial` invalidates any bake still running for this object's previous use.
            t.meshBuilt = false; t.wantRes = 0; t.serial++; t.baking = false;
            t.sx0 = 1 << 20; t.sx1 = -1; t.sy0 = 1 << 20; t.sy1 = -1; t.hasBounds = false;
            t.dirty = true; t.active = false; t.calm = 0; t.shown = false;
            // A `lastBuild` of -10 lets the first bake pass the minimum-interval check at once.
            t.lastBuild = -10; t.lastTouch = Time.time; t.lastWet = Time.time; t.stepAcc = 0; t.drain = 0;
            t.bx0 = 1 << 20; t.bx1 = -1; t.by0 = 1 << 20; t.by1 = -1;
            Array.Clear(t.h, 0, t.h.Length);
            list.Add(t); fTiles.Add(t);
            return t;
        }

        /// At the cap, evicting the longest-quiet tile that isn't on screen; if every tile is on
        /// screen, the one shown farthest away (it is the least likely to be noticed going).
        private bool RecycleOldest()
        {
            // The tile being stepped (`fStepping`) is never picked, so a tile is not torn down in
            // the middle of its own Step.
            FTile best = null;
            for (int i = 0; i < fTiles.Count; i++)
            {
                FTile t = fTiles[i];
                if (t == fStepping) continue;
                if (t.mr != null && t.mr.isVisible) continue;
                if (best == null || t.lastTouch < best.lastTouch) best = t;
            }
            // This second pass runs only when every candidate is on screen; it then picks the
            // largest `camDist`.
            if (best == null)
                for (int i = 0; i < fTiles.Count; i++)
                {
                    if (fTiles[i] == fStepping) continue;
                    if (best == null || fTiles[i].camDist > best.camDist) best = fTiles[i];
                }
            if (best == null) return false;
            // ReleaseTile does not touch `fTiles`, so the tile is removed from it here first.
            fTiles.Remove(best); EvictPrims(best); ReleaseTile(best);
            return true;
        }

        /// <summary>
        /// Reuses a spare tile when it still fits the current tier. Otherwise it builds a new
        /// GameObject with a mesh, a renderer, its own material and a texture from the pool. Any
        /// exception is logged and turned into null, which the callers treat as "no tile".
        /// </summary>
        private FTile NewTile()
        {
            try
            {
                if (fRoot == null) { fRoot = new GameObject("BloodFluid").transform; fRoot.SetParent(transform, false); }
                FTile t = null;
                while (fSpare.Count > 0 && t == null)
                {
                    t = fSpare.Pop();
                    // Spares whose objects were destroyed, or whose sim or texture size belongs to
                    // another tier, are freed rather than reused.
                    if (t.go == null || t.tex == null || t.sim != fq.sim || (t.res != fq.tex && t.res != fq.liteTex))
                    { FreeTile(t); t = null; }
                }
                // Once SharpCount reaches `maxTiles`, new tiles get the smaller `liteTex` texture.
                int res = SharpCount() < fq.maxTiles ? fq.tex : fq.liteTex;
                if (t == null)
                {
                    t = new FTile();
                    t.go = new GameObject("CO_BloodTile");
                    t.go.transform.SetParent(fRoot, false);
                    t.mesh = new Mesh(); t.mesh.name = "CO_BloodTileMesh";
                    t.go.AddComponent<MeshFilter>().sharedMesh = t.mesh;
                    t.mr = t.go.AddComponent<MeshRenderer>();
                    Material src = Pick(Kind.Pool);
                    t.mat = new Material(src.shader); t.mat.name = "CO_BloodTileMat";
                    t.mat.renderQueue = OpaqueQueues ? 2450 : 2998;
                    if (t.mat.HasProperty("_TintColor")) t.mat.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
                    if (t.mat.HasProperty("_Color")) t.mat.color = Color.white;
                    t.mr.sharedMaterial = t.mat;
                    t.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    t.mr.receiveShadows = false;
                    t.res = res;
                    t.sim = fq.sim;
                    t.tex = TakeTex(res);
                    t.mat.mainTexture = t.tex;
                    int n = t.sim * t.sim;
                    // The per-cell arrays are `sim`×`sim`; Standard's 40 gives 1600 entries each.
                    t.h = new float[n]; t.g = new float[n]; t.valid = new byte[n]; t.sink = new byte[n];
                }
                else if (t.res != res)
                {
                    // A reused tile of the wrong texture size gets a pooled texture of the right
                    // size, and its old one goes back to the pool.
                    Texture2D old = t.tex;
                    t.tex = TakeTex(res); t.res = res; t.mat.mainTexture = t.tex;
                    GiveTex(old);
                }
                else BlankTexture(t);
                t.lite = t.res != fq.tex;
                t.wantRes = 0; t.prims.Clear(); HidePool(t);
                // The tile stays hidden until a bake paints something and FinishBakes activates
                // it.
                t.go.SetActive(false);
                return t;
            }
            catch (Exception e) { if (fWarn++ < 3) Plugin.Log.LogWarning("Blood fluid: " + e.Message); return null; }
        }

        private void BlankTexture(FTile t) => BlankTex(t.tex);

        /// <summary>
        /// Unlinks the tile from its decals and its cell list and parks it in `fSpare`. The caller
        /// must remove it from `fTiles`.
        /// </summary>
        private void ReleaseTile(FTile t)
        {
            t.live = false; t.serial++;
            for (int i = 0; i < t.prims.Count; i++)
            {
                var p = t.prims[i]; p.tiles.Remove(t);
                // A decal left with no tiles is dropped from `fPrims`, so a later FluidTouch
                // starts it afresh.
                if (p.tiles.Count == 0) fPrims.Remove(p.d);
            }
            t.prims.Clear();
            long k = CellKey(t.plane, t.iu, t.iv);
            if (fCells.TryGetValue(k, out var list)) { list.Remove(t); if (list.Count == 0) fCells.Remove(k); }
            // A tile whose GameObject has already been destroyed is not pooled again.
            if (t.go != null) { t.go.SetActive(false); fSpare.Push(t); }
        }

        /// <summary>
        /// Destroys every Unity object the tile owns, including its texture, which then never
        /// returns to the texture pool.
        /// </summary>
        private static void FreeTile(FTile t)
        {
            if (t.tex != null) UnityEngine.Object.Destroy(t.tex);
            if (t.mat != null) UnityEngine.Object.Destroy(t.mat);
            if (t.mesh != null) UnityEngine.Object.Destroy(t.mesh);
            if (t.poolMesh != null) UnityEngine.Object.Destroy(t.poolMesh);
            if (t.go != null) UnityEngine.Object.Destroy(t.go);
        }

        /// <summary>
        /// Parks every tile as a spare and empties all lookups, sources, slides and denials. The
        /// tiles keep their textures for reuse.
        /// </summary>
        private void ClearFluid()
        {
            ClearBakes();
            for (int i = 0; i < fTiles.Count; i++)
            {
                // The `serial` bump makes FinishBakes drop any job still running for this tile.
                FTile t = fTiles[i]; t.live = false; t.serial++; t.prims.Clear();
                if (t.go != null) { t.go.SetActive(false); fSpare.Push(t); }
            }
            fTiles.Clear(); fCells.Clear(); fPrims.Clear(); fSources.Clear(); fDenied.Clear(); fSlides.Clear();
        }

        /// <summary>
        /// Unlike ClearFluid, this also destroys the spares and the pooled textures; SyncQuality
        /// calls it when the tier changes.
        /// </summary>
        private void DestroyFluid()
        {
            ClearFluid();
            while (fSpare.Count > 0) FreeTile(fSpare.Pop());
            FreeTexPool();
        }

        /// <summary>One decal's worth of depositing. A decal can reach several tiles and pick up new ones
        /// later as they grow, so it is re-mirrored whenever its fluid params change.</summary>
        private bool FluidTouch(Decal d)
        {
            if (!d.Alive || SurfacesOff) return false;
            SyncQuality();
            int plane = PlaneOf(d.rot * Vector3.up);
            if (plane < 0) return false;
            if (!fPrims.TryGetValue(d, out Prim p))
            { p = new Prim { d = d, fk = d.fk, seed = ++fSerial * 7919 + d.slot * 31, plane = plane }; fPrims[d] = p; }
            p.cacheDirty = true;
            plane = p.plane;
            Vector3 right = d.rot * Vector3.right, fwd = d.rot * Vector3.forward;
            // For a `top` decal, the centre is moved half its forward scale along its forward
            // axis.
            Vector3 cp = d.pos + (d.top ? fwd * (0.5f * d.scale.z) : Vector3.zero);
            // PN, PU and PV are the plane's normal and its two in-plane axes, giving a depth and
            // 2D coordinates.
            p.depth = Vector3.Dot(cp, PN[plane]);
            p.cu = Vector3.Dot(cp, PU[plane]);
            p.cv = Vector3.Dot(cp, PV[plane]);
            Vector2 au = new Vector2(Vector3.Dot(right, PU[plane]), Vector3.Dot(right, PV[plane]));
            // When the decal's right axis lies almost along the plane normal, the plane's U axis
            // is used instead.
            if (au.sqrMagnitude < 1e-6f) au = Vector2.right;
            au.Normalize();
            Vector2 av = new Vector2(-au.y, au.x);
            Vector2 tang = new Vector2(Vector3.Dot(fwd, PU[plane]), Vector3.Dot(fwd, PV[plane]));
            // `ay` is the perpendicular of `ax`, flipped if needed so it points the same way as
            // the decal's projected forward axis.
            p.ax = au; p.ay = Vector2.Dot(av, tang) < 0 ? -av : av;
            // The footprint radius is 0.62 of the larger scale plus 0.05; a scale of 1 by 0.5
            // gives 0.67.
            float rad = Mathf.Max(d.scale.x, d.scale.z) * 0.62f + 0.05f;
            float nu0 = p.cu - rad, nu1 = p.cu + rad, nv0 = p.cv - rad, nv1 = p.cv + rad;
            // Tiles are searched again only when the footprint grows past its old bounds, or when
            // there are none yet. A shrinking decal keeps its tiles.
            bool grew = p.tiles.Count == 0 || nu0 < p.minU || nu1 > p.maxU || nv0 < p.minV || nv1 > p.maxV;
            p.minU = nu0; p.maxU = nu1; p.minV = nv0; p.maxV = nv1;
            float now = Time.time;
            if (grew)
            {
                // Cells are 2 units wide. With nu0 at -0.3 and nu1 at 1.7, this gives columns -1
                // and 0.
                int u0 = Mathf.FloorToInt(nu0 / 2f), u1 = Mathf.FloorToInt(nu1 / 2f);
                int v0 = Mathf.FloorToInt(nv0 / 2f), v1 = Mathf.FloorToInt(nv1 / 2f);
                for (int iu = u0; iu <= u1; iu++)
                    for (int iv = v0; iv <= v1; iv++)
                    {
                        FTile t = TileAt(plane, iu, iv, p.depth, true);
                        if (t != null && !p.tiles.Contains(t)) { p.tiles.Add(t); t.prims.Add(p); }
                    }
            }
            // Every covered tile is marked dirty so that it re-bakes with the decal's new
            // parameters.
            for (int i = 0; i < p.tiles.Count; i++) { p.tiles[i].dirty = true; p.tiles[i].lastTouch = now; }
            if (p.tiles.Count == 0) { fPrims.Remove(d); return false; }
            return true;
        }

        /// <summary>Put litres of liquid onto the film of a surface, spread over a disc of the given
        /// radius and weighted towards its middle.</summary>
        internal void FluidDeposit(Vector3 point, Vector3 normal, float radius, float litres)
        {
            // Nothing is deposited at points under water. The probe is lifted 4 cm off the
            // surface, and its radius is 1.5 times the spread, kept between 0.05 and 1.
            if (litres <= 0f || SurfacesOff || Wet(point + normal * 0.04f, Mathf.Clamp(radius * 1.5f, 0.05f, 1f), true)) return;
            SyncQuality();
            int plane = PlaneOf(normal);
            if (plane < 0) return;
            float cu = Vector3.Dot(point, PU[plane]);
            float cv = Vector3.Dot(point, PV[plane]);
            float depth = Vector3.Dot(point, PN[plane]);
            // Cell size in world units: 2/40 = 0.05 on Standard.
            float cell = 2f / fq.sim;
            // With the radius at least 0.75 of a cell, the nearest cell centre (at most about 0.71
            // cells away) always lies inside the disc, so some cell receives the liquid.
            radius = Mathf.Max(radius, cell * 0.75f);
            int u0 = Mathf.FloorToInt((cu - radius) / 2f), u1 = Mathf.FloorToInt((cu + radius) / 2f);
            int v0 = Mathf.FloorToInt((cv - radius) / 2f), v1 = Mathf.FloorToInt((cv + radius) / 2f);
            float total = 0f;
            // First pass sums the weights, second pass spreads the litres by them.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int iu = u0; iu <= u1; iu++)
                    for (int iv = v0; iv <= v1; iv++)
                    {
                        // Tiles are created on the first pass, and the second pass finds the same
                        // ones again.
                        FTile t = TileAt(plane, iu, iv, depth, true);
                        if (t == null) continue;
                        float ou = iu * 2f, ov = iv * 2f;
                        int n = t.sim;
                        int x0 = Mathf.Max(0, Mathf.FloorToInt((cu - radius - ou) / cell));
                        int x1 = Mathf.Min(n - 1, Mathf.FloorToInt((cu + radius - ou) / cell));
                        int y0 = Mathf.Max(0, Mathf.FloorToInt((cv - radius - ov) / cell));
                        int y1 = Mathf.Min(n - 1, Mathf.FloorToInt((cv + radius - ov) / cell));
                        for (int y = y0; y <= y1; y++)
                        {
                            float dv = ov + (y + 0.5f) * cell - cv;
                            for (int x = x0; x <= x1; x++)
                            {
                                float du = ou + (x + 0.5f) * cell - cu;
                                float fall = 1f - (du * du + dv * dv) / (radius * radius);
                                if (fall <= 0f) continue;
                                // Weights run from 0.3 at the rim to 1 at the centre. Halfway out,
                                // `fall` is 0.75 and the weight is 0.825.
                                float w = 0.3f + 0.7f * fall;
                                if (pass == 0) total += w;
                                else
                                {
                                    // The weights divided by `total` sum to 1, and dividing by the
                                    // cell area makes `h` times cell area add up to exactly
                                    // `litres` over the disc.
                                    t.h[y * n + x] += litres * (w / total) / (cell * cell);
                                    GrowSim(t, x, y);
                                }
                            }
                        }
                        if (pass == 1)
                        {
                            // A touched tile is woken for simulation and re-baking, and its wet
                            // time is reset, which holds off the drying in UpdateFluid.
                            t.active = true; t.calm = 0; t.dirty = true;
                            t.lastTouch = Time.time; t.lastWet = Time.time;
                        }
                    }
                // When no cell lies inside the disc, the second pass is skipped, which also avoids
                // dividing by a zero total.
                if (total <= 0f) break;
            }
        }

        /// <summary>
        /// The total volume is 1.25 times the disc area of the diameter: 0.9 gives an area of 0.636
        /// and 0.795 litres. The spread radius is 0.12 times the unit's scale, and the scale is
        /// taken as at least 0.5.
        /// </summary>
        private void AddSource(OverhaulUnit u, Vector3 point, Vector3 normal, float diameter, float duration)
        {
            if (WaterZones.Any && WaterZones.Under(point + normal * 0.04f, out _)) return;
            float area = Mathf.PI * diameter * diameter * 0.25f;
            fSources.Add(new FSource
            {
                u = u, pos = point, normal = normal, total = area * 1.25f, emitted = 0f,
                start = Time.time, dur = duration, radius = 0.12f * Mathf.Max(0.5f, u.Scale),
                nextRay = Time.time + 0.1f
            });
        }

        /// <summary>
        /// Every 0.12 s each source re-probes the ground under the body so the pool follows it.
        /// Emission is eased out; the due amount is total×(1−(1−k)²), so half the duration has
        /// released 75%.
        /// </summary>
        private void UpdateSources(float now)
        {
            for (int i = fSources.Count - 1; i >= 0; i--)
            {
                FSource s = fSources[i];
                // A source whose unit or torso is gone is removed without emitting the rest.
                if (s.u == null || s.u.torso == null) { fSources.RemoveAt(i); continue; }
                if (now >= s.nextRay)
                {
                    s.nextRay = now + 0.12f;
                    if (GroundBelow(BodyPoint(s.u) + Vector3.up * 0.3f * s.u.Scale, 1.2f * s.u.Scale, out Vector3 hit, out Vector3 hitNormal))
                    { s.pos = hit; s.normal = hitNormal; }
                    // The body lies in the blood it bleeds: now and then the hips or chest resting
                    // in it (within 40 cm of the pool's point) soak some up.
                    Rigidbody lying = s.u.hip != null && UnityEngine.Random.value < 0.5f ? s.u.hip : s.u.torso;
                    if (UnityEngine.Random.value < 0.1f && (lying.worldCenterOfMass - s.pos).sqrMagnitude < 0.16f * s.u.Scale * s.u.Scale)
                        UnitSplatter.Soak(s.u, lying, s.pos, 0.14f);
                }
                float k = Mathf.Clamp01((now - s.start) / Mathf.Max(0.5f, s.dur));
                float due = s.total * (1f - (1f - k) * (1f - k));
                float step = due - s.emitted;
                // Deposits are batched until the owed amount passes 1.2% of the total. The final
                // step always flushes the remainder.
                if (step > s.total * 0.012f || k >= 1f)
                {
                    FluidDeposit(s.pos, s.normal, s.radius, step);
                    s.emitted = due;
                }
                if (k >= 1f) fSources.RemoveAt(i);
            }
        }

        /// <summary>Start a fluid decal sliding down a steep surface.</summary>
        private void MaybeSlide(BloodFX.Decal d, UnityEngine.Vector3 normal, float size)
        {
            // At most 120 slides run at once.
            if (d == null || !d.fluid || fSlides.Count >= 120) return;
            float steep = 1f - Mathf.Clamp01(normal.y);
            // Only normals with y between -0.3 and 0.94 slide, so near-flat floors and steep
            // overhangs are skipped. `steep` is 0.2 when y is 0.8.
            if (normal.y > 0.94f || normal.y < -0.3f) return;
            Vector3 dir = Vector3.ProjectOnPlane(Vector3.down, normal);
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            bool wall = normal.y < 0.55f;
            // Walls (y below 0.55) run 0.25 to 1.1 units. Slopes run 0.1 to 0.6 times `steep`×2.5,
            // which is at most 0.3 at y 0.8. Both are scaled by `size`×3, clamped between 0.5 and
            // 1.6.
            float left = (wall ? UnityEngine.Random.Range(0.25f, 1.1f) : UnityEngine.Random.Range(0.1f, 0.6f) * steep * 2.5f)
                         * Mathf.Clamp(size * 3f, 0.5f, 1.6f);
            // In 80% of cases when water exists, the slope is probed every 0.2 units up to 3
            // units. If water lies down-slope, the run is lengthened to reach it plus 5 cm.
            if (WaterZones.Any && UnityEngine.Random.value < 0.8f)
            {
                for (float f = 0.2f; f <= 3f; f += 0.2f)
                    if (WaterZones.Under(d.pos + dir * f + normal * 0.02f, out _))
                    { left = Mathf.Max(left, f + 0.05f); break; }
            }
            fSlides.Add(new FSlide
            {
                d = d, dir = dir, normal = normal,
                speed = wall ? UnityEngine.Random.Range(0.35f, 0.8f) : UnityEngine.Random.Range(0.15f, 0.45f) * steep * 2f,
                left = left, trail = 0f, width = Mathf.Max(0.012f, size * 0.12f)
            });
        }

        /// <summary>
        /// Moves each slide along its down-slope direction and lays a trail of liquid. It ends the
        /// slide when the decal dies, its run or speed is spent, or it reaches water.
        /// </summary>
        private void UpdateSlides(float dt)
        {
            if (dt <= 0f) return;
            for (int i = fSlides.Count - 1; i >= 0; i--)
            {
                FSlide s = fSlides[i];
                if (!s.d.Alive || s.left <= 0f || s.speed < 0.015f) { fSlides.RemoveAt(i); continue; }
                // A slide that reaches water becomes inflow at the water's surface level, and its
                // decal is removed.
                if (WaterZones.Any && WaterZones.Under(s.d.pos + s.normal * 0.02f, out float level))
                {
                    Vector3 at = s.d.pos;
                    WaterFX.AddInflow(new Vector3(at.x, level, at.z), s.normal,
                        Mathf.Clamp(s.width * 6f + 0.05f, 0.05f, 0.45f), UnityEngine.Random.Range(1.5f, 3f));
                    Kill(s.d.batch, s.d.slot);
                    fSlides.RemoveAt(i);
                    continue;
                }
                // The move is capped by the run left, so `left` never goes below zero.
                float move = Mathf.Min(s.speed * dt, s.left);
                s.left -= move;
                // Speed decays by exp(−0.9·dt), to about 41% after a second, until the 0.015
                // cutoff above ends the slide.
                s.speed *= Mathf.Exp(-dt * 0.9f);
                Vector3 side = Vector3.Cross(s.normal, s.dir);
                // The sideways wobble is 15% of the move, with its phase offset by the decal's
                // slot so that neighbouring runs differ.
                s.d.pos += s.dir * move + side * (Mathf.Sin(Time.time * 7f + s.d.slot) * move * 0.15f);
                s.trail += move;
                // Every 3 cm travelled, a small disc of liquid is left just behind the decal, and
                // the decal shrinks by 1.5%.
                if (s.trail >= 0.03f)
                {
                    s.trail = 0f;
                    FluidDeposit(s.d.pos - s.dir * 0.02f, s.normal, s.width, Mathf.PI * s.width * s.width * 0.45f);
                    s.d.scale = new Vector3(s.d.scale.x * 0.985f, 1f, s.d.scale.z * 0.985f);
                }
                WriteQuad(s.d);
            }
        }

        /// <summary>
        /// The order matters. Sources and slides deposit first, then the sweep, culling, mesh
        /// builds and simulation steps run. FinishBakes applies done jobs, which frees bakers,
        /// before new bakes are scheduled. All budget checks read one stopwatch, so every limit is
        /// a share of the cumulative time.
        /// </summary>
        private void UpdateFluid(float now)
        {
            SyncQuality();
            if (SurfacesOff)
            {
                if (fTiles.Count > 0) ClearFluid();
                return;
            }
            if (fSources.Count > 0) UpdateSources(now);
            if (fSlides.Count > 0) UpdateSlides(Time.deltaTime);
            if (fTiles.Count == 0) return;

            fWatch.Reset(); fWatch.Start();
            float budget = fq.budgetMs;
            Camera cam = Cinematics.ActiveCamera;
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            float life = Cfg.DecalLifetime.Value;

            // A few tiles per frame: drop dead decals, dry out long-dry tiles, release empty ones.
            int checks = Mathf.Min(fTiles.Count, 10);
            for (int c = 0; c < checks; c++)
            {
                if (fTiles.Count <= 0) break;
                // The cursor carries over between frames; with 200 tiles, each tile is checked
                // once every 20 frames.
                fCheckCursor = (fCheckCursor + 1) % fTiles.Count;
                FTile t = fTiles[fCheckCursor];
                for (int k = t.prims.Count - 1; k >= 0; k--)
                {
                    Prim p = t.prims[k];
                    if (!p.d.Alive)
                    {
                        t.prims.RemoveAt(k);
                        p.tiles.Remove(t);
                        if (p.tiles.Count == 0) fPrims.Remove(p.d);
                        t.dirty = true;
                    }
                    else if (life > 0f && PrimFade(p, now, life) < 1f && now - t.lastBuild > 0.3f)
                        t.dirty = true;
                }
                // After twice the lifetime without new liquid, each check lowers every wet cell by
                // 0.04.
                if (life > 0f && now - t.lastWet > life * 2f)
                {
                    bool dried = false;
                    for (int n = 0; n < t.h.Length; n++)
                        if (t.h[n] > 0f) { t.h[n] = Mathf.Max(0f, t.h[n] - 0.04f); dried = true; }
                    if (dried) t.dirty = true;
                }
                // A tile is released only after its mesh was built and when it holds no decals, no
                // motion, no pending bake and no liquid.
                if (t.meshBuilt && t.prims.Count == 0 && !t.active && !t.dirty && Empty(t))
                {
                    // A tile that was never shown stores now + 6 s in `fDenied` for its cell.
                    if (!t.shown) fDenied[CellKey(t.plane, t.iu, t.iv)] = now + 6f;
                    fTiles.RemoveAt(fCheckCursor);
                    ReleaseTile(t);
                }
            }
            if (fTiles.Count == 0) return;

            int count = fTiles.Count, dirtyVisible = 0;
            for (int i = 0; i < count; i++)
            {
                FTile t = fTiles[i];
                Bounds b = TileBounds(t);
                t.warm = ViewCull.Warm(b);
                t.vis = t.warm && ViewCull.Visible(b);
                t.camDist = Mathf.Sqrt(b.SqrDistance(camPos));
                if (t.poolMr != null && t.poolGo.activeSelf)
                {
                    bool near = t.camDist < 80f;
                    if (t.poolMr.enabled != near) t.poolMr.enabled = near;
                    if (near && t.vis) BloodReflections.Want();
                }
                if (t.vis && t.dirty) dirtyVisible++;
            }
            // With more than four dirty visible tiles, the budget rises 1.6×: Standard's 1.8 ms
            // becomes 2.88 ms.
            if (dirtyVisible > 4) budget *= 1.6f;
            Rebalance();

            // Meshes: warm tiles first, then cold ones with what is left.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < fTiles.Count; i++)
                {
                    // Warm tiles build meshes until half the budget is spent. Cold ones build only
                    // while total time is under 15%, so they get little once warm builds have run.
                    if (fWatch.Elapsed.TotalMilliseconds >= budget * (pass == 0 ? 0.5f : 0.15f)) break;
                    FTile t = fTiles[i];
                    if (!t.meshBuilt && t.warm == (pass == 0)) BuildTileMesh(t);
                }

            float dt = Time.deltaTime;
            // The count is taken after mesh building; it fixes how many tiles can be visited in
            // the step passes.
            count = fTiles.Count;
            for (int i = 0; i < count; i++)
            {
                FTile t = fTiles[i];
                if (t.active && t.meshBuilt) t.stepAcc += dt;
            }

            for (int pass = 0; pass < 2; pass++)
            {
                float limit = budget * (pass == 0 ? 0.4f : 0.55f);
                for (int i = 0; i < count; i++)
                {
                    if (fWatch.Elapsed.TotalMilliseconds >= limit) break;
                    // The cursor keeps turning across frames, so tiles cut off by the budget come
                    // first on the next frame.
                    fSimCursor = (fSimCursor + 1) % fTiles.Count;
                    FTile t = fTiles[fSimCursor];
                    if (t.warm != (pass == 0)) continue;
                    // Smaller cells step more often: sim 40 gives 0.08 s, sim 16 gives 0.2 s and
                    // sim 64 gives 0.05 s.
                    float interval = 0.1f * (2f / t.sim) / 0.0625f;
                    if (!t.active || !t.meshBuilt || t.stepAcc < interval) continue;
                    // The carried time is capped at three intervals so a tile that fell behind
                    // does not build a long backlog.
                    t.stepAcc = Mathf.Min(t.stepAcc - interval, interval * 3f);
                    try
                    {
                        // Marking the tile keeps RecycleOldest from evicting it while it steps.
                        fStepping = t;
                        Step(t);
                    }
                    catch (Exception e)
                    {
                        fStepping = null;
                        // A tile whose step threw is stopped, so it does not throw again every
                        // frame.
                        t.active = false;
                        if (fWarn++ < 3) Plugin.Log.LogWarning("Blood fluid sim: " + e);
                    }
                    fStepping = null;
                }
            }

            FinishBakes(budget);
            // Each round picks the nearest eligible tile, and an off-screen tile counts 25 units
            // farther away.
            while (fWatch.Elapsed.TotalMilliseconds < budget && FreeBakers > 0)
            {
                FTile best = null;
                float bestScore = float.MaxValue;
                for (int i = 0; i < fTiles.Count; i++)
                {
                    FTile t = fTiles[i];
                    if (!t.dirty || !t.meshBuilt || !t.warm || t.baking) continue;
                    // Beyond 45 units a tile re-bakes three times less often.
                    float interval = fq.minInterval * (t.camDist > 45f ? 3f : 1f);
                    if (now - t.lastBuild < interval) continue;
                    float score = t.camDist + (t.vis ? 0f : 25f);
                    if (score < bestScore) { bestScore = score; best = t; }
                }
                if (best == null) break;
                try
                {
                    ScheduleBake(best, now, life);
                }
                catch (Exception e)
                {
                    // A failed schedule clears `dirty` so the same tile is not retried every round
                    // of this loop.
                    best.dirty = false;
                    best.baking = false;
                    if (fWarn++ < 3) Plugin.Log.LogWarning("Blood fluid: " + e);
                }
            }
            fWatch.Stop();
        }
        /// <summary>
        /// Hands a dirty tile to a bake job: the heights of it and its neighbours, the stamps of
        /// every splat reaching it and the light are copied in, so the job never touches the tile.
        /// It runs on a worker with ThreadedBlood, otherwise right here; FinishBakes applies it.
        /// </summary>
        private void ScheduleBake(FTile t, float now, float life)
        {
            BakeJob j;
            if (bakePool.Count > 0) j = bakePool.Pop();
            else { j = new BakeJob(); bakersMade++; }
            // A pending resolution change is painted at the new size; FinishBakes swaps the
            // texture when the result comes in.
            int N = t.wantRes > 0 ? t.wantRes : t.res, S = t.sim;
            j.Prepare(N, S);
            j.tile = t; j.serial = t.serial; j.N = N; j.S = S;
            j.ou = t.iu * TileSize; j.ov = t.iv * TileSize;
            // `cell` is the texel size and `cs` the sim cell size, both in world units.
            j.cell = TileSize / N; j.cs = TileSize / S;
            j.smooth = fq.smooth;
            j.done = false; j.error = null; j.nothing = false; j.anyPx = false; j.subCount = 0;
            // The span painted last time is cleared by this bake; a texture about to be swapped
            // for another size is blank, so then there is none.
            if (N == t.res) { j.oldX0 = t.bx0; j.oldX1 = t.bx1; j.oldY0 = t.by0; j.oldY1 = t.by1; }
            else { j.oldX0 = 1048576; j.oldX1 = -1; j.oldY0 = 1048576; j.oldY1 = -1; }
            // Only the first S×S values are copied, which matches the tile's current sim size.
            Array.Copy(t.h, j.h, S * S);
            for (int dv = -1; dv <= 1; dv++)
                for (int du = -1; du <= 1; du++)
                {
                    if (du == 0 && dv == 0) continue;
                    FTile nb = Neighbour(t, du, dv);
                    if (nb == null) continue;
                    // The same slot order as BakeJob.NbIndex: row by row, skipping the middle.
                    int slot = (dv + 1) * 3 + (du + 1);
                    // Slots run 0..7: offset (-1,-1) is 0, (1,0) gives 5 and becomes 4, and (1,1)
                    // gives 8 and becomes 7.
                    if (slot > 4) slot--;
                    Array.Copy(nb.h, j.nbH[slot], S * S);
                    j.nbHas[slot] = true;
                }

            Color fresh = BloodPalette.Fresh;
            j.fresh = fresh;
            j.vc = fresh;
            // Blood counts as fully aged after its lifetime, or two minutes when it never fades.
            float span = life > 0f ? life : 120f;
            j.age00 = CornerAge(t, 0, 0, now, span);
            j.age10 = CornerAge(t, 1, 0, now, span);
            j.age01 = CornerAge(t, 0, 1, now, span);
            j.age11 = CornerAge(t, 1, 1, now, span);
            // `vAge` is the mean of the four corner ages.
            j.vAge = (j.age00 + j.age10 + j.age01 + j.age11) * 0.25f;

            // Splats of this tile and of its neighbours whose footprint reaches over the edge.
            bakePrims.Clear(); bakeSeen.Clear();
            // The search window reaches half a unit past each edge of the tile.
            float x0 = j.ou - 0.5f, x1 = j.ou + TileSize + 0.5f, y0 = j.ov - 0.5f, y1 = j.ov + TileSize + 0.5f;
            for (int dv = -1; dv <= 1; dv++)
                for (int du = -1; du <= 1; du++)
                {
                    FTile src = du == 0 && dv == 0 ? t : TileAt(t.plane, t.iu + du, t.iv + dv, t.depth, false);
                    if (src == null) continue;
                    for (int i = 0; i < src.prims.Count; i++)
                    {
                        Prim p = src.prims[i];
                        // `bakeSeen` keeps a decal that reaches several of these tiles from being
                        // added twice.
                        if (!p.d.Alive || !bakeSeen.Add(p)) continue;
                        if (p.maxU < x0 || p.minU > x1 || p.maxV < y0 || p.minV > y1) continue;
                        bakePrims.Add(p);
                    }
                }
            // Stamps never get thinner than most of a texel, so small drops still show.
            float minR = j.cell * 0.75f;
            for (int i = 0; i < bakePrims.Count; i++)
            {
                Prim p = bakePrims[i];
                float fade = PrimFade(p, now, life);
                if (fade <= 0.001f) continue;
                // The expanded stamps are rebuilt when FluidTouch marked the decal dirty or the
                // texel size changed `minR`.
                if (p.cacheDirty || p.cache == null || p.cacheMinR != minR)
                {
                    int n = Expand(p, minR);
                    // The cache only ever grows, and it never holds fewer than 8 slots.
                    if (p.cache == null || p.cache.Length < n) p.cache = new Sub[Math.Max(8, n)];
                    Array.Copy(subs, p.cache, n);
                    p.cacheN = n; p.cacheMinR = minR; p.cacheDirty = false;
                }
                Color c = p.d.batch.col[p.d.slot];
                float age = Mathf.Clamp01((now - p.d.born) / span);
                for (int k = 0; k < p.cacheN; k++)
                {
                    Sub s = p.cache[k];
                    SubC sc = new SubC
                    {
                        cx = s.cx, cz = s.cz, ux = s.ux, uz = s.uz, a = s.a, b = s.b,
                        fade = fade, cr = c.r, cg = c.g, cb = c.b, ca = c.a, age = age,
                    };
                    j.AddSub(ref sc);
                }
            }
            bakePrims.Clear(); bakeSeen.Clear();

            SetupLit(j, t);
            // `baking` blocks a second schedule until FinishBakes takes this job back.
            t.baking = true;
            t.lastBuild = now;
            t.dirty = false;
            bakeLive.Add(j);
            // When threading is off, or the thread pool refuses the job, it runs inline here and
            // is collected by a later FinishBakes.
            if (!Threaded || !System.Threading.ThreadPool.QueueUserWorkItem(RunBake, j)) j.Run();
        }

        /// <summary>
        /// The delegate is created once and held in a static field, so queueing a job allocates no
        /// new delegate.
        /// </summary>
        private static readonly System.Threading.WaitCallback RunBake = o => ((BakeJob)o).Run();

        // How dried the blood at a tile corner is: the mean over the tiles sharing that corner of
        // the time since each was last wet.
        private float CornerAge(FTile t, int cx, int cy, float now, float span)
        {
            float sum = 0f; int n = 0;
            // Corner (0,0) looks at offsets -1..0 on both axes, and corner (1,1) at 0..1. The tile
            // itself is in every window, so `n` is never zero for a live tile.
            for (int dv = cy - 1; dv <= cy; dv++)
                for (int du = cx - 1; du <= cx; du++)
                {
                    FTile o = du == 0 && dv == 0 ? t : TileAt(t.plane, t.iu + du, t.iv + dv, t.depth, false);
                    if (o == null) continue;
                    sum += Mathf.Clamp01((now - o.lastWet) / span);
                    n++;
                }
            return n > 0 ? sum / n : 0f;
        }

        // ---------------- pools under bodies ----------------

        private float nextPoolScan;

        /// <summary>
        /// A corpse that has lain still for a moment bleeds a pool under it. If it is dragged off
        /// its pool and settles again it starts another, smaller one, up to four.
        /// </summary>
        private void UpdatePools(float now)
        {
            // Tracks grow every frame, while the scan for new pools runs every 0.25 s.
            if (poolTracks.Count > 0) UpdatePoolTracks(now);
            if (Cfg.BloodPools == null || !Cfg.BloodPools.Value || !Cfg.BloodEnabled.Value || now < nextPoolScan) return;
            nextPoolScan = now + 0.25f;
            var all = OverhaulUnit.All;
            for (int i = 0; i < all.Count; i++)
            {
                OverhaulUnit u = all[i];
                if (u == null || u.data == null || !u.data.Dead || u.torso == null || u.Bloodless) continue;
                // Corpses are left alone for 0.8 s after death.
                if (now - u.DeathTime < 0.8f) continue;
                // Still means the chest moves slower than 0.6 m/s per unit of scale.
                float sc = Mathf.Max(0.5f, u.Scale);
                if (u.torso.velocity.sqrMagnitude > 0.36f * sc * sc) { u.SettledTime = 0f; continue; }
                // The first still frame records the time, and a pool starts once the body has been
                // still for 0.6 s.
                if (u.SettledTime <= 0f) { u.SettledTime = now; continue; }
                if (now - u.SettledTime < 0.6f || u.PoolCount >= 4) continue;
                Vector3 body = BodyPoint(u);
                if (u.PoolSpawned)
                {
                    Vector3 off = body - u.LastPoolCenter; off.y = 0f;
                    // A further pool needs the body to have moved 0.7×scale away from the last
                    // pool's centre, measured horizontally.
                    if (off.magnitude < 0.7f * sc) continue;
                }
                // The ground probe starts 0.3×scale above the body and reaches 1.5×scale.
                if (!GroundBelow(body + Vector3.up * 0.3f * sc, 1.5f * sc, out Vector3 g, out Vector3 n)) continue;
                SpawnPool(u, g, n, now);
            }
        }

        private void SpawnPool(OverhaulUnit u, Vector3 at, Vector3 n, float now)
        {
            if (!EnsureReady()) return;
            // Each later pool is smaller: the body has less left to lose.
            float left = 1f / (1f + u.PoolCount * 0.6f);
            // With scale 1 and PoolSize 1, the first pool is 0.9 across. The third pool has
            // PoolCount 2, so `left` is 1/2.2 ≈ 0.45 and the pool is about 0.41 across.
            float dia = 0.9f * Mathf.Max(0.5f, u.Scale) * Mathf.Clamp(Cfg.PoolSize.Value, 0.1f, 5f) * left;
            // Later pools also grow faster, down to 60% of the 7 to 12 s range.
            float dur = UnityEngine.Random.Range(7f, 12f) * Mathf.Lerp(0.6f, 1f, left);
            u.PoolSpawned = true;
            u.LastPoolCenter = at;
            u.PoolCount++;
            // With PoolFlow the pool is liquid in the fluid layer and runs downhill; without it
            // (or with blood surfaces off) it is a round stain that grows in place.
            if (!SurfacesOff && (Cfg.PoolFlow == null || Cfg.PoolFlow.Value))
            {
                AddSource(u, at, n, dia, dur);
                return;
            }
            var d = Alloc(Pick(Kind.Pool), true);
            // The stain sits 1.1 cm off the surface along its normal.
            d.pos = at + n * 0.011f;
            float spin = UnityEngine.Random.Range(0f, 360f);
            // The decal's up axis is turned onto the surface normal, then spun about its own up
            // axis by a random angle.
            d.rot = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.AngleAxis(spin, Vector3.up);
            float aspect = UnityEngine.Random.Range(0.75f, 1.25f);
            // The stain starts 5 cm across and is grown to its target by UpdatePoolTracks.
            d.scale = new Vector3(0.05f, 1f, 0.05f * aspect);
            d.color = DecalTint(0.75f, 1f);
            d.color.a = UnityEngine.Random.Range(0.88f, 0.98f);
            Commit(d);
            // The stain is tracked only if Commit left it alive.
            if (!d.Alive) return;
            livePools.Add(d);
            poolTracks.Add(new PoolTrack
            {
                u = u, d = d, start = now, growTime = dur, target = dia, dia = 0.05f, aspect = aspect, spin = spin,
                center = at, normal = n, lastMove = now, nextRay = now + 0.5f,
            });
        }

        private void UpdatePoolTracks(float now)
        {
            for (int i = poolTracks.Count - 1; i >= 0; i--)
            {
                PoolTrack p = poolTracks[i];
                // A dead stain is dropped from both the track list and `livePools`.
                if (!p.d.Alive) { poolTracks.RemoveAt(i); livePools.Remove(p.d); continue; }
                // A body dragged off its pool stops feeding it.
                if (p.u != null && p.u.torso != null && now >= p.nextRay)
                {
                    p.nextRay = now + 0.5f;
                    Vector3 off = BodyPoint(p.u) - p.center; off.y = 0f;
                    // Only the track is removed here, so the stain stays at the size it had
                    // reached.
                    if (off.magnitude > 0.8f * Mathf.Max(0.5f, p.u.Scale)) { poolTracks.RemoveAt(i); continue; }
                }
                float k = Mathf.Clamp01((now - p.start) / Mathf.Max(0.5f, p.growTime));
                // Eased out: fastest at first, like the fluid sources.
                p.dia = Mathf.Lerp(0.05f, p.target, 1f - (1f - k) * (1f - k));
                p.d.scale = new Vector3(p.dia, 1f, p.dia * p.aspect);
                WriteQuad(p.d);
                // Growth is finished, and the stain is kept at its target size.
                if (k >= 1f) poolTracks.RemoveAt(i);
            }
        }
    }
}
