using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // The real-time deformation system. Stab, cut, blunt and torsion hits add a persistent
    // per-vertex displacement on top of the skinned body. Crushing flattens segments and their
    // colliders. Gunshots open holes in the head. Burning chars the meshes.
    public partial class OverhaulUnit
    {
        // ---------------------------------------------------------------- queued deformation
        // Damage is queued and applied later in DeformLate, a limited number of ops per frame.
        // A frame's hits then go up in a single Mesh.vertices upload instead of one per hit.
        private void Enqueue(DOp op)
        {
            // Caps the backlog at 48 ops; further hits are dropped, not merged, until DeformLate
            // drains the queue.
            if (dfQueue.Count >= 48) return;
            dfQueue.Add(op);
        }

        // The nearest intact child segment of a rig, or null.
        private Rigidbody ChildOf(Rigidbody r)
        {
            Rigidbody[] all = BodyRigs;
            if (all == null) return null;
            Rigidbody best = null;
            float bestD2 = float.MaxValue;
            foreach (Rigidbody f in all)
            {
                // Only intact rigs whose parent is r count; severed ones are skipped even when
                // ParentOf still names r.
                if (f == null || f == r || severed.Contains(f) || ParentOf(f) != r) continue;
                float d2 = (f.position - r.position).sqrMagnitude;
                if (d2 < bestD2) { bestD2 = d2; best = f; }
            }
            return best;
        }

        // Per-vertex influence of a rigidbody on a skinned mesh (0..1). Used so a body
        // wound only displaces / hides the part of the mesh driven by the hit segment.
        private static float RigWeight(DMesh m, BoneWeight w, Rigidbody r)
        {
            // Sums the weights of every one of the four bone slots that maps to r, so a vertex
            // skinned twice to the same rig still totals at most 1. Indices past boneRig are
            // ignored.
            float s = 0f;
            Rigidbody[] br = m.boneRig;
            if (w.boneIndex0 < br.Length && br[w.boneIndex0] == r) s += w.weight0;
            if (w.boneIndex1 < br.Length && br[w.boneIndex1] == r) s += w.weight1;
            if (w.boneIndex2 < br.Length && br[w.boneIndex2] == r) s += w.weight2;
            if (w.boneIndex3 < br.Length && br[w.boneIndex3] == r) s += w.weight3;
            return s;
        }

        // ---- crushing: the part of the body under load gives way, flattening against what
        //      presses on it. CrushPressure accumulates sustained contact acceleration,
        //      CrushImpact handles sharp blows with real momentum.
        internal void CrushPressure(Rigidbody rig, Vector3 point, Vector3 normal, float accel, float dt)
        {
            if (!CanDeform(rig) || !Cfg52.Crushing.Value) return;
            // The threshold falls as sensitivity rises and grows with unit scale. At sensitivity 1
            // and scale 1 it is 140; at sensitivity 2 it is 70. The clamp keeps a zero or negative
            // setting from dividing by zero or flipping the sign.
            float thr = 140f / Mathf.Clamp(Cfg52.CrushSensitivity.Value, 0.2f, 5f) * Mathf.Max(1f, Scale);
            if (accel <= thr) return;
            DRig d = DfRig(rig);
            // Excess acceleration over four thresholds gives the rate, capped at 1.2. With thr 140
            // and accel 420 that is 280 / 560 = 0.5 per second.
            float k = Mathf.Min(1.2f, (accel - thr) / (thr * 4f));
            d.crushPending += k * dt;
            // Centre and normal are kept in rig-local space so the crush lands where the limb is
            // when the pending amount is finally queued.
            d.crushCenterLocal = rig.transform.InverseTransformPoint(Vector3.Lerp(rig.worldCenterOfMass, point, 0.3f));
            d.crushNormalLocal = rig.transform.InverseTransformDirection(normal);
            // Pressure is banked until it reaches 0.04, so one queued crush stands for several
            // frames of contact instead of one op each frame.
            if (d.crushPending >= 0.04f)
            {
                float p = d.crushPending; d.crushPending = 0f;
                Rigidbody r = rig;
                QueueCrush(r, r.transform.TransformPoint(d.crushCenterLocal),
                    r.transform.TransformDirection(d.crushNormalLocal), p);
            }
        }

        internal void CrushImpact(Rigidbody rig, Vector3 point, Vector3 normal, float deltaV)
        {
            if (!CanDeform(rig) || !Cfg52.Crushing.Value) return;
            DRig d = DfRig(rig);
            // A dent within 0.3 s of the last one on this rig is ignored, so one collision
            // reported over several frames does not stack dents.
            if (Time.time - d.lastDent < 0.3f) return;
            // the blow's direction into the body: whichever sign of the normal points at the centre of mass
            Vector3 dir = Vector3.Dot(rig.worldCenterOfMass - point, normal) >= 0f ? normal : -normal;
            // Impacts under about 10.3 units of delta-v still give the 0.04 floor; at 22.3 and up
            // the depth stays at the 0.4 cap. Both scale with segment thickness and global
            // strength.
            float cav = d.thick * Mathf.Clamp((deltaV - 9f) * 0.03f, 0.04f, 0.4f) * DfStrength;
            QueueDent(rig, point, dir, d.thick * 1.1f, cav);
        }

        // What happens as a crushed segment reaches each new stage: crack and squish sounds,
        // a blood spray and ground splat, at stage 2 an open fracture on a limb, and at stage 3
        // a hole in a dead or dying head. The colliders are squashed every time.
        private void CrushConsequences(Rigidbody rig, DRig d, Vector3 center, Vector3 normal)
        {
            // Stages come from crushK at 0.2, 0.42 and 0.62. Effects fire only when a higher stage
            // is reached, so a segment plays each stage's sounds and gore once.
            int stage = d.crushK >= 0.62f ? 3 : d.crushK >= 0.42f ? 2 : d.crushK >= 0.2f ? 1 : 0;
            // With no new stage only the colliders are updated, since SquashColliders itself skips
            // changes under 0.08.
            if (stage <= d.crushStage) { SquashColliders(rig, d, normal); return; }
            d.crushStage = stage;
            Vector3 pos = rig.worldCenterOfMass;
            Sfx.Play(Sfx.Kind.Crack, pos, Mathf.Clamp(0.6f + 0.15f * stage, 0.6f, 1f), 0f);
            Sfx.Play(Sfx.Kind.Meat, pos, 0.7f, 0.03f);
            if (stage >= 2) Sfx.Play(Sfx.Kind.Squish, pos, 0.8f, 0.06f);
            BloodFX bf = BloodFXFor;
            if (bf != null && Cfg.BloodEnabled.Value)
            {
                // The spray goes out sideways in the crush plane, not back along the pressing
                // surface.
                Vector3 dirt = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, normal).normalized;
                bf.Squirt(pos + dirt * d.thick * 0.5f, dirt, Vector3.zero, 0.35f + 0.2f * stage);
                Vector3 gp, gn;
                if (BloodFX.GroundBelow(pos + Vector3.up * 0.3f, 1.5f, out gp, out gn))
                    bf.ImpactSplat(gp, gn, Vector3.down + dirt, Mathf.Clamp(d.thick * (1f + stage * 0.6f), 0.12f, 0.45f));
            }
            if (stage == 2 && IsLimb(rig) && !IsHeadPart(rig) && Cfg.CompoundFractures.Value && !Bloodless)
            {
                // squashed hard enough to compound the bone - pop an open fracture at the break
                try
                {
                    Rigidbody child = ChildOf(rig);
                    Vector3 longitudinal = child != null ? (child.position - rig.position).normalized : rig.transform.up;
                    Vector3 side = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, longitudinal);
                    side = Vector3.ProjectOnPlane(side, normal);
                    // If the random side is almost parallel to both axes, the cross product still
                    // gives a direction at right angles to the bone.
                    if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(longitudinal, normal);
                    side.Normalize();
                    GoreFX.BuildOpenFracture(rig.transform, pos + side * d.thick * 0.5f * (1f + 0.3f * d.crushK),
                        side, longitudinal, Scale, UnityEngine.Random.Range(0, 100000));
                }
                catch (Exception e) { V5Hooks.Report("crush fracture", e); }
            }
            // Only heads of dead or mortally hurt units split open, and only once at stage 3,
            // because crushStage never goes back down.
            if (stage == 3 && IsHeadPart(rig) && (data.Dead || Mortal) && Cfg52.SkullTrauma.Value)
            {
                // a fully crushed head breaks open
                Vector3 dirtN = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, normal).normalized;
                QueueHole(rig, pos + dirtN * d.thick * 0.35f, -dirtN, 0.45f);
            }
            SquashColliders(rig, d, normal);
        }

        // Real collider squash for crushed limbs: capsule and sphere radii, and the box axis
        // closest to the crush normal, shrink in proportion to the squash amount (d.crushK).
        private void SquashColliders(Rigidbody rig, DRig d, Vector3 normal)
        {
            // Re-squashing waits until crushK has grown at least 0.08 past the last applied value,
            // which limits collider changes.
            if (!Cfg52.ColliderSquash.Value || d.cols == null || d.cols.Length == 0 ||
                d.crushK - d.squashed < 0.08f) return;
            d.squashed = d.crushK;
            // Original sizes are captured once, on the first squash, so each later scale is
            // applied to the true original and never compounds.
            if (d.colOrig == null)
            {
                d.colOrig = new float[d.cols.Length];
                d.colOrigSize = new Vector3[d.cols.Length];
                for (int i = 0; i < d.cols.Length; i++)
                {
                    Collider c = d.cols[i];
                    if (c is CapsuleCollider cap) d.colOrig[i] = cap.radius;
                    else if (c is SphereCollider sp) d.colOrig[i] = sp.radius;
                    else if (c is BoxCollider bc) d.colOrigSize[i] = bc.size;
                }
            }
            // Size falls by half of crushK and never below 55%. crushK 0.62 gives 0.69.
            float scale = Mathf.Clamp(1f - d.crushK * 0.5f, 0.55f, 1f);
            for (int i = 0; i < d.cols.Length; i++)
            {
                Collider c = d.cols[i];
                if (c == null) continue;
                if (c is CapsuleCollider cap) cap.radius = d.colOrig[i] * scale;
                else if (c is SphereCollider sp) sp.radius = d.colOrig[i] * scale;
                else if (c is BoxCollider bc)
                {
                    // The box shrinks only along its local axis most aligned with the crush
                    // normal; a sign flip picks the same axis.
                    Vector3 n = c.transform.InverseTransformDirection(normal);
                    n = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                    Vector3 s = d.colOrigSize[i];
                    if (n.x >= n.y && n.x >= n.z) s.x *= scale;
                    else if (n.y >= n.z) s.y *= scale;
                    else s.z *= scale;
                    bc.size = s;
                }
            }
        }

        // Restores every squashed collider's original dimensions.
        private static void RestoreColliders(DRig d)
        {
            if (d.cols == null || d.colOrig == null) return;
            // Runs only after a squash captured the originals. The try skips colliders that fail
            // to set, so the rest are still restored.
            for (int i = 0; i < d.cols.Length; i++)
            {
                Collider c = d.cols[i];
                if (c == null) continue;
                try
                {
                    if (c is CapsuleCollider cap) cap.radius = d.colOrig[i];
                    else if (c is SphereCollider sp) sp.radius = d.colOrig[i];
                    else if (c is BoxCollider bc) bc.size = d.colOrigSize[i];
                }
                catch { }
            }
        }

        private void DeformLate()
        {
            if (dfQueue.Count == 0) return;
            // The budget counter resets only on a new frame, so a second call in the same frame
            // shares the first call's budget.
            if (Time.frameCount != dfFrame) { dfFrame = Time.frameCount; dfDoneThisFrame = 0; }
            // At least one op per frame always runs, even if the setting is 0 or its entry is
            // absent; 4 is the default.
            int budget = Mathf.Max(1, Cfg52.DeformsPerFrame != null ? Cfg52.DeformsPerFrame.Value : 4);
            bool any = false;
            while (dfQueue.Count > 0 && dfDoneThisFrame < budget)
            {
                DOp op = dfQueue[0]; dfQueue.RemoveAt(0); dfDoneThisFrame++;
                any |= ApplyOp(op);
            }
            // One upload covers all ops applied this frame, and only when one of them reached a
            // mesh.
            if (any) UploadDeform();
        }

        // Applies every queued op at once, without the per-frame budget.
        private void DeformFlushNow()
        {
            if (dfQueue.Count == 0) return;
            bool any = false;
            while (dfQueue.Count > 0) { DOp op = dfQueue[0]; dfQueue.RemoveAt(0); any |= ApplyOp(op); }
            if (any) UploadDeform();
        }

        // Apply one queued damage event to every cloned mesh. Coordinates are stored in the RIG's
        // local space and re-projected here, so a limb that moved between hit and frame-end lands
        // where it really is.
        private bool ApplyOp(DOp op)
        {
            // Ops for a rig severed after queuing are dropped. DfEnsure failing leaves no meshes
            // to deform.
            if (op.rig == null || severed.Contains(op.rig) || !DfEnsure()) return false;
            try
            {
                Transform t = op.rig.transform;
                Vector3 c = t.TransformPoint(op.c);
                Vector3 d = t.TransformDirection(op.d).normalized;
                Vector3 ax = t.TransformDirection(op.e); if (ax.sqrMagnitude > 1e-6f) ax.Normalize();
                // Kind 4 is a hole: OpenHole queues its own stab, so it returns before the
                // displacement field.
                if (op.kind == 4) { OpenHole(op.rig, c, d, op.r); return true; }
                // stabs and cuts also reach the struck rig's parent and children
                Rigidbody[] targets = OpTargets(op);
                for (int i = 0; i < dfMeshes.Count; i++) ApplyField(dfMeshes[i], op, targets, c, d, ax);
                MoveEyes(op, targets, c, d, ax);
                if (op.kind == 0 || op.kind == 1) BodyWounds.Sink(this, op.rig, c, d, op.kind == 0 ? op.r : op.w * 3f, op.depth);
                return true;
            }
            catch (Exception e) { V5Hooks.Report("deform apply", e); return false; }
        }

        // The rigs a deformation acts on: blunt and torsion ops only the struck rig; stabs and cuts
        // also its intact parent and its intact children.
        private Rigidbody[] OpTargets(DOp op)
        {
            if (op.kind == 2 || op.kind == 3) return new Rigidbody[] { op.rig };
            List<Rigidbody> l = new List<Rigidbody>(5) { op.rig };
            Rigidbody p = ParentOf(op.rig);
            if (p != null && !severed.Contains(p)) l.Add(p);
            Rigidbody[] all = BodyRigs;
            if (all != null)
                foreach (Rigidbody r in all)
                    if (r != null && r != op.rig && !severed.Contains(r) && ParentOf(r) == op.rig) l.Add(r);
            return l.ToArray();
        }

        // Displace every vertex the op reaches into the mesh's accumulator.
        private void ApplyField(DMesh m, DOp op, Rigidbody[] targets, Vector3 c, Vector3 d, Vector3 ax)
        {
            if (m.copy == null) return;
            dfIdx.Clear();
            // Only vertices indexed under the target rigs are tested, not the whole mesh.
            for (int i = 0; i < targets.Length; i++) if (targets[i] != null && m.byRig.TryGetValue(targets[i], out int[] ix)) dfIdx.AddRange(ix);
            if (dfIdx.Count == 0) return;
            bool skinned = m.smr != null;
            Matrix4x4 l2w = Matrix4x4.identity, w2l = Matrix4x4.identity;
            // Current skin matrices are rebuilt for each op so world positions match this frame's
            // pose. Missing bones get zero matrices and add nothing.
            if (skinned) for (int b = 0; b < m.bones.Length; b++) { Transform bt = m.bones[b]; if (bt != null) { m.m[b] = bt.localToWorldMatrix * m.bind[b]; m.mi[b] = m.m[b].inverse; } else { m.m[b] = Matrix4x4.zero; m.mi[b] = Matrix4x4.zero; } }
            else
            {
                if (m.tr == null) return;
                l2w = m.tr.localToWorldMatrix; w2l = m.tr.worldToLocalMatrix;
            }

            float R = op.r, R2 = R * R;
            bool anyMoved = false;
            for (int i = 0; i < dfIdx.Count; i++)
            {
                int v = dfIdx[i];
                // The field acts on the already-deformed position, so repeated hits build on
                // earlier damage.
                Vector3 vb = m.baseV[v] + m.acc[v];
                Vector3 vw; float infl = 1f;
                if (skinned)
                {
                    BoneWeight w = m.bw[v];
                    vw = Skin(m.m, w, vb);
                    // Blunt and torsion scale by how much the hit rig drives each vertex and skip
                    // the ones it barely moves. Stabs and cuts spill into parent and child rigs at
                    // full strength.
                    if (op.kind >= 2) { infl = RigWeight(m, w, op.rig); if (infl <= 0.01f) continue; }   // skip verts the hit rig doesn't drive
                }
                else vw = l2w.MultiplyPoint3x4(vb);

                Vector3 disp = Vector3.zero;
                switch (op.kind)
                {
                    case 0:   // stab
                    {
                        Vector3 rel = vw - c; float d2 = rel.sqrMagnitude;
                        if (d2 >= R2) continue;
                        // Squared falloff: 1 at the centre, 0 at radius r. Half the radius gives t
                        // 0.75 and f 0.56.
                        float t = 1f - d2 / R2; float f = t * t;
                        // Noise puts the depth between 0.7 and 1.3 of its value so wounds are not
                        // smooth bowls. Offsetting the noise by r varies the pattern between hits.
                        float jit = 0.7f + 0.6f * Noise3(vw * (9f / Mathf.Max(0.3f, Scale)) + new Vector3(op.r * 13f, 0f, 0f));
                        disp = d * (op.depth * f * jit);
                        break;
                    }
                    case 1:   // sword cut
                    {
                        Vector3 rel = vw - c; float along = Vector3.Dot(rel, ax);
                        float aT = Mathf.Abs(along) / Mathf.Max(0.001f, R); if (aT >= 1f) continue;
                        // The gash covers a band of 2.2 times the width around the cut line and
                        // tapers to 0 at either end of its length r.
                        float perp = (rel - ax * along).magnitude; float pT = perp / Mathf.Max(0.001f, op.w * 2.2f);
                        if (pT >= 1f) continue;
                        float f = 1f - pT * pT;
                        float tapered = 1f - aT * aT;
                        disp = d * (op.depth * f * f * tapered);   // with the edge
                        Vector3 across = Vector3.ProjectOnPlane(rel, ax); across = Vector3.ProjectOnPlane(across, d);
                        if (across.sqrMagnitude > 1e-8f) disp += across.normalized * (op.w * 0.35f * f * tapered);   // gash sideways
                        break;
                    }
                    case 2:   // blunt: flatten along the blow, bulge sideways
                    {
                        Vector3 rel = vw - c; float along = Vector3.Dot(rel, d);
                        Vector3 side = rel - d * along;
                        // Vertices are flattened toward the plane through c facing the blow, and a
                        // 0.16 share of the sideways offset bulges out. With depth 1 a vertex
                        // lands on the plane.
                        disp = (-d * along + side * 0.16f) * (op.depth * infl);
                        break;
                    }
                    case 3:   // torsion
                    {
                        float ex = Vector3.Dot(vw - c, ax);
                        // Falloff is one-sided along the axis: it reaches 0 at distance b forward
                        // and a backward. The 1.6 power makes the fade steeper near the ends.
                        float t = ex >= 0f ? 1f - ex / Mathf.Max(0.001f, op.b) : 1f + ex / Mathf.Max(0.001f, op.a);
                        if (t <= 0f) continue;
                        t = Mathf.Pow(Mathf.Clamp01(t), 1.6f);
                        disp = d * (op.depth * t * infl);
                        break;
                    }
                }

                if (disp.sqrMagnitude < 1e-12f) continue;
                // The world offset goes back to bind space through the weighted inverse bone
                // matrices, so it follows the limb as it moves.
                if (skinned) m.acc[v] += ToBind(m.mi, m.bw[v], disp);       // back to bind space
                else m.acc[v] += w2l.MultiplyVector(disp);
                anyMoved = true;
            }
            if (anyMoved) m.dirty = true;
        }

        private static Vector3 Skin(Matrix4x4[] m, BoneWeight w, Vector3 v)
        {
            Vector3 r = Vector3.zero;
            if (w.weight0 > 0f && w.boneIndex0 < m.Length) r += m[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0;
            if (w.weight1 > 0f && w.boneIndex1 < m.Length) r += m[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1;
            if (w.weight2 > 0f && w.boneIndex2 < m.Length) r += m[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2;
            if (w.weight3 > 0f && w.boneIndex3 < m.Length) r += m[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
            return r;
        }
        private static Vector3 ToBind(Matrix4x4[] mi, BoneWeight w, Vector3 v)
        {
            Vector3 r = Vector3.zero;
            if (w.weight0 > 0f && w.boneIndex0 < mi.Length) r += mi[w.boneIndex0].MultiplyVector(v) * w.weight0;
            if (w.weight1 > 0f && w.boneIndex1 < mi.Length) r += mi[w.boneIndex1].MultiplyVector(v) * w.weight1;
            if (w.weight2 > 0f && w.boneIndex2 < mi.Length) r += mi[w.boneIndex2].MultiplyVector(v) * w.weight2;
            if (w.weight3 > 0f && w.boneIndex3 < mi.Length) r += mi[w.boneIndex3].MultiplyVector(v) * w.weight3;
            return r;
        }

        // Eyeballs are separate objects the mesh displacement never reaches. When the head is
        // among the targets, move each one with the same field as the mesh vertices.
        private void MoveEyes(DOp op, Rigidbody[] targets, Vector3 c, Vector3 d, Vector3 ax)
        {
            // Eyes move only when the head is among the targets.
            if (dfEyes == null || dfEyes.Count == 0 || head == null || Array.IndexOf(targets, head) < 0) return;
            for (int e = 0; e < dfEyes.Count; e++)
            {
                Transform eye = dfEyes[e];
                if (eye == null) continue;
                Vector3 p = eye.position;
                Vector3 disp = Vector3.zero;
                switch (op.kind)
                {
                    case 0:   // stab
                    {
                        float d2 = (p - c).sqrMagnitude, R2 = op.r * op.r;
                        if (d2 >= R2) break;
                        float t = 1f - d2 / R2;
                        disp = d * (op.depth * t * t);
                        break;
                    }
                    case 1:   // sword cut
                    {
                        Vector3 rel = p - c;
                        float along = Vector3.Dot(rel, ax);
                        float perp = (rel - ax * along).magnitude;
                        // Simpler than the mesh cut field: linear falloff across the width and no
                        // taper along the cut.
                        if (Mathf.Abs(along) >= op.r || perp >= op.w * 2.2f) break;
                        float f = 1f - perp / (op.w * 2.2f);
                        disp = d * (op.depth * f * f);
                        break;
                    }
                    case 2:   // blunt: a direct head hit caves the eye in with it
                        // Blunt moves the eyes only when the head itself was hit, not when it is
                        // only a neighbour.
                        if (op.rig == head) { float along = Vector3.Dot(p - c, d); disp = -d * along * op.depth; }
                        break;
                }
                if (disp.sqrMagnitude > 1e-10f) eye.position += disp;
            }
        }

        // A bullet through the head: the skull is pushed in along the bullet path, triangles
        // inside the hole are cut from every mesh the rig drives, covered eyes are hidden, and
        // stump caps, bone chips, blood, an exit wound and sound follow.
        private void OpenHole(Rigidbody rig, Vector3 c, Vector3 d, float radius)
        {
            DRig rs = DfRig(rig);
            float r2 = radius * radius;
            // push the skull in around the hole, along the line from its centre to the hole
            Vector3 skullC = rig.worldCenterOfMass, twd = c - skullC;
            Vector3 drillDir = twd.sqrMagnitude > 1e-6f ? twd.normalized : -d;
            // The skull is pushed inward along the line from the hole to the centre of mass. When
            // the hole sits on that centre, the bullet direction is used instead.
            Enqueue(new DOp() { kind = 0, rig = rig, c = rig.transform.InverseTransformPoint(c),
                d = rig.transform.InverseTransformDirection(-drillDir),
                r = radius * 1.7f, depth = rs.thick * 0.16f * DfStrength });
            for (int i = 0; i < dfMeshes.Count; i++)
            {
                DMesh m = dfMeshes[i];
                if (m.copy == null || !m.byRig.ContainsKey(rig)) continue;
                bool skinned = m.smr != null;
                Matrix4x4 l2w = Matrix4x4.identity;
                if (skinned)
                {
                    for (int b = 0; b < m.bones.Length; b++)
                        m.m[b] = m.bones[b] != null ? m.bones[b].localToWorldMatrix * m.bind[b] : Matrix4x4.zero;
                }
                else { if (m.tr == null) continue; l2w = m.tr.localToWorldMatrix; }
                bool[] cut = new bool[m.baseV.Length];
                int n = 0;
                foreach (int v in m.byRig[rig])
                {
                    Vector3 p = m.baseV[v] + m.acc[v];
                    Vector3 vw = skinned ? Skin(m.m, m.bw[v], p) : l2w.MultiplyPoint3x4(p);
                    float jit = 0.75f + 0.5f * Noise3(vw * (14f / Mathf.Max(0.3f, Scale)));
                    // Noise makes the hole's radius range from 0.75 to 1.25 times nominal so the
                    // edge is ragged.
                    if ((vw - c).sqrMagnitude >= r2 * jit * jit) continue;
                    // Vertices driven less than half by this rig stay, so nearby parts like the
                    // neck are not cut.
                    if (skinned && RigWeight(m, m.bw[v], rig) < 0.5f) continue;   // vertices this rig barely drives stay
                    cut[v] = true; n++;
                }
                if (n == 0) continue;
                for (int s = 0; s < m.copy.subMeshCount; s++)
                {
                    List<int> tr = m.tris[s];
                    // Triangles are copied from the mesh on the first cut and then edited in
                    // place, so later holes add to earlier ones.
                    if (tr == null) tr = m.tris[s] = new List<int>(m.copy.GetTriangles(s));
                    int write = 0;
                    for (int t = 0; t + 2 < tr.Count; t += 3)
                    {
                        int a = tr[t], bb = tr[t + 1], cc = tr[t + 2];
                        int hits = (cut[a] ? 1 : 0) + (cut[bb] ? 1 : 0) + (cut[cc] ? 1 : 0);
                        // A triangle with one corner in the hole stays, which keeps the hole's
                        // edge from looking stepped.
                        if (hits >= 2) continue;   // a triangle with two or more corners in the hole goes
                        tr[write] = a; tr[write + 1] = bb; tr[write + 2] = cc; write += 3;
                    }
                    // Kept triangles are packed to the front and the list is trimmed; trisDirty is
                    // set only when something was cut.
                    if (write < tr.Count) { tr.RemoveRange(write, tr.Count - write); m.trisDirty = true; }
                }
                m.dirty = true;
            }
            // eyeballs the hole covers vanish with it
            if (dfEyes != null)
                for (int e = 0; e < dfEyes.Count; e++)
                {
                    Transform t = dfEyes[e];
                    // The eye check uses about 1.26 times the radius, so an eye near the edge goes
                    // too.
                    if (t != null && (t.position - c).sqrMagnitude < r2 * 1.6f) t.gameObject.SetActive(false);
                }
            // clear older wounds at the hole before building the opening
            BodyWounds.ClearNear(this, rig, c, radius * 1.3f);
            // two nested stump caps line the opening
            int stumpSeed = UnityEngine.Random.Range(0, 100000);
            try
            {
                GoreFX.BuildStump(rig.transform, c - drillDir * radius * 0.35f, drillDir, radius * 0.95f, false, stumpSeed);
                GoreFX.BuildStump(rig.transform, c - drillDir * radius * 0.7f, drillDir, radius * 0.7f, false, stumpSeed + 1);
            }
            catch (Exception e) { V5Hooks.Report("skull opening", e); }
            // bone chips fly from the hole, more with higher brutality
            float brut = Mathf.Clamp(Cfg.Brutality.Value, 0f, 3f);
            // Chunk count is three to seven random, times brutality with a floor of 0.5; at
            // brutality 2 that is 6 to 14.
            try { GoreFX.Chunks(c, (drillDir - d * 0.5f).normalized, Mathf.RoundToInt(UnityEngine.Random.Range(3f, 7f) * Mathf.Max(0.5f, brut)), Mathf.Clamp(radius * 0.45f, 0.025f, 0.12f), 4.5f); } catch { }
            // a heavier blood burst right at the wound
            BloodFX bf = BloodFXFor;
            if (bf != null && Cfg.BloodEnabled.Value) bf.GoreBurst(c, (drillDir - d * 0.4f).normalized, 1.1f);
            // and a split wound facing into the head
            if (Cfg.BloodEnabled.Value && !Bloodless)
            {
                BodyWounds.Add(this, rig, c, -drillDir, 1f, HitKind.Heavy, false, false, WoundStyle.Split);
            }
            Sfx.Play(Sfx.Kind.Crack, c, 1f, 0f);
            Sfx.Play(Sfx.Kind.Meat, c, 0.9f, 0.02f);
            Sfx.Play(Sfx.Kind.Squish, c, 0.8f, 0.05f);
            Diag.Severs++;
        }

        private void UploadDeform()
        {
            if (dfMeshes == null) return;
            for (int i = 0; i < dfMeshes.Count; i++)
            {
                DMesh m = dfMeshes[i];
                if (!m.dirty || m.copy == null) continue;
                m.dirty = false;
                try
                {
                    ComposeVertices(m);
                    // Vertices go up before triangles, so no triangle is set while vertex data is
                    // stale.
                    m.copy.vertices = m.work;
                    if (m.trisDirty)
                    {
                        m.trisDirty = false;
                        for (int s = 0; s < m.tris.Length; s++) if (m.tris[s] != null) m.copy.SetTriangles(m.tris[s], s);
                    }
                    m.copy.RecalculateNormals();
                }
                catch (Exception e) { m.copy = null; V5Hooks.Report("deform upload", e); }
            }
        }

        // Final vertex positions: base plus accumulated damage, and while burning a lumpy,
        // shrinking offset along each vertex's burn direction.
        private static void ComposeVertices(DMesh m)
        {
            Vector3[] w = m.work;
            if (m.burn > 1e-4f && m.burnDir != null)
            {
                // The burn offset is a lumpy push outward of up to about 2.2% of mesh size, minus
                // a 0.8% shrink. Both scale with the burn amount.
                float mult = m.size * 0.022f * m.burn, shrink = m.size * 0.008f * m.burn;
                for (int i = 0; i < w.Length; i++) w[i] = m.baseV[i] + m.acc[i] + m.burnDir[i] * (mult * (m.lump[i] - 0.55f) - shrink);
            }
            else
            {
                for (int i = 0; i < w.Length; i++) w[i] = m.baseV[i] + m.acc[i];
            }
        }

        // Sets the char amount on every deformable mesh and uploads at once.
        private void SetBurnDeform(float amount)
        {
            if (!DfEnsure()) return;
            // One seed is shared by every mesh's burn layer, so charring on neighbouring meshes
            // matches.
            float seed = UnityEngine.Random.value * 50f;
            for (int i = 0; i < dfMeshes.Count; i++)
            {
                DMesh m = dfMeshes[i];
                if (m.copy == null) continue;
                // Each mesh's burn layer is built once, the first time any burn is set.
                if (m.burnDir == null) BuildBurnLayer(m, seed);
                m.burn = amount; m.dirty = true;
            }
            UploadDeform();
        }
    }
}
