using System;
using UnityEngine;

namespace CinematicOverhaul
{
    // Procedural textures, drawn in code from a seed: blood decals (white texels with an
    // alpha shape, so the vertex colour gives the blood tone), particle dots and flashes,
    // the wound and grime atlases and the flesh of stump caps. The same seed always gives
    // the same texture.
    internal static class Tex
    {
        // ---- noise ---------------------------------------------------------------

        static float Hash(int i, int j, int seed)
        {
            unchecked
            {
                int h = i * 374761393 + j * 668265263 + seed * 1442695041;
                h = (h ^ ((int)((uint)h >> 13))) * 1274126177;
                h ^= (int)((uint)h >> 16);
                return (uint)(h & 0xffff) / 65535f;
            }
        }

        // Value noise in 0..1. A period above 0 wraps the lattice so the noise tiles.
        static float Noise(float x, float y, int seed, int period = 0)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            int x1 = ix + 1, y1 = iy + 1;
            if (period > 0)
            {
                ix = ((ix % period) + period) % period; x1 = ((x1 % period) + period) % period;
                iy = ((iy % period) + period) % period; y1 = ((y1 % period) + period) % period;
            }
            float a = Hash(ix, iy, seed), b = Hash(x1, iy, seed);
            float c = Hash(ix, y1, seed), d = Hash(x1, y1, seed);
            return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
        }

        // Three octaves, each twice the frequency and half the weight of the one before.
        static float Fbm(float x, float y, int seed, int period = 0)
        {
            return (Noise(x, y, seed, period) * 4f + Noise(x * 2f, y * 2f, seed + 17, period * 2) * 2f
                    + Noise(x * 4f, y * 4f, seed + 31, period * 4)) / 7f;
        }

        // Noise around a circle, continuous where the angle wraps.
        static float RingNoise(float ang, float freq, int seed)
        {
            return Noise(Mathf.Cos(ang) * freq + 50f, Mathf.Sin(ang) * freq + 50f, seed);
        }

