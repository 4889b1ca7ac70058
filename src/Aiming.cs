using System;
using HarmonyLib;
using UnityEngine;

namespace CinematicOverhaul
{
    // Reads a ranged weapon's muzzle transform through a cached field accessor.
    internal static class AimRefs
    {
        static bool tried;
        static HarmonyLib.AccessTools.FieldRef<RangeWeapon, Transform> shootPos;

        /// <summary>
        /// Resolves the accessor once; after a failed lookup, every call returns null without
        /// retrying, and callers fall back to body facing.
        /// </summary>
        public static Transform ShootPosition(RangeWeapon w)
        {
            if (w == null) return null;
            if (!tried)
            {
                tried = true;
                try { shootPos = HarmonyLib.AccessTools.FieldRefAccess<RangeWeapon, Transform>("shootPosition"); }
                catch (Exception e) { shootPos = null; Plugin.Log.LogWarning("Aiming: couldn't read weapon muzzles, falling back to body facing (" + e.Message + ")"); }
            }
            if (shootPos == null) return null;
            // A null result means no muzzle could be read, whether from a missing field or a
            // throwing read.
            try { return shootPos(w); }
            catch { return null; }
        }
    }

    /// <summary>Procedural bandage wrap - a cloth cuff parented to the cut limb segment.
    /// The fitted variant is sized to the bone's own thickness at the cut; the fallback
    /// is a flat cylinder sized from the segment's collider.</summary>
    internal static class Bandage
    {
        static Material mat;
        static bool failed;

        /// <summary>
        /// The fitted wrap is tried first when enabled; if it returns false or throws, the
        /// collider-sized cylinder is built instead. Any failure in the fallback sets failed and
        /// disables wrapping for the rest of the session.
        /// </summary>
        public static void Wrap(Rigidbody rig, Vector3 point, float scale)
        {
            if (failed || rig == null) return;
            if (Cfg5.On && Cfg5.BetterBandages.Value)
            {
                try { if (WrapFitted(rig, point, scale)) return; }
                catch (Exception e) { Plugin.Log.LogWarning("Bandage (fitted): " + e.Message); }
            }
            try
            {
                if (EnsureMat() == null) return;
                var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go.name = "CO_Bandage";
                var col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.DestroyImmediate(col); // cosmetic only
                var r = go.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Pick the limb axis most aligned with the longest side of the collider's
                // bounds - the cuff's axis runs along the bone.
                var t = rig.transform;
                Vector3 long_ = t.up;
                var col2 = rig.GetComponent<Collider>();
                float radius = 0.09f * scale; // fallback thickness if we can't read the bone
                if (col2 != null)
                {
                    var sz = col2.bounds.size;
                    // Radius is 0.6 of the collider's thinnest side, clamped to 0.05 to 0.2 times
                    // scale; a 0.1 x 0.4 x 0.1 box at scale 1 gives 0.06.
                    radius = Mathf.Clamp(Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z)) * 0.6f, 0.05f * scale, 0.2f * scale);
                    // Ties between sides go to x, then z, then y.
                    long_ = (sz.x >= sz.y && sz.x >= sz.z) ? Vector3.right : ((sz.z >= sz.y && sz.z >= sz.x) ? Vector3.forward : Vector3.up);
                    var axes = new Vector3[] { t.right, t.up, t.forward };
                    float best = -1f;
                    var worldLong = long_;
                    // Bounds are world-aligned, so the transform axis closest to that world
                    // direction is picked to follow the bone's own orientation.
                    for (int a = 0; a < 3; a++)
                    {
                        float dot = Mathf.Abs(Vector3.Dot(axes[a], worldLong));
                        if (dot > best) { best = dot; long_ = axes[a]; }
                    }
                }

                // Place the cuff on the limb's axis through its centre of mass, at the cut's
                // height along that axis, so it circles the limb evenly.
                var com = rig.worldCenterOfMass;
                // Only the cut's offset along the axis is kept, which centres the cuff on the limb
                // instead of on the surface point.
                Vector3 onAxis = Vector3.Project(point - com, long_);
                go.transform.SetParent(t, true);
                go.transform.position = com + onAxis;
                go.transform.rotation = Quaternion.FromToRotation(Vector3.up, long_);

