/*
 * Sprays blood decals onto unit bodies after hits. FromHit fires randomized rays from the wound,
 * finds the nearest body part of another unit through OwnerOf and Cast, and hands each hit to
 * BodyWounds.Splash. It also sprays a nearby melee attacker and stains the victim's own parts near
 * deeper wounds. Every splash, including Soak's, draws from one shared per-frame budget of 24. The
 * rigidbody-to-owner cache lasts until Clear is called or it grows past 20000 entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul;

internal static class UnitSplatter
{
    // Rigidbody instance id -> owning overhaul unit (null cached for non-units).
    private static readonly Dictionary<int, OverhaulUnit> owners = new Dictionary<int, OverhaulUnit>(512);

    /// <summary>
    /// Shared buffer for RaycastNonAlloc; a ray that touches more than 32 colliders reports only 32
    /// of them.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[32];
    /// <summary>
    /// Together with splashes, this holds the per-frame budget that Budget hands out.
    /// </summary>
    private static int frame;
    private static int splashes;

    /// <summary>
    /// A missing config entry reads as 1; otherwise the value is clamped to 0..3. FromHit caps its
    /// effect at 1.5 for the spray count and at 1 for the attacker chance.
    /// </summary>
    private static float Amount => Cfg.UnitSplatterAmount == null ? 1f : Mathf.Clamp(Cfg.UnitSplatterAmount.Value, 0f, 3f);

    public static void Clear() => owners.Clear();

    /// <summary>
    /// The first call in each new frame resets the counter, and at most 24 splashes are granted per
    /// frame across all callers. Once a request is refused, the FromHit loops break.
    /// </summary>
    private static bool Budget()
    {
        if (Time.frameCount != frame)
        {
            frame = Time.frameCount;
            splashes = 0;
        }
        if (splashes >= 24) return false;
        splashes++;
        return true;
    }

    internal static OverhaulUnit OwnerOf(Rigidbody rb)
    {
        if (rb == null) return null;
        int id = rb.GetInstanceID();
        // Cached entries are null for non-units, and Unity's bool check also turns a destroyed
        // unit into null.
        if (owners.TryGetValue(id, out OverhaulUnit known)) return known != null && known ? known : null;
        OverhaulUnit owner = null;
        // A rigidbody counts as owned only if the overhaul unit of its parent Unit also claims it
        // through OwnsRig, so other rigs parented under a unit yield null.
        var u = rb.GetComponentInParent<Landfall.TABS.Unit>();
        if (u != null && u.data != null)
        {
            OverhaulUnit ou = OverhaulUnit.For(u.data);
            if (ou != null && ou.OwnsRig(rb)) owner = ou;
        }
        // The whole cache is dropped and then refilled lazily, with no per-entry eviction.
        if (owners.Count > 20000) owners.Clear();
        owners[id] = owner;
        return owner;
    }

    private static bool Cast(Vector3 from, Vector3 dir, float range, OverhaulUnit skip, out RaycastHit hit, out OverhaulUnit who)
    {
        hit = new RaycastHit();
        who = null;
        // Layer 2 is Unity's Ignore Raycast layer, and trigger colliders are skipped.
        int n = Physics.RaycastNonAlloc(from, dir, hits, range, ~(1 << 2), QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        bool any = false;
        RaycastHit nearest = new RaycastHit();
        // Results come back unordered, so the loop tracks the nearest distance itself. A nearer
        // collider without a rigidbody blocks everything behind it and cancels any unit found so
        // far. Non-unit rigidbodies and the skipped unit are passed through.
        for (int i = 0; i < n; i++)
        {
            var h = hits[i];
            if (h.collider == null || h.distance >= best) continue;
            Rigidbody rb = h.collider.attachedRigidbody;
            if (rb == null) { best = h.distance; any = false; continue; }
            OverhaulUnit ou = OwnerOf(rb);
            if (ou == null || ou == skip) continue;
            best = h.distance;
            nearest = h;
            who = ou;
            any = true;
        }
        if (any) hit = nearest;
        else who = null;
        return any;
    }

    // A unit got hit: blood flies onto nearby bodies, back at a melee attacker, and over the wounded body itself.
    public static void FromHit(OverhaulUnit victim, Rigidbody rig, Vector3 point, Vector3 dir, float frac, HitKind kind, bool sharp)
    {
        if (victim == null || !Cfg.BloodEnabled.Value || (Cfg.UnitSplatter != null && !Cfg.UnitSplatter.Value) || frac < 0.03f || !ViewCull.Visible(point, 4f)) return;
        float amount = Amount;
        if (amount <= 0f) return;
        float scale = victim.Scale;
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();
        bool melee = kind == HitKind.Melee || kind == HitKind.HeavyMelee || kind == HitKind.Unknown;
        bool ranged = kind == HitKind.Bullet || kind == HitKind.Pierce;
        bool blast = kind == HitKind.Explosion || kind == HitKind.Heavy;
        // Blast rays reach farthest: at scale 1 a bullet ray travels 2.4 and a melee ray 1.7.
        float reach = (blast ? 3.2f : ranged ? 2.4f : 1.7f) * scale;
        // Example: frac 0.5 with amount 1 gives clamp(7, 2, 8) = 7 rays. A blast with frac 1 and
        // amount 2 gives 12 × 1.5 = 18 rays, though the frame budget may cut that short.
        int count = Mathf.RoundToInt(Mathf.Clamp(2f + frac * 10f, 2f, blast ? 12f : 8f) * Mathf.Min(1.5f, amount));
        float spread = melee ? 0.55f : blast ? 0.9f : 0.3f;
        // Horizontal axis across the hit direction, used to widen melee sprays sideways; it is
        // zero when dir is vertical.
        Vector3 side = Vector3.Cross(Vector3.up, dir);

        for (int i = 0; i < count; i++)
        {
            if (!Budget()) break;
            Vector3 d = dir + Random.insideUnitSphere * spread;
            if (melee) d += side * Random.Range(-0.5f, 0.5f);
            d.y += Random.Range(-0.15f, 0.2f);
            d.Normalize();
            // The ray starts slightly off the wound so it doesn't begin inside the victim, and
            // Cast also skips the victim.
            if (Cast(point + d * 0.04f, d, reach, victim, out var hit, out var who))
            {
                // f is 1 at the wound and 0 at full reach. Example: frac 0.5 gives a base of
                // lerp(0.07, 0.16, 0.75) ≈ 0.14, times 1.1 for a hit right at the wound.
                float f = 1f - hit.distance / reach;
                float size = Mathf.Lerp(0.07f, 0.16f, Mathf.Clamp01(frac * 1.5f)) * Mathf.Lerp(0.6f, 1.1f, f) * who.Scale * Random.Range(0.8f, 1.2f);
                BodyWounds.Splash(who, hit.rigidbody, hit.point, hit.point - d, size, Mathf.Lerp(0.55f, 0.95f, f), -1);
            }
        }

        // Whoever struck a melee hit gets sprayed from their side: a sword comes back at the body holding it, a shove at the pusher.
        if (melee && (sharp || frac > 0.2f) && victim.LastDamager != null && victim.LastDamager.data != null && Random.value < Mathf.Clamp01(0.45f + frac) * Mathf.Min(1f, amount))
        {
            OverhaulUnit attacker = OverhaulUnit.For(victim.LastDamager.data);
            if (attacker != null && attacker != victim && attacker.torso != null)
            {
                float span = (attacker.Position - point).sqrMagnitude;
                // This is a squared comparison, so the attacker must be within 3 × victim scale of
                // the wound.
                if (span < 9f * scale * scale)
                {
                    int speckles = frac > 0.3f ? 3 : 2;
                    for (int i = 0; i < speckles; i++)
                    {
                        if (!Budget()) break;
                        Vector3 tp = attacker.Position + Vector3.up * Random.Range(-0.25f, 0.35f) * attacker.Scale + Random.insideUnitSphere * 0.25f * attacker.Scale;
                        Vector3 d = tp - point;
                        float len = d.magnitude;
                        // The ray must reach the attacker's body before any other unit or solid
                        // geometry; otherwise this speckle is dropped.
                        if (len < 0.05f || !Cast(point, d / len, len + 0.6f, victim, out var hit, out var who) || who != attacker) continue;
                        float size = Random.Range(0.06f, 0.12f) * attacker.Scale;
                        BodyWounds.Splash(attacker, hit.rigidbody, hit.point, point, size, Random.Range(0.6f, 0.9f), Random.value < 0.5f ? 10 : -1);
                    }
                }
            }
        }

        // Bleeding out: a deeper wound stains the victim's own body parts near it.
        if (frac >= 0.12f)
        {
            // Example: frac 0.15 gives 1 stain, 0.3 gives 2 and 0.5 gives 3.
            int bleed = frac > 0.4f ? 3 : frac > 0.22f ? 2 : 1;
            for (int i = 0; i < bleed; i++)
            {
                if (!Budget()) break;
                Vector3 d = (Random.onUnitSphere + Vector3.down * 0.6f).normalized;
                // Probes a point 0.3 × scale from the wound, biased downward.
                Rigidbody near = OwnRigNear(victim, point + d * 0.3f * scale);
                // If the nearest part is the struck rig itself, or no part is close enough, the
                // stain falls back to the struck rig around the wound.
                if (near != null && near != rig)
                {
                    Vector3 p = near.worldCenterOfMass + Random.insideUnitSphere * 0.08f * scale;
                    BodyWounds.Splash(victim, near, p, point, Random.Range(0.05f, 0.11f) * scale, Random.Range(0.55f, 0.85f), Random.value < 0.4f ? 10 : -1);
                }
                else if (rig != null)
                {
                    BodyWounds.Splash(victim, rig, point + Random.insideUnitSphere * 0.1f * scale, point - dir * 0.2f, Random.Range(0.06f, 0.12f) * scale, Random.Range(0.6f, 0.9f), 8);
                }
            }
        }
    }

    /// <summary>
    /// Returns the body rigidbody whose centre of mass lies closest to p within 0.35 × scale,
    /// compared squared. Returns null if none is that close or the unit has no rig list.
    /// </summary>
    private static Rigidbody OwnRigNear(OverhaulUnit u, Vector3 p)
    {
        var rigs = u.BodyRigs;
        if (rigs == null) return null;
        Rigidbody best = null;
        float bd = 0.35f * u.Scale;
        bd *= bd;
        foreach (var r in rigs)
        {
            if (r == null) continue;
            float d = (r.worldCenterOfMass - p).sqrMagnitude;
            if (d < bd) { bd = d; best = r; }
        }
        return best;
    }

    // A single stain on one body part, running downward from the point.
    public static void Soak(OverhaulUnit u, Rigidbody rig, Vector3 point, float size)
    {
        // Soak also spends the shared frame budget, so it does nothing once 24 splashes have been
        // used this frame.
        if (u == null || rig == null || !Cfg.BloodEnabled.Value || (Cfg.UnitSplatter != null && !Cfg.UnitSplatter.Value) || !Budget()) return;
        BodyWounds.Splash(u, rig, point, point + Vector3.down * 0.3f, size * u.Scale, Random.Range(0.55f, 0.85f), 11);
    }
}