        static float Smooth(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        static float Rnd(System.Random r, float lo, float hi) { return lo + (float)r.NextDouble() * (hi - lo); }

        // ---- canvas ----------------------------------------------------------------

        // Float RGBA paint buffer. Shapes are placed in frame units (0..1 across the current
        // frame: the whole texture, or one atlas cell) and laid on with "over" blending.
        sealed class Canvas
        {
            public readonly int w, h;
            public readonly float[] r, g, b, a;
            int ox, oy, fw, fh;

            public Canvas(int w, int h)
            {
                this.w = w; this.h = h;
                r = new float[w * h]; g = new float[w * h]; b = new float[w * h]; a = new float[w * h];
                Frame(0, 0, w, h);
            }

            public void Frame(int x, int y, int fw, int fh) { ox = x; oy = y; this.fw = fw; this.fh = fh; }
            public void Cell(int cell, int grid) { int s = w / grid; Frame(cell % grid * s, cell / grid * s, s, s); }

            public void Over(int px, int py, Color c, float alpha)
            {
                if (alpha <= 0f || px < 0 || py < 0 || px >= w || py >= h) return;
                if (alpha > 1f) alpha = 1f;
                int i = py * w + px;
                float na = alpha + a[i] * (1f - alpha);
                if (na <= 0f) return;
                float k = alpha / na;
                r[i] += (c.r - r[i]) * k; g[i] += (c.g - g[i]) * k; b[i] += (c.b - b[i]) * k;
                a[i] = na;
            }

            // Calls f for every texel of the frame with frame coordinates of the texel centre.
            public void Each(Func<float, float, Color> f)
            {
                for (int y = 0; y < fh; y++)
                    for (int x = 0; x < fw; x++)
                    {
                        Color c = f((x + 0.5f) / fw, (y + 0.5f) / fh);
                        Over(ox + x, oy + y, c, c.a);
                    }
            }

            // Coverage for a shape given by a signed distance (negative inside) over a box.
            void Shape(float x0, float y0, float x1, float y1, Func<float, float, float> dist, float soft, Color c)
            {
                int px0 = Mathf.Max(0, Mathf.FloorToInt(x0 * fw)), px1 = Mathf.Min(fw - 1, Mathf.CeilToInt(x1 * fw));
                int py0 = Mathf.Max(0, Mathf.FloorToInt(y0 * fh)), py1 = Mathf.Min(fh - 1, Mathf.CeilToInt(y1 * fh));
                // At least about one texel of feathering, so small shapes stay smooth.
                float s = Mathf.Max(soft, 1.2f / fw);
                for (int y = py0; y <= py1; y++)
                    for (int x = px0; x <= px1; x++)
                    {
                        float d = dist((x + 0.5f) / fw, (y + 0.5f) / fh);
                        float cov = Mathf.Clamp01(0.5f - d / s);
                        if (cov > 0f) Over(ox + x, oy + y, c, cov * c.a);
                    }
            }

            public void Disc(float cx, float cy, float rad, Color c, float soft = 0f)
            {
                Shape(cx - rad - soft, cy - rad - soft, cx + rad + soft, cy + rad + soft,
                      (x, y) => Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - rad, soft, c);
            }

            public void Ellipse(float cx, float cy, float rx, float ry, Color c, float soft = 0f)
            {
                float m = Mathf.Min(rx, ry);
                Shape(cx - rx - soft, cy - ry - soft, cx + rx + soft, cy + ry + soft, (x, y) =>
                {
                    float dx = (x - cx) / rx, dy = (y - cy) / ry;
                    return (Mathf.Sqrt(dx * dx + dy * dy) - 1f) * m;
                }, soft, c);
            }

            // A disc whose edge is pushed in and out by noise around it.
            public void Blob(float cx, float cy, float rad, float rough, int seed, Color c, float soft = 0f)
            {
                float e = rad * (1f + rough) + soft;
                Shape(cx - e, cy - e, cx + e, cy + e, (x, y) =>
                {
                    float dx = x - cx, dy = y - cy;
                    float ang = Mathf.Atan2(dy, dx);
                    float edge = rad * (1f + rough * ((RingNoise(ang, 1.6f, seed) - 0.5f) * 1.4f + (RingNoise(ang, 4.5f, seed + 7) - 0.5f) * 0.6f));
                    return Mathf.Sqrt(dx * dx + dy * dy) - edge;
                }, soft, c);
            }

            // A segment with its radius running from r0 to r1 (a tapered stroke).
            public void Capsule(float x0, float y0, float r0, float x1, float y1, float r1, Color c, float soft = 0f)
            {
                float e = Mathf.Max(r0, r1) + soft;
                float dxs = x1 - x0, dys = y1 - y0;
                float len2 = Mathf.Max(1e-8f, dxs * dxs + dys * dys);
                Shape(Mathf.Min(x0, x1) - e, Mathf.Min(y0, y1) - e, Mathf.Max(x0, x1) + e, Mathf.Max(y0, y1) + e, (x, y) =>
                {
                    float t = Mathf.Clamp01(((x - x0) * dxs + (y - y0) * dys) / len2);
                    float px = x0 + dxs * t - x, py = y0 + dys * t - y;
                    return Mathf.Sqrt(px * px + py * py) - Mathf.Lerp(r0, r1, t);
                }, soft, c);
            }

            public Texture2D ToTexture(string name, bool clamp)
            {
                var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
                t.name = name;
                t.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Bilinear;
                var px = new Color32[w * h];
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(B(r[i]), B(g[i]), B(b[i]), B(a[i]));
                t.SetPixels32(px);
                t.Apply(true, false);
                return t;
            }

            static byte B(float v) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f); }
        }

        static readonly Color White = new Color(1f, 1f, 1f, 1f);

        static Color Grey(float v, float alpha = 1f) { return new Color(v, v, v, alpha); }

        // Blood decals are white with an alpha shape; a little noise in the grey gives the
        // wet surface some depth once the vertex colour tints it.
        static Texture2D Blood(Canvas c, string name, int seed)
        {
            for (int y = 0; y < c.h; y++)
                for (int x = 0; x < c.w; x++)
                {
                    int i = y * c.w + x;
                    float n = Noise(x * 0.12f, y * 0.12f, seed + 5);
                    // Thick middles (full coverage) darken a touch more than thin edges.
                    float v = Mathf.Lerp(1f, 0.82f, n * 0.6f + c.a[i] * 0.4f);
                    c.r[i] = c.g[i] = c.b[i] = v;
                }
            return c.ToTexture(name, true);
        }

        // ---- blood decals ----------------------------------------------------------

        // A round splat: a ragged blob with lobes and satellite drops, or with spikes
        // radiating out to droplets when radial.
        public static Texture2D Splat(int seed, bool radial)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(128, 128);
            float core = Rnd(rng, 0.2f, 0.26f);
            c.Blob(0.5f, 0.5f, core, 0.28f, seed, White, 0.012f);
            if (radial)
            {
                int spikes = rng.Next(9, 16);
                for (int i = 0; i < spikes; i++)
                {
                    float ang = (i + Rnd(rng, -0.35f, 0.35f)) / spikes * Mathf.PI * 2f;
                    float len = core + Rnd(rng, 0.06f, 0.2f);
                    float cx = Mathf.Cos(ang), cy = Mathf.Sin(ang);
                    c.Capsule(0.5f + cx * core * 0.6f, 0.5f + cy * core * 0.6f, Rnd(rng, 0.03f, 0.055f),
                              0.5f + cx * len, 0.5f + cy * len, 0.006f, White, 0.006f);
                    if (rng.NextDouble() < 0.7)
                    {
                        float d = Mathf.Min(0.46f, len + Rnd(rng, 0.02f, 0.06f));
                        c.Disc(0.5f + cx * d, 0.5f + cy * d, Rnd(rng, 0.008f, 0.022f), White, 0.004f);
                    }
                }
            }
            else
            {
                int lobes = rng.Next(3, 8);
                for (int i = 0; i < lobes; i++)
                {
                    float ang = Rnd(rng, 0f, Mathf.PI * 2f);
                    float d = core * Rnd(rng, 0.7f, 1.05f);
                    c.Blob(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, Rnd(rng, 0.05f, 0.1f), 0.3f, seed + i * 13, White, 0.01f);
                }
                int drops = rng.Next(6, 15);
                for (int i = 0; i < drops; i++)
                {
                    float ang = Rnd(rng, 0f, Mathf.PI * 2f);
                    float d = Rnd(rng, core + 0.06f, 0.45f);
                    c.Disc(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, Rnd(rng, 0.007f, 0.024f), White, 0.004f);
                }
            }
            return Blood(c, "CO_Splat" + seed, seed);
        }

        // A drop that hit while travelling: the body sits behind the middle and its tail and
        // trailing droplets point along +v, the direction of travel.
        public static Texture2D Directional(int seed)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(64, 128);
            float hx = 0.5f + Rnd(rng, -0.04f, 0.04f), hy = Rnd(rng, 0.26f, 0.34f);
            float rx = Rnd(rng, 0.2f, 0.28f), ry = Rnd(rng, 0.13f, 0.17f);
            c.Ellipse(hx, hy, rx, ry, White, 0.01f);
            c.Blob(hx, hy + 0.02f, rx * 0.8f, 0.3f, seed, White, 0.01f);
            float tip = Rnd(rng, 0.68f, 0.8f);
            c.Capsule(hx, hy, rx * 0.7f, hx + Rnd(rng, -0.05f, 0.05f), tip, 0.015f, White, 0.01f);
            int drops = rng.Next(2, 6);
            float y = tip;
            for (int i = 0; i < drops && y < 0.95f; i++)
            {
                y += Rnd(rng, 0.03f, 0.07f);
                c.Ellipse(hx + Rnd(rng, -0.12f, 0.12f), Mathf.Min(y, 0.95f), Rnd(rng, 0.02f, 0.05f), Rnd(rng, 0.012f, 0.025f), White, 0.006f);
            }
            // Short side spines off the body, swept forward.
            int spines = rng.Next(2, 6);
            for (int i = 0; i < spines; i++)
            {
                float side = rng.Next(2) == 0 ? -1f : 1f;
                float sy = hy + Rnd(rng, -0.05f, 0.08f);
                c.Capsule(hx + side * rx * 0.6f, sy, 0.03f, hx + side * Rnd(rng, rx * 1.05f, 0.46f), sy + Rnd(rng, 0.04f, 0.14f), 0.008f, White, 0.006f);
            }
            return Blood(c, "CO_Directional" + seed, seed);
        }

        // Scattered round drops, mostly small with one or two larger.
        public static Texture2D Dots(int seed)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(128, 128);
            int n = rng.Next(12, 26);
            for (int i = 0; i < n; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f);
                float d = Mathf.Sqrt((float)rng.NextDouble()) * 0.4f;
                float s = (float)rng.NextDouble();
                float rad = i < 2 ? Rnd(rng, 0.045f, 0.07f) : 0.008f + s * s * s * 0.04f;
                c.Blob(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, rad, 0.15f, seed + i, White, 0.006f);
            }
            return Blood(c, "CO_Dots" + seed, seed);
        }

        // A drop that fell straight down: a central pool with a crown of spines, each ending
        // in a droplet.
        public static Texture2D Crown(int seed)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(128, 128);
            float core = Rnd(rng, 0.14f, 0.18f);
            c.Blob(0.5f, 0.5f, core, 0.12f, seed, White, 0.01f);
            int spines = rng.Next(12, 20);
            for (int i = 0; i < spines; i++)
            {
                float ang = (i + Rnd(rng, -0.3f, 0.3f)) / spines * Mathf.PI * 2f;
                float len = Rnd(rng, core + 0.07f, 0.38f);
                float cx = Mathf.Cos(ang), cy = Mathf.Sin(ang);
                c.Capsule(0.5f + cx * core * 0.8f, 0.5f + cy * core * 0.8f, 0.025f, 0.5f + cx * len, 0.5f + cy * len, 0.008f, White, 0.005f);
                c.Disc(0.5f + cx * (len + 0.015f), 0.5f + cy * (len + 0.015f), Rnd(rng, 0.012f, 0.026f), White, 0.004f);
            }
            return Blood(c, "CO_Crown" + seed, seed);
        }

        // A run down a wall: the head at v = 0 (the quad's pivot), a wobbling trickle and a
        // bead at the far end.
        public static Texture2D DripRun(int seed)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(32, 128);
            c.Blob(0.5f, 0.07f, Rnd(rng, 0.3f, 0.4f) * 0.25f, 0.2f, seed, White, 0.01f);
            c.Ellipse(0.5f, 0.06f, Rnd(rng, 0.32f, 0.42f), 0.06f, White, 0.01f);
            float x = 0.5f, y = 0.06f, wid = Rnd(rng, 0.16f, 0.22f);
            float end = Rnd(rng, 0.8f, 0.9f);
            int segs = 8;
            for (int i = 0; i < segs; i++)
            {
                float ny = Mathf.Lerp(0.06f, end, (i + 1f) / segs);
                float nx = Mathf.Clamp(x + Rnd(rng, -0.06f, 0.06f), 0.3f, 0.7f);
                float nw = Mathf.Max(0.08f, wid * Rnd(rng, 0.8f, 1.05f));
                c.Capsule(x, y, wid, nx, ny, nw, White, 0.02f);
                x = nx; y = ny; wid = nw;
            }
            c.Ellipse(x, end + 0.03f, Mathf.Min(0.34f, wid * 1.7f), 0.045f, White, 0.015f);
            return Blood(c, "CO_DripRun" + seed, seed);
        }

        // A wiped smear along v: streaky across u, strong where the smear began and ragged
        // where it ran out.
        public static Texture2D Smear(int seed)
        {
            var c = new Canvas(128, 128);
            c.Each((u, v) =>
            {
                float across = Smooth(0f, 0.16f, u) * Smooth(1f, 0.84f, u);
                float start = Smooth(0.02f, 0.14f, v + (Noise(u * 6f, 0f, seed) - 0.5f) * 0.08f);
                float endAt = 0.72f + Noise(u * 9f, 3f, seed + 1) * 0.24f;
                float end = Smooth(endAt, endAt - 0.3f, v);
                float streak = Noise(u * 26f, v * 1.8f, seed + 2) * 0.6f + Noise(u * 60f, v * 3f, seed + 3) * 0.4f;
                float a = across * start * end * Mathf.Lerp(0.35f, 1f, streak) * Mathf.Lerp(1f, 0.6f, v);
                return Grey(1f, Mathf.Clamp01(a * 1.2f));
            });
            return Blood(c, "CO_Smear" + seed, seed);
        }

        // A pool: a large soft-edged blob, thicker (darker) towards the middle.
        public static Texture2D Pool(int seed)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(128, 128);
            c.Blob(0.5f, 0.5f, 0.36f, 0.18f, seed, White, 0.04f);
            int lobes = rng.Next(2, 5);
            for (int i = 0; i < lobes; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f);
                c.Blob(0.5f + Mathf.Cos(ang) * 0.22f, 0.5f + Mathf.Sin(ang) * 0.22f, Rnd(rng, 0.1f, 0.16f), 0.2f, seed + 9 + i, White, 0.04f);
            }
            Texture2D t = Blood(c, "CO_Pool" + seed, seed);
            return t;
        }

        // Cast-off spatter: an elongated drop with its tail along +v and a few satellites ahead.
        public static Texture2D Spatter(int seed)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(64, 128);
            float hx = 0.5f, hy = Rnd(rng, 0.3f, 0.4f);
            float rx = Rnd(rng, 0.14f, 0.2f), ry = Rnd(rng, 0.1f, 0.14f);
            c.Ellipse(hx, hy, rx, ry, White, 0.008f);
            float tip = hy + Rnd(rng, 0.22f, 0.36f);
            c.Capsule(hx, hy, rx * 0.75f, hx + Rnd(rng, -0.04f, 0.04f), tip, 0.01f, White, 0.008f);
            int sats = rng.Next(1, 5);
            for (int i = 0; i < sats; i++)
                c.Disc(hx + Rnd(rng, -0.14f, 0.14f), Mathf.Min(0.96f, tip + Rnd(rng, 0.03f, 0.2f)), Rnd(rng, 0.015f, 0.04f), White, 0.005f);
            return Blood(c, "CO_Spatter" + seed, seed);
        }

        // A fine mist of droplets fanning out from v = 0 (the quad's pivot), thinning and
        // shrinking with distance.
        public static Texture2D Spray(int seed)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(64, 128);
            int n = rng.Next(45, 80);
            for (int i = 0; i < n; i++)
            {
                float v = Mathf.Pow((float)rng.NextDouble(), 0.8f) * 0.9f + 0.04f;
                float spread = 0.12f + v * 0.34f;
                float u = 0.5f + ((float)rng.NextDouble() - 0.5f) * 2f * spread;
                float rad = Mathf.Lerp(0.04f, 0.012f, v) * Rnd(rng, 0.5f, 1.2f);
                c.Capsule(u, v, rad, u + (u - 0.5f) * 0.06f, v + rad * 1.6f, rad * 0.7f, White, 0.008f);
            }
            return Blood(c, "CO_Spray" + seed, seed);
        }

        // A bloody palm with four fingers and a thumb, fingers toward +v. The print is patchy
        // where the skin's ridges and gaps missed. left mirrors it.
        public static Texture2D Handprint(int seed, bool left)
        {
            var rng = new System.Random(seed);
            var c = new Canvas(128, 128);
            float m = left ? -1f : 1f;
            Func<float, float> X = x => 0.5f + (x - 0.5f) * m;
            c.Capsule(X(0.48f), 0.26f, 0.15f, X(0.5f), 0.44f, 0.17f, White, 0.02f);
            float[] fx = { 0.35f, 0.45f, 0.55f, 0.64f };
            float[] fl = { 0.26f, 0.33f, 0.31f, 0.24f };
            for (int i = 0; i < 4; i++)
            {
                float len = fl[i] * Rnd(rng, 0.92f, 1.05f);
                float tilt = (fx[i] - 0.5f) * 0.35f;
                c.Capsule(X(fx[i]), 0.55f, 0.043f, X(fx[i] + tilt), 0.55f + len, 0.036f, White, 0.012f);
            }
            c.Capsule(X(0.66f), 0.32f, 0.055f, X(0.84f), 0.52f, 0.04f, White, 0.012f);
            for (int i = 0; i < c.a.Length; i++)
            {
                int x = i % c.w, y = i / c.w;
                float ridge = 0.5f + 0.5f * Mathf.Sin((x * 1.3f + y * 0.5f) + Noise(x * 0.1f, y * 0.1f, seed) * 6f);
                float patch = Noise(x * 0.07f, y * 0.07f, seed + 3);
                c.a[i] *= Mathf.Clamp01(0.35f + patch * 0.8f) * Mathf.Lerp(0.85f, 1f, ridge);
            }
            return Blood(c, "CO_Hand" + seed + (left ? "L" : "R"), seed);
        }

        // ---- particles and flashes ---------------------------------------------------

        // A white dot whose alpha falls from the middle to the rim as (1 - r)^falloff:
        // higher falloff gives a tighter core.
        public static Texture2D SoftDot(int size, float falloff)
        {
            var c = new Canvas(size, size);
            c.Each((u, v) =>
            {
                float dx = u * 2f - 1f, dy = v * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                return Grey(1f, Mathf.Pow(Mathf.Clamp01(1f - r), Mathf.Max(0.05f, falloff)));
            });
            return c.ToTexture("CO_SoftDot" + size, true);
        }

        // The smear ribbon's strip: streaks along u (the ribbon's length), soft edges across v.
        public static Texture2D SmearStrip(int seed)
        {
            var c = new Canvas(128, 32);
            c.Each((u, v) =>
            {
                float edge = Smooth(0f, 0.25f, v) * Smooth(1f, 0.75f, v);
                float streak = Noise(u * 3f, v * 14f, seed) * 0.65f + Noise(u * 9f, v * 30f, seed + 1) * 0.35f;
                return Grey(Mathf.Lerp(0.85f, 1f, streak), edge * Mathf.Lerp(0.3f, 1f, streak));
            });
            Texture2D t = c.ToTexture("CO_SmearStrip" + seed, false);
            return t;
        }

        // A cartoon dust puff: a few overlapping lumps with a cloudy fill.
        public static Texture2D Puff(int size)
        {
            var c = new Canvas(size, size);
            var rng = new System.Random(size * 7 + 3);
            c.Disc(0.5f, 0.5f, 0.3f, White, 0.08f);
            for (int i = 0; i < 6; i++)
            {
                float ang = i / 6f * Mathf.PI * 2f + Rnd(rng, -0.3f, 0.3f);
                c.Disc(0.5f + Mathf.Cos(ang) * 0.17f, 0.5f + Mathf.Sin(ang) * 0.17f, Rnd(rng, 0.15f, 0.22f), White, 0.1f);
            }
            for (int i = 0; i < c.a.Length; i++)
            {
                int x = i % c.w, y = i / c.w;
                float n = Fbm(x * 8f / c.w, y * 8f / c.h, 41);
                c.a[i] *= Mathf.Lerp(0.55f, 1f, n);
                float shade = Mathf.Lerp(0.82f, 1f, y / (float)c.h * 0.5f + n * 0.5f);
                c.r[i] = c.g[i] = c.b[i] = shade;
            }
            return c.ToTexture("CO_Puff" + size, true);
        }

        // A muzzle/impact flash: a hot core with four long and four short rays.
        public static Texture2D Star(int size)
        {
            var c = new Canvas(size, size);
            c.Each((u, v) =>
            {
                float dx = u * 2f - 1f, dy = v * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float core = Mathf.Pow(Mathf.Clamp01(1f - r * 1.6f), 2.2f);
                float ang = Mathf.Atan2(dy, dx);
                float fall = Mathf.Clamp01(1f - r);
                float longRays = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 2f)), 60f) * fall * fall;
                float shortRays = Mathf.Pow(Mathf.Abs(Mathf.Sin(ang * 2f)), 90f) * Mathf.Clamp01(1f - r * 1.7f);
                float a = Mathf.Clamp01(core + longRays + shortRays * 0.7f);
                return new Color(1f, Mathf.Lerp(0.85f, 1f, core), Mathf.Lerp(0.65f, 1f, core), a);
            });
            return c.ToTexture("CO_Star" + size, true);
        }

        // A thin shock ring near the rim, soft on both sides, faint inside.
        public static Texture2D RingTex(int size)
        {
            var c = new Canvas(size, size);
            c.Each((u, v) =>
            {
                float dx = u * 2f - 1f, dy = v * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float ring = Mathf.Exp(-Mathf.Pow((r - 0.8f) / 0.07f, 2f));
                float inner = Mathf.Clamp01(r / 0.8f) * 0.15f * (r < 0.8f ? 1f : 0f);
                return Grey(1f, Mathf.Clamp01(ring + inner));
            });
            return c.ToTexture("CO_Ring" + size, true);
        }

        // ---- flesh, wounds and grime -------------------------------------------------

        // Raw meat for stump caps and chunks: opaque, tiling, dark red muscle with fibres,
        // paler fat marbling and a few deep clots.
        public static Texture2D Flesh(int seed)
        {
            const int n = 128;
            const int period = 8;
            var c = new Canvas(n, n);
            Color muscle = new Color(0.55f, 0.09f, 0.08f), deep = new Color(0.26f, 0.03f, 0.03f);
            Color fat = new Color(0.86f, 0.7f, 0.58f), clot = new Color(0.15f, 0.01f, 0.02f);
            c.Each((u, v) =>
            {
                float x = u * period, y = v * period;
                float body = Fbm(x, y, seed, period);
                // Fibres run along u, bent by the noise.
                float fibre = 0.5f + 0.5f * Mathf.Sin(v * Mathf.PI * 2f * 24f + Fbm(x * 0.5f, y * 0.5f, seed + 3, period / 2) * 9f);
                Color col = Color.Lerp(deep, muscle, Mathf.Clamp01(body * 1.4f - 0.1f));
                col = Color.Lerp(col, col * 0.75f, fibre * 0.5f);
                float marble = Noise(x * 2f, y * 2f, seed + 11, period * 2);
                float fatK = Smooth(0.04f, 0.0f, Mathf.Abs(marble - 0.5f)) * Smooth(0.45f, 0.65f, body);
                col = Color.Lerp(col, fat, fatK * 0.85f);
                float clotK = Smooth(0.72f, 0.8f, Noise(x * 1.5f + 7f, y * 1.5f, seed + 19, period + period / 2));
                col = Color.Lerp(col, clot, clotK * 0.5f);
                col.a = 1f;
                return col;
            });
            return c.ToTexture("CO_Flesh" + seed, false);
        }

        // Bone for GameBones' meshes (v along the length, the break at v 0.95..1): ivory with
        // grain along the length, blood-stained towards the break and red marrow at the end.
        public static Texture2D Bone(int seed)
        {
            var c = new Canvas(64, 64);
            Color ivory = new Color(0.9f, 0.85f, 0.74f), marrow = new Color(0.45f, 0.1f, 0.08f), stain = new Color(0.5f, 0.08f, 0.07f);
            c.Each((u, v) =>
            {
                float grain = Noise(u * 24f, v * 3f, seed, 24);
                Color col = ivory * Mathf.Lerp(0.82f, 1.02f, grain);
                float blood = Smooth(0.7f, 0.93f, v + (Noise(u * 10f, v * 6f, seed + 1, 10) - 0.5f) * 0.2f);
                col = Color.Lerp(col, stain, blood * 0.6f);
                col = Color.Lerp(col, marrow, Smooth(0.93f, 0.96f, v));
                col.a = 1f;
                return col;
            });
            return c.ToTexture("CO_Bone" + seed, false);
        }

        static readonly Color BloodRed = new Color(0.52f, 0.03f, 0.04f), BloodDark = new Color(0.2f, 0.01f, 0.02f);
        static readonly Color Void = new Color(0.05f, 0.0f, 0.01f), Torn = new Color(0.68f, 0.16f, 0.14f);

        static Color A(Color c, float a) { c.a = a; return c; }

        // The body-wound atlas: 4x4 cells of 64 texels, cell 0 at the bottom left, read by
        // BodyWounds. 0 hole, 1 exit, 2 stab, 3 bruise, 4 gash, 5 run, 6 slash, 7 bruise2,
        // 8 round splash, 9 streak, 10 small, 11 trickle, 12-15 burns. Wounds and blood carry
        // their own colour; the bruises are white (BodyWounds tints them by age).
        public static Texture2D WoundAtlas(int seed)
        {
            var c = new Canvas(256, 256);
            var rng = new System.Random(seed);

            // 0 hole: a small dark entry hole in a ring of bruised, abraded skin.
            c.Cell(0, 4);
            c.Disc(0.5f, 0.5f, 0.3f, A(BloodRed, 0.45f), 0.12f);
            c.Blob(0.5f, 0.5f, 0.19f, 0.15f, seed, A(BloodRed, 1f), 0.03f);
            c.Blob(0.5f, 0.5f, 0.12f, 0.2f, seed + 1, A(BloodDark, 1f), 0.02f);
            c.Disc(0.5f, 0.5f, 0.065f, A(Void, 1f), 0.02f);

            // 1 exit: larger, torn outward into ragged flaps around a dark middle.
            c.Cell(1, 4);
            c.Blob(0.5f, 0.5f, 0.3f, 0.45f, seed + 2, A(BloodRed, 0.9f), 0.03f);
            for (int i = 0; i < 6; i++)
            {
                float ang = i / 6f * Mathf.PI * 2f + Rnd(rng, -0.4f, 0.4f);
                c.Capsule(0.5f, 0.5f, 0.09f, 0.5f + Mathf.Cos(ang) * 0.36f, 0.5f + Mathf.Sin(ang) * 0.36f, 0.02f, A(Torn, 0.95f), 0.02f);
            }
            c.Blob(0.5f, 0.5f, 0.17f, 0.4f, seed + 3, A(BloodDark, 1f), 0.02f);
            c.Blob(0.5f, 0.5f, 0.08f, 0.3f, seed + 4, A(Void, 1f), 0.02f);

            // 2 stab: a narrow slit along u with swollen red lips.
            c.Cell(2, 4);
            c.Ellipse(0.5f, 0.5f, 0.42f, 0.14f, A(BloodRed, 0.6f), 0.06f);
            c.Capsule(0.14f, 0.5f, 0.02f, 0.5f, 0.5f, 0.07f, A(Torn, 1f), 0.02f);
            c.Capsule(0.5f, 0.5f, 0.07f, 0.86f, 0.5f, 0.02f, A(Torn, 1f), 0.02f);
            c.Capsule(0.18f, 0.5f, 0.008f, 0.5f, 0.5f, 0.035f, A(Void, 1f), 0.015f);
            c.Capsule(0.5f, 0.5f, 0.035f, 0.82f, 0.5f, 0.008f, A(Void, 1f), 0.015f);

            // 3 and 7 bruises: soft white blotches with mottled density.
            for (int k = 0; k < 2; k++)
            {
                int s = seed + 30 + k * 10;
                c.Cell(k == 0 ? 3 : 7, 4);
                c.Each((u, v) =>
                {
                    float dx = u - 0.5f, dy = v - 0.5f;
                    float ang = Mathf.Atan2(dy, dx);
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / (0.34f + 0.1f * RingNoise(ang, 1.5f, s));
                    float mottle = Fbm(u * 5f, v * 5f, s);
                    return Grey(1f, Mathf.Clamp01(Smooth(1f, 0.2f, r) * Mathf.Lerp(0.5f, 1.1f, mottle)));
                });
            }

            // 4 gash: a long open cut along u, dark inside, tapering at both ends.
            c.Cell(4, 4);
            c.Ellipse(0.5f, 0.5f, 0.46f, 0.17f, A(BloodRed, 0.7f), 0.05f);
            c.Capsule(0.05f, 0.5f, 0.01f, 0.5f, 0.5f + Rnd(rng, -0.03f, 0.03f), 0.11f, A(Torn, 1f), 0.02f);
            c.Capsule(0.5f, 0.5f, 0.11f, 0.95f, 0.5f, 0.01f, A(Torn, 1f), 0.02f);
            c.Capsule(0.1f, 0.5f, 0.005f, 0.5f, 0.5f, 0.06f, A(BloodDark, 1f), 0.015f);
            c.Capsule(0.5f, 0.5f, 0.06f, 0.9f, 0.5f, 0.005f, A(BloodDark, 1f), 0.015f);
            c.Capsule(0.25f, 0.5f, 0.005f, 0.75f, 0.5f, 0.005f, A(Void, 1f), 0.02f);

            // 5 run: a trickle running along v, its width wobbling, a bead at the far end.
            c.Cell(5, 4);
            {
                float x = 0.5f, y = 0.02f, w = 0.2f;
                for (int i = 0; i < 6; i++)
                {
                    float ny = 0.02f + 0.15f * (i + 1), nx = Mathf.Clamp(x + Rnd(rng, -0.05f, 0.05f), 0.38f, 0.62f);
                    float nw = Mathf.Clamp(w * Rnd(rng, 0.85f, 1.1f), 0.14f, 0.24f);
                    c.Capsule(x, y, w, nx, ny, nw, A(BloodRed, 1f), 0.04f);
                    x = nx; y = ny; w = nw;
                }
                c.Ellipse(x, 0.9f, 0.3f, 0.08f, A(BloodRed, 1f), 0.03f);
                c.Capsule(x - 0.04f, 0.05f, 0.03f, x - 0.05f, 0.85f, 0.03f, A(new Color(0.75f, 0.2f, 0.2f), 0.35f), 0.03f);
            }

            // 6 slash: a cut along v across the full cell: dark core line with red lips.
            c.Cell(6, 4);
            c.Each((u, v) =>
            {
                float d = Mathf.Abs(u - 0.5f - (Noise(v * 6f, 0f, seed + 40) - 0.5f) * 0.08f);
                float lip = Smooth(0.3f, 0.12f, d);
                float core = Smooth(0.09f, 0.03f, d);
                Color col = Color.Lerp(BloodRed, Void, core);
                col = Color.Lerp(col, Torn, Smooth(0.05f, 0.12f, d) * Smooth(0.22f, 0.14f, d) * 0.6f);
                col.a = lip;
                return col;
            });

            // 8-11 blood on the skin.
            c.Cell(8, 4);
            c.Blob(0.5f, 0.5f, 0.26f, 0.35f, seed + 50, A(BloodRed, 1f), 0.02f);
            for (int i = 0; i < 8; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f), d = Rnd(rng, 0.3f, 0.44f);
                c.Disc(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, Rnd(rng, 0.015f, 0.04f), A(BloodRed, 1f), 0.01f);
            }
            c.Blob(0.5f, 0.5f, 0.14f, 0.3f, seed + 51, A(BloodDark, 0.35f), 0.05f);

            c.Cell(9, 4);
            c.Ellipse(0.3f, 0.5f, 0.2f, 0.16f, A(BloodRed, 1f), 0.02f);
            c.Capsule(0.3f, 0.5f, 0.13f, 0.85f, 0.5f + Rnd(rng, -0.05f, 0.05f), 0.02f, A(BloodRed, 1f), 0.02f);
            for (int i = 0; i < 4; i++)
                c.Disc(Rnd(rng, 0.7f, 0.95f), 0.5f + Rnd(rng, -0.2f, 0.2f), Rnd(rng, 0.015f, 0.035f), A(BloodRed, 1f), 0.01f);

            c.Cell(10, 4);
            for (int i = 0; i < 12; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f), d = Mathf.Sqrt((float)rng.NextDouble()) * 0.38f;
                c.Disc(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, Rnd(rng, 0.02f, i < 2 ? 0.09f : 0.05f), A(BloodRed, 1f), 0.01f);
            }

            c.Cell(11, 4);
            c.Disc(0.15f, 0.5f, 0.1f, A(BloodRed, 1f), 0.02f);
            c.Capsule(0.15f, 0.5f, 0.07f, 0.8f, 0.5f + Rnd(rng, -0.06f, 0.06f), 0.04f, A(BloodRed, 1f), 0.02f);
            c.Disc(0.83f, 0.5f, 0.07f, A(BloodRed, 1f), 0.02f);

            Burns(c, seed);
            return c.ToTexture("CO_WoundAtlas" + seed, true);
        }

        // The grime atlas shares the wound atlas layout: light grey mud and dust in 8, 9,
        // 10 and 11 (BodyWounds tints them), and the same burns in 12-15.
        public static Texture2D GrimeAtlas(int seed)
        {
            var c = new Canvas(256, 256);
            var rng = new System.Random(seed);
            Color mud = Grey(0.95f);

            c.Cell(8, 4);
            c.Blob(0.5f, 0.5f, 0.24f, 0.5f, seed, A(mud, 0.85f), 0.04f);
            for (int i = 0; i < 10; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f), d = Rnd(rng, 0.26f, 0.44f);
                c.Disc(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, Rnd(rng, 0.015f, 0.05f), A(mud, 0.8f), 0.015f);
            }

            c.Cell(9, 4);
            c.Ellipse(0.35f, 0.5f, 0.25f, 0.17f, A(mud, 0.8f), 0.05f);
            c.Capsule(0.35f, 0.5f, 0.14f, 0.9f, 0.5f, 0.03f, A(mud, 0.7f), 0.05f);

            c.Cell(10, 4);
            for (int i = 0; i < 16; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f), d = Mathf.Sqrt((float)rng.NextDouble()) * 0.4f;
                c.Blob(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, Rnd(rng, 0.02f, 0.06f), 0.3f, seed + i, A(mud, 0.85f), 0.01f);
            }

            c.Cell(11, 4);
            c.Each((u, v) =>
            {
                float dx = (u - 0.5f) / 0.45f, dy = (v - 0.5f) / 0.3f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float streak = Noise(u * 3f, v * 18f, seed + 5);
                return Grey(0.95f, Mathf.Clamp01(Smooth(1f, 0.4f, r) * Mathf.Lerp(0.3f, 0.9f, streak)));
            });

            // The grime pass darkens the texels' grey a little with fine noise so dirt has grain.
            for (int i = 0; i < c.a.Length; i++)
            {
                if (c.a[i] <= 0f || i / c.w >= c.h * 3 / 4) continue;
                float n = Noise((i % c.w) * 0.3f, (i / c.w) * 0.3f, seed + 77);
                c.r[i] *= 0.8f + 0.2f * n; c.g[i] *= 0.8f + 0.2f * n; c.b[i] *= 0.8f + 0.2f * n;
            }

            Burns(c, seed);
            return c.ToTexture("CO_GrimeAtlas" + seed, true);
        }

        // Cells 12-15, the atlas's last row (v 0.75..1): four scorch marks carrying their own
        // colour (BodyWounds draws them with a white tint). 12 round char, 13 a streaky
        // flame lick, 14 blistered with a raw rim, 15 a speckle of soot.
        static void Burns(Canvas c, int seed)
        {
            Color charC = new Color(0.07f, 0.05f, 0.04f), brown = new Color(0.3f, 0.16f, 0.09f);
            Color raw = new Color(0.62f, 0.2f, 0.16f), blister = new Color(0.85f, 0.62f, 0.52f);

            c.Cell(12, 4);
            c.Each((u, v) =>
            {
                float dx = u - 0.5f, dy = v - 0.5f;
                float ang = Mathf.Atan2(dy, dx);
                float r = Mathf.Sqrt(dx * dx + dy * dy) / (0.3f + 0.12f * RingNoise(ang, 2f, seed + 60));
                float sp = Noise(u * 14f, v * 14f, seed + 61);
                Color col = Color.Lerp(charC, brown, Smooth(0.4f, 1f, r) + sp * 0.2f);
                col.a = Smooth(1.25f, 0.7f, r) * Mathf.Lerp(0.75f, 1f, sp);
                return col;
            });

            c.Cell(13, 4);
            c.Each((u, v) =>
            {
                float dx = (u - 0.5f) / 0.42f, dy = (v - 0.45f) / 0.3f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float lick = Noise(u * 10f, v * 2.5f, seed + 62);
                Color col = Color.Lerp(charC, brown, Smooth(0.3f, 0.9f, r + lick * 0.3f));
                col.a = Smooth(1f, 0.55f, r - lick * 0.35f);
                return col;
            });

            c.Cell(14, 4);
            c.Each((u, v) =>
            {
                float dx = u - 0.5f, dy = v - 0.5f;
                float ang = Mathf.Atan2(dy, dx);
                float r = Mathf.Sqrt(dx * dx + dy * dy) / (0.34f + 0.08f * RingNoise(ang, 2.5f, seed + 63));
                Color col = Color.Lerp(brown * 0.6f, raw, Smooth(0.35f, 0.8f, r));
                float bl = Smooth(0.62f, 0.7f, Noise(u * 12f, v * 12f, seed + 64)) * Smooth(0.3f, 0.6f, r);
                col = Color.Lerp(col, blister, bl);
                col.a = Smooth(1.1f, 0.85f, r);
                return col;
            });

            c.Cell(15, 4);
            var rng = new System.Random(seed + 65);
            for (int i = 0; i < 22; i++)
            {
                float ang = Rnd(rng, 0f, Mathf.PI * 2f), d = Mathf.Sqrt((float)rng.NextDouble()) * 0.4f;
                c.Blob(0.5f + Mathf.Cos(ang) * d, 0.5f + Mathf.Sin(ang) * d, Rnd(rng, 0.015f, 0.07f), 0.35f, seed + 70 + i,
                       A(Color.Lerp(charC, brown, (float)rng.NextDouble() * 0.5f), Rnd(rng, 0.6f, 0.95f)), 0.015f);
            }
        }
    }
}
