/*
 * Each public property builds its mesh on first read and caches it in a static field, building it
 * again if that mesh has been destroyed. Every builder samples a 2D centerline with one width per
 * point and passes both to Stroke. Stroke sweeps an elliptical ring around each point, joins
 * neighbouring rings into quads and closes both ends with fans. BuildStrain makes four such
 * strokes and merges them into one mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Procedural cartoon-eye strokes (pupil spiral, sleep arc, brow line, tear, strain) built once from simple lathed
    /// cross-sections.
    /// </summary>
    internal static class EyeShapes
    {
        private static Mesh spiral, arc, brow, tear, strain;
        public static Mesh Strain => strain != null ? strain : (strain = BuildStrain());
        public static Mesh Spiral => spiral != null ? spiral : (spiral = BuildSpiral());
        public static Mesh Arc => arc != null ? arc : (arc = BuildArc());
        public static Mesh Brow => brow != null ? brow : (brow = BuildBrow());
        public static Mesh Tear => tear != null ? tear : (tear = BuildTear());

        /// <summary>A small exertion "V" over the brow.</summary>
        private static Mesh BuildStrain()
        {
            // Two spokes sit above the center (62°, 92°) and two below (236°, 266°), each pair 30°
            // apart. Each runs from radius 0.3 outward by its reach, so the first one ends at
            // 0.72.
            float[] angles = { 62f, 92f, 236f, 266f };
            float[] reach = { 0.42f, 0.36f, 0.36f, 0.3f };
            CombineInstance[] parts = new CombineInstance[angles.Length];
            for (int i = 0; i < angles.Length; i++)
            {
                var outline = new List<Vector2>();
                var widths = new List<float>();
                float ao = angles[i] * Mathf.Deg2Rad;
                Vector2 o = new Vector2(Mathf.Cos(ao), Mathf.Sin(ao));
                Vector2 perp = new Vector2(-o.y, o.x);

                int ssegs = 6;
                for (int s = 0; s <= ssegs; s++)
                {
                    float st = s / (float)ssegs;
                    float r = Mathf.Lerp(0.3f, 0.3f + reach[i], st);
                    // A half-sine offset, zero at both ends and 0.05 at the middle, bows each
                    // spoke sideways.
                    outline.Add(o * r + perp * (0.05f * Mathf.Sin(st * Mathf.PI)));
                    widths.Add(Mathf.Lerp(0.09f, 0.03f, st));
                }
                parts[i] = new CombineInstance
                {
                    mesh = Stroke(outline, widths, 0.08f, "CO_EyeStrainPart"),
                    transform = Matrix4x4.identity
                };
            }
            Mesh m = new Mesh();
            m.name = "CO_EyeStrain";
            m.CombineMeshes(parts, true, true);
            m.RecalculateBounds();
            // The merged mesh holds its own copy of the data, so the four temporary meshes are no
            // longer needed.
            for (int i = 0; i < parts.Length; i++) UnityEngine.Object.Destroy(parts[i].mesh);
            return m;
        }

        /// <summary>Sweep a centerline + widths into a lathed triangle mesh.</summary>
        private static Mesh Stroke(List<Vector2> line, List<float> widths, float depth, string name)
        {
            // Needs at least two points, since the last point's tangent reads the point before it.
            // Ring vertices are indexed point * 8 + step, which the triangle loops below rely on.
            int n = line.Count;
            int ring = 8;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < n; i++)
            {
                Vector2 p = line[i];
                Vector2 tang = (i < n - 1) ? (line[i + 1] - line[i]) : (line[i] - line[i - 1]);
                if (tang.sqrMagnitude < 1e-8f) tang = Vector2.right;
                tang.Normalize();
                Vector2 perp = new Vector2(-tang.y, tang.x);
                float rad = widths[i] * 0.5f;
                for (int j = 0; j < ring; j++)
                {
                    float ang = (j / (float)ring) * Mathf.PI * 2f;
                    // Each ring is an ellipse: half-width rad across the tangent in the drawing
                    // plane, and half of depth along z.
                    Vector2 n2 = perp * (Mathf.Cos(ang) * rad);
                    float fz = Mathf.Sin(ang) * depth * 0.5f;
                    verts.Add(new Vector3(p.x + n2.x, p.y + n2.y, fz));
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                for (int j = 0; j < ring; j++)
                {
                    int a0 = i * ring + j;
                    int a1 = i * ring + (j + 1) % ring;
                    int b0 = a0 + ring;
                    int b1 = a1 + ring;
                    // Two triangles per quad between rings i and i + 1; the modulo wraps the last
                    // step back to the first.
                    tris.Add(a0); tris.Add(b1); tris.Add(b0);
                    tris.Add(a0); tris.Add(a1); tris.Add(b1);
                }
            }
            // Cap centers sit at z = 0, and the start fan is wound opposite to the end fan. For
            // the spiral's 121 points this gives 968 ring vertices, 2 cap vertices and 1920 side
            // triangles.
            int capA = verts.Count;
            verts.Add(new Vector3(line[0].x, line[0].y, 0f));
            int capB = verts.Count;
            verts.Add(new Vector3(line[n - 1].x, line[n - 1].y, 0f));
            for (int j = 0; j < ring; j++)
            {
                tris.Add(capA); tris.Add((j + 1) % ring); tris.Add(j);
                int t = (n - 1) * ring; tris.Add(capB); tris.Add(t + j); tris.Add(t + (j + 1) % ring);
            }
            var m = new Mesh { name = name };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // pupil — a small archimedean spiral, ~2.4 turns, thickening outward and tapering at the outer tip
        private static Mesh BuildSpiral()
        {
            var curve = new List<Vector2>();
            var widths = new List<float>();
            float a0 = 99f * Mathf.Deg2Rad;      // inner start
            float a1 = (99f + 855f) * Mathf.Deg2Rad;   // ~2.4 more turns
            int segs = 120;
            float rOuter = 0.80f, rInner = 0.08f;
            for (int i = 0; i <= segs; i++)
            {
                float f = i / (float)segs;
                float ang = Mathf.Lerp(a0, a1, f);
                // Angle is linear in f, so this fraction equals f and the radius grows evenly from
                // 0.08 to 0.8.
                float rr = Mathf.Lerp(rInner, rOuter, (ang - a0) / (a1 - a0));
                curve.Add(new Vector2(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr));
                // Width climbs from 0.09 to 0.17 by f = 0.4 (where f * 2.5 reaches 1) and holds
                // there. Over the last 7% it tapers by up to a quarter, ending at 0.1275 at the
                // tip.
                float w = Mathf.Lerp(0.09f, 0.17f, Mathf.Clamp01(f * 2.5f));
                if (f > 0.93f) w *= Mathf.Lerp(1f, 0.75f, (f - 0.93f) / 0.07f);
                widths.Add(w);
            }
            return Stroke(curve, widths, 0.12f, "CO_EyeSpiral");
        }

        // closed-eye lid arc, bowed upward
        private static Mesh BuildArc()
        {
            var curve = new List<Vector2>();
            var widths = new List<float>();
            int segs = 24;
            for (int i = 0; i <= segs; i++)
            {
                float u = i / (float)segs;
                // The angles are symmetric about 90°, so the arc is centered on x = 0. Its ends
                // sit near (±0.58, 0.03) and its top at y = 0.35.
                float ang = Mathf.Lerp(21.6f * Mathf.Deg2Rad, 158.4f * Mathf.Deg2Rad, u);
                curve.Add(new Vector2(Mathf.Cos(ang) * 0.62f, Mathf.Sin(ang) * 0.5f - 0.15f));
                widths.Add(0.2f);
            }
            return Stroke(curve, widths, 0.14f, "CO_EyeArc");
        }

        private static Mesh BuildBrow()
        {
            var curve = new List<Vector2>();
            var widths = new List<float>();
            int segs = 10;
            for (int i = 0; i <= segs; i++)
            {
                float u = i / (float)segs;
                float x = Mathf.Lerp(-0.5f, 0.5f, u);
                float y = 0.06f * Mathf.Sin(u * Mathf.PI);
                curve.Add(new Vector2(x, y));
                // Height and width follow the same half sine: 0.16 wide at the ends, and 0.22 wide
                // and 0.06 high at the middle.
                widths.Add(Mathf.Lerp(0.16f, 0.22f, Mathf.Sin(u * Mathf.PI)));
            }
            return Stroke(curve, widths, 0.16f, "CO_EyeBrow");
        }

        private static Mesh BuildTear()
        {
            var curve = new List<Vector2>();
            var widths = new List<float>();
            int segs = 14;
            for (int i = 0; i <= segs; i++)
            {
                float s = i / (float)segs;
                curve.Add(new Vector2(0f, Mathf.Lerp(0.5f, -0.5f, s)));
                // Width is about 0.03 at the top, near 0.49 a little past the middle, and about
                // 0.17 at the bottom. The 0.02 floor keeps each ring from collapsing.
                float bulge = Mathf.Sin(Mathf.Lerp(0.05f, 0.92f, s) * Mathf.PI) * Mathf.Lerp(0.3f, 1f, s);
                widths.Add(Mathf.Max(0.02f, bulge * 0.7f));
            }
            return Stroke(curve, widths, 0.45f, "CO_EyeTear");
        }
    }
}
