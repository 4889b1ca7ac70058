using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // V5.2 — camera landmarks, burning behaviour, tearing severs with sinews,
    //        universal duels and crushing blows.
    //
    //  (1) Camera: body height from the unit's renderers, head radius from the head's
    //      own colliders; head centre and eye position for framing.
    //  (2) Burning: a burning unit may drop its weapon; on the ground it thrashes,
    //      screams and cannot attack.
    //  (3) Tear-over-time: a non-clean sever first stretches the joint along the blow
    //      (faster at higher launch speed), then severs; torn sinews may dangle from
    //      the stump to the severed part.
    //  (4) Duels: two units targeting each other pair up into a duel; special units
    //      are exempt. A forced duel lapses when neither side stays engaged.
    //  (5) Crushing blows: fast, heavy blunt hits break and squash the struck limb and
    //      the nearest limbs around the hit.
    public partial class OverhaulUnit : MonoBehaviour
    {
        /// <summary>Camera landmarks (see the header block).</summary>
        internal float CamHeight { get { MeasureForCam(); return v52CamHeight; } }
        internal float CamHeadRadius { get { MeasureForCam(); return v52CamHeadR; } }
        private void MeasureForCam()
        {
            // Cached for two seconds of unscaled time, so pausing or slow motion does not freeze
            // the value; a zero height always forces a fresh measurement.
            if (v52CamHeight > 0f && Time.unscaledTime - v52CamMeasuredAt < 2f) { return; }
            v52CamMeasuredAt = Time.unscaledTime;
            // Defaults scale with the unit: at Scale 2 the body is 3.6 tall with a head radius of
            // 0.34, used whenever measurement finds nothing usable.
            float h = 1.8f * Scale, r = 0.17f * Scale;
            try
            {
                Transform rt = UnitRoot;
                if (rt != null)
                {
                    bool any = false; Bounds b = default;
                    // Only active renderers are counted, so hidden props and disabled meshes do
                    // not stretch the bounds.
                    foreach (var rend in rt.GetComponentsInChildren<Renderer>(false))
                    {
                        if (rend == null || !rend.enabled) { continue; }
                        // Particle, line and trail renderers are skipped; only mesh geometry
                        // describes the body.
                        if (!(rend is SkinnedMeshRenderer) && !(rend is MeshRenderer)) { continue; }
                        // Mod-spawned objects and anything under a weapon are excluded, since a
                        // raised weapon would inflate the height.
                        if (ModObject(rend.transform, rt) || rend.GetComponentInParent<Weapon>() != null) { continue; }
                        // The first renderer seeds the bounds; encapsulating into the default
                        // bounds would pull in the world origin.
                        if (!any) { b = rend.bounds; any = true; } else { b.Encapsulate(rend.bounds); }
                    }
                    // implausible bounds are not a height truth — keep the default
                    if (any && b.size.y > 0.2f * Scale && b.size.y < 12f * Scale) { h = b.size.y; }
                }
                if (head != null)
                {
                    float hr = 0f;
                    foreach (var c in head.GetComponentsInChildren<Collider>(false))
                    {
                        // Only solid colliders on the head's own rigidbody count, so a helmet or
                        // hat carried by another body or a trigger volume does not enlarge the
                        // head.
                        if (c == null || c.isTrigger || c.attachedRigidbody != head) { continue; }
                        Vector3 e = c.bounds.extents;
                        // The largest half-extent on any axis stands for the radius, so a long
                        // skull gives a generous framing radius.
                        hr = Mathf.Max(hr, Mathf.Max(e.x, Mathf.Max(e.y, e.z)));
                    }
                    // Tiny results below 0.02 per scale unit are ignored; the rest is clamped to
                    // 0.06 to 0.6 times Scale.
                    if (hr > 0.02f * Scale) { r = Mathf.Clamp(hr, 0.06f * Scale, 0.6f * Scale); }
                }
            }
            catch { }
            // Written even after an exception, so a failed measurement still stores the defaults
            // and is retried only after the cache expires.
            v52CamHeight = h;
            v52CamHeadR = r;
        }

        private void BurnMaybeDrop()
        {
            if (Cfg52.BurnDropWeapon == null || !Cfg52.BurnDropWeapon.Value) { return; }
            // Units that already lost their weapon, artillery and beasts never roll.
            if (LostWeapon || IsArtillery || IsBeast || !HasWeapon()) { return; }
            if (Time.time < v52NextDropRoll) { return; }
            // The roll timer advances before the roll, so it happens at most twice a second
            // whatever the outcome.
            v52NextDropRoll = Time.time + 0.5f;
            // low rate, rolled twice a second; a scream when the weapon is let go
            if (UnityEngine.Random.value < Mathf.Clamp01(Cfg52.BurnDropChance.Value) * 0.25f)
            {
                // The weapon is flung within 120 degrees either side of the facing, never straight
                // backwards.
                Vector3 d = Turn(FacingNow(), UnityEngine.Random.Range(-120f, 120f));
                LoseWeapon(d * UnityEngine.Random.Range(1.5f, 3.5f) + Vector3.up * UnityEngine.Random.Range(1.5f, 3f));
                // Set after the drop so the unit does not pick the burning weapon straight back
                // up.
                v52NoRegrab = true;
                NmSay(SayBurnScream, 0.5f);
            }
        }

        private bool BurnThrashOnGround(float t, float k, float scale)
        {
            // how far off the ground the torso rides (cached, ~5 Hz); only a unit that is
            // down (or low, or without ragdoll control) thrashes on the ground
            float now = Time.time;
            // The ground ray runs at most five times a second; between probes the stale torso
            // height is used.
            if (now >= v52GroundProbeAt)
            {
                v52GroundProbeAt = now + 0.2f;
                Vector3 tp = hip != null ? hip.position : torso.position;
                // The probe starts 0.3 above the hip and looks 3 down, both scaled, so a torso
                // lying on the ground still finds it.
                if (BloodFX.GroundBelow(tp + Vector3.up * 0.3f * scale, 3f * scale, out Vector3 groundPt, out _))
                {
                    // Height is a fraction of standing height: a hip 0.45 above ground at stand
                    // height 1.0 gives 0.45, below the 0.5 threshold. The divisor is floored at
                    // 0.1 so a zero stand height cannot divide by zero.
                    v52TorsoHeight = (tp.y - groundPt.y) / Mathf.Max(0.1f, standHeight);
                }
                else { v52TorsoHeight = 1f; }
            }
            // Any one of these marks the unit as on the ground; weak ragdoll control also counts
            // because such a unit cannot hold itself up.
            bool grounded = Downed || IsCrawling || posture == Posture.Prone || v52TorsoHeight < 0.5f
                || data.ragdollControl < 0.25f;
            // A false return lets the caller run the standing burn behaviour instead.
            if (!grounded) { return false; }
            BurnKnockedDown();
            // the struggle, constant and furious
            float freq = Mathf.Clamp(k, 0.3f, 4f);
            // flailing, writhing, thrashing around on the floor
            Vector3 up = BodyUp();
            // The per-unit noise seed keeps nearby burning units from writhing in step.
            torso.AddTorque(up * Mathf.Sin(t * 5.3f + noiseSeed) * 22f * freq, ForceMode.Acceleration);
            torso.AddTorque(UnityEngine.Random.onUnitSphere * 10f * freq, ForceMode.Acceleration);
            // Knees come first and get full force; the upper legs take 0.6 of it.
            var legParts = new[] { kneeL, kneeR, legL, legR };
            for (int i = 0; i < legParts.Length; i++)
            {
                var lp = legParts[i];
                // Kinematic or severed legs are skipped, since forces on them are ignored or would
                // move a detached part.
                if (lp == null || lp.isKinematic || severed.Contains(lp)) { continue; }
                float wig = Mathf.Sin(t * (11f + i * 1.7f) + i * 2.1f + noiseSeed);
                // The absolute sine keeps the lift upward only, so kicks never press the legs into
                // the floor.
                lp.AddForce((Vector3.up * Mathf.Abs(wig) * 30f + UnityEngine.Random.insideUnitSphere * 28f) * freq
                    * (i < 2 ? 1f : 0.6f), ForceMode.Acceleration);
            }
            // arms grabbing around the torso and head
            Vector3 tc = torso.position;
            // Without a head the grab target is a point 0.3 per scale above the torso.
            Vector3 hc = head != null ? head.position : tc + up * 0.3f * scale;
            float wave = t * (12f + 3f * freq);
            if (FreeL())
            {
                // Each hand sweeps between torso and head on its own phase so the arms do not move
                // together.
                Pull(handL, Vector3.Lerp(tc, hc, 0.5f + 0.5f * Mathf.Sin(wave)) + Vector3.up * 0.35f * scale
                    * Mathf.Abs(Mathf.Cos(wave * 0.7f)) + UnityEngine.Random.insideUnitSphere * 0.12f * scale, 120f * freq);
            }
            if (FreeR())
            {
                Pull(handR, Vector3.Lerp(tc, hc, 0.5f + 0.5f * Mathf.Cos(wave * 1.1f)) + Vector3.up * 0.35f * scale
                    * Mathf.Abs(Mathf.Sin(wave * 0.8f)) + UnityEngine.Random.insideUnitSphere * 0.12f * scale, 120f * freq);
            }
            // head tossing around
            if (head != null)
            {
                head.AddForce((UnityEngine.Random.insideUnitSphere * 14f + Vector3.up * 6f
                    * Mathf.Abs(Mathf.Sin(t * 4f))) * freq, ForceMode.Acceleration);
            }
            // now and then a small upward bounce, as if trying to get up
            if (UnityEngine.Random.value < 0.02f * freq && data.canFall)
            {
                // Velocity change makes the hop independent of mass; the square root softens it
                // for large units.
                torso.AddForce(Vector3.up * UnityEngine.Random.Range(2f, 4f)
                    * Mathf.Sqrt(Mathf.Max(0.3f, scale)), ForceMode.VelocityChange);
            }
            // no attacks while this is happening
            WeaponHandler rh = data.weaponHandler;
            // Renewed on every grounded call, so attacks resume about 0.3 s after thrashing stops.
            if (rh != null) { rh.StopAttacksFor(0.3f); }
            // embers, every few frames
            if (now >= burnFxAt)
            {
                burnFxAt = now + 0.1f;
                ImpactFX.Embers(tc + UnityEngine.Random.insideUnitSphere * 0.25f * scale, scale);
            }
            // Screams are spaced 0.8 to 1.5 s apart.
            if (now >= nmUNext)
            {
                nmUNext = now + UnityEngine.Random.Range(0.8f, 1.5f);
                NmSay(SayBurnScream, 0.6f);
            }
            return true;
        }

        // TEAR EXTENSION (v5.2) ------------------------------------------------------
        private static bool ShouldTear(SeverOrder o)
        {
            // Tearing needs both the tearing option and deformation enabled; clean cuts always
            // sever at once.
            if (Cfg52.TearingSevers == null || !Cfg52.TearingSevers.Value) { return false; }
            if (!Cfg52.DeformOn) { return false; }
            return !o.clean;
        }
        private bool BeginTear(SeverOrder o)
        {
            Rigidbody rig = o.rig;
            ConfigurableJoint j = JointOf(rig);
            // A part without a configurable joint cannot be stretched, so the caller must sever it
            // directly.
            if (j == null) { return false; }
            o.tearing = true;
            o.joint = j;
            // Launch speed is clamped to 2 to 14 before it sets both the delay and the push.
            float impulse = Mathf.Clamp(o.launch, 2f, 14f);
            o.tearStart = Time.time;
            // The delay falls from 0.32 s at impulse 3 or less to 0.08 s at 12 or more; impulse
            // 7.5 gives 0.2 s, then jittered by 0.85 to 1.2.
            o.at = Time.time + Mathf.Lerp(0.32f, 0.08f, Mathf.Clamp01((impulse - 3f) / 9f))
                * UnityEngine.Random.Range(0.85f, 1.2f);
            try
            {
                // let the limb swing freely and stretch the joint along the blow line
                var z = new JointDrive();
                // An empty drive removes all angular spring force so the limb hangs limp.
                j.angularXDrive = z; j.angularYZDrive = z; j.slerpDrive = z;
                j.angularXMotion = ConfigurableJointMotion.Free;
                j.angularYMotion = ConfigurableJointMotion.Free;
                j.angularZMotion = ConfigurableJointMotion.Free;
                // Linear motion becomes limited rather than free so the limb stretches a little
                // yet stays attached until the sever.
                j.xMotion = ConfigurableJointMotion.Limited;
                j.yMotion = ConfigurableJointMotion.Limited;
                j.zMotion = ConfigurableJointMotion.Limited;
                j.linearLimit = new SoftJointLimit
                {
                    limit = 0.015f * Scale * Cfg57.Stretch
                };
            }
            catch (Exception e) { V5Hooks.Report("tear joint", e); }
            // Kinematic bodies ignore forces, so the push is skipped for them.
            if (!rig.isKinematic) { rig.AddForce(o.dir * impulse * 0.35f, ForceMode.VelocityChange); }
            Vector3 p = rig.transform.position;
            Sfx.Play(Sfx.Kind.Rip, p, 0.75f, 0f);
            // The crack plays 0.03 s after the rip.
            Sfx.Play(Sfx.Kind.Crack, p, 0.6f, 0.03f);
            BloodFX f = BloodFXFor;
            if (f != null && Cfg.BloodEnabled.Value) { f.Squirt(p, o.dir, rig.velocity, 0.6f); }
            return true;
        }
        private void TearStep(SeverOrder o)
        {
            if (o.joint == null) { return; }
            // Progress runs 0 to 1 from the tear start to the sever time; the span is floored at
            // 0.02 s so a near-zero delay cannot divide by zero.
            float t = Mathf.Clamp01((Time.time - o.tearStart) / Mathf.Max(0.02f, o.at - o.tearStart));
            try
            {
                // The stretch limit grows from 0.015 to 0.1 times Scale and the stretch setting as
                // the tear proceeds.
                o.joint.linearLimit = new SoftJointLimit
                {
                    limit = Mathf.Lerp(0.015f, 0.1f, t) * Scale * Cfg57.Stretch
                };
            }
            catch { }
            if (o.rig != null && !o.rig.isKinematic)
            {
                // Launch 6 gives the base pull of 6; it is clamped to half and double that, and
                // reduced to half at zero stretch.
                o.rig.AddForce(o.dir * 6f * Mathf.Clamp(o.launch / 6f, 0.5f, 2f)
                    * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(Cfg57.Stretch)), ForceMode.Acceleration);
            }
        }

        // Torn sinews: 2-4 short ragged ligaments reaching from the wound to the severed
        // part (the Sinew component keeps them between both ends). A clean sever leaves
        // no sinews.
        private void SpawnSinews(Stump stump, SeverOrder o)
        {
            if (Cfg52.Sinews == null || !Cfg52.Sinews.Value || o.clean) { return; }
            // Sinews need a stump with a parent and the most recently spawned gib; bloodless units
            // get none.
            if (stump == null || stump.parent == null || Gore.LastGib == null || Bloodless) { return; }
            try
            {
                Transform gibT = Gore.LastGib.transform;
                Vector3 pw = stump.parent.transform.TransformPoint(stump.local);
                Vector3 outW = stump.parent.transform.TransformDirection(stump.localOut);
                // Random.Range with integers excludes the upper bound, so this yields 2, 3 or 4
                // sinews.
                int n = UnityEngine.Random.Range(2, 5);
                // The base length is clamped to 0.006 to 0.04 whatever the scale, then moved 60
                // percent toward the bits setting.
                float len = Mathf.Clamp(0.012f * Scale, 0.006f, 0.04f) * Mathf.Lerp(1f, Cfg57.Bits, 0.6f);
                GoreFX.Rim br = Gore.LastBodyRim;
                GoreFX.Rim gr = Gore.LastGibRim;
                // attachments spread around the wound rim, just below the cap, with the
                // matching angle on the severed part's rim
                float baseAng = UnityEngine.Random.value * Mathf.PI * 2f;
                for (int i = 0; i < n; i++)
                {
                    // Angles are spread evenly around the rim with up to 0.3 of a slot of jitter,
                    // so sinews do not bunch.
                    float ang = baseAng + (i + UnityEngine.Random.Range(-0.3f, 0.3f)) / n * Mathf.PI * 2f;
                    float rf = UnityEngine.Random.Range(0.25f, 0.7f);
                    Vector3 a;
                    Vector3 b;
                    if (br != null && gr != null)
                    {
                        a = br.SkinPoint(ang, rf, 0f);
                        float cap = br.Top;
                        float depth = Vector3.Dot(a - br.c, br.a);
                        // The point is moved along the rim axis to just below the cap, 8 percent
                        // of the mean radius down.
                        a += br.a * (cap - depth - br.meanR * 0.08f);
                        // the same angle on the severed part's rim, also a skin point
                        Vector3 gd = Vector3.ProjectOnPlane(a - br.c, gr.a);
                        // The body-side point is projected onto the gib rim's plane to find its
                        // angle there, so each sinew spans matching sides of the wound.
                        float ang2 = Mathf.Atan2(Vector3.Dot(gd, gr.v), Vector3.Dot(gd, gr.u));
                        b = gr.SkinPoint(ang2, rf, 0f);
                        float cap2 = gr.Top;
                        float depth2 = Vector3.Dot(b - gr.c, gr.a);
                        b += gr.a * (cap2 - depth2 - gr.meanR * 0.08f);
                    }
                    else
                    {
                        // Without rim data the ends are scattered across the stump's plane, 0.05
                        // per scale at most; the gib end uses 80 percent of the offset.
                        Vector3 off = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, outW) * 0.05f * Scale;
                        a = pw + off;
                        b = gibT.position + off * 0.8f;
                    }
                    Sinew.Make(stump.parent.transform, a, gibT, b, len * UnityEngine.Random.Range(0.6f, 1.4f),
                        UnityEngine.Random.Range(0.12f, 0.4f) * Scale * Cfg57.Stretch,
                        UnityEngine.Random.Range(0.4f, 1.1f));
                }
            }
            catch (Exception e) { V5Hooks.Report("sinews", e); }
        }

        // Head centre for the camera: the bounds of the head's own colliders (cached set,
        // rebuilt when the head changes), evaluated once per frame; falls back to the head
        // position raised along the body's up axis.
        private int v521HeadFrame = -1;
        private Vector3 v521HeadC;
        internal Vector3 HeadCenterForCam
        {
            get
            {
                // A unit without a head is framed at 0.65 per scale above its position.
                if (head == null) { return Position + Vector3.up * 0.65f * Scale; }
                // Cached per frame so several camera queries in one frame cost one evaluation.
                if (v521HeadFrame == Time.frameCount) { return v521HeadC; }
                v521HeadFrame = Time.frameCount;
                try
                {
                    // The collider set is rebuilt only when the head rigidbody changes.
                    if (v521HeadCols == null || v521HeadColsFor != head)
                    {
                        var cs = new List<Collider>(4);
                        foreach (var c in head.GetComponentsInChildren<Collider>(false))
                        {
                            if (c != null && !c.isTrigger && c.attachedRigidbody == head) { cs.Add(c); }
                        }
                        v521HeadCols = cs.ToArray();
                        v521HeadColsFor = head;
                    }
                    bool any = false; Bounds b = default;
                    for (int i = 0; i < v521HeadCols.Length; i++)
                    {
                        Collider c = v521HeadCols[i];            // cached head-owned set
                        // Disabled colliders stay in the cache but are skipped here.
                        if (c == null || !c.enabled) { continue; }
                        if (!any) { b = c.bounds; any = true; } else { b.Encapsulate(c.bounds); }
                    }
                    // With no enabled collider the centre is raised 0.7 head radii along the
                    // body's up axis.
                    v521HeadC = any ? b.center : head.position + BodyUp() * CamHeadRadius * 0.7f;
                }
                catch { v521HeadC = head.position + Vector3.up * 0.12f * Scale; }
                return v521HeadC;
            }
        }
        /// <summary>Camera eye estimate: the mean of the eye transforms near the head;
        /// FORWARD = out from the head centre through the eyes, biased to facing. Returns
        /// false when no eye geometry exists (a head-radius estimate is returned). OUT: also
        /// the largest eye separation, clamped to the head radius.</summary>
        internal bool EyesForCam(out Vector3 eyes, out Vector3 faceOut, out float span)
        {
            Vector3 hc = HeadCenterForCam;
            float hr = CamHeadRadius;
            Vector3 fwd = FacingNow();
            // A near-zero facing is replaced by world forward so normalisation below has a
            // direction.
            if (fwd.sqrMagnitude < 1e-4f) { fwd = Vector3.forward; }
            RefreshEyes();
            int n = 0; Vector3 sum = Vector3.zero;
            span = 0f;
            for (int i = 0; i < v521Eyes.Count; i++)
            {
                Transform t = v521Eyes[i];
                if (t == null || !t.gameObject.activeInHierarchy) { continue; }
                Vector3 p = t.position;
                // Eyes farther than three head radii from the head centre are ignored as stray.
                if ((p - hc).sqrMagnitude > hr * hr * 9f) { continue; }
                for (int j = 0; j < i; j++)
                {
                    if (v521Eyes[j] != null)
                    {
                        // Span is the largest distance between any two eyes; eyes that fail the
                        // checks above can still count as the first of a pair.
                        span = Mathf.Max(span, (v521Eyes[j].position - p).magnitude);
                    }
                }
                sum += p; n++;
            }
            if (n > 0)
            {
                eyes = sum / n;
                Vector3 nose = eyes - hc;
                faceOut = nose.sqrMagnitude > 1e-6f ? nose.normalized : fwd;
                // Facing is blended in at 0.35 so eyes placed off to the side still give a mostly
                // forward direction.
                faceOut = (faceOut + fwd * 0.35f).normalized;   // mostly-forward
                // A single eye has no span, so 0.7 head radii is assumed; the result stays within
                // 0.3 to 2.2 radii.
                span = Mathf.Clamp(n > 1 ? span : hr * 0.7f, hr * 0.3f, hr * 2.2f);
                return true;
            }
            // With no eyes the estimate sits slightly above and 0.8 radii in front of the head
            // centre.
            eyes = hc + BodyUp() * hr * 0.18f + fwd * hr * 0.8f;
            faceOut = fwd;
            span = hr * 0.8f;
            return false;
        }
        private float v521EyesAt = -9f;   // eye-transform cache (5 s while known, 1.5 s while unknown)
        private void RefreshEyes()
        {
            float now = Time.unscaledTime;
            // Found eyes are rescanned every 5 s; while none are found the scan repeats every 1.5
            // s.
            if (now - v521EyesAt < (v521Eyes.Count > 0 ? 5f : 1.5f)) { return; }
            v521EyesAt = now;
            v521Eyes.Clear();
            try
            {
                Transform rt = UnitRoot;
                if (rt == null) { return; }
                // The spawner's list is preferred; inactive spawners are included as well.
                var es = rt.GetComponentInChildren<EyeSpawner>(true);
                if (es != null && es.spawnedEyes != null)
                {
                    for (int i = 0; i < es.spawnedEyes.Count; i++)
                    {
                        GooglyEye g = es.spawnedEyes[i];
                        if (g != null) { v521Eyes.Add(g.transform); }
                    }
                }
                // The active scan only runs when the spawner gave nothing.
                if (v521Eyes.Count != 0) { return; }
                foreach (var g in rt.GetComponentsInChildren<GooglyEye>(false))
                {
                    if (g != null) { v521Eyes.Add(g.transform); }
                }
            }
            catch { }
        }

        // =================================================================
        // UNIVERSAL DUELS — any unit vs any unit, instantly, on evidence
        // =================================================================
        private static bool AnyDuels
        {
            get { return Cfg52.AnyUnitDuels != null && Cfg52.AnyUnitDuels.Value && Cfg5.On; }
        }
        // specials, beasts and riders are never frozen in a duel; for other units the
        // presence of a rider holder or mount is looked up once and cached
        internal bool DuelNoFreeze
        {
            get
            {
                if (IsSpecialUnit || IsBeast || (unit != null && unit.IsRider)) { return true; }
                // The component search runs once; the result stays cached for the life of the
                // unit.
                if (v521NoFreezeKnown < 0)
                {
                    v521NoFreezeKnown = 0;
                    try
                    {
                        Transform rt = UnitRoot;
                        if (rt != null
                            && (rt.GetComponentInChildren<RiderHolder>(true) != null
                                || rt.GetComponentInChildren<Mount>(true) != null))
                        {
                            v521NoFreezeKnown = 1;
                        }
                    }
                    catch { }
                }
                return v521NoFreezeKnown == 1;
            }
        }
        // beasts, specials, artillery and riders keep their own steering during a duel
        private bool DuelOwnSteering
        {
            get { return IsBeast || IsSpecialUnit || IsArtillery || (unit != null && unit.IsRider); }
        }
        private bool DuelReady
        {
            get
            {
                return torso != null && data != null && !data.Dead && !Mortal && IsAlive && !Downed
                    && Act == HeroAct.None && mood == Mood.None && staggerTimer <= 0f
                    && DraggedBy == null && !LegsGone && !Maimed && pendingFallAt <= 0f
                    && !v5Burning && !brain.IsPossessed && wPhase == WallPhase.None;
            }
        }
        private float v521ForcedAt = -9f;
        internal bool ForcedDuelWith(OverhaulUnit o) { return o != null && v521Forced == o; }

        /// <summary>Force a duel with another unit (instant, with an intimidation beat).</summary>
        internal void ForceDuel(OverhaulUnit other)
        {
            v521Forced = other;
            v521ForcedAt = Time.time;
            v5DuelPartner = other;
            v5DuelSince = Time.time;
            v5IntimidateUntil = Time.time + UnityEngine.Random.Range(1.5f, 2.5f);
        }
        private bool KeepForcedDuel()
        {
            // Called each update; a false return means no forced duel holds.
            if (v521Forced == null) { return false; }
            // a forced pair dissolves when either dies, after 2 s once it is no longer
            // in a duel, and after 60 s in any case
            if (!v521Forced.IsAlive || !IsAlive
                || (Time.time - v521ForcedAt > 2f && !Cinematics.InDuel(this))
                || Time.time - v521ForcedAt > 60f)
            {
                v521Forced = null;
                return false;
            }
            // The partner is reasserted every call so other logic cannot redirect it.
            v5DuelPartner = v521Forced;
            return true;
        }
        /// <summary>My target targets me too (BIDIRECTIONAL) and both are ready → duel,
        /// instantly; special units excluded. Any other unit nearby that is an enemy or
        /// that also targets the opponent cancels it.</summary>
        private OverhaulUnit FindDuelAny()
        {
            if (!DuelReady || !HasTarget || IsSpecialUnit) { return null; }
            OverhaulUnit o = For(data.targetData);
            if (o == null || o == this || !o.DuelReady || o.IsSpecialUnit) { return null; }
            // Both must target each other; a one-sided target never starts a duel.
            if (o.data.targetData != data) { return null; }
            // ranged: within reach (capped) and in sight; melee: within a few reaches
            bool rg = brain.IsRanged || o.brain.IsRanged;
            float sep = Flat(o.Position - Position).magnitude;
            if (rg)
            {
                // Ranged reach gets 2 per scale of slack but is capped at 40, or 40 times a larger
                // Scale.
                float lim = Mathf.Min(Mathf.Max(Reach, o.Reach) + 2f * Scale,
                    40f * Mathf.Max(1f, Scale));
                if (sep > lim || o.torso == null || !CanSeePoint(o.torso.position)) { return null; }
            }
            else if (sep > Reach * 3f + 2f * Mathf.Max(Scale, o.Scale)) { return null; }
            v5Scan.Clear();
            OverhaulManager.Query(Position, 5f * Mathf.Max(1f, Scale), v5Scan);
            for (int i = 0; i < v5Scan.Count; i++)
            {
                OverhaulUnit t = v5Scan[i];
                if (t == null || t == this || t == o || !t.IsAlive || t.Downed
                    || t.unit == null || unit == null) { continue; }
                // Any living non-downed unit of another team within 5 per scale cancels the duel,
                // including the opponent's allies.
                if (t.unit.Team != unit.Team) { return null; }
                // A teammate that also targets the opponent cancels it too, since the fight is no
                // longer one on one.
                if (t.data != null && t.data.targetData == o.data) { return null; }
            }
            return o;
        }

        // ------------------------------------------------------------------
        // Crushing blows (v5.2): severity from a blunt hit's kind/power +
        // weapon mass / speed; bones broken and squashed around the strike.
        // ------------------------------------------------------------------
        private float CrushingBlowSeverity(HitKind kind, float power, bool sharp, float speed)
        {
            if (Cfg52.CrushingBlows == null || !Cfg52.CrushingBlows.Value
                || sharp || (HitContext.Has && HitContext.Stab)) { return 0f; }
            // The speed threshold is floored at 2.
            float bar = Mathf.Max(2f, Cfg52.CrushingBlowSpeed.Value);
            float massKg = 0f;
            Rigidbody wr = HitContext.Has ? HitContext.WeaponRig : null;
            if (wr != null) { massKg = wr.mass; }
            // When the caller gave no speed the weapon's own speed is used.
            if (speed <= 0.1f && wr != null) { speed = wr.velocity.magnitude; }
            if (kind == HitKind.HeavyMelee)
            {
                // a fast heavy melee hit with enough power or a heavy enough weapon
                if (speed < bar) { return 0f; }
                if (power < 1.3f && massKg < 30f) { return 0f; }
                // Example: bar 6, speed 8, power 1.5, mass 0: 0.8 + 0.2 + 0.12 = 1.12; results
                // stay within 1 to 3.
                return Mathf.Clamp(0.8f + (speed - bar) / 10f + (power - 1.3f) * 0.6f
                    + Mathf.Clamp01((massKg - 30f) / 120f), 1f, 3f);
            }
            if (kind == HitKind.Heavy)
            {
                // fast enough, or powerful enough when no speed is known
                if (speed > 0.1f && speed < bar * 0.7f) { return 0f; }
                if (speed <= 0.1f && power < 1.2f) { return 0f; }
                // With no speed known the speed term is negative: bar 6 at power 2 gives 0.9 - 0.5
                // + 0.5 = 0.9, clamped up to 1.
                return Mathf.Clamp(0.9f + (speed - bar) / 12f + (power - 1f) * 0.5f, 1f, 3f);
            }
            return 0f;
        }

        private bool TryCrushingBlow(HitKind kind, float frac, float power, bool sharp,
            Vector3 dir, Vector3 point, Rigidbody rig, float speed)
        {
            if (rig == null || data == null || Bloodless || IsSpecialUnit || severed.Contains(rig)) { return false; }
            if (!EnsureGraph()) { return false; }
            // animals are crushed only when animal bone breaking is enabled
            if (IsBeast && !Cfg.AnimalsBreakBones.Value) { return false; }
            float sev = CrushingBlowSeverity(kind, power, sharp, speed);
            if (sev <= 0f) { return false; }
            // Large units are harder to crush: Scale 3.2 halves the chance; at Scale 1.6 or less
            // only resistance limits it.
            float chance = ResistMul(0.6f) * Mathf.Clamp(1.6f / Mathf.Max(0.5f, Scale), 0.15f, 1f);
            // Even at full chance, severity 1 succeeds only 80 percent of the time; severity 2 or
            // more always does when the chance is 1.
            if (chance < 1f && UnityEngine.Random.value > chance * (0.6f + 0.2f * sev)) { return false; }
            try { CrushingBlow(sev, frac, dir, point, rig); }
            catch (Exception e) { V5Hooks.Report("crushing blow", e); }
            // Returns true once the crush was attempted, even if it threw.
            return true;
        }

        private void CrushingBlow(float sev, float frac, Vector3 dir, Vector3 point, Rigidbody rig)
        {
            float now = Time.time;
            bool dying = data.Dead || Mortal || data.health <= 0f;
            // Without a blow direction the normal points from the hit point into the part's centre
            // of mass.
            Vector3 normal = dir.sqrMagnitude > 1e-4f
                ? dir.normalized : (rig.worldCenterOfMass - point).normalized;
            // If both are degenerate, crush downward.
            if (normal.sqrMagnitude < 1e-4f) { normal = Vector3.down; }
            Diag.Fractures++;
            // audio, at most every 0.25 s
            if (now - v52LastCrushBlow > 0.25f)
            {
                v52LastCrushBlow = now;
                Sfx.Play(Sfx.Kind.Crack, point, 1f, 0f);
                Sfx.Play(Sfx.Kind.Crack, point, 0.85f, 0.05f);
                Sfx.Play(Sfx.Kind.Meat, point, 0.9f, 0.02f);
                if (sev >= 1.6f) { Sfx.Play(Sfx.Kind.Squish, point, 0.8f, 0.07f); }
            }
            // --- the struck part: head, torso (dent) or limb (break + squash) ---
            bool shape = Cfg52.DeformOn && Cfg52.Crushing.Value;
            // Severity 1 gives 0.35 and severity 3 gives 0.61; the clamp keeps it within 0.25 to
            // 0.62.
            float squash = Mathf.Clamp(0.22f + 0.13f * sev, 0.25f, 0.62f);
            if (IsHeadPart(rig))
            {
                // The skull only caves on a dying unit; a living one just tenses.
                if (dying && shape && Cfg52.SkullTrauma.Value)
                {
                    // skull trauma: the whole head caves
                    QueueCrush(rig, rig.worldCenterOfMass, normal,
                        Mathf.Clamp(0.3f + 0.15f * sev, 0.3f, 0.7f));
                }
                else if (!dying) { HoldMuscles(0.1f, 0.4f, 1.2f); }
            }
            else if (Depth(rig) <= 0)
            {
                if (shape)
                {
                    var r = DfRig(rig);
                    QueueDent(rig, point, normal, r.thick * Mathf.Lerp(0.9f, 1.3f, Mathf.Clamp01(sev / 3f)),
                        r.thick * Mathf.Clamp(0.25f + 0.1f * sev, 0.3f, 0.55f) * DfStrength);
                }
                if (!dying)
                {
                    HoldMuscles(0.08f, 0.5f + 0.25f * sev, 1.4f);
                    if (Cfg.BleedOut.Value)
                    {
                        maimBleedRate += 0.006f * sev * Cfg.BleedOutRate.Value;
                        // Brings the next bleed tick forward to within 0.5 s, never later.
                        nextBleedTick = Mathf.Min(nextBleedTick, now + 0.5f);
                    }
                }
            }
            else { CrushLimb(rig, sev, frac, normal, point, squash, shape, dying); }   // crushed limb, in place
            // --- nearby limbs crushed too (bounded, nearest-first): never severed parts
            // and never the head; at most 2 neighbours, each by chance
            float radius = Mathf.Clamp(0.22f + 0.1f * sev, 0.25f, 0.55f) * Scale;
            crushNear.Clear();
            Rigidbody[] body = BodyRigs;
            if (body != null)
            {
                for (int i = 0; i < body.Length; i++)
                {
                    Rigidbody b = body[i];
                    if (b == null || b == rig || severed.Contains(b)) { continue; }
                    if (!IsLimb(b) || IsHeadPart(b)) { continue; }
                    if ((b.worldCenterOfMass - point).sqrMagnitude >= radius * radius) { continue; }
                    crushNear.Add(b);
                }
            }
            // nearest-first
            crushNear.Sort((Rigidbody a, Rigidbody b) => {
                Vector3 da = a.worldCenterOfMass - point; float da2 = da.sqrMagnitude;
                return da2.CompareTo((b.worldCenterOfMass - point).sqrMagnitude);
            });
            {
                // Severity 2 or more may crush two neighbours, otherwise one.
                int count = Mathf.Min(crushNear.Count, sev >= 2f ? 2 : 1);
                for (int i = 0; i < count; i++)
                {
                    // Chance per neighbour is 0.45 + 0.2 times severity, so severity 2.75 or more
                    // always hits.
                    if (UnityEngine.Random.value >= 0.45f + 0.2f * sev) { continue; }
                    // Neighbours take 70 percent of severity and squash and 60 percent of
                    // fraction, centred on their own mass.
                    CrushLimb(crushNear[i], sev * 0.7f, frac * 0.6f, normal, crushNear[i].worldCenterOfMass,
                        squash * 0.7f, shape, dying);
                }
            }
            crushNear.Clear();
            // Dying units report no drama.
            if (!dying) { OverhaulManager.ReportDrama(Position, 3f + sev); }
        }

        // crushing one limb: break it (if not yet broken) and squash it; a very hard
        // blow may also break its child
        private void CrushLimb(Rigidbody r, float sev, float frac, Vector3 dir, Vector3 point,
            float squash, bool canSquash, bool dying)
        {
            if (r == null || severed.Contains(r)) { return; }
            // Break is called with a fraction of at least 0.6.
            if (!IsBroken(r)) { Break(r, dir, point, HitKind.Heavy, Mathf.Max(frac, 0.6f), false); }
            if (canSquash && CanDeform(r))
            {
                // The crush centre sits 35 percent of the way from the limb's centre toward the
                // hit point.
                Vector3 cp = Vector3.Lerp(r.worldCenterOfMass, point, 0.35f);
                // A dying unit squashes 15 percent more.
                QueueCrush(r, cp, dir, squash * (dying ? 1.15f : 1f));
            }
            // a hard blow can crunch the child too
            if (sev >= 2.2f && UnityEngine.Random.value < 0.5f)
            {
                Rigidbody child = ChildOf(r);
                if (child != null && !IsBroken(child) && !severed.Contains(child) && !IsHeadPart(child))
                {
                    Break(child, dir, child.worldCenterOfMass, HitKind.Heavy, 0.6f, false);
                }
            }
        }
    }
}
