/*
 * Gives each unit's body visible damage by swapping its readable meshes for per-unit dynamic
 * copies and turning hit reports into queued deformation operations (dents, clefts, crushes, holes
 * and bends). DfEnsure attempts setup at most once per unit and registers successful units in a
 * shared static owner list, which MakeRoomForDeform keeps under a configured cap. DeformFromHit
 * picks operations by hit kind and scales them by the hit part's thickness from DfRig. The Queue
 * methods turn world points into the part's local space and hand DOp records to Enqueue, while
 * per-part budgets (used, crushK, opened, bent) limit how much damage builds up. DfRestore puts
 * the original meshes back and allows setup again; DfCleanup only destroys the copies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
public partial class OverhaulUnit : MonoBehaviour
{
    /// <summary>
    /// Null means setup was never run or was undone; an empty list means setup ran and found
    /// nothing, so both read as inactive.
    /// </summary>
    internal bool DeformActive { get { return dfMeshes != null && dfMeshes.Count > 0; } }

    private bool DfEnsure()
    {
        // A non-null list caches the outcome of an earlier attempt, including a refusal or failure
        // stored as an empty list.
        if (dfMeshes != null) return dfMeshes.Count > 0;
        // After DfCleanup nulls the list, this flag stops a rebuild; DfRestore clears it to allow
        // one.
        if (dfTried) return false;
        dfTried = true;
        if (!MakeRoomForDeform())        // too many deformed bodies at once (cap)
        {
            // An empty list records the refusal, so later calls return at the first check without
            // testing the cap again.
            dfMeshes = new List<DMesh>();
            return false;
        }
        // On failure, DfRestore swaps back any renderers already switched to copies; it clears
        // dfTried, but the empty list assigned afterwards still blocks retries.
        try { DfBuild(); }
        catch (System.Exception e) { V5Hooks.Report("deformation setup", e); DfRestore(); dfMeshes = new List<DMesh>(); return false; }
        // A build that kept no meshes is not registered and does not count against the cap.
        if (dfMeshes.Count > 0)
        {
            dfOwners.Add(this);
            dfBorn = Time.time;
            return true;
        }
        return false;
    }

    // the cap: a long battle frees a slot by freezing a long-dead, off-screen deformed body
    private static bool MakeRoomForDeform()
    {
        // At least 4 slots; 80 when the config entry is absent, so a setting of 2 still allows 4.
        int max = Mathf.Max(4, Cfg52.MaxDeformedUnits != null ? Cfg52.MaxDeformedUnits.Value : 80);
        // Destroyed units compare equal to null and are pruned back to front so RemoveAt skips
        // nothing.
        for (int i = dfOwners.Count - 1; i >= 0; i--) if (dfOwners[i] == null) dfOwners.RemoveAt(i);
        if (dfOwners.Count < max) return true;
        // Scans in registration order, so the earliest registered qualifying unit is evicted: dead
        // for over 20 s, with a torso outside view within a 2×Scale radius.
        for (int i = 0; i < dfOwners.Count; i++)
        {
            OverhaulUnit o = dfOwners[i];
            if (o.data == null || !o.data.Dead || Time.time - o.DeathTime <= 20f || o.torso == null ||
                ViewCull.Visible(o.torso.position, 2f * o.Scale)) continue;
            // CanDeform refuses locked units, so their copies stay as they are but take no new
            // operations.
            o.dfLocked = true;                       // keep its frozen shape forever; just stop spending on it
            dfOwners.RemoveAt(i);
            return true;
        }
        // No evictable unit means the new unit goes without deformation.
        return false;
    }

    private void DfBuild()
    {
        // The list exists before the early return, so the caller sees an empty list rather than
        // null.
        dfMeshes = new List<DMesh>();
        Transform owner = UnitRoot;
        Rigidbody[] bodies = BodyRigs;
        if (owner == null || bodies == null || bodies.Length == 0) return;
        // transform -> owning part
        Dictionary<Transform, Rigidbody> rigOf = new Dictionary<Transform, Rigidbody>();
        // Maps rigidbody transforms so OwningRig can walk parents to the nearest part.
        foreach (Rigidbody rb in bodies) if (rb != null) rigOf[rb.transform] = rb;
        int verts = 0;
        Renderer[] rends = owner.GetComponentsInChildren<Renderer>(false);
        for (int i = 0; i < rends.Length; i++)
        {
            Renderer rend = rends[i];
            // Weapons and googly eyes below are left undeformed as well.
            if (rend == null || !rend.enabled || ModObject(rend.transform, owner)) continue;
            if (rend.GetComponentInParent<Weapon>() != null) continue;
            if (rend.GetComponentInParent<GooglyEye>() != null) continue;
            SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer;
            MeshFilter mf = null;
            Mesh shared;
            if (smr != null) shared = smr.sharedMesh;
            else if (rend is MeshRenderer) { mf = rend.GetComponent<MeshFilter>(); shared = mf != null ? mf.sharedMesh : null; }
            else continue;
            if (shared != null && !shared.isReadable) dfUnreadable++;
            // Only readable meshes with 8 to 9000 vertices are copied.
            if (shared == null || !shared.isReadable || shared.vertexCount < 8 || shared.vertexCount > 9000) continue;
            // A mesh already carrying the copy suffix is a deformation copy, and copying it again
            // would stack copies.
            if (shared.name.EndsWith("(CO body)", System.StringComparison.Ordinal)) continue;
            int n = shared.vertexCount;
            // This stops the whole scan: at 20000 vertices, a 7000-vertex mesh makes 27000 and
            // ends setup, even if later meshes are smaller.
            if (verts + n > 26000) break;
            // baseV keeps the undeformed vertices; size is the bounds diagonal, floored so it is
            // never zero.
            DMesh dm = new DMesh { smr = smr, mf = mf, tr = rend.transform, orig = shared, baseV = shared.vertices, acc = new Vector3[n], work = new Vector3[n], size = Mathf.Max(0.0001f, shared.bounds.size.magnitude) };
            if (smr != null)
            {
                Transform[] bones = smr.bones;
                BoneWeight[] bw = shared.boneWeights;
                Matrix4x4[] bind = shared.bindposes;
                if (bones == null || bones.Length == 0 || bw == null || bw.Length != n || bind == null || bind.Length < bones.Length) continue;   // incomplete skin data: leave the part alone
                dm.bones = bones; dm.bw = bw; dm.bind = bind;
                dm.boneRig = new Rigidbody[bones.Length];
                dm.m = new Matrix4x4[bones.Length]; dm.mi = new Matrix4x4[bones.Length];
                // Bones with no rigidbody up to the unit root map to null, and their vertices are
                // dropped below.
                for (int b = 0; b < bones.Length; b++) dm.boneRig[b] = OwningRig(bones[b], owner, rigOf);
                // each vertex belongs to its heaviest bone's part
                Dictionary<Rigidbody, List<int>> acc = new Dictionary<Rigidbody, List<int>>();
                for (int v = 0; v < n; v++)
                {
                    BoneWeight x = bw[v];
                    // Strict comparisons keep the earlier bone on ties: weights 0.4, 0.4, 0.2, 0
                    // choose boneIndex0.
                    int bi = x.boneIndex0; float bwt = x.weight0;
                    if (x.weight1 > bwt) { bi = x.boneIndex1; bwt = x.weight1; }
                    if (x.weight2 > bwt) { bi = x.boneIndex2; bwt = x.weight2; }
                    if (x.weight3 > bwt) { bi = x.boneIndex3; }
                    Rigidbody br = bi >= 0 && bi < dm.boneRig.Length ? dm.boneRig[bi] : null;
                    // Vertices whose main bone has no part get no entry in byRig.
                    if (br == null) continue;
                    List<int> l;
                    if (!acc.TryGetValue(br, out l)) acc[br] = l = new List<int>();
                    l.Add(v);
                }
                dm.byRig = new Dictionary<Rigidbody, int[]>();
                foreach (KeyValuePair<Rigidbody, List<int>> kv in acc) dm.byRig[kv.Key] = kv.Value.ToArray();
            }
            else
            {
                // A rigid mesh moves with one part, so all its vertices belong to that part; with
                // no part it is skipped.
                Rigidbody owr = OwningRig(rend.transform, owner, rigOf);
                if (owr == null) continue;
                dm.owner = owr;
                int[] all = new int[n];
                for (int v = 0; v < n; v++) all[v] = v;
                dm.byRig = new Dictionary<Rigidbody, int[]> { { owr, all } };
            }
            dm.tris = new List<int>[shared.subMeshCount];    // topology for clefts/holes, built lazily
            // The copy is swapped into the renderer only after every check passes, and orig keeps
            // the shared mesh for DfRestore; MarkDynamic marks the copy for frequent vertex
            // updates.
            Mesh copy = UnityEngine.Object.Instantiate(shared);
            copy.name = shared.name + " (CO body)";
            copy.MarkDynamic();
            dm.copy = copy;
            if (smr != null) smr.sharedMesh = copy; else mf.sharedMesh = copy;
            verts += n;
            dfMeshes.Add(dm);
        }
        // googly eyes have their own renderers but sit on deformed heads: remember them
        dfEyes = new List<Transform>();
        GooglyEye[] eyes = owner.GetComponentsInChildren<GooglyEye>(false);
        for (int i = 0; i < eyes.Length; i++) if (eyes[i] != null) dfEyes.Add(eyes[i].transform);
        // a battle can spawn thousands of units; the full setup line runs rarely
        if (Cfg.DebugLog.Value || !dfLoggedOnce)
        {
            dfLoggedOnce = true;
            int skinned = 0;
            for (int i = 0; i < dfMeshes.Count; i++) if (dfMeshes[i].smr != null) skinned++;
            // The logging condition short-circuits, so the dfLogged counter only advances when
            // LogHitTypes is off.
            if (Cfg.LogHitTypes.Value || dfLogged++ < 3 || dfUnreadable > 0)
                Plugin.Log.LogInfo("Deform: '" + DebugName + "' body set up for deformation: " + skinned + " skinned + " + (dfMeshes.Count - skinned) + " rigid meshes, " + verts + " vertices" + (dfUnreadable > 0 ? ", " + dfUnreadable + " unreadable mesh(es) left as they are" : "") + ".");
        }
    }

    /// <summary>
    /// Walks up from t, returning the first mapped rigidbody; it checks root itself, then stops, so
    /// parts above the unit are never returned.
    /// </summary>
    private static Rigidbody OwningRig(Transform t, Transform root, Dictionary<Transform, Rigidbody> map)
    {
        while (t != null)
        {
            Rigidbody rb;
            if (map.TryGetValue(t, out rb)) return rb;
            if (t == root) break;
            t = t.parent;
        }
        return null;
    }

    private void DfRestore()
    {
        if (dfMeshes != null) for (int i = 0; i < dfMeshes.Count; i++)
        {
            DMesh dm = dfMeshes[i];
            try
            {
                // Only a renderer still holding our copy is switched back, and a failure on one
                // mesh doesn't stop the others.
                if (dm.smr != null && dm.orig != null && dm.smr.sharedMesh == dm.copy) dm.smr.sharedMesh = dm.orig;
                if (dm.mf != null && dm.orig != null && dm.mf.sharedMesh == dm.copy) dm.mf.sharedMesh = dm.orig;
                if (dm.copy != null) Destroy(dm.copy);
            }
            catch { }
        }
        foreach (KeyValuePair<Rigidbody, DRig> kv in dfRigs) RestoreColliders(kv.Value);
        // Clearing dfTried lets a later DfEnsure build from scratch.
        dfMeshes = null; dfTried = false; dfLocked = false; dfRigs.Clear(); dfQueue.Clear(); dfEyes = null;
        dfOwners.Remove(this);
    }

    /// <summary>
    /// Unlike DfRestore, originals are not put back and dfTried stays set, so DfEnsure won't
    /// rebuild after this.
    /// </summary>
    private void DfCleanup()
    {
        if (dfMeshes != null) for (int i = 0; i < dfMeshes.Count; i++) if (dfMeshes[i].copy != null) Destroy(dfMeshes[i].copy);
        dfMeshes = null;
        dfOwners.Remove(this);
    }

    private DRig DfRig(Rigidbody r)
    {
        DRig d;
        // Thickness is measured once per part and cached with the part's other budgets.
        if (!dfRigs.TryGetValue(r, out d)) { d = new DRig(); d.thick = MeasureThickness(r, d); dfRigs[r] = d; }
        return d;
    }

    private float MeasureThickness(Rigidbody r, DRig d)
    {
        // Takes the thinnest size among non-trigger colliders attached to r.
        float best = float.MaxValue;
        List<Collider> cc = new List<Collider>(3);
        Collider[] all = r.GetComponentsInChildren<Collider>(false);
        for (int i = 0; i < all.Length; i++)
        {
            Collider c = all[i];
            if (c == null || c.isTrigger || c.attachedRigidbody != r) continue;
            Vector3 ls = c.transform.lossyScale;
            Vector3 a = new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
            float size;
            CapsuleCollider cap = c as CapsuleCollider;
            if (cap != null)
            {
                // Capsule radius scales with the larger axis across its direction: radius 0.1
                // along Y with scale (1, 2, 1.5) gives 2 × 0.1 × 1.5 = 0.3.
                float along = cap.direction == 0 ? Mathf.Max(a.y, a.z) : cap.direction == 1 ? Mathf.Max(a.x, a.z) : Mathf.Max(a.x, a.y);
                size = 2f * cap.radius * along; cc.Add(c);           // bends follow the colliders, not the renderer
            }
            else
            {
                SphereCollider sp = c as SphereCollider;
                if (sp != null) { size = 2f * sp.radius * Mathf.Max(a.x, Mathf.Max(a.y, a.z)); cc.Add(c); }
                else
                {
                    BoxCollider box = c as BoxCollider;
                    // Boxes use their smallest scaled side; other colliders use the smallest side
                    // of world bounds and are not added to cols.
                    if (box != null) { Vector3 s = Vector3.Scale(box.size, a); size = Mathf.Min(s.x, Mathf.Min(s.y, s.z)); cc.Add(c); }
                    else size = Mathf.Min(c.bounds.size.x, Mathf.Min(c.bounds.size.y, c.bounds.size.z));
                }
            }
            if (size > 0.0001f && size < best) best = size;
        }
        d.cols = cc.ToArray();
        // Without colliders the part defaults to 0.18×Scale; every result lies between 0.04 and
        // 0.7 × Scale.
        if (best == float.MaxValue) best = 0.18f * Scale;
        return Mathf.Clamp(best, 0.04f * Scale, 0.7f * Scale);
    }

    // is this rigidbody part of OUR body (not the ragdoll carcass)?
    private bool CanDeform(Rigidbody r)
    {
        // Dead units can still deform unless locked; severed parts never do.
        if (!Cfg52.DeformOn || r == null || dfLocked || Bloodless || IsSpecialUnit || severed.Contains(r)) return false;
        return Owns(r);
    }

    /// <summary>
    /// Deform 0.5 gives 0.75; values above 1 clamp to 1.
    /// </summary>
    private static float DfCapK { get { return Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(Cfg57.Deform)); } }    // at 0 every deep cap halves

    /// <summary>
    /// Missing config counts as 1; a setting of 1.5 with Deform 0.8 gives 1.2.
    /// </summary>
    private float DfStrength { get { return Mathf.Clamp(Cfg52.DeformStrength != null ? Cfg52.DeformStrength.Value : 1f, 0f, 2f) * Cfg57.Deform; } }

    private void DeformFromHit(HitKind kind, float frac, float power, bool sharp, float prox, Vector3 dir, Vector3 point, Rigidbody rig, float speed, bool fall)
    {
        // Errors are reported and swallowed, so a deform failure never breaks hit handling.
        if (!CanDeform(rig)) return;
        try { DeformFromHitInner(kind, frac, power, sharp, prox, dir, point, rig, speed, fall); }
        catch (System.Exception e) { V5Hooks.Report("deform hit", e); }
    }

    private void DeformFromHitInner(HitKind kind, float frac, float power, bool sharp, float prox, Vector3 dir, Vector3 point, Rigidbody rig, float speed, bool fall)
    {
        bool dying = data.Dead || Mortal || CorpseLocked || data.health <= 0f;
        float str = DfStrength;
        if (str <= 0f) return;
        bool head = IsHeadPart(rig);
        bool stab = HitContext.Has && HitContext.Stab;
        // Uses hit velocity above 0.5 units/s except for blasts; with no direction at all it falls
        // back to pointing at the part's centre of mass.
        Vector3 fwd = HitContext.Has && HitContext.Velocity.sqrMagnitude > 0.25f && kind != HitKind.Explosion ? HitContext.Velocity.normalized : dir;
        if (fwd.sqrMagnitude < 0.0001f) fwd = (rig.worldCenterOfMass - point).normalized;
        float thick = DfRig(rig).thick;
        // Power is clamped to 0.5..3 before the root: power 2 gives about 1.41.
        float pw = Mathf.Sqrt(Mathf.Clamp(power, 0.5f, 3f));

        switch (kind)
        {
            case HitKind.Explosion:
                // close blasts dent the nearest parts; a dying unit's head may get a hole
                if (prox >= 0.45f)
                {
                    // Without blast data, the centre is guessed 1.5 units back along the hit
                    // direction.
                    Vector3 center = HitContext.Has && HitContext.Explosion ? HitContext.ExplosionCenter : point - dir * 1.5f;
                    BlastDents(center, prox, dying);
                    if (dying && prox >= 0.82f && Cfg52.SkullTrauma.Value && this.head != null && !severed.Contains(this.head) && Vector3.Distance(this.head.worldCenterOfMass, center) < 1.4f * Scale)
                    {
                        Vector3 to = (this.head.worldCenterOfMass - center).normalized;
                        // Hole sits 0.45 thickness inside the head toward the blast; radius
                        // fraction rises from 0.32 at prox 0.82 to 0.57 at prox 1.
                        QueueHole(this.head, this.head.worldCenterOfMass - to * DfRig(this.head).thick * 0.45f, to, 0.32f + 0.25f * (prox - 0.82f) / 0.18f);
                    }
                }
                break;

            case HitKind.Heavy:
                if (speed >= 5f || power >= 1.2f)
                {
                    // Power 2 at speed 10 gives 0.22 + 0.16 + 0.10 = 0.48 of thickness, within the
                    // 0.5 limb ceiling.
                    float depth = Mathf.Clamp(0.22f + 0.08f * power + speed * 0.01f, 0.2f, head ? 0.55f : 0.5f);
                    QueueDent(rig, point, fwd, thick * Mathf.Lerp(0.85f, 1.25f, Mathf.Clamp01(power / 3f)), thick * depth * str);
                    if (head && dying && Cfg52.SkullTrauma.Value && (speed >= 9f || power >= 1.5f)) QueueHole(rig, point, fwd, Mathf.Clamp(0.38f + 0.05f * power, 0.38f, 0.6f));
                    else if (!head && dying && Cfg52.Crushing.Value && speed >= 14f && IsLimb(rig)) QueueCrush(rig, rig.worldCenterOfMass, fwd, Mathf.Clamp(0.25f + speed * 0.008f, 0.25f, 0.55f));
                }
                break;

            case HitKind.HeavyMelee:
                // Stabs never cleave here; only a sharp non-stab with frac of at least 0.25 cuts.
                if (sharp || stab)
                {
                    if (Cfg52.BladeClefts.Value && !stab && frac >= 0.25f) QueueCleft(rig, point, fwd, thick, Mathf.Clamp(0.14f + frac * 0.22f * pw, 0.14f, dying ? 0.5f : 0.38f) * thick * str);
                }
                else if (frac >= 0.06f)
                {
                    // frac 0.5 with pw 1 gives 0.10 + 0.15 = 0.25 of thickness.
                    float depth = Mathf.Clamp(0.10f + 0.30f * frac * pw, 0.08f, head ? 0.50f : 0.45f);
                    QueueDent(rig, point, fwd, thick * Mathf.Clamp(0.75f + 0.3f * frac, 0.75f, 1.15f), thick * depth * str);
                    if (head && dying && Cfg52.SkullTrauma.Value && frac >= 1f && power >= 1.5f) QueueHole(rig, point, fwd, Mathf.Clamp(0.30f + 0.08f * power, 0.30f, 0.5f));
                }
                break;

            case HitKind.Melee:
            case HitKind.Unknown:
                if (fall)
                {
                    if (frac >= 0.1f)
                    {
                        // A fall dents from below the centre of mass, pressing upward.
                        Vector3 center = rig.worldCenterOfMass - Vector3.up * thick * 0.5f;
                        QueueDent(rig, center, Vector3.up, thick * 0.9f, thick * Mathf.Clamp(0.05f + 0.2f * frac, 0.05f, 0.3f) * str);
                    }
                }
                else if (sharp || stab)
                {
                    if (Cfg52.BladeClefts.Value && !stab && frac >= 0.7f) QueueCleft(rig, point, fwd, thick, Mathf.Clamp(0.10f + frac * 0.15f, 0.10f, 0.32f) * thick * str);
                }
                else if (frac >= 0.08f)
                {
                    float depth = Mathf.Clamp(0.05f + 0.25f * frac * pw, 0.04f, 0.30f);          // a light blow flinches, it doesn't crack ribs
                    // Radius is 0.6 + 0.7×frac of thickness, reaching its 1.0 ceiling once frac
                    // passes about 0.57.
                    QueueDent(rig, point, fwd, thick * Mathf.Clamp(0.6f + 0.35f * frac * 2f, 0.6f, 1f), thick * depth * str);
                }
                break;

            case HitKind.Bullet:
                // Only strong rounds dent: power 2 gives 0.10 of thickness, and power 3 or more
                // gives 0.20.
                if (power >= 2f) QueueDent(rig, point, fwd, thick * 0.32f, thick * 0.10f * Mathf.Min(power - 1f, 2f) * str);
                break;
        }
    }

    private void BlastDents(Vector3 center, float prox, bool dying)
    {
        Rigidbody[] rs = BodyRigs;
        if (rs == null) return;
        List<Rigidbody> near = new List<Rigidbody>(rs.Length);
        for (int i = 0; i < rs.Length; i++) if (rs[i] != null && !severed.Contains(rs[i])) near.Add(rs[i]);
        // Nearest parts first by squared distance to the blast centre.
        near.Sort(delegate (Rigidbody x, Rigidbody y) { Vector3 dxx = x.worldCenterOfMass - center; float ddx = dxx.sqrMagnitude; return ddx.CompareTo((y.worldCenterOfMass - center).sqrMagnitude); });
        int n = Mathf.Min(near.Count, prox > 0.75f ? 5 : 3);    // up close the innermost 5, at range the innermost 3
        // Scales from 0 at prox 0.45 up to 1 at prox 1.
        float ps = Mathf.Clamp01((prox - 0.45f) / 0.55f);
        for (int i = 0; i < n; i++)
        {
            Rigidbody r = near[i];
            DRig d = DfRig(r);
            Vector3 to = r.worldCenterOfMass - center;
            Vector3 away = to.sqrMagnitude > 0.0001f ? to.normalized : Vector3.up;
            // Each farther part gets 12% less: dying, prox 1, third part gives 0.42 × 0.76 ≈ 0.32.
            float depth = (dying ? 0.42f : 0.30f) * ps * (1f - 0.12f * i);
            // The dent centre sits half a thickness toward the blast and presses away from it.
            QueueDent(r, r.worldCenterOfMass - away * d.thick * 0.5f, away, d.thick * 1.1f, d.thick * depth * DfStrength);
        }
    }

    // long axis of the striking weapon's largest box collider, flattened
    // against the impact direction; falls back to a perpendicular of the
    // impact axis when there is none
    private static Vector3 BladeEdge(Vector3 dir)
    {
        Rigidbody wr = HitContext.Has ? HitContext.WeaponRig : null;
        Vector3 e = Vector3.zero;
        if (wr != null)
        {
            Collider[] wc = wr.GetComponentsInChildren<Collider>(false);
            float best = 0f;
            for (int i = 0; i < wc.Length; i++)
            {
                Collider c = wc[i];
                if (c == null || c.isTrigger) continue;
                BoxCollider box = c as BoxCollider;
                if (box != null)
                {
                    Vector3 s = Vector3.Scale(box.size, c.transform.lossyScale);
                    // Picks the box's longest scaled axis, preferring x and then y on ties.
                    Vector3 axis = Mathf.Abs(s.x) >= Mathf.Abs(s.y) && Mathf.Abs(s.x) >= Mathf.Abs(s.z) ? c.transform.right : Mathf.Abs(s.y) >= Mathf.Abs(s.z) ? c.transform.up : c.transform.forward;
                    float extent = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                    if (extent > best) { best = extent; e = axis; }
                }
            }
        }
        e = Vector3.ProjectOnPlane(e, dir);
        // With no box edge, or one nearly along the hit, uses a perpendicular built with up, or
        // with right when the hit is nearly vertical.
        if (e.sqrMagnitude < 0.01f) { Vector3 any = Mathf.Abs(dir.y) < 0.8f ? Vector3.up : Vector3.right; e = Vector3.Cross(dir, any); }
        return e.normalized;
    }

    private void QueueDent(Rigidbody rig, Vector3 point, Vector3 dir, float radius, float depth)
    {
        if (depth <= 0.0005f || !CanDeform(rig)) return;
        DRig d = DfRig(rig);
        float limit = (IsHeadPart(rig) ? 0.6f : 0.55f) * DfCapK;   // max fraction of a part's thickness ever compressed
        // With limit 0.55 and used 0.275, room is 0.5, so depth scales by 0.625 and is capped at
        // 0.385 of thickness.
        float room = Mathf.Clamp01(1f - d.used / limit);
        depth = Mathf.Min(depth * (0.25f + 0.75f * room), d.thick * Mathf.Max(0f, limit - d.used * 0.6f));
        if (depth <= 0.0005f) return;
        // Each dent spends budget, so repeated blows on one part sink less and less.
        d.used += depth / Mathf.Max(0.001f, d.thick) * 0.55f;
        d.lastDent = Time.time;
        // Stored in the part's local space so the operation follows the part; the radius is at
        // least 0.03×Scale.
        Enqueue(new DOp { kind = 0, rig = rig, c = rig.transform.InverseTransformPoint(point), d = rig.transform.InverseTransformDirection(dir.normalized), r = Mathf.Max(radius, 0.03f * Scale), depth = depth });
    }

    private void QueueCleft(Rigidbody rig, Vector3 point, Vector3 dir, float thick, float depth)
    {
        if (depth <= 0.0005f || !CanDeform(rig)) return;
        DRig d = DfRig(rig);
        // The cap never drops below 0.05 of thickness, so worn parts still take thin cuts, and
        // cuts spend less budget than dents.
        depth = Mathf.Min(depth, d.thick * Mathf.Max(0.05f, 0.62f * DfCapK - d.used * 0.4f));
        d.used += depth / Mathf.Max(0.001f, d.thick) * 0.3f;
        d.lastDent = Time.time;
        Vector3 edge = BladeEdge(dir);
        Enqueue(new DOp
        {
            kind = 1, rig = rig,
            c = rig.transform.InverseTransformPoint(point),
            d = rig.transform.InverseTransformDirection(dir.normalized),
            e = rig.transform.InverseTransformDirection(edge),
            r = thick * 1.1f, w = Mathf.Max(thick * 0.11f, 0.012f * Scale), depth = depth
        });
    }

    private void QueueCrush(Rigidbody rig, Vector3 center, Vector3 normal, float amount)
    {
        if (!CanDeform(rig) || amount <= 0.001f) return;
        DRig d = DfRig(rig);
        float cap = (IsHeadPart(rig) ? (data.Dead || Mortal ? 0.75f : 0.35f) : 0.78f) * DfCapK;            // dead heads may flatten further
        amount *= Cfg57.Deform;
        // crushK approaches the cap: amount 0.4 from 0 gives 0.4, and the same again gives 0.4 +
        // 0.4 × 0.6 = 0.64.
        float newK = Mathf.Min(cap, d.crushK + amount * (1f - d.crushK));
        float done = newK - d.crushK;
        if (done <= 0.002f) return;
        // Depth is relative to what was left: 0.24 / 0.6 = 0.4 for that second crush.
        float depth = done / Mathf.Max(0.05f, 1f - d.crushK);
        d.crushK = newK;
        Enqueue(new DOp { kind = 2, rig = rig, c = rig.transform.InverseTransformPoint(center), d = rig.transform.InverseTransformDirection(normal.normalized), depth = depth });
        CrushConsequences(rig, d, center, normal);
    }

    private void QueueHole(Rigidbody rig, Vector3 point, Vector3 dir, float radiusFrac)
    {
        if (!CanDeform(rig)) return;
        DRig d = DfRig(rig);
        if (d.opened) return;
        d.opened = true;                       // at most one per body part
        // The radius stays between 0.2 and 0.65 of the part's thickness.
        Enqueue(new DOp { kind = 4, rig = rig, c = rig.transform.InverseTransformPoint(point), d = rig.transform.InverseTransformDirection(dir.normalized), r = d.thick * Mathf.Clamp(radiusFrac, 0.2f, 0.65f) });
    }

    // kind 3: a limb gets one visible BEND somewhere along its middle
    private void DeformBend(Rigidbody rig, Vector3 dir, float frac)
    {
        if (!Cfg52.LimbBends.Value || !CanDeform(rig) || IsHeadPart(rig)) return;
        try
        {
            DRig d = DfRig(rig);
            if (d.bent) return;
            // The bend spans from this part to its child part, so parts without one aren't bent.
            Rigidbody child = ChildOf(rig);
            if (child == null) return;
            Vector3 pos = rig.transform.position;
            Vector3 to = child.transform.position - pos;
            float len = to.magnitude;
            if (len < 0.05f * Scale) return;                         // nothing meaningful to bend
            to /= len;
            Vector3 push = Vector3.ProjectOnPlane(dir, to);
            if (push.sqrMagnitude < 0.01f) push = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, to);
            push.Normalize();
            // Marked only after the checks pass, so a rejected attempt can bend the part later.
            d.bent = true;
            // Bend point falls 38–62% along the limb; a and b are the lengths on either side.
            float t = UnityEngine.Random.Range(0.38f, 0.62f);
            Vector3 p = pos + to * len * t;
            // frac 0.5 gives a depth of 0.575 of thickness before strength scaling.
            Enqueue(new DOp
            {
                kind = 3, rig = rig,
                c = rig.transform.InverseTransformPoint(p),
                d = rig.transform.InverseTransformDirection(push),
                e = rig.transform.InverseTransformDirection(to),
                a = len * t, b = len * (1f - t),
                depth = d.thick * Mathf.Clamp(0.4f + 0.35f * frac, 0.4f, 0.85f) * DfStrength
            });
        }
        catch (System.Exception e) { V5Hooks.Report("limb bend", e); }
    }

}
}
