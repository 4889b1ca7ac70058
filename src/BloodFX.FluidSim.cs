/*
 * Runs a height-field liquid simulation on 2-unit tiles laid on ground and wall planes.
 * BuildTileMesh drapes a grid over the physics surface and fills each tile's valid, sink and
 * ground-height fields; Step then moves liquid between cells inside the tile's active box and
 * across into neighbouring tiles of the same sim resolution. Liquid pushed off the surface builds
 * up as drain, and liquid pushed into submerged cells as sink; FlushDrain turns these into drip
 * sources or water inflow, and UpdateDrips later spends each drip source's volume as drops,
 * streams or wall runs. Expand turns painted primitives into sub-splats drawn from a seeded hash.
 */
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class BloodFX : MonoBehaviour
    {
        /// <summary>
        /// Kind codes are compared against Prim.fk in Expand; StreamKind, PoolKind and any unlisted
        /// value fall to the default splat branch, where only the first two add rim drops.
        /// </summary>
        private const int StreamKind = 1, MistKind = 2, PoolKind = 3, FlashKind = 4, FanKind = 5, WaveKind = 6;

        private static Bounds TileBounds(FTile t)
        {
            if (t.hasBounds) return t.bounds;
            // until BuildTileMesh has measured the real surface, estimate from the flat plane
            Vector3 c = PU[t.plane] * ((t.iu + 0.5f) * 2f) + PV[t.plane] * ((t.iv + 0.5f) * 2f) + PN[t.plane] * t.depth;
            // Plane axes may point in a negative direction, so each component is made positive
            // before it is used as a size: the box is 2 wide across the tile and 1.5 along its
            // normal, centred at the tile's depth.
            Vector3 e = PU[t.plane] * 2f + PV[t.plane] * 2f + PN[t.plane] * 1.5f;
            return new Bounds(c, new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z)));
        }
        /// <summary>
        /// A tile counts as empty when no cell holds more than 0.01; a zero-length height array
        /// also counts as empty.
        /// </summary>
        private static bool Empty(FTile t)
        {
            for (int i = 0; i < t.h.Length; i++) if (t.h[i] > 0.01f) return false;
            return true;
        }
        // how opaque a primitive is: 1 while it's fresh, eased out over three seconds once its life is over.
        private float PrimFade(Prim p, float now, float life)
        {
            if (life <= 0) return 1;                               // request-painted: never recedes
            float born = p.d.batch.born[p.d.slot];
            if (born < 0) return 0;                                 // swapped out mid-frame
            if (p.d.batch.pool) life *= 2f;                          // pools stay visible longer
            // Example: with life 10, born at 0 and now 11.5, this gives 1 - 0.5 = 0.5; a pool's
            // life doubles to 20, so it is still fully opaque. Before life runs out, the clamp
            // keeps the result at 1.
            return 1f - Mathf.Clamp01((now - born - life) / 3f);
        }
        private FTile Neighbour(FTile t, int du, int dv)
        {
            // Step indexes neighbour cells with this tile's S, so only a built tile with the same
            // sim size is usable. Step treats anything else as missing, and RequestNeighbour then
            // does nothing because TileAt still finds a tile there.
            FTile n = TileAt(t.plane, t.iu + du, t.iv + dv, t.depth, false);
            return n != null && n.meshBuilt && n.sim == t.sim ? n : null;   // never stitch across detail levels
        }
        // Roughness: a lattice of random values with spacing 3 sim cells, smoothstep-ramped between nodes.
        private static float Rough(int x, int z)
        {
            // Each lattice node is hashed as ix*7919 against iz, and the four corners are blended
            // with smoothstep weights, so the result stays in [0,1) and varies smoothly; x = 0, 1
            // and 2 all blend nodes 0 and 1.
            float fx = x / 3f, fz = z / 3f;
            int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
            float tx = fx - ix, tz = fz - iz;
            tx = tx * tx * (3 - 2 * tx);
            tz = tz * tz * (3 - 2 * tz);
            float a = H01(ix * 7919, iz), b = H01((ix + 1) * 7919, iz), c = H01(ix * 7919, iz + 1), d = H01((ix + 1) * 7919, iz + 1);
            return a * (1 - tx) * (1 - tz) + b * tx * (1 - tz) + c * (1 - tx) * tz + d * tx * tz;
        }

        /// <summary>
        /// Runs one flow pass. Each liquid cell in the active box sends liquid toward neighbours
        /// whose level (ground g plus liquid h) is lower, or off open edges, limited by its own
        /// excess. The pass then updates the box, the drain and sink output and the tile's active
        /// state. Amounts are written in place, so cells visited later in the pass already see what
        /// earlier cells moved.
        /// </summary>
        private void Step(FTile t)
        {
            int S = t.sim;
            bool wall = t.plane != 0;
            // Walls spill off their edge at a lower depth (hCap 0.6 against 0.9) and release less
            // of their excess per step (relief 0.3 against 0.5).
            float hCap = wall ? 0.6f : 0.9f, relief = wall ? 0.3f : 0.5f;
            float upSoak = wall ? 0.2f : 0.14f;     // flow coefficient per step
            int nn = wall ? 4 : 8;          // non-wall: 8-ring; wall: 4-ring
            int iu = t.iu * S, iv = t.iv * S;
            // stepNb is a shared buffer that is overwritten on every call; slots 0-3 line up with
            // what Side returns: u-1, u+1, v-1, v+1.
            FTile[] nb = stepNb;
            nb[0] = Neighbour(t, -1, 0);
            nb[1] = Neighbour(t, 1, 0);
            nb[2] = Neighbour(t, 0, -1);
            nb[3] = Neighbour(t, 0, 1);

            float removed = 0;
            var h_ = t.h; var g_ = t.g; var v_ = t.valid;
            // visit only the bounding box paint reached, padded one cell
            int x0 = Mathf.Max(0, t.sx0 - 1), x1 = Mathf.Min(S - 1, t.sx1 + 1);
            int y0 = Mathf.Max(0, t.sy0 - 1), y1 = Mathf.Min(S - 1, t.sy1 + 1);
            // If no cell qualifies, the box stays inverted (1048576 > -1). The next Step then
            // clamps it to x0 1048575 and x1 0 and visits nothing until GrowSim or new paint
            // widens it again.
            int nx0 = 1048576, nx1 = -1, ny0 = 1048576, ny1 = -1;         // next active bbox
            for (int j = y0; j <= y1; j++) for (int i = x0; i <= x1; i++)
            {
                int idx = j * S + i;
                float h0 = h_[idx];
                // Cells at or below the residual film, or off the surface, neither flow nor count
                // toward the next box.
                if (h0 <= FilmMM || v_[idx] == 0) continue;
                if (i < nx0) nx0 = i; if (i > nx1) nx1 = i;
                if (j < ny0) ny0 = j; if (j > ny1) ny1 = j;
                // s0 is this cell's level, ground plus liquid, which the gradient test compares
                // against each neighbour.
                float s0 = g_[idx] + h0;
                float sumW = 0;
                for (int k = 0; k < nn; k++)
                {
                    // want is cleared first because every early continue below leaves this
                    // direction's share at zero, and the second loop relies on that.
                    want[k] = 0;
                    float h1 = 0, g1 = 0; bool drained = false;
                    bool sink = false;
                    int ni = i + DI[k], nj = j + DJ[k];
                    if (ni >= 0 && ni < S && nj >= 0 && nj < S)
                    {
                        int nidx = nj * S + ni;
                        h1 = h_[nidx]; g1 = g_[nidx]; drained = v_[nidx] != 0;
                        sink = t.sink != null && t.sink[nidx] != 0;
                    }
                    else
                    {
                        // Off the tile, Side gives the edge crossed, or -1 when both axes are out
                        // (a diagonal past a corner); liquid never flows that way and no tile is
                        // requested for it.
                        int side = Side(ni, nj, S);
                        FTile nt = side >= 0 ? nb[side] : null;
                        if (nt == null)
                        {
                            // unloaded neighbour and enough liquid to give: request it
                            if (h0 < hCap || side < 0) continue;
                            RequestNeighbour(t, side); continue;
                        }
                        // Example with S = 32: ni = -1 maps to column 31 of the u-1 tile, and nj =
                        // 32 maps to row 0 of the v+1 tile.
                        int j0 = ((nj + S) % S) * S + (ni + S) % S;       // wrap mapping onto the neighbour
                        h1 = nt.h[j0]; g1 = nt.g[j0]; drained = nt.valid[j0] != 0;
                        sink = nt.sink != null && nt.sink[j0] != 0;
                    }
                    // drained is true when the target cell lies on the surface; false means an
                    // open edge. There liquid leaves only once this cell reaches hCap (or 0.34
                    // toward a sink cell), in proportion to its excess over the film, raised 1.25
                    // times toward sinks and halved on the ground.
                    if (!drained)
                    {
                        if (h0 >= (sink ? 0.34f : hCap)) want[k] = upSoak * DW[k] * (h0 - FilmMM) * (sink ? 1.25f : wall ? 1f : 0.5f);    // open edge: spreading off the surface
                        else continue;
                    }
                    else
                    {
                        // dr is the drop in level; neighbours that are level or higher get
                        // nothing.
                        float dr = s0 - (g1 + h1);
                        if (dr <= 0) continue;          // counter gradient
                        // a dry neighbour is only wetted once this cell is over its (roughened) threshold
                        if (h1 < WetMM && h0 < (wall ? hCap : hCap * (0.85f + 0.3f * Rough(iu + ni, iv + nj)))) continue;
                        // With hCap 0.9 on the ground, the roughened threshold runs from 0.765 to
                        // just under 1.035, so the dry edge advances in patches rather than a
                        // clean circle; neighbours that are already wet skip this test.
                        want[k] = upSoak * DW[k] * dr;
                    }
                    sumW += want[k];
                }
                // A cell with no downhill or open direction keeps its liquid but has already
                // widened the box, so it is revisited next pass.
                if (sumW <= 0) continue;
                // never move more than the film above the residue, scaled by relief
                float ratio = Mathf.Min(1f, (h0 - FilmMM) * relief / sumW);
                // Example: a ground cell 0.5 above the film may shed at most 0.25; if its wants
                // sum to 0.5 each is halved, and if they sum to 0.1 they are used in full.
                for (int k = 0; k < nn; k++)
                {
                    // Directions with zero want, including those toward corners or missing tiles,
                    // stop here, so the Side lookup below never gets -1 or a null slot.
                    float d = want[k] * ratio; if (d <= 0) continue;
                    h_[idx] -= d; removed += d;
                    int ni = i + DI[k], nj = j + DJ[k];
                    if (ni >= 0 && ni < S && nj >= 0 && nj < S)
                    {
                        int j1 = nj * S + ni;
                        // Receiving cells widen this tile's next box. Liquid aimed at an
                        // off-surface cell goes to Sink when that cell is marked as sink, and
                        // otherwise to Drain as outflow.
                        if (v_[j1] != 0) { h_[j1] += d; if (ni < nx0) nx0 = ni; if (ni > nx1) nx1 = ni; if (nj < ny0) ny0 = nj; if (nj > ny1) ny1 = nj; }
                        else if (t.sink != null && t.sink[j1] != 0) Sink(t, t, ni, nj, d, k);
                        else Drain(t, i, j, d, k);
                        continue;
                    }
                    FTile nt = nb[Side(ni, nj, S)];
                    int j2 = ((nj + S) % S) * S + (ni + S) % S;
                    // A cross-tile transfer wakes the neighbour: it is marked active and dirty,
                    // its calm count is reset and its box grows to include the receiving cell.
                    if (nt.valid[j2] != 0)
                    {
                        nt.h[j2] += d;
                        GrowSim(nt, (ni + S) % S, (nj + S) % S);
                        nt.active = true; nt.calm = 0; nt.dirty = true; nt.lastWet = Time.time;
                    }
                    else if (nt.sink != null && nt.sink[j2] != 0) Sink(t, nt, (ni + S) % S, (nj + S) % S, d, k);
                    else Drain(t, i, j, d, k);
                }
            }
            // The box lists only cells that held liquid above the film or received some; the
            // one-cell padding at the start of the next pass picks up cells that their neighbours
            // may feed.
            t.sx0 = nx0; t.sx1 = nx1; t.sy0 = ny0; t.sy1 = ny1;
            FlushDrain(t);
            // A total movement of 0.002 or less counts as a calm step; after three calm steps in a
            // row the tile is no longer stepped until a transfer or rebuild wakes it.
            if (removed > 0.002f) { t.dirty = true; t.calm = 0; t.lastWet = Time.time; }
            else if (++t.calm >= 3) t.active = false;
        }

        /// <summary>
        /// Widens a tile's active box to include cell (i, j); from the inverted sentinel state this
        /// gives a one-cell box.
        /// </summary>
        private static void GrowSim(FTile t, int i, int j)
        {
            if (i < t.sx0) t.sx0 = i; if (i > t.sx1) t.sx1 = i;
            if (j < t.sy0) t.sy0 = j; if (j > t.sy1) t.sy1 = j;
        }

        /// <summary>
        /// Maps an out-of-range cell to the edge it crosses: 0 for u below 0, 1 for u at or past S,
        /// 2 and 3 for v the same way, and -1 when both are out.
        /// </summary>
        private static int Side(int ni, int nj, int S)
        {
            bool ou = ni < 0 || ni >= S, ov = nj < 0 || nj >= S;
            if (ou && ov) return -1;
            if (ou) return ni < 0 ? 0 : 1;
            return nj < 0 ? 2 : 3;
        }
        // cells above threshold at a missing edge get their neighbour tile generated so coverage
        // follows the liquid; budgeted per frame.
        private void RequestNeighbour(FTile t, int d)
        {
            // The budget resets whenever Time.time changes, so at most two neighbour tiles are
            // requested per frame across all tiles.
            if (Time.time != neighbourFrame) { neighbourFrame = Time.time; neighbourRequests = 0; }
            if (neighbourRequests >= 2) return;
            int du = d == 0 ? -1 : d == 1 ? 1 : 0, dv = d == 2 ? -1 : d == 3 ? 1 : 0;
            // Nothing is requested when a tile already exists there, even an unbuilt one or one of
            // another resolution, or while fDenied holds a future time for that cell.
            if (TileAt(t.plane, t.iu + du, t.iv + dv, t.depth, false) != null) return;
            if (fDenied.TryGetValue(CellKey(t.plane, t.iu + du, t.iv + dv), out float until) && Time.time < until) return;
            neighbourRequests++;
            TileAt(t.plane, t.iu + du, t.iv + dv, t.depth, true);
        }
        private void Drain(FTile t, int i, int j, float mm, int k)
        {
            // sim cells within a tile are (2/S) wide
            float w = 2f / t.sim, m3 = mm * w * w;
            // Amounts add up over the pass, but position and direction are overwritten, so
            // FlushDrain emits at the last drained cell. Example with S = 32: w = 0.0625, so 1.0
            // drained becomes about 0.0039, just under FlushDrain's 0.004 threshold.
            t.drain += m3;
            t.drainU = t.iu * 2f + (i + 0.5f) * w;
            t.drainV = t.iv * 2f + (j + 0.5f) * w;
            t.drainDU = DI[k]; t.drainDV = DJ[k];
        }

        // Liquid flowing into a cell under water is collected and handed to the water as inflow.
        private void Sink(FTile src, FTile dst, int i, int j, float mm, int k)
        {
            // Volume is scaled by the destination's cell area but collected on the source tile,
            // whose FlushDrain emits it; the position is the destination cell's centre, and the
            // last call wins.
            float w = 2f / dst.sim, m3 = mm * w * w;
            float u = dst.iu * 2f + (i + 0.5f) * w, v = dst.iv * 2f + (j + 0.5f) * w;
            src.sinkAmt += m3;
            src.sinkPos = PU[dst.plane] * u + PV[dst.plane] * v + PN[dst.plane] * dst.depth;
            // On the ground the away direction follows the flow step; on walls it is the wall
            // normal.
            src.sinkAway = src.plane == 0 ? PU[0] * DI[k] + PV[0] * DJ[k] : PN[src.plane];
        }

        private void FlushDrain(FTile t)
        {
            // Inflow strength is six times the sink amount, clamped to 0.04-0.6, so 0.002 gives
            // 0.012, which is raised to 0.04. The amount is reset even when no water surface is
            // found at the point.
            if (t.sinkAmt > 0.0012f)
            {
                Vector3 op = t.sinkPos;
                if (WaterZones.SurfaceAt(op + Vector3.up * 0.05f, out float lip))
                    WaterFX.AddInflow(new Vector3(op.x, lip, op.z), t.sinkAway, Mathf.Clamp(t.sinkAmt * 6f, 0.04f, 0.6f), Random.Range(2f, 3.5f));
                t.sinkAmt = 0;
            }
            // Drain is cleared only when it is emitted, so while droplets is null it keeps
            // building up.
            if (t.drain >= 0.004f && droplets != null)
            {
                float w = 2f / t.sim;
                Vector3 outward = PU[t.plane] * t.drainDU + PV[t.plane] * t.drainDV;
                // A zero direction, where no flow step was recorded, falls back to the plane
                // normal.
                outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : PN[t.plane];
                // The source sits 0.006 off the surface and half a cell plus 0.012 beyond the
                // drained cell's centre, just past the edge.
                Vector3 pos = PU[t.plane] * t.drainU + PV[t.plane] * t.drainV + PN[t.plane] * (t.depth + 0.006f) + outward * (w * 0.5f + 0.012f);
                AddDripSource(pos, outward, t.drain);
                t.drain = 0;
            }
        }
        // Liquid leaving a tile's edge becomes a drip source that keeps dripping until its volume is used up.
        private void AddDripSource(Vector3 pos, Vector3 outward, float vol)
        {
            // A null LedgeDrips setting leaves drips on; only an explicit false turns them off.
            if (Cfg.LedgeDrips != null && !Cfg.LedgeDrips.Value) return;
            for (int i = 0; i < dripSources.Count; i++)
            {
                DripSource d = dripSources[i];
                // Sources closer than 0.15 (squared, 0.0225) merge into the existing one, with its
                // volume capped at 0.25.
                if ((d.pos - pos).sqrMagnitude < 0.0225f) { d.vol = Mathf.Min(0.25f, d.vol + vol); return; }
            }
            // No new source is made once 72 exist, or when the release point 0.03 out lies inside
            // geometry.
            if (dripSources.Count >= 72) return;
            Vector3 release = pos + outward * 0.03f;
            if (Physics.CheckSphere(release, 0.012f, EnvMask, QueryTriggerInteraction.Ignore)) return;
            // The floor test casts from 0.04 above the release over 0.18 and needs an up-facing
            // normal (y above 0.5); when it hits, no source is kept.
            if (SurfaceRay(release + Vector3.up * 0.04f, Vector3.down, 0.18f, out RaycastHit below) && below.normal.y > 0.5f)
            {
                // a floor right below: no drip, a downward outflow just spreads onto it
                if (outward.y < -0.5f && vol > 0.003f) FluidDeposit(below.point, below.normal, 0.04f, vol * 0.5f);
                return;
            }
            // The first drip comes 0.05-0.3 s after creation; born starts the 60 s lifetime
            // checked in UpdateDrips.
            var src = new DripSource { pos = pos, outward = outward, vol = Mathf.Min(0.25f, vol), next = Time.time + Random.Range(0.05f, 0.3f), born = Time.time };
            // sideways outflow with a wall below: run down the wall instead of falling
            if (Mathf.Abs(outward.y) < 0.5f && SurfaceRay(pos + outward * 0.07f - Vector3.up * 0.09f, -outward, 0.16f, out RaycastHit wall) && Vector3.Dot(wall.normal, outward) > 0.55f)
            { src.wall = true; src.wallPoint = wall.point; src.wallNormal = wall.normal; }
            dripSources.Add(src);
        }
        private void UpdateDrips(float now)
        {
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = dripSources.Count - 1; i >= 0; i--)
            {
                DripSource d = dripSources[i];
                // A source is removed once it falls below 0.0015 volume or 60 s after creation.
                if (d.vol < 1.5e-3f || now - d.born > 60f) { dripSources.RemoveAt(i); continue; }
                if (now < d.next) continue;
                // flow measures volume in single drops of 0.004, so 0.03 gives 7.5, which is
                // enough for a stream.
                float flow = d.vol / 0.004f;
                // envEmit is raised only while this source emits and is cleared in finally,
                // including on each continue.
                envEmit = true;
                try
                {
                    if (d.wall)
                    {
                        // Wall sources spend up to 0.02 per run and emit every 0.35-0.8 s.
                        float puff2 = Mathf.Min(d.vol, 0.02f); d.vol -= puff2;
                        DripRun(d.wallPoint + Vector3.down * Random.Range(0.01f, 0.05f), d.wallNormal, Mathf.Clamp(0.05f + puff2 * 6f, 0.05f, 0.16f));
                        d.next = now + Random.Range(0.35f, 0.8f);
                        continue;
                    }
                    if (flow > 6f && Cfg.BloodStreams.Value && Random.value < 0.5f)
                    {
                        float puff2 = Mathf.Min(d.vol, 0.02f); d.vol -= puff2;
                        // strong source: a stream instead of single drops
                        Vector3 bn = d.outward * 0.35f + Vector3.down; Vector3 vdir = bn.normalized;
                        // Stream width grows by 0.0008 per unit of flow, with at most 0.012 added.
                        BloodStreams.Spawn(d.pos, vdir, Vector3.zero, Random.Range(0.35f, 0.7f), 0.008f + Mathf.Min(0.012f, flow * 0.0008f), Random.Range(0.25f, 0.5f));
                        d.next = now + Random.Range(0.2f, 0.4f); continue;
                    }
                    float puff = Mathf.Min(d.vol, 0.004f); d.vol -= puff;
                    Vector3 dir = d.outward * Random.Range(0.02f, 0.1f) + Vector3.down * Random.Range(0.1f, 0.3f);
                    EmitDrop(d.pos + Vector3.down * 0.012f, dir, Random.Range(0.028f, 0.045f), 3f);
                    // Example: flow 1 gives 1.1/1.7, about 0.65 s. Sources holding less than one
                    // drop switch to a slow 1.2-2.8 s, and every period is then jittered by
                    // 0.75-1.3.
                    float period = Mathf.Clamp(1.1f / (1f + flow * 0.7f), 0.07f, 1.4f);  // fuller sources drip faster
                    if (d.vol < 0.004f) period = Random.Range(1.2f, 2.8f);
                    d.next = now + period * Random.Range(0.75f, 1.3f);
                }
                finally { envEmit = false; }
            }
        }

        // Drapes the tile's grid over the real surface below it and derives the sim's valid, sink and height fields from it.
        private void BuildTileMesh(FTile t)
        {
            // Set first, so Neighbour accepts this tile from here on.
            t.meshBuilt = true;
            int G = fq.grid;
            int pl = t.plane;
            // G vertices span the 2-unit tile, so with G = 17 the step is 0.125.
            float step = 2f / (G - 1);
            float u0 = t.iu * 2f, v0 = t.iv * 2f;
            int res = t.res;
            var verts = new Vector3[G * G];
            var uvs = new Vector2[G * G];
            var cols = new Color32[G * G];
            float[] height = new float[G * G];
            float[] onSurf = new float[G * G];
            float[] underWater = new float[G * G];
            Vector3 n = PN[pl];
            // The surface arrays are reused while the grid size stays the same.
            if (t.surf == null || t.surf.Length != G * G)
            {
                t.surf = new Vector3[G * G];
                t.surfN = new Vector3[G * G];
            }
            t.grid = G;
            for (int r = 0; r < G; r++) for (int s = 0; s < G; s++)
            {
                float u = u0 + s * step, v = v0 + r * step;
                Vector3 flat = PU[pl] * u + PV[pl] * v + n * t.depth;
                Vector3 p = flat;
                bool ok = false;
                Vector3 nrm = n;
                if (pl == 0)
                {
                    // Ground vertices cast down from 0.7 above over 1.5 and accept normals with y
                    // above 0.45; a miss keeps the flat point and marks it off-surface.
                    if (SurfaceRay(flat + Vector3.up * 0.7f, Vector3.down, 1.5f, out RaycastHit hit) && hit.normal.y > 0.45f)
                    { p = hit.point; nrm = hit.normal; ok = true; }
                }
                else if (SurfaceRay(flat + n * 0.35f, -n, 0.75f, out RaycastHit hit) && Vector3.Dot(hit.normal, n) > 0.5f)
                {
                    // Wall vertices cast inward from 0.35 out over 0.75 and need a normal within
                    // 60 degrees of the plane's.
                    p = hit.point; nrm = hit.normal; ok = true;
                    // floor level just in front of the wall: that part belongs to the ground tiles
                    if (SurfaceRay(p + n * 0.08f + Vector3.up * 0.3f, Vector3.down, 0.32f, out RaycastHit floor) && floor.normal.y > 0.5f && floor.point.y > p.y - 0.01f)
                        ok = false;
                }
                int idx = r * G + s;
                // Points just under a water surface are taken off the surface but recorded in
                // underWater, which later decides the sink cells.
                bool submerged = ok && WaterZones.Any && WaterZones.Under(p + nrm * 0.01f, out float _);
                if (submerged) ok = false;
                underWater[idx] = submerged ? 1f : 0f;
                // The drawn vertex is lifted 0.013 along the plane normal.
                verts[idx] = p + n * 0.013f;
                float fu = (float)s / (G - 1), fv = (float)r / (G - 1);
                // UVs are inset to texel centres: with res 64, 0 maps to 0.5/64 and 1 maps to
                // 63.5/64.
                uvs[idx] = new Vector2((0.5f + fu * (res - 1)) / res, (0.5f + fv * (res - 1)) / res);
                cols[idx] = TileVertexColor(p, nrm, ok);
                t.surf[idx] = p;
                t.surfN[idx] = nrm;
                height[idx] = p.y;
                onSurf[idx] = ok ? 1f : 0f;
            }
            KeepConnected(t, G, step, verts, cols, height, onSurf);
            int[] tris = new int[(G - 1) * (G - 1) * 6];
            int o = 0;
            for (int r = 0; r < G - 1; r++) for (int s = 0; s < G - 1; s++)
            {
                // Each grid quad gives two triangles, a-c-d and a-d-b, which share the a-d
                // diagonal.
                int a = r * G + s, b = a + 1, c = a + G, d = c + 1;
                tris[o++] = a; tris[o++] = c; tris[o++] = d;
                tris[o++] = a; tris[o++] = d; tris[o++] = b;
            }
            t.mesh.Clear();
            t.mesh.vertices = verts;
            t.mesh.uv = uvs;
            t.mesh.colors32 = cols;
            t.mesh.triangles = tris;
            t.mesh.RecalculateBounds();
            t.bounds = t.mesh.bounds;
            // The measured bounds, padded by 0.2, replace the flat estimate in TileBounds from now
            // on.
            t.bounds.Expand(0.2f);
            t.hasBounds = true;

            int S = t.sim;
            float cell = 2f / S;
            for (int j = 0; j < S; j++) for (int i = 0; i < S; i++)
            {
                // Each sim cell centre is mapped into grid units and sampled bilinearly; with G =
                // 17 and S = 32, cell 0 lies a quarter of the way into the first grid quad.
                float fx = (i + 0.5f) * cell / step, fy = (j + 0.5f) * cell / step;
                int gx = Mathf.Min(G - 2, (int)fx), gy = Mathf.Min(G - 2, (int)fy);
                float tx = fx - gx, ty = fy - gy;
                int gi = gy * G + gx;
                float cover = Mathf.Lerp(Mathf.Lerp(onSurf[gi], onSurf[gi + 1], tx), Mathf.Lerp(onSurf[gi + G], onSurf[gi + G + 1], tx), ty);
                float hgt = Mathf.Lerp(Mathf.Lerp(height[gi], height[gi + 1], tx), Mathf.Lerp(height[gi + G], height[gi + G + 1], tx), ty);
                int si = j * S + i;
                // A cell is on the surface when at least half of its interpolated coverage is.
                t.valid[si] = (byte)(cover >= 0.5f ? 1 : 0);
                if (t.sink != null)
                {
                    float wet = Mathf.Lerp(Mathf.Lerp(underWater[gi], underWater[gi + 1], tx), Mathf.Lerp(underWater[gi + G], underWater[gi + G + 1], tx), ty);
                    // Sink cells are off-surface cells whose under-water weight is at least 0.35.
                    t.sink[si] = (byte)(cover < 0.5f && wet >= 0.35f ? 1 : 0);
                }
                // g is scaled by 1000 so it can be added to h in Step's level test. On the ground
                // it is the surface height; on walls it is the cell's vertical position along PV,
                // so liquid runs down the wall.
                if (pl == 0) t.g[si] = hgt * 1000f;
                else t.g[si] = Vector3.Dot(PV[pl] * (t.iv * 2f + (j + 0.5f) * cell), Vector3.up) * 1000f;
            }
            // Marks the tile for redraw and stepping, so Step runs on the new fields.
            t.dirty = true;
            t.active = true;
            t.calm = 0;
        }

        private static float H01(int seed, int i)
        {
            // Mixes seed and index with integer multiplies and shifts, then keeps the low 24 bits
            // divided by 2^24, so the result lies in [0,1).
            int h = seed * 374761393 + i * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (float)(uint)((h ^ (int)((uint)h >> 16)) & 0xffffff) / 0x1000000;
        }
        private static void Add(ref int n, float cx, float cz, Vector2 axis, float a, float b, float minR)
        {
            // Sub-splats past the capacity of subs are dropped; n counts only the ones stored.
            if (n >= subs.Length) return;
            subs[n].cx = cx;
            subs[n].cz = cz;
            subs[n].ux = axis.x;
            subs[n].uz = axis.y;
            // Both radii are raised to at least minR.
            subs[n].a = Mathf.Max(minR, a);
            subs[n].b = Mathf.Max(minR, b);
            n++;
        }
        // Breaks a primitive up into the elliptic sub-splats it is painted with; returns their count.
        private static int Expand(Prim p, float minR)
        {
            Decal d = p.d;
            Vector2 ax = p.ax, ay = p.ay;
            float sx = d.scale.x, sy = d.scale.z;
            float cx0 = p.cu, cy0 = p.cv;
            // r indexes successive hash draws from seed, so a given primitive always expands to
            // the same shape; changing the order or number of draws changes every existing splat.
            int n = 0, seed = p.seed, r = 0;
            switch (p.fk)
            {
                case FlashKind:                          // burst: hub + a fan of round spurs
                    Add(ref n, cx0, cy0, ax, 0.30f * sx, 0.30f * sy, minR);
                    // (int)(H01 * 3) is 0-2, because H01 stays below 1.
                    int arms = 4 + (int)(H01(seed, r++) * 3); // 4-6 branches
                    for (int k = 0; k < arms; k++)
                    {
                        float ang = (k + H01(seed, r++) * 0.7f) / arms * (2 * Mathf.PI);
                        float rad = 0.12f + H01(seed, r++) * 0.09f;
                        float w = 0.11f + H01(seed, r++) * 0.07f;                     // round spur per arm
                        Vector2 o = ax * (Mathf.Cos(ang) * rad * sx) + ay * (Mathf.Sin(ang) * rad * sy);
                        Add(ref n, cx0 + o.x, cy0 + o.y, ax, w * sx, w * sy, minR);
                    }
                    break;
                case MistKind:                           // mist: scattered round specks
                    int bm = 10 + (int)(H01(seed, r++) * 10); // 10-20 specks
                    for (int k = 0; k < bm; k++)
                    {
                        // Summing three draws and centring them clusters offsets near the middle,
                        // within ±0.42 of the scale.
                        float mu = (H01(seed, r++) + H01(seed, r++) + H01(seed, r++) - 1.5f) * 0.28f;
                        float mv = (H01(seed, r++) + H01(seed, r++) + H01(seed, r++) - 1.5f) * 0.28f;
                        float e = H01(seed, r++); float w = 0.008f + e * e * 0.03f;
                        Vector2 o = ax * (mu * sx) + ay * (mv * sy);
                        Add(ref n, cx0 + o.x, cy0 + o.y, ax, w * sx, w * sx, minR);
                    }
                    break;
                case FanKind:                            // elongated specks strung along the cast-off direction
                {
                    // The back blob sits 0.20 of sy behind the centre, stretched along ay. The
                    // forward specks then shrink from 0.11 to 0.035 of sx while stepping from
                    // -0.12 to 0.42 of sy.
                    float zw = 0.17f * sx;
                    Vector2 back = new Vector2(cx0, cy0) - ay * (0.20f * sy);
                    Add(ref n, back.x, back.y, ay, zw * 1.35f, zw, minR);              // back blob
                    int zc = 4 + (int)(H01(seed, r++) * 3);                            // 4-6 forward specks
                    for (int k = 1; k <= zc; k++)
                    {
                        float t = (float)k / zc;
                        float w = Mathf.Max(Mathf.Lerp(0.11f, 0.035f, t) * sx, 0.54f * sy / zc * Mathf.Lerp(0.75f, 0.40f, t));
                        Vector2 o = ay * (Mathf.Lerp(-0.12f, 0.42f, t) * sy) + ax * ((H01(seed, r++) - 0.5f) * 0.05f * sx);
                        Add(ref n, cx0 + o.x, cy0 + o.y, ay, w * 1.25f, w, minR);
                    }
                    int split = 2 + (int)(H01(seed, r++) * 3);                         // a couple of tip drops
                    for (int k = 0; k < split; k++)
                    {
                        Vector2 o = ay * ((0.45f + H01(seed, r++) * 0.08f) * sy) + ax * ((H01(seed, r++) - 0.5f) * 0.30f * sx);
                        float w = (0.012f + H01(seed, r++) * 0.02f) * sx; Add(ref n, cx0 + o.x, cy0 + o.y, ax, w, w, minR);
                    }
                    break;
                }
                case WaveKind:                           // long lobe: strung along the push direction
                    // Example: sx 1 and sy 3 give ceil(3/0.55) = 6 discs, spread from -1.08 to
                    // 1.29 along ay.
                    float reach = 0.42f * sx; int wc = Mathf.Clamp(Mathf.CeilToInt(sy / Mathf.Max(0.01f, sx * 0.55f)), 1, 14);
                    for (int k = 0; k < wc; k++)
                    {
                        float t = wc == 1 ? 0.5f : (float)k / (wc - 1);
                        Vector2 o = ay * Mathf.Lerp(-0.5f * sy + reach, 0.5f * sy - reach * 0.5f, t);
                        float w = reach * (0.85f + H01(seed, r++) * 0.30f);
                        Add(ref n, cx0 + o.x, cy0 + o.y, ax, w, w, minR);
                    }
                    break;
                default:                                 // splat: radial hub, lobes, stray rim drops, dusting
                    // Pool and stream kinds take this branch too and differ only in hub size, rim
                    // drops and dust.
                    bool peninsula = p.fk == PoolKind, trickle = p.fk == StreamKind;
                    // Pools use a fixed hub of 0.16 and draw no hash value for it.
                    float hubR = peninsula ? 0.16f : 0.18f + H01(seed, r++) * 0.04f;
                    Add(ref n, cx0, cy0, ax, hubR * sx, hubR * sy, minR);
                    {
                        int lobes = 2 + (int)(H01(seed, r++) * 2);                      // rounded offsets off the hub
                        for (int k = 0; k < lobes; k++)
                        {
                            float ang = H01(seed, r++) * 2 * Mathf.PI;
                            float rad = hubR * (0.45f + H01(seed, r++) * 0.25f);
                            float w2 = hubR * (0.55f + H01(seed, r++) * 0.20f);
                            Vector2 o = ax * (Mathf.Cos(ang) * rad * sx) + ay * (Mathf.Sin(ang) * rad * sy);
                            Add(ref n, cx0 + o.x, cy0 + o.y, ax, w2 * sx, w2 * sy, minR);
                        }
                    }
                    // Only pools and streams get rim drops, each stretched outward along its own
                    // direction.
                    int rim = peninsula ? 10 + (int)(H01(seed, r++) * 5) : trickle ? 5 + (int)(H01(seed, r++) * 3) : 0;  // stray drops ringing the hub
                    for (int k = 0; k < rim; k++)
                    {
                        float ang = (k + H01(seed, r++) * 0.5f) / rim * 2 * Mathf.PI;
                        Vector2 dir = ax * Mathf.Cos(ang) + ay * Mathf.Sin(ang);
                        float len = (peninsula ? 0.08f : 0.10f) + H01(seed, r++) * 0.05f, rad = hubR + len * 0.55f;
                        Vector2 o = dir * (rad * sx);
                        Add(ref n, cx0 + o.x, cy0 + o.y, dir.normalized, len * sx, (peninsula ? 0.022f : 0.020f) * sx, minR);
                    }
                    {
                        // Pools reuse the rim count for dust; other kinds get 4 (streams) or 6,
                        // plus up to 5 more.
                        int dust = peninsula ? rim : (trickle ? 4 : 6) + (int)(H01(seed, r++) * 6);      // scattered specks
                        for (int k = 0; k < dust; k++)
                        {
                            float ang = H01(seed, r++) * 2 * Mathf.PI, rad = (peninsula ? hubR + 0.2f : 0.27f) + H01(seed, r++) * (peninsula ? 0.08f : 0.19f), w2 = 0.010f + H01(seed, r++) * 0.022f;
                            Vector2 o = ax * (Mathf.Cos(ang) * rad * sx) + ay * (Mathf.Sin(ang) * rad * sy);
                            Add(ref n, cx0 + o.x, cy0 + o.y, ax, w2 * sx, w2 * sx, minR);
                        }
                    }
                    break;
            }
            return n;
        }
        // GLSL smoothstep.
        private static float Smooth01(float e0, float e1, float x)
        {
            float u = Mathf.Clamp01((x - e0) / (e1 - e0));
            return u * u * (3 - 2 * u);
        }

        internal string DebugStats()
        {
            // A tile counts as sharp when its texture resolution equals the full-quality size; all
            // others are counted as soft.
            int sharp = 0, lit = 0, flowing = 0;
            for (int i = 0; i < fTiles.Count; i++)
            {
                FTile t = fTiles[i];
                if (t.res == fq.tex) sharp++;
                if (t.poolGo != null && t.poolGo.activeInHierarchy) lit++;
                if (t.active) flowing++;
            }
            return fTiles.Count + "/" + fq.maxAll + " patches (" + sharp + " sharp, " + (fTiles.Count - sharp) + " soft), " + flowing + " flowing, " + lit + " lit pools, " + bakeLive.Count + " painting, " + fPrims.Count + " splats in the liquid, quality " + fQuality;
        }
        private static void ApplyTileLimits(ref QSet q)
        {
            // Unset or zero settings keep the quality defaults; set values are clamped, sharp to
            // 16-4000 and total to 32-20000, so a sharp setting of 10 becomes 16.
            int sharp = Cfg.SharpBloodTiles != null ? Cfg.SharpBloodTiles.Value : 0;
            int cap = Cfg.MaxBloodTiles != null ? Cfg.MaxBloodTiles.Value : 0;
            if (sharp > 0) q.maxTiles = Mathf.Clamp(sharp, 16, 4000);
            if (cap > 0) q.maxAll = Mathf.Clamp(cap, 32, 20000);
            // A lite size that is unset or larger than full falls back to full; then there is no
            // soft variant, and the sharp cap is raised to at least the overall cap.
            if (q.liteTex <= 0 || q.liteTex > q.tex) q.liteTex = q.tex;
            if (q.liteTex == q.tex) q.maxTiles = Mathf.Max(q.maxTiles, q.maxAll);   // no soft variant
            // The overall cap never ends below the sharp cap.
            if (q.maxAll < q.maxTiles) q.maxAll = q.maxTiles;
        }
        private int SharpCount()
        {
            int n = 0;
            // A pending resolution counts instead of the current one, so tiles already asked to
            // turn sharp are included.
            for (int i = 0; i < fTiles.Count; i++) { FTile t = fTiles[i]; if ((t.wantRes > 0 ? t.wantRes : t.res) == fq.tex) n++; }
            return n;
        }
    }
}
