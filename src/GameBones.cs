using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Finds the long bones the game already has (femurs, humeri, tibias, ribs). Scans the game's loaded meshes for bone names; validates by shape.
    /// </summary>
    internal static class GameBones
    {
        static readonly List<Mesh> game = new List<Mesh>();
        static readonly List<Mesh> procedural = new List<Mesh>();
        static bool searched;
        static float retryAt;
        // word tokens. ANY short name token matching one of these makes it a bone
        static readonly string[] Words = { "bone", "bones", "femur", "humerus", "tibia", "fibula", "radius", "ulna", "rib", "ribs", "skeleton", "skelly", "skel" };
        // any token matching these disqualifies it (body parts, weapons, props, gore assets, smaller models of uncertain scale)
        static readonly string[] NotWords = { "skull", "head", "jaw", "pelvis", "hip", "spine", "hand", "foot", "finger", "toe", "fish",
            "dog", "throw", "club", "weapon", "sword", "staff", "bow", "shield", "rig", "armature", "ragdoll", "collider", "tribal", "necklace", "tunica", "tunic", "helmet", "helm", "spear", "hat", "cape", "armor", "armour", "belt", "crown", "mask", "decor", "prop", "pile", "throne",
            "gore", "co", "limb", "particle", "fx", "icon" };

        public static int GameCount => game.Count;

        /// <summary>
        /// Splits a name into lowercase words at non-alphanumerics, lower-to-upper case changes and
        /// letter/digit boundaries, so "LeftFemur02" gives "left", "femur", "02". Empty names give
        /// an empty array.
        /// </summary>
        static string[] Tokens(string name)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool letter = char.IsLetterOrDigit(c);
                if (!letter || (i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1])) || (i > 0 && char.IsDigit(c) != char.IsDigit(name[i - 1])))
                {
                    if (sb.Length > 0) { words.Add(sb.ToString().ToLowerInvariant()); sb.Length = 0; }
                }
                if (letter) sb.Append(c);
            }
            if (sb.Length > 0) words.Add(sb.ToString().ToLowerInvariant());
            return words.ToArray();
        }
        /// <summary>
        /// Whole-token match, unlike AnyOf, so "co" or "rib" never hits inside a longer word.
        /// </summary>
        static bool AnyToken(string[] tokens, string[] words)
        {
            for (int t = 0; t < tokens.Length; t++)
                for (int w = 0; w < words.Length; w++)
                    if (tokens[t] == words[w]) return true;
            return false;
        }
        public static void Search()
        {
            // Set before scanning so a throw partway through still stops repeated scans until
            // Reset or a later retry clears it.
            if (searched) return;
            searched = true;
            try
            {
                var all = Resources.FindObjectsOfTypeAll<Mesh>();
                var names = new List<string>();
                // FindObjectsOfTypeAll can hand back the same mesh more than once, so each mesh is
                // only considered once.
                var seen = new HashSet<Mesh>();
                foreach (var m in all)
                {
                    if (m == null || seen.Contains(m)) continue;
                    seen.Add(m);
                    string nm = m.name;
                    string[] toks = Tokens(nm);
                    string up = nm.ToUpperInvariant();
                    // Lower LOD copies would duplicate the main mesh, and meshes prefixed CO_ or
                    // Gore are excluded outright.
                    if (up.Contains("LOD1") || up.Contains("LOD2") || up.Contains("LOD3") || nm.StartsWith("CO_") || nm.StartsWith("Gore")) continue;
                    if (!AnyToken(toks, Words) || AnyToken(toks, NotWords)) continue;
                    Vector3 ext = m.bounds.extents;
                    float longest = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                    float shortest = Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z));
                    // Long-bone check: the longest extent must be at least 2.2 times the shortest,
                    // e.g. extents 0.3 by 0.1 give 3 and pass, 0.2 by 0.1 give 2 and are skipped.
                    // The 0.0001 floor keeps a flat mesh from dividing by zero.
                    if (longest <= 0.0001f || longest / Mathf.Max(0.0001f, shortest) < 2.2f) continue;
                    if (m.vertexCount < 12 || m.vertexCount > 6000) continue;
                    // Vertex data of a mesh that is not readable cannot be copied out, so it is
                    // skipped instead of broken.
                    Mesh part = m.isReadable ? Break(m) : null;
                    if (part != null) { game.Add(part); names.Add(m.name); }
                    // At most 12 game bones are kept.
                    if (game.Count >= 12) break;
                }
                if (game.Count > 0) Plugin.Log.LogInfo("Gore: using " + game.Count + " of the game's bone models (" + string.Join(", ", names.ToArray()) + ").");
                else
                {
                    // nothing loaded yet (pools populate when battles spawn units), keep sculpting and search again in a while
                    Plugin.Log.LogInfo("Gore: no readable bone models loaded from the game yet, using sculpted bones (spawn a skeleton unit once and they'll be picked up next battle).");
                    // An empty result reopens the search, but Get only runs it again once retryAt
                    // has passed, 60 real seconds later.
                    searched = false;
                    retryAt = Time.realtimeSinceStartup + 60f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gore: bone model search failed: " + e.Message); }
        }
        /// <summary>
        /// Substring match, so a short word also matches inside longer text.
        /// </summary>
        static bool AnyOf(string n, string[] words)
        {
            for (int i = 0; i < words.Length; i++) if (n.Contains(words[i])) return true;
            return false;
        }
        public static Mesh Get(System.Random rng)
        {
            // Only searches while the setting is on and the retry delay has passed, so a failed
            // search is not repeated every call.
            if (!searched && Cfg.GameBones.Value && Time.realtimeSinceStartup >= retryAt) Search();
            if (Cfg.GameBones.Value && game.Count > 0) return game[rng.Next(game.Count)];
            // The four sculpted fallbacks use fixed seeds, so they come out the same each time and
            // are built only once.
            if (procedural.Count == 0)
                for (int i = 0; i < 4; i++) procedural.Add(Sculpt(911 + i * 37));
            return procedural[rng.Next(procedural.Count)];
        }

        /// <summary>
        /// Breaks a long bone off at a ragged rim somewhere past its middle and closes the break with a double-sided cap.
        /// </summary>
        static Mesh Break(Mesh src)
        {
            Vector3[] verts = src.vertices;
            Vector2[] uvs = src.uv;
            if (verts == null || verts.Length == 0) return null;
            Bounds b = src.bounds;
            Vector3 ext = b.extents;
            // Takes the longest extent as the bone's axis, preferring x, then y, on ties.
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            float length = ext[axis] * 2f;
            int ou = (axis + 1) % 3, ov = (axis + 2) % 3;
            float ave = 0f;
            int aveN = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                // Averages the radial distance of vertices within 12% of the length from the
                // centre, so the shaft sets the scale rather than the knobbly ends.
                if (Mathf.Abs(verts[i][axis] - b.center[axis]) >= length * 0.12f) continue;
                float du = verts[i][ou] - b.center[ou], dv = verts[i][ov] - b.center[ov];
                ave += Mathf.Sqrt(du * du + dv * dv);
                aveN++;
            }
            float radius = aveN > 0 ? ave / aveN : Mathf.Min(ext[ou], ext[ov]) * 0.6f;
            // Keeps the radius at least 2% of the length so the division below never blows up on a
            // very thin ring.
            radius = Mathf.Max(radius, length * 0.02f);
            var nv = new Vector3[verts.Length];
            float minZ = b.min[axis];
            for (int i = 0; i < verts.Length; i++)
            {
                // Remaps to a space where z runs 0 to 1 along the bone and x, y are in shaft
                // radii, the space Limit and the cap work in.
                float z = (verts[i][axis] - minZ) / length;
                nv[i] = new Vector3((verts[i][ou] - b.center[ou]) / radius, (verts[i][ov] - b.center[ov]) / radius, z);
            }
            // snapped between a little past the middle and three quarters along, with a ragged rim around the break
            var rng = new System.Random(src.GetInstanceID());
            // Cut falls between 0.55 and 0.75 of the length.
            float cut = 0.55f + (float)rng.NextDouble() * 0.2f;
            float bend = 0.08f;
            int[] tris = src.triangles;
            var outV = new List<Vector3>(verts.Length);
            var outUV = new List<Vector2>(verts.Length);
            var outTris = new List<int>(tris.Length);
            var remap = new Dictionary<int, int>();
            float phase = (float)rng.NextDouble() * 10f;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], c = tris[t + 1], d = tris[t + 2];
                float la = Limit(nv[a], cut, bend, phase), lc = Limit(nv[c], cut, bend, phase), ld = Limit(nv[d], cut, bend, phase);
                bool da = nv[a].z > la, dc = nv[c].z > lc, dd = nv[d].z > ld;
                // Triangles wholly past the break are dropped; those straddling it get their far
                // corners pulled back onto the rim by Keep.
                if (da && dc && dd) continue;
                outTris.Add(Keep(a, nv, uvs, la, outV, outUV, remap));
                outTris.Add(Keep(c, nv, uvs, lc, outV, outUV, remap));
                outTris.Add(Keep(d, nv, uvs, ld, outV, outUV, remap));
            }
            // Fewer than three triangles left is treated as a failed break.
            if (outTris.Count < 9) return null;
            // the wound: a sunken hub in the middle joined to a ring of vertices that follows the ragged rim, seen from both sides
            int hubId = outV.Count;
            outV.Add(new Vector3(0f, 0f, cut - bend * 0.4f));
            outUV.Add(new Vector2(0.5f, 0.99f));
            int ring = 10;
            for (int i = 0; i < ring; i++)
            {
                float a = (float)i / ring * Mathf.PI * 2f;
                float rr = 0.55f;
                // Ring radius 0.55 sits inside the shaft (radius about 1 in this space), and the
                // ring follows the same ragged limit slightly sunk, so the cap meets the rim.
                outV.Add(new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, Limit(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f), cut, bend, phase) - bend * 0.2f));
                outUV.Add(new Vector2((float)i / ring, 0.97f));
            }
            for (int i = 0; i < ring; i++)
            {
                outTris.Add(hubId);
                outTris.Add(hubId + 1 + i);
                outTris.Add(hubId + 1 + (i + 1) % ring);
                outTris.Add(hubId);
                outTris.Add(hubId + 1 + (i + 1) % ring);
                outTris.Add(hubId + 1 + i);
            }
            // stretched back along the length to the usual mesh range
            float mid = cut + bend;
            for (int i = 0; i < outV.Count; i++)
            {
                Vector3 p = outV[i];
                // Maps z so 0 becomes -0.2 and cut+bend becomes 1.0, e.g. cut 0.6 gives mid 0.68
                // and z 0.68 becomes 1.0.
                p.z = p.z / mid * 1.2f - 0.2f;
                outV[i] = p;
                Vector2 q = outUV[i];
                // Pushes v up along the length so the break end samples the top of the texture
                // even for game UVs.
                outUV[i] = new Vector2(q.x, Mathf.Max(q.y * 0.6f, Mathf.Clamp01((p.z + 0.2f) / 1.2f) * 0.95f));
            }

            var m = new Mesh();
            m.name = "GoreGameBone";
            m.SetVertices(outV);
            m.SetUVs(0, outUV);
            m.SetTriangles(outTris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
        // The ragged-tip height at a point's angle: a few broad gouges and a bit of fine jag, in the normalised length space
        // (0 at one end of the bone, 1 at the other).
        static float Limit(Vector3 p, float cut, float jag, float phase)
        {
            // Depends only on the angle around the axis, so every point at one angle shares the
            // same rim height.
            float a = Mathf.Atan2(p.y, p.x);
            // Weights 0.6, 0.3 and 0.15 keep the rim within about ±1.05 times jag of the cut.
            return cut + (Mathf.Sin(a * 3f + phase) * 0.6f + Mathf.Sin(a * 7f + phase * 2.3f) * 0.3f + Mathf.Sin(a * 13f + phase * 0.7f) * 0.15f) * jag;
        }
        // carries a triangle's corner over, cutting any above the ragged limit back down to it so the rim follows the shape
        static int Keep(int i, Vector3[] n, Vector2[] uv, float lim, List<Vector3> outV, List<Vector2> outUV, Dictionary<int, int> remap)
        {
            Vector3 p = n[i];
            bool cut_ = p.z > lim;
            // Cut copies use a negative key, so an uncut vertex and its clamped copy never share
            // an index.
            int key = cut_ ? -1 - i : i;
            int id;
            if (remap.TryGetValue(key, out id)) return id;
            // Clamped corners move 8% inward, making the broken rim a little thinner than the
            // shaft.
            if (cut_) p = new Vector3(p.x * 0.92f, p.y * 0.92f, lim);
            id = outV.Count;
            outV.Add(p);
            // Falls back to a length-based v when the source has no UV for this vertex.
            outUV.Add(uv != null && i < uv.Length ? uv[i] : new Vector2(0.5f, Mathf.Clamp01(p.z)));
            remap[key] = id;
            return id;
        }

        /// <summary>A tapered stick with a knob at one end, a lumpy broken end at the other and a few wobbles. Not a bone shape, just bone sized, which beats cubes at a distance.</summary>
        static Mesh Sculpt(int seed)
        {
            var rng = new System.Random(seed);
            // Here "rings" counts vertices around each cross-section and "segs" counts the
            // sections along the length.
            int rings = 12, segs = 6;
            var v = new List<Vector3>();
            var u = new List<Vector2>();
            var t = new List<int>();
            float rough = ((float)rng.NextDouble() - 0.5f) * 0.25f;
            float stagger = (float)rng.NextDouble() * 10f;
            for (int s = 0; s <= segs; s++)
            {
                float f = s / (float)segs;
                float z = Mathf.Lerp(-0.2f, 0.82f, f);
                // a knob at the low end, a slight waist and a drift along it
                float baseR = 1f + 0.45f * Mathf.Clamp01(1f - f * 4f) - 0.12f * Mathf.Sin(f * Mathf.PI) + 0.05f * f;
                float shift = rough * f * f;
                for (int r = 0; r < rings; r++)
                {
                    float a = r / (float)rings * Mathf.PI * 2f;
                    float rr = baseR * (1f + 0.06f * Mathf.Sin(a * 3f + s) + 0.04f * (float)(rng.NextDouble() - 0.5));
                    float vv = z;
                    // Only the last section is made uneven.
                    if (s == segs) // the broken end is lumpy, not a flat disc
                        vv = 0.82f + 0.12f * Mathf.Sin(a * 3f + stagger) + 0.08f * Mathf.Sin(a * 7f + stagger * 2f) + 0.06f * (float)rng.NextDouble();
                    v.Add(new Vector3(Mathf.Cos(a) * rr + shift, Mathf.Sin(a) * rr, vv));
                    // along the bone, so the horizontal edges are grain and the vertical edges are the cross break
                    u.Add(new Vector2(r / (float)rings, Mathf.Lerp(0.05f, 0.9f, f)));
                }
            }
            for (int s = 0; s < segs; s++)
                for (int r = 0; r < rings; r++)
                {
                    int a = s * rings + r, b = s * rings + (r + 1) % rings;
                    int c = a + rings, d = b + rings;
                    t.Add(a); t.Add(d); t.Add(c);
                    t.Add(a); t.Add(b); t.Add(d);
                }
            // Triangles from here on are the cavity and end caps, which get doubled below.
            int endTris = t.Count;
            // marrow cavity on the broken end: a ring of vertices pulled in and sunk back, joined to the end rim, so
            // you look into a hollow instead of a flat end
            int loA = segs * rings, hiA = v.Count;
            for (int r = 0; r < rings; r++)
            {
                Vector3 p = v[loA + r];
                v.Add(new Vector3(p.x * 0.62f, p.y * 0.62f, p.z - 0.05f));
                u.Add(new Vector2(r / (float)rings, 0.96f));
            }
            for (int r = 0; r < rings; r++)
            {
                int o = loA + r, o2 = loA + (r + 1) % rings, ii = hiA + r, ii2 = hiA + (r + 1) % rings;
                t.Add(o); t.Add(ii2); t.Add(ii);
                t.Add(o); t.Add(o2); t.Add(ii2);
            }
            int capC = v.Count;
            // The cavity floor centre is offset by rough, matching how far the broken end drifts.
            v.Add(new Vector3(rough, 0f, 0.7f));
            u.Add(new Vector2(0.5f, 1f));
            for (int r = 0; r < rings; r++) { t.Add(hiA + r); t.Add(hiA + (r + 1) % rings); t.Add(capC); }
            int tipC = v.Count;
            v.Add(new Vector3(0f, 0f, -0.3f));
            u.Add(new Vector2(0.5f, 0f));
            for (int r = 0; r < rings; r++) { t.Add(tipC); t.Add((r + 1) % rings); t.Add(r); }
            {
                int n = t.Count;
                for (int i = endTris; i + 2 < n; i += 3) { t.Add(t[i]); t.Add(t[i + 2]); t.Add(t[i + 1]); }
            }

            var m = new Mesh();
            m.name = "GoreSculptedBone";
            m.SetVertices(v);
            m.SetUVs(0, u);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Allows a fresh search when no game bones were found.</summary>
        public static void Reset()
        {
            // Once game bones are found the search never runs again.
            if (game.Count == 0) searched = false;
        }
    }

}
