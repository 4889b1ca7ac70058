/*
 * Nested data types and two workers for the blood effect. BakeJob turns one tile's height field
 * and its list of elliptical stamps into a rectangle of colours (Paint), then traces a pool
 * surface mesh from the blurred heights (BuildPool). BuildPool reads E and the nothing flag that
 * Paint leaves behind, so it belongs after Paint. Prim, FTile, FSource, FSlide and DripSource
 * carry deposit, tile and emitter state between frames. BloodLight finds a directional sun at most
 * every two seconds, estimates ambient luminance, casts shadow rays with a short-lived cache, and
 * darkens renderers through property blocks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    public partial class BloodFX : MonoBehaviour
    {
            /// <summary>
            /// Eleven named shape categories.
            /// </summary>
            private enum Kind
            {
                Blob,
                Radial,
                Directional,
                Dots,
                Crown,
                DripRun,
                Smear,
                Hand,
                Pool,
                Spatter,
                Spray
            }

            /// <summary>
            /// One deposit's footprint on one plane: its decal, the tiles it overlaps (room for two
            /// before the list grows), a cached Sub array with its used count cacheN and a dirty
            /// flag, plus plane, depth, (cu, cv), axes ax/ay and its u/v extent.
            /// </summary>
            private class Prim
            {
                public Decal d;
                public int fk;
                public readonly List<FTile> tiles = new List<FTile>(2);
                public bool cacheDirty = true;
                public float cacheMinR = -1f;
                public Sub[] cache;
                public int cacheN;
                public int seed;
                public int plane;
                public float depth;
                public float cu, cv;
                public Vector2 ax, ay;
                public float minU, maxU, minV, maxV;
            }

            /// <summary>
            /// Per-tile state on one plane: scene objects for the blood surface and its pool, the
            /// simulation arrays h, g, valid and sink, drain figures, bookkeeping flags and times,
            /// and the deposits that touch it.
            /// </summary>
            private class FTile
            {
                public int plane;
                public int iu, iv;
                public float depth;
                public GameObject go;
                public MeshRenderer mr;
                public Mesh mesh;
                public Texture2D tex;
                public Material mat;
                public int res;
                public int sim;
                public float[] h;
                public float[] g;
                public byte[] valid;
                public byte[] sink;
                public float sinkAmt;
                public Vector3 sinkPos, sinkAway;
                public int drainDU, drainDV;
                public bool meshBuilt;
                public bool dirty;
                public bool active;
                public int calm;
                public bool live;
                public int serial;
                public float lastTouch, lastWet;
                public float stepAcc;
                public bool warm;
                public bool baking;
                public bool shown;
                public bool vis;
                public float camDist;
                public float drain, drainU, drainV, drainD;
                public Bounds bounds;
                public bool hasBounds;
                public float lastBuild = -10f;
                /// <summary>
                /// Both rectangles start inverted (minimum 1048576, maximum -1), so they read as
                /// empty while x0 &gt; x1, and the first Min/Max fold takes the first real cell on
                /// each side.
                /// </summary>
                public int sx0 = 1048576, sx1 = -1, sy0 = 1048576, sy1 = -1;
                public int bx0 = 1048576, bx1 = -1, by0 = 1048576, by1 = -1;
                public bool lite;
                public float tonePhase;
                public int wantRes;
                public int grid;
                public Vector3[] surf, surfN;
                public float prio;
                public GameObject poolGo;
                public Mesh poolMesh;
                public MeshRenderer poolMr;
                public readonly List<Prim> prims = new List<Prim>();
            }

            /// <summary>
            /// An emitter tied to a unit: where it sits and faces, how much it will put out in
            /// total against how much it already has, its timing window, its radius and the time of
            /// its next ray.
            /// </summary>
            private class FSource
            {
                public OverhaulUnit u;
                public Vector3 pos, normal;
                public float total, emitted, start, dur, radius, nextRay;
            }

            // A recently placed deposit and when it was placed.
            private struct Recent
            {
                public Decal d;
                public float time;
            }

            // A deposited strand still sliding along a surface, and how far it has left to go.
            private class FSlide
            {
                public Decal d;
                public Vector3 dir, normal;
                public float speed, left, trail, width;
            }

            // Something still putting out drips once the hit has settled.
            private class DripSource
            {
                public Vector3 pos, outward;
                public float vol;
                public float next;
                public bool wall;
                public Vector3 wallPoint, wallNormal;
                public float born;
            }

            /// <summary>
            /// An elliptical stamp centred at (cx, cz) and oriented along (ux, uz); Paint gives it
            /// a reach of 2a along that direction and 2b across it.
            /// </summary>
            private struct Sub { public float cx, cz, ux, uz, a, b; }
            /// <summary>
            /// A Sub that also carries a weight (fade), a colour with alpha, and an age; all of
            /// these are blended by Paint.
            /// </summary>
            private struct SubC { public float cx, cz, ux, uz, a, b, fade, cr, cg, cb, ca, age; }

            // Everything a patch rasterize needs, baked into a closed set of fields so it
            // can run without touching the tile it came from.
            private sealed partial class BakeJob
            {
                /// <summary>
                /// Only the first subCount entries are live.
                /// </summary>
                public SubC[] subs = new SubC[256];
                /// <summary>
                /// lu, ln, lv are the light direction used for shading (the same numbers as
                /// BloodLight's fallback sun); poolTh is the field level where the pool surface
                /// starts.
                /// </summary>
                public float lu = 0.4369f, ln = 0.8531f, lv = 0.3953f, poolTh = 0.55f;
                /// <summary>
                /// BuildPool's output: pool vertices, their normals, and triangle indices into pv.
                /// </summary>
                public readonly List<Vector3> pv = new List<Vector3>(256);
                public readonly List<Vector3> pn = new List<Vector3>(256);
                public readonly List<int> pt = new List<int>(768);
                /// <summary>
                /// Scratch space for one marching-squares cell: eight slots are enough for its four
                /// corners plus four edge crossings.
                /// </summary>
                readonly int[] poly = new int[8];
                public float toneAmt = 1f;
                // Neighbour tiles' heights, captured beforehand; a slot is unused where there
                // is no neighbour.
                public float[][] nbH = new float[8][];
                /// <summary>
                /// Paint treats a slot whose flag is false as height zero.
                /// </summary>
                public bool[] nbHas = new bool[8];

                // Fills the field over the dirty block from the heights and the stamps, then
                // composes the block's colours from it.
                private void Paint()
                {
                    // E is read as an M-wide grid holding the S-wide height tile with three cells
                    // of border on each side; N bounds the field cells.
                    int N = this.N, S = this.S, M = this.M;
                    float ip = 1f / cell;
                    // The new block starts inverted (empty) and only grows through the Min/Max
                    // folds below.
                    nx0 = N; nx1 = -1; ny0 = N; ny1 = -1;
                    bool any = false;

                    // Heights over the tile plus a three-cell border read from the neighbour
                    // snapshots, and the range of cells the wall layer can reach from them.
                    for (int ey = -3; ey < S + 3; ey++)
                    {
                        // tz and tx pick the neighbour row and column (-1, 0, 1), and ly and lx
                        // wrap into that neighbour's local cells. With S = 32: ey = -2 gives tz =
                        // -1 and ly = 30; ey = 33 gives tz = 1 and ly = 1.
                        int tz = ey < 0 ? -1 : ey >= S ? 1 : 0;
                        int ly = ey - tz * S;
                        for (int ex = -3; ex < S + 3; ex++)
                        {
                            int tx = ex < 0 ? -1 : ex >= S ? 1 : 0;
                            int lx = ex - tx * S;
                            float hv = 0f;
                            if (tz == 0 && tx == 0)
                            {
                                hv = h[ly * S + lx];
                            }
                            else
                            {
                                // Paint calls this only for border cells, so tx and tz are never
                                // both zero here.
                                int di = NbIndex(tx, tz);
                                if (nbHas[di]) hv = nbH[di][ly * S + lx];
                            }
                            E[(ey + 3) * M + (ex + 3)] = hv;
                            if (hv > 0.02f)
                            {
                                if (tz == 0 && tx == 0)
                                {
                                    any = true;
                                    // A wet cell of the tile marks field cells from one height
                                    // cell before it to two after it. With cs/cell = 4, ex = 5
                                    // spans field columns 16 to 28, clamped to 0..N-1.
                                    int sx0 = Math.Max(0, (int)Math.Floor((ex - 1f) * cs * ip));
                                    int sx1 = Math.Min(N - 1, (int)Math.Ceiling((ex + 2f) * cs * ip));
                                    int sy0 = Math.Max(0, (int)Math.Floor((ey - 1f) * cs * ip));
                                    int sy1 = Math.Min(N - 1, (int)Math.Ceiling((ey + 2f) * cs * ip));
                                    nx0 = Math.Min(nx0, sx0); nx1 = Math.Max(nx1, sx1);
                                    ny0 = Math.Min(ny0, sy0); ny1 = Math.Max(ny1, sy1);
                                }
                                else if (ey >= -1 && ey <= S && ex >= -1 && ex <= S)
                                {
                                    any = true;
                                    nx0 = 0; nx1 = N - 1; ny0 = 0; ny1 = N - 1;
                                }
                                else
                                {
                                    // Wet border cells that lie farther out still enable the blur
                                    // and wall passes, but they don't widen the block.
                                    any = true;
                                }
                            }
                        }
                    }

                    // Stamps widen the block by their reach plus a cell each way.
                    for (int q = 0; q < subCount; q++)
                    {
                        SubC s = subs[q];
                        // Reach 2*max(a, b) matches the 2a by 2b ellipse the accumulation loop
                        // draws. The extra cell each way covers the rounding.
                        float r = 2f * Math.Max(s.a, s.b);
                        int x0 = Math.Max(0, (int)Math.Floor((s.cx - r - ou) * ip) - 1);
                        int x1 = Math.Min(N - 1, (int)Math.Ceiling((s.cx + r - ou) * ip) + 1);
                        int y0 = Math.Max(0, (int)Math.Floor((s.cz - r - ov) * ip) - 1);
                        int y1 = Math.Min(N - 1, (int)Math.Ceiling((s.cz + r - ov) * ip) + 1);
                        if (x0 <= x1 && y0 <= y1)
                        {
                            nx0 = Math.Min(nx0, x0); nx1 = Math.Max(nx1, x1);
                            ny0 = Math.Min(ny0, y0); ny1 = Math.Max(ny1, y1);
                        }
                    }

                    // The block also covers whatever the previous bake painted, so it gets cleared.
                    bx0 = Math.Min(nx0, oldX0);
                    bx1 = Math.Max(nx1, oldX1);
                    by0 = Math.Min(ny0, oldY0);
                    by1 = Math.Max(ny1, oldY1);
                    // Empty only when no height, no stamp and no previous block widened anything;
                    // for example, bx0 = min(N, oldX0) stays above bx1 = max(-1, oldX1).
                    if (bx0 > bx1 || by0 > by1)
                    {
                        nothing = true;
                        return;
                    }
                    nothing = false;

                    // The ring one cell outside the block is also cleared, because the gradients
                    // below read F at i±1 and i±W on the block's edge cells.
                    int fx0 = bx0 - 1, fx1 = bx1 + 1, fy0 = by0 - 1, fy1 = by1 + 1;
                    int span = fx1 - fx0 + 1;
                    for (int v = fy0; v <= fy1; v++)
                    {
                        int row = Fx(fx0, v);
                        Array.Clear(F, row, span);
                        Array.Clear(R, row, span);
                        Array.Clear(G, row, span);
                        Array.Clear(B, row, span);
                        Array.Clear(A, row, span);
                        Array.Clear(Age, row, span);
                    }

                    // Each stamp adds the weight (1-w)^3*fade, where w is the squared elliptical
                    // distance. At par = a with perp = 0: w = a²/(2a)² = 0.25, t = 0.75, wa ≈
                    // 0.42*fade. The colour channels are summed pre-multiplied by that weight.
                    for (int q = 0; q < subCount; q++)
                    {
                        SubC sub = subs[q];
                        float Lx = 2f * sub.a, Lz = 2f * sub.b;
                        float radius = Math.Max(Lx, Lz);
                        // Clamped to the margin ring rather than to 0..N-1, so the ring holds real
                        // values for the gradients.
                        int ux0 = Math.Max(fx0, (int)Math.Floor((sub.cx - radius - ou) * ip));
                        int ux1 = Math.Min(fx1, (int)Math.Ceiling((sub.cx + radius - ou) * ip));
                        int uz0 = Math.Max(fy0, (int)Math.Floor((sub.cz - radius - ov) * ip));
                        int uz1 = Math.Min(fy1, (int)Math.Ceiling((sub.cz + radius - ov) * ip));
                        if (ux0 > ux1 || uz0 > uz1) continue;
                        float iLx2 = 1f / (Lx * Lx), iLz2 = 1f / (Lz * Lz);
                        for (int v = uz0; v <= uz1; v++)
                        {
                            float dz = ov + v * cell - sub.cz;
                            int row = Fx(0, v);
                            for (int u = ux0; u <= ux1; u++)
                            {
                                float dx = ou + u * cell - sub.cx;
                                // par is the offset along (ux, uz) and perp the offset across it.
                                float par = dx * sub.ux + dz * sub.uz;
                                float perp = dz * sub.ux - dx * sub.uz;
                                float w = par * par * iLx2 + perp * perp * iLz2;
                                if (w >= 1f) continue;
                                float t = 1f - w;
                                float wa = t * t * t * sub.fade;
                                int i = row + u;
                                F[i] += wa;
                                R[i] += wa * sub.cr; G[i] += wa * sub.cg; B[i] += wa * sub.cb;
                                A[i] += wa * sub.ca; Age[i] += wa * sub.age;
                            }
                        }
                    }

                    if (any)
                    {
                        // Smooth mode blurs E once below N = 256 and twice at 256 or more. The
                        // kernel weighs the centre 4 and each of the four neighbours 1, divided by
                        // 8, and an edge reuses the centre in place of a missing neighbour. A lone
                        // 1 among zeros becomes 0.5 with 0.125 on each side.
                        int wb = N < 256 ? 1 : 2;
                        for (int blur = 0; smooth && blur < wb; blur++)
                        {
                            for (int v = 0; v < M; v++)
                            {
                                int row = v * M;
                                for (int u = 0; u < M; u++)
                                {
                                    int i = row + u;
                                    float sum = E[i] * 4f;
                                    sum += u > 0 ? E[i - 1] : E[i];
                                    sum += u < M - 1 ? E[i + 1] : E[i];
                                    sum += v > 0 ? E[i - M] : E[i];
                                    sum += v < M - 1 ? E[i + M] : E[i];
                                    E2[i] = sum * 0.125f;
                                }
                            }
                            // The pass reads only E and writes only E2, so every cell sees the
                            // values from before the pass. The copy then makes the result the
                            // input of the next pass.
                            Array.Copy(E2, E, M * M);
                        }
                        float wallDeposit = 2.34375f;
                        float icell = 1f / cs;
                        for (int v = fy0; v <= fy1; v++)
                        {
                            // Converts a field row to a position in E: v*cell/cs gives height
                            // cells, -0.5 centres on the samples, and +3 skips the border. With
                            // cs/cell = 4, v = 6 gives 4.0, so gz = 4 and sz = 0.
                            float fz = v * cell * icell - 0.5f + 3f;
                            // The clamp to M-2 keeps the bilinear reads of i+1, i+M and i+M+1
                            // inside E.
                            int gz = Math.Min(Math.Max((int)Math.Floor(fz), 0), M - 2);
                            float sz = Clamp01(fz - gz);
                            int row = Fx(0, v);
                            float worldV = v * cell;
                            for (int u = fx0; u <= fx1; u++)
                            {
                                float fg = u * cell * icell - 0.5f + 3f;
                                int gu = Math.Min(Math.Max((int)Math.Floor(fg), 0), M - 2);
                                float sg = Clamp01(fg - gu);
                                int i = gz * M + gu;
                                float e;
                                // Without smoothing, E is read at the nearest sample (round by
                                // +0.5) instead of bilinearly.
                                if (!smooth) e = E[Math.Min(M - 1, (int)(fz + 0.5f)) * M + Math.Min(M - 1, (int)(fg + 0.5f))];
                                else e = (E[i] * (1f - sg) + E[i + 1] * sg) * (1f - sz)
                                                              + (E[i + M] * (1f - sg) + E[i + M + 1] * sg) * sz;
                                if (e <= 0.01f) continue;
                                float v2 = e * wallDeposit;
                                int idx = row + u;
                                // The wall layer is added with the colour vc, full alpha weight,
                                // and the age that AgeAt gives for this spot.
                                float wu = AgeAt(u * cell, worldV);
                                F[idx] += v2;
                                R[idx] += v2 * vc.r; G[idx] += v2 * vc.g; B[idx] += v2 * vc.b;
                                A[idx] += v2; Age[idx] += v2 * wu;
                            }
                        }
                    }

                    // Organic runs after every deposit is in and before colours are composed, so
                    // the noise shapes the final field.
                    if (smooth) Organic(fx0, fx1, fy0, fy1);

                    // Uncovered pixels get the fresh colour with zero alpha.
                    var clear = new Color32(B8(fresh.r), B8(fresh.g), B8(fresh.b), 0);

                    float dlu = lu, dln = ln, dlv = lv;
                    // The horizontal part of the light direction. With the defaults, pnLen ≈
                    // 0.589, so liU ≈ 0.742 and liV ≈ 0.671.
                    float pnLen = (float)Math.Sqrt(dlu * dlu + dlv * dlv);
                    float liU = dlu / pnLen, liV = dlv / pnLen;      // horizontal light, for the wall shading
                    // wGap is the rim width in world units, at least 0.025 or two cells. invCell2
                    // turns a two-cell difference into a slope.
                    float wGap = Math.Max(0.025f, cell * 2f), invCell2 = 1f / (2f * cell);
                    int o = 0;
                    anyPx = false;
                    // Smooth mode uses a lower threshold (0.55 of FieldT) because its own edge
                    // antialiasing below decides the final coverage.
                    float covGate = FieldT * (smooth ? 0.55f : 1f);
                    // block is filled row by row over bx0..bx1 by by0..by1, and every branch
                    // writes exactly one pixel, so o ends at the rectangle's area.
                    for (int v = by0; v <= by1; v++)
                    {
                        for (int u = bx0; u <= bx1; u++)
                        {
                            int i = Fx(u, v);
                            float f = F[i];
                            if (f <= covGate) { block[o++] = clear; continue; }
                            // Dividing by the total weight turns the pre-multiplied sums back into
                            // weighted averages.
                            float inv = 1f / f;
                            float r = R[i] * inv, g = G[i] * inv, b = B[i] * inv;
                            float a = Clamp01(A[i] * inv);
                            float age = Age[i] * inv;
                            ToneMix(u, v, f, age, ref r, ref g, ref b);
                            // Age 1 darkens by 12%.
                            float wearK = 1f - 0.12f * age;
                            if (!smooth)
                            {
                                // The hard-edged path has no normals. It darkens by age and by up
                                // to a further 12% as f rises past FieldT.
                                float wear = wearK * (1f - 0.12f * Sm(FieldT, 2.53125f, f));
                                block[o++] = new Color32(B8(r * wear), B8(g * wear), B8(b * wear), B8(a));
                                anyPx = true;
                                continue;
                            }

                            // Central differences of F, using W as F's row stride.
                            float gu2 = (F[i + 1] - F[i - 1]) * invCell2;
                            float gv2 = (F[i + W] - F[i - W]) * invCell2;
                            float gm = (float)Math.Sqrt(gu2 * gu2 + gv2 * gv2) + 1e-5f;
                            // Estimates how far the cell lies inside the FieldT contour, in world
                            // units. f - FieldT = 0.1 with a gradient of 10 per unit gives 0.01.
                            float depth = (f - FieldT) / gm;
                            // Thick cells count as deep even where the gradient is steep, so the
                            // shading doesn't show a false rim inside a pool.
                            depth = Math.Max(depth, 0.5f * Sm(0.675f, 1.4765625f, f));
                            // Coverage ramps across ±cell around the contour, which antialiases
                            // the edge.
                            float cov = Sm(-cell, cell, depth);
                            if (cov <= 0.002f) { block[o++] = clear; continue; }

                            float wall = Clamp01(depth / wGap);
                            // 7.2*w*(1-w) is zero at the contour and past wGap, and peaks at 1.8
                            // halfway, so only the rim band tilts the normal.
                            float bulge = 7.2f * wall * (1f - wall);
                            float nx = -gu2 / gm * bulge, ny = -gv2 / gm * bulge;
                            float lenN = 1f / (float)Math.Sqrt(nx * nx + 1f + ny * ny);
                            nx *= lenN; ny *= lenN; float nz = lenN;
                            // hd is the lighting relative to a flat surface: (0,0,1) gives exactly
                            // 1. After the clamp, shade runs from 0.944 to 1.035.
                            float hd = (nx * dlu + nz * dln + ny * dlv) / dln;
                            hd = hd < 0.6f ? 0.6f : hd > 1.25f ? 1.25f : hd;
                            float shade = 0.86f + 0.14f * hd;
                            float facing = Clamp01(nx * liU + ny * liV);
                            // Sheen shows where the rim faces the horizontal light and fades to a
                            // quarter at age 1.
                            float sheen = facing * facing * 0.9f * (1f - 0.75f * age);
                            float dish = 1f - 0.1f * Sm(0.02f, 0.5f, depth);
                            float wear2 = shade * dish * wearK;
                            // With mul set, no sheen is added.
                            float mulF = mul ? 0f : sheen * 0.5f;
                            float junc = Sm(0f, wGap, depth);
                            // Alpha is scaled from 0.86 at the contour up to full strength once
                            // depth reaches wGap.
                            block[o++] = new Color32(B8(r * wear2 + mulF),
                                                     B8(g * wear2 + mulF * 0.8f),
                                                     B8(b * wear2 + mulF * 0.8f),
                                                     B8(cov * a * (0.86f + 0.14f * junc)));
                            anyPx = true;
                        }
                    }
                }

                // Index into the 3x3 neighbour snapshot table: (-1,-1)=0 (-1,0)=1 (-1,1)=2, (0,-1)=3,
                // (0,1)=5, (1,-1)=6, (1,0)=7, (1,1)=8; 4 is the tile's own heights, supplied separately
                // as h[], so no slot is wasted on it.
                static int NbIndex(int du, int dv)
                {
                    // Traced: NbIndex(-1,-1) = 0; NbIndex(1,0) gives 5, which is past the centre,
                    // so 4; NbIndex(1,1) gives 8, so 7. Paint passes the column offset first and
                    // the row offset second.
                    int i = (dv + 1) * 3 + (du + 1);
                    return i <= 4 ? i : i - 1;
                }

                /// <summary>
                /// PL has S+3 points per side, offset by one, so kx and ky may run from -1 to S+1.
                /// </summary>
                float PLat(int kx, int ky) { return PL[(ky + 1) * (S + 3) + (kx + 1)]; }

                // Traces the pool surface over the tile wherever the field is thick enough,
                // filling pv/pn/pt.
                void BuildPool()
                {
                    pv.Clear(); pn.Clear(); pt.Clear();
                    if (!poolOn || nothing || surf == null || surfN == null || valid == null || grid < 2
                        || E == null) return;
                    // P lattice points per side include one point of padding on each side; M2 =
                    // S+1 is the count of cell corners per side that are shared.
                    int S = this.S, M = this.M, P = S + 3, M2 = S + 1;
                    // The buffers only grow, so later builds reuse them.
                    if (PL == null || PL.Length < P * P) PL = new float[P * P];
                    if (PC == null || PC.Length < M2 * M2) { PC = new int[M2 * M2]; PH = new int[M2 * M2]; PVi = new int[M2 * M2]; }

                    // Padded by one lattice point each way, so gradients hold past each edge.
                    float th = poolTh;
                    float most = 0f;
                    for (int lz = -1; lz <= S + 1; lz++)
                        for (int lx = -1; lx <= S + 1; lx++)
                        {
                            // Lattice point (lx, lz) averages the four E samples around it. Those
                            // are height cells lx-1 and lx (E columns lx+2 and lx+3) across rows
                            // lz-1 and lz.
                            int i = (lz - 1 + 3) * M + (lx - 1 + 3);
                            float m = 0.25f * (E[i] + E[i + 1] + E[i + M] + E[i + M + 1]);
                            PL[(lz + 1) * P + (lx + 1)] = m;
                            // Only lattice points inside the tile decide whether any pool exists;
                            // the padding only feeds gradients.
                            if (lx >= 0 && lx <= S && lz >= 0 && lz <= S && m > most) most = m;
                        }
                    if (most < th) return;                  // nothing here thick enough to hold a pool

                    // The vertex caches are reset for every build, because the indices refer to
                    // this build's pv.
                    for (int i = 0; i < M2 * M2; i++) { PC[i] = PH[i] = PVi[i] = -1; }

                    for (int lz = 0; lz < S; lz++)
                        for (int lx = 0; lx < S; lx++)
                        {
                            if (valid[lz * S + lx] == 0) continue;

                            // Read clockwise from the top-left.
                            float ak = PLat(lx, lz), bk = PLat(lx + 1, lz), ck = PLat(lx + 1, lz + 1), dk = PLat(lx, lz + 1);
                            // Marching squares: a corner is inside where the lattice value reaches
                            // poolTh.
                            bool o0 = ak >= th, o1 = bk >= th, o2 = ck >= th, o3 = dk >= th;
                            if (!(o0 || o1 || o2 || o3)) continue;

                            // Walks the cell boundary clockwise, adding each inside corner and a
                            // crossing wherever two adjacent corners disagree. With only the
                            // top-left corner inside, the walk gives that corner, then the top
                            // crossing, then the left crossing.
                            int n = 0;
                            if (o0) poly[n++] = Corner(lx, lz);
                            if (o0 != o1) poly[n++] = HEdge(lx, lz);
                            if (o1) poly[n++] = Corner(lx + 1, lz);
                            if (o1 != o2) poly[n++] = VEdge(lx + 1, lz);
                            if (o2) poly[n++] = Corner(lx + 1, lz + 1);
                            if (o2 != o3) poly[n++] = HEdge(lx, lz + 1);
                            if (o3) poly[n++] = Corner(lx, lz + 1);
                            if (o3 != o0) poly[n++] = VEdge(lx, lz);

                            // Fan triangulation with the winding (0, k+1, k). A full cell (n = 4)
                            // gives (0,2,1) and (0,3,2); a single-corner cell gives one triangle.
                            for (int k = 1; k + 1 < n; k++) { pt.Add(poly[0]); pt.Add(poly[k + 1]); pt.Add(poly[k]); }
                        }

                    // When no triangle was made, all three lists are left empty.
                    if (pt.Count == 0) { pv.Clear(); pn.Clear(); }
                }

                void Grad(int kx, int ky, out float gx, out float gy)
                {
                    // A central difference over two lattice steps, scaled per unit of distance by
                    // 0.5/cs.
                    float s = 0.5f / cs;
                    gx = (PLat(kx + 1, ky) - PLat(kx - 1, ky)) * s;
                    gy = (PLat(kx, ky + 1) - PLat(kx, ky - 1)) * s;
                }

                // The corners and edges are shared between cells instead of emitted per cell,
                // so they match exactly wherever two cells meet and never open a seam in the
                // middle of a pool.

                int Corner(int kx, int ky)
                {
                    // Each lattice corner is emitted once and then reused through PC.
                    int i = ky * (S + 1) + kx;
                    if (PC[i] >= 0) return PC[i];
                    Grad(kx, ky, out float gx, out float gy);
                    return PC[i] = Emit(kx * cs, ky * cs, PLat(kx, ky), gx, gy);
                }

                int HEdge(int kx, int ky)
                {
                    int i = ky * (S + 1) + kx;
                    if (PH[i] >= 0) return PH[i];
                    float a = PLat(kx, ky), b = PLat(kx + 1, ky);
                    // t is where linear interpolation along the edge crosses poolTh, with a tiny
                    // denominator guarded and the result clamped. a = 0.4, b = 0.7 and poolTh =
                    // 0.55 give t = 0.5. The endpoint gradients are blended by the same t.
                    float t = Clamp01((poolTh - a) / (Math.Abs(b - a) < 1e-6f ? 1e-6f : b - a));
                    Grad(kx, ky, out float ax, out float ay);
                    Grad(kx + 1, ky, out float bx, out float by);
                    return PH[i] = Emit((kx + t) * cs, ky * cs, poolTh, ax + (bx - ax) * t, ay + (by - ay) * t);
                }

                int VEdge(int kx, int ky)
                {
                    int i = ky * (S + 1) + kx;
                    // The same as HEdge, along the v direction and cached in PVi.
                    if (PVi[i] >= 0) return PVi[i];
                    float a = PLat(kx, ky), b = PLat(kx, ky + 1);
                    float t = Clamp01((poolTh - a) / (Math.Abs(b - a) < 1e-6f ? 1e-6f : b - a));
                    Grad(kx, ky, out float ax, out float ay);
                    Grad(kx, ky + 1, out float bx, out float by);
                    return PVi[i] = Emit(kx * cs, (ky + t) * cs, poolTh, ax + (bx - ax) * t, ay + (by - ay) * t);
                }

                // Bilinear interpolation over the surface grid.
                static Vector3 Bl(Vector3[] a, int i00, int g, float tx, float ty)
                {
                    var b = a[i00] + (a[i00 + 1] - a[i00]) * tx;
                    var c = a[i00 + g] + (a[i00 + g + 1] - a[i00 + g]) * tx;
                    return b + (c - b) * ty;
                }

                // How far the pool surface sits above the membrane for a field value, and the
                // rim slope per unit of field gradient at that depth.
                float Lift(float f, out float slope)
                {
                    // Depth 0.375 gives c = 0.5, hold ≈ 0.00195 and fine ≈ 0.00347, so the lift is
                    // ≈ 0.00274 and the slope ≈ 0.00397. At the contour, the lift is 0.0006 and
                    // the slope ≈ 0.00743. From depth 4 up, the slope is 0.
                    float depth = f - poolTh;
                    if (depth < 0f) depth = 0f;
                    float b = 0.75f;
                    float c = Math.Min(1f, depth / b);
                    float hold = 0.0026f * (1f - (1f - c) * (1f - c));
                    float fine = c < 1f ? 0.0052f * (1f - c) / b : 0f;
                    float g = Math.Min(depth, 4f);
                    slope = fine + (depth < 4f ? 0.0005f : 0f);
                    return 0.0006f + hold + 0.0005f * g;
                }

                // Map a point in tile space onto the surface grid and add it as a pool vertex.
                int Emit(float x, float y, float f, float gx, float gy)
                {
                    // Tile space spans 2 units across grid nodes. With grid = 9, a node is 0.25
                    // apart, so x = 0.6 gives u = 2.4, kx = 2 and tx = 0.4.
                    float icell = 2f / (grid - 1);           // world units per surface node
                    float u = x / icell, v = y / icell;      // node coordinates

                    // The clamp to grid-2 keeps Bl's +1 and +grid reads inside the arrays.
                    int kx = Math.Min(grid - 2, Math.Max(0, (int)u));
                    int ky = Math.Min(grid - 2, Math.Max(0, (int)v));
                    float tx = Clamp01(u - kx), ty = Clamp01(v - ky);
                    int i00 = ky * grid + kx;

                    Vector3 p = Bl(surf, i00, grid, tx, ty);
                    Vector3 n = Bl(surfN, i00, grid, tx, ty);
                    float nLen = n.magnitude;
                    // A near-zero blended normal falls back to PNv.
                    n = nLen > 1e-4f ? n / nLen : PNv;

                    // The rim slope tilts the normal against the field gradient.
                    float slope;
                    float offset = Lift(f, out slope);
                    // The normal is tilted against the field gradient using PUv and PVv; if the
                    // result collapses, the unbent normal is kept.
                    Vector3 nb = n - PUv * (slope * gx) - PVv * (slope * gy);
                    float nbLen = nb.magnitude;
                    nb = nbLen > 1e-4f ? nb / nbLen : n;

                    // The vertex sits 0.017 plus the Lift above the surface along the unbent
                    // normal, while the tilted normal is stored for shading.
                    pv.Add(p + n * (0.017f + offset));
                    pn.Add(nb);
                    return pv.Count - 1;
                }

                // Shifts a cell's colour towards the dried tone, by depth, age and noise.
                void ToneMix(int x, int y, float f, float age, ref float r, ref float g, ref float b)
                {
                    if (toneAmt <= 1e-3f) return;
                    float u0 = ou + x * cell, z0 = ov + y * cell;
                    // Two octaves of value noise, on 0.34-unit and 0.1-unit scales, drifting with
                    // tonePhase.
                    float nz = VNoise(u0 / 0.34f + tonePhase, z0 / 0.34f - tonePhase * 0.7f) * 0.65f
                             + VNoise(u0 / 0.1f - tonePhase * 1.3f + 17.1f, z0 / 0.1f + 5.3f) * 0.35f;
                    // With f well below 0.9, age 0 and nz = 0.5, edge is 0.08. The smoothstep then
                    // gives ≈ 0.018, so with toneAmt = 1 the colour moves 1.8% of the way towards
                    // (dr, dg, db).
                    float edge = Clamp01(Sm(0.9f, 3.4f, f) * 0.5f + age * 0.5f + (nz - 0.5f) * 1.1f + 0.08f);
                    edge = edge * edge * (3f - 2f * edge);     // smoothstep
                    edge = Clamp01(edge * toneAmt);
                    r += (dr - r) * edge; g += (dg - g) * edge; b += (db - b) * edge;
                }

                // Value noise from an integer hash.
                static float Hash2(int x, int y)
                {
                    // The integer mixing wraps on overflow.
                    int n = unchecked(x * 374761393 + y * 668265263);
                    n = unchecked((n ^ (int)((uint)n >> 13)) * 1274126177);
                    // Keeps the low 24 bits, so the result lies in [0, 1).
                    return (float)((uint)(n ^ (int)((uint)n >> 16)) & 0xFFFFFF) / 16777216f;
                }
                static float VNoise(float x, float y)
                {
                    int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
                    float xf = x - xi, yf = y - yi;
                    // Smoothstep weights make the blend between corner hashes flat at the lattice
                    // points.
                    xf = xf * xf * (3f - 2f * xf);
                    yf = yf * yf * (3f - 2f * yf);
                    float a = Hash2(xi, yi), b = Hash2(xi + 1, yi), c = Hash2(xi, yi + 1), d = Hash2(xi + 1, yi + 1);
                    return (a + (b - a) * xf) * (1f - yf) + (c + (d - c) * xf) * yf;
                }

                // Modulates the field unevenly with noise, so placed stamps blend into one
                // continuous body of liquid rather than reading as discrete shapes.
                void Organic(int x0, int x1, int y0, int y1)
                {
                    // Two noise scales: 0.022 units for fine grain and 0.075 units for broader
                    // variation.
                    const float Scale = 0.022f, ScaleW = 0.075f;
                    for (int y = y0; y <= y1; y++)
                    {
                        float z0 = ov + y * cell, zW = z0 / ScaleW;
                        z0 /= Scale;
                        for (int x = x0; x <= x1; x++)
                        {
                            int i = Fx(x, y);
                            float f = F[i];
                            // Too thin to matter.
                            if (f < 0.03f) continue;
                            // Already fully covered.
                            if (f > 2.2f) continue;
                            float a = (ou + x * cell) / Scale, b = (ou + x * cell) / ScaleW;
                            // Each octave minus 0.5 lies in [-0.5, 0.5), so with weights of 0.6
                            // and 0.4, n also stays within [-0.5, 0.5).
                            float n = (VNoise(a, z0) - 0.5f) * 0.6f + (VNoise(b + 31.7f, zW + 11.3f) - 0.5f) * 0.4f;
                            // Thin cells are modulated less: at f ≥ 0.4, mod lies within 1 ± 0.19,
                            // and at f = 0.2 within 1 ± 0.095.
                            float mod = 1f + n * 0.38f * Math.Min(1f, f * 2.5f);
                            // Every channel is scaled by the same factor as F, so the averaged
                            // colour R/F is unchanged and only coverage varies.
                            F[i] = f * mod; R[i] *= mod; G[i] *= mod; B[i] *= mod; A[i] *= mod; Age[i] *= mod;
                        }
                    }
                }
            }

            private struct QSet
            {
                /// <summary>
                /// Settings for one quality tier: texture, simulation and grid sizes, filtering,
                /// smoothing and rebuild pacing.
                /// </summary>
                public int tex, sim, grid; public bool point, mips; public int aniso;
                public bool smooth; public float minInterval;
                public float budgetMs;          // rasterize time allotted to a single frame's pass
                public int maxTiles;            // concurrent tiles carrying blood, across all cells
                public int liteTex;             // field / mesh resolution for tiles past maxTiles
                public int maxAll;              // hard ceiling across every tier
            }
    }

    /// <summary>
    /// Sun, shadow and ambient light factors for the blood treatment.
    /// </summary>
    internal static class BloodLight
    {
        private static Light sun;
        private static bool haveSun;
        /// <summary>
        /// Starting at -10 makes the first Refresh search at once.
        /// </summary>
        static float nextFind = -10f;

        /// <summary>
        /// Kept between refreshes when no sun is found, so the last known direction stays in use.
        /// </summary>
        static Vector3 toSun = new Vector3(0.4369f, 0.8531f, 0.3953f).normalized;    // fallback only
        static float sunLum = 1f, ambLum = 0.45f;

        // Recent shadow tests, reused for nearby points for a short while.
        struct Entry { public Vector3 p; public float t; public float v; }
        /// <summary>
        /// A ring of 24 shadow results; cursor overwrites the oldest entry.
        /// </summary>
        static readonly Entry[] cache = new Entry[24];
        static int cursor;

        /// <summary>
        /// Reused buffers for sampling the ambient probe straight up.
        /// </summary>
        static readonly Vector3[] dirs = new Vector3[] { Vector3.up };
        static readonly Color[] outs = new Color[1];

        /// <summary>
        /// On when no config entry exists or it is set true.
        /// </summary>
        public static bool Enabled =>
            Cfg.BloodLighting == null || Cfg.BloodLighting.Value;

        public static bool HasSun { get { Refresh(); return haveSun; } }
        public static Vector3 ToSun { get { Refresh(); return toSun; } }
        public static Light Sun { get { Refresh(); return sun; } }
        /// <summary>
        /// Stamping every cache entry at -100 makes each one fail the age check in Air.
        /// </summary>
        public static void Reset()
        {
            sun = null; haveSun = false; nextFind = -10f;
            for (int i = 0; i < cache.Length; i++) cache[i].t = -100f;
        }

        /// <summary>
        /// Rec. 709 luma weights.
        /// </summary>
        static float Lum(Color c) { return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b; }

        static void Refresh()
        {
            float now = Time.unscaledTime;
            // Runs at most once every two unscaled seconds.
            if (now < nextFind) return;
            nextFind = now + 2f;

            // Prefers RenderSettings.sun when it is an active directional light; otherwise takes
            // the brightest active directional light.
            Light best = RenderSettings.sun;
            if (best == null || !best.isActiveAndEnabled || best.type != LightType.Directional)
            {
                best = null;
                foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    if (l == null || l.type != LightType.Directional || !l.isActiveAndEnabled) continue;
                    if (best == null || l.intensity > best.intensity) best = l;
                }
            }
            sun = best;
            // Intensity of 0.05 or less counts as no sun; sunLum is held at 0.05 or above.
            haveSun = best != null && best.intensity > 0.05f;
            if (haveSun) { toSun = -best.transform.forward; sunLum = Mathf.Max(0.05f, best.intensity * Lum(best.color)); }

            float amb = 0.4f;
            // Ambient is taken by mode: trilight weighs the equator colour 0.6 and the sky colour
            // 0.4, flat uses the single colour, and anything else evaluates the probe upward. If
            // one of these throws, the 0.4 default stays.
            try
            {
                switch (RenderSettings.ambientMode)
                {
                    case UnityEngine.Rendering.AmbientMode.Trilight:
                        amb = Lum(RenderSettings.ambientEquatorColor) * 0.6f
                            + Lum(RenderSettings.ambientSkyColor) * 0.4f;
                        break;
                    case UnityEngine.Rendering.AmbientMode.Flat:
                        amb = Lum(RenderSettings.ambientLight);
                        break;
                    default:
                        RenderSettings.ambientProbe.Evaluate(dirs, outs);
                        amb = Lum(outs[0]);
                        break;
                }
            }
            catch { }
            // With amb 0.4 and an ambient intensity of 1, the result is 0.4. Intensity is counted
            // as at least 0.2, and the result is clamped to 0.05..2.
            ambLum = Mathf.Clamp(amb * Mathf.Max(0.2f, RenderSettings.ambientIntensity), 0.05f, 2f);
        }

        static bool Shadowed(Vector3 p)
        {
            // The ray starts 3 cm towards the sun, reaches 90 units, and ignores triggers.
            return Physics.Raycast(p + toSun * 0.03f, toSun, 90f, BloodFX.EnvMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Direct and ambient light on a decal's own surface. 1.0 when there is no sun to speak of.</summary>
        public static float Surface(Vector3 p, Vector3 n)
        {
            if (!Enabled) return 1f;
            Refresh();
            if (!haveSun) return 1f;

            // A degenerate normal is treated as pointing up.
            if (n.sqrMagnitude < 0.01f) n = Vector3.up;
            float nl = Mathf.Max(0f, Vector3.Dot(n.normalized, toSun));
            // The ray is cast only for faces turned to the sun, from 5 cm off the surface.
            if (nl > 0.001f && Shadowed(p + n * 0.05f)) nl = 0f;

            // The denominator is the noon surface value, so a surface at noon comes out at 1.0.
            float noon = ambLum + sunLum * Mathf.Max(0.3f, toSun.y);
            return Mathf.Clamp((ambLum + sunLum * nl) / noon, 0.3f, 1.1f);
        }

        /// <summary>Direct light through the air itself: 1 in the sun, lower inside a cast shadow.</summary>
        public static float Air(Vector3 p)
        {
            if (!Enabled) return 1f;
            Refresh();
            if (!haveSun) return 1f;

            float now = Time.time;
            for (int i = 0; i < cache.Length; i++)
            {
                var e = cache[i];
                // An entry is reused for 0.4 s within about 1.1 units (squared distance under
                // 1.2). A timestamp ahead of now is skipped.
                if (now - e.t >= 0.4f || now < e.t) continue;
                if ((e.p - p).sqrMagnitude < 1.2f) return e.v;
            }
            // With ambLum 0.4 and sunLum 1, a shadowed point gives 0.48/1.25 = 0.384, which lies
            // inside the 0.32..1 clamp.
            float v = Shadowed(p) ? Mathf.Clamp((ambLum + sunLum * 0.08f) / (ambLum + sunLum * 0.85f), 0.32f, 1f) : 1f;
            cache[cursor] = new Entry { p = p, t = now, v = v };
            cursor = (cursor + 1) % cache.Length;
            return v;
        }

        /// <summary>
        /// Scales RGB and leaves alpha alone.
        /// </summary>
        public static Color Tint(Color c, float f) { c.r *= f; c.g *= f; c.b *= f; return c; }

        /// <summary>
        /// Darken a blood renderer in place through its property block, on _TintColor or _Color.
        /// </summary>
        public static void Apply(Renderer r, float f, MaterialPropertyBlock mpb)
        {
            if (r == null || mpb == null) return;
            Material m = r.sharedMaterial;
            if (m == null) return;
            // Reads the current block first, so other properties already set on it survive.
            r.GetPropertyBlock(mpb);
            // _TintColor takes 0.5-based grey (f = 1 gives 0.5, 0.5, 0.5 with alpha 0.5), while
            // _Color takes f directly with alpha 1.
            if (m.HasProperty("_TintColor")) mpb.SetColor("_TintColor", new Color(0.5f * f, 0.5f * f, 0.5f * f, 0.5f));
            else if (m.HasProperty("_Color")) mpb.SetColor("_Color", new Color(f, f, f, 1f));
            r.SetPropertyBlock(mpb);
        }
    }
}