                // World-space cuff diameter = limb radius x 2.1; the height is a fixed thin strip.
                go.transform.localScale = Vector3.one;
                // With localScale at one, lossyScale equals the parent's world scale, so dividing
                // by it turns world sizes into local ones.
                var wSize = go.transform.lossyScale; // currently the parent's world scale
                // The primitive cylinder is two units tall, so a 0.045 y-scale gives a strip about
                // 0.09 times scale high.
                var targetSize = new Vector3(radius * 2.1f, 0.045f * scale, radius * 2.1f);
                go.transform.localScale = new Vector3(
                    targetSize.x / Mathf.Max(0.0001f, wSize.x),
                    targetSize.y / Mathf.Max(0.0001f, wSize.y),
                    targetSize.z / Mathf.Max(0.0001f, wSize.z));
            }
            catch (Exception e) { failed = true; Plugin.Log.LogWarning("Bandage: " + e.Message); }
        }

        static Material EnsureMat()
        {
            if (mat == null && !failed)
            {
                var sh = Shader.Find("Standard");
                // Each fallback shader is tried only when the previous one is missing or
                // unsupported on this platform.
                if (sh == null || !sh.isSupported) sh = Shader.Find("Legacy Shaders/Diffuse");
                if (sh == null || !sh.isSupported) sh = Shader.Find("Sprites/Default");
                // Setting failed here also stops Wrap from trying again.
                if (sh == null) { failed = true; return null; }
                mat = new Material(sh);
                mat.name = "CO_Bandage";
                mat.color = new Color(0.93f, 0.91f, 0.85f, 1f);
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.05f); // clean cloth, not butter
            }
            return mat;
        }

        /// <summary>Cuff fitted to the bone segment (<see cref="ShockXRay.Segment"/>), wound
        /// around the bone only - its radius is the segment's own radius, in the bone's local units.</summary>
        static bool WrapFitted(Rigidbody rig, Vector3 point, float scale)
        {
            // Returns false only when no material or bone segment is available, so the caller
            // falls back to the cylinder; true also covers skipping a duplicate cuff.
            if (EnsureMat() == null || !ShockXRay.Segment(rig, out var a, out var b, out var boneRadius)) return false;
            var t = rig.transform;
            var lp = t.InverseTransformPoint(point); // the cut, into the bone's local frame
            var dir = b - a;
            float blen = dir.magnitude;
            var ax = blen > 1e-5f ? dir / blen : Vector3.up;
            // The cut is clamped to between 12% and 88% of the bone length; on a 1.0 bone, a cut
            // at 0.95 sits at 0.88.
            float tAxis = blen > 1e-5f ? Mathf.Clamp(Vector3.Dot(lp - a, ax), blen * 0.12f, blen * 0.88f) : 0f;
            var onAxis = a + ax * tAxis; // the wound's own height on the bone, kept away from the ends
            // The largest absolute world scale converts world sizes into the bone's local units;
            // the 0.0001 floor avoids dividing by zero.
            float ls = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(t.lossyScale.x), Mathf.Max(Mathf.Abs(t.lossyScale.y), Mathf.Abs(t.lossyScale.z))));
            float tinyL = 0.045f * scale / ls; // a thin strip, in local units

            // never more than one cuff per spot and at most two per segment, so repeated
            // cuts don't pile up stacked strips
            int nearby = 0;
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (c.name != "CO_Bandage") continue;
                nearby++;
                // A cuff closer than 1.6 strip heights counts as the same spot, so nothing is
                // added.
                if ((c.localPosition - onAxis).magnitude < tinyL * 1.6f) return true;
            }
            if (nearby >= 2) return true;

            // bone radius (local units) + breathing room so the wrap clears the bone
            float rl = boneRadius * 1.1f
                     + 0.004f * scale / ls;

            // a cloth wrap: two slightly tilted bands around the bone at the cut
            var verts = new System.Collections.Generic.List<Vector3>(64);
            var tris = new System.Collections.Generic.List<int>(192);
            // The reference is switched to right when the axis is near vertical, because the cross
            // product with a near-parallel vector degenerates.
            var sideA = Vector3.Cross(ax, Mathf.Abs(ax.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var sideB = Quaternion.AngleAxis(9f, sideA) * ax;   // the two bands tilt in
            var sideC = Quaternion.AngleAxis(-7f, sideA) * ax;  // opposite directions
            ShockXRay.Tube(verts, tris, -sideB * tinyL * 0.55f, sideB * tinyL * 0.55f, rl, rl * 1.02f, 12);            // tight inner band
            ShockXRay.Tube(verts, tris, -sideC * tinyL * 0.5f + ax * tinyL * 0.35f, sideC * tinyL * 0.5f + ax * tinyL * 0.35f,
                           rl * 1.03f, rl * 1.04f, 12);                                                               // second band, wound across
            if (tris.Count >= 3)
            {
                // make the faces point away from the bone axis, or back-face culling hides them
                var v0 = verts[tris[0]];
                var e1 = verts[tris[1]] - v0;
                var e2 = verts[tris[2]] - v0;
                var fromAxis = v0 - ax * Vector3.Dot(v0, ax);
                // The winding of the first triangle decides for the whole mesh, so both tubes are
                // assumed to share one winding.
                if (Vector3.Dot(Vector3.Cross(e1, e2), fromAxis) < 0f)
                    for (int i = 0; i + 2 < tris.Count; i += 3)
                    {
                        int tmp = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = tmp;
                    }
            }

            var mesh = new Mesh { name = "CO_Bandage" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("CO_Bandage");
            go.transform.SetParent(t, false);
            go.transform.localPosition = onAxis;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one; // the mesh is already in the bone's local units
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return true;
        }
    }
}
