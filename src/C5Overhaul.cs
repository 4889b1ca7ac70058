using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
namespace CinematicOverhaul;

/* =====================================================================
   Patch 5.1 layer.
     a) Drowning switch: on only when the overhaul, drowning and physics
        are all enabled.
     b) Burns: while a fire damage-over-time effect is ticking, its
        damage per tick is scaled by the burn damage multiplier. Each burn
        is stretched once by the burn duration and fire length settings,
        and its fire visuals are stretched with it.
   All state is cleaned up on battle start.
   ===================================================================== */

internal static class V5Hooks
{
    /// <summary>
    /// Each reflected field accessor is null when the field is not found, so every use below checks
    /// the accessor before calling it.
    /// </summary>
    static readonly AccessTools.FieldRef<CollisionWeapon, Unit> WeaponOwnUnit = SafeRef<CollisionWeapon, Unit>("ownUnit");
    static readonly AccessTools.FieldRef<CollisionWeapon, DataHandler> WeaponData = SafeRef<CollisionWeapon, DataHandler>("connectedData");
    static readonly AccessTools.FieldRef<CollisionWeapon, Rigidbody> WeaponBody = SafeRef<CollisionWeapon, Rigidbody>("rig");
    static readonly AccessTools.FieldRef<Explosion, TeamHolder> BlastTeamHolder = SafeRef<Explosion, TeamHolder>("teamHolder");
    internal static readonly AccessTools.FieldRef<DamageOverTimeEffect, float> DotTime = SafeRef<DamageOverTimeEffect, float>("currentTime");
    internal static readonly AccessTools.FieldRef<DamageOverTimeEffect, float> DotDamageLeft = SafeRef<DamageOverTimeEffect, float>("damageToDo");
    static readonly HashSet<int> extendedBurns = new HashSet<int>();

    /// <summary>
    /// Turns a missing game field into one warning and a null accessor, so the rest of the patch
    /// still loads.
    /// </summary>
    static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name) where T : class
    {
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e) { Plugin.Log.LogWarning("Field " + typeof(T).Name + "." + name + " not found (" + e.Message + ")"); return null; }
    }

    static int errors;
    internal static void Report(string what, Exception e)
    {
        // At most eight warnings are logged per session; errors keeps counting past that, but
        // nothing more is printed.
        if (errors++ < 8) Plugin.Log.LogWarning(what + ": " + e.Message);
    }

    internal static bool DrowningActive
        => Cfg5.On && Cfg5.Drowning.Value && Cfg.PhysicsEnabled.Value;


    public static void Apply(Harmony h)
    {
        try
        {
            var m = AccessTools.Method(typeof(UnitColorHandler), "SetMaterial", null, null);
            if (m != null)
                h.Patch(m, prefix: new HarmonyMethod(typeof(V5Hooks), nameof(SetMaterial_Prefix)));
        }
        catch (Exception e) { Report("patch", e); }

        try
        {
            var m = AccessTools.Method(typeof(DamageOverTimeEffect), "Update", null, null);
            // The finalizer clears the tick flags even when Update throws, so a failed tick cannot
            // leave later TakeDamage calls treated as burn damage.
            if (m != null) h.Patch(m,
                prefix: new HarmonyMethod(typeof(V5Hooks), nameof(DotUpdate_Prefix)),
                finalizer: new HarmonyMethod(typeof(V5Hooks), nameof(DotUpdate_Finalizer)));
            else Plugin.Log.LogWarning("DamageOverTimeEffect.Update not found; fire damage and fire bleeding are vanilla.");
            var td = AccessTools.Method(typeof(HealthHandler), "TakeDamage", null, null);
            // Patched only when the first parameter is a float, since the prefix rewrites that
            // argument by reference as the damage amount.
            if (td != null && td.GetParameters().Length > 0 && td.GetParameters()[0].ParameterType == typeof(float))
                h.Patch(td, prefix: new HarmonyMethod(typeof(V5Hooks), nameof(BurnDamage_Prefix)));
        }
        catch (Exception e) { Report("patch 5.1", e); }
    }

    /// <summary>
    /// Set only while a DamageOverTimeEffect.Update is running, which marks the damage taken inside
    /// that call as coming from a damage-over-time tick.
    /// </summary>
    internal static bool InDot, InFireDot;
    // Cache: DoT instance id -> whether it is a fire effect, so the name
    // classification is not repeated on every tick.
    static readonly Dictionary<int, bool> fireDots = new Dictionary<int, bool>();

    static void DotUpdate_Prefix(DamageOverTimeEffect __instance)
    {
        // InFireDot is reset before classifying, so an exception below leaves the tick counted as
        // non-fire.
        InDot = true; InFireDot = false;
        try
        {
            if (__instance != null)
            {
                int id = __instance.GetInstanceID();
                if (!fireDots.TryGetValue(id, out bool fire))
                {
                    // Clearing the whole cache bounds its size; a reused instance id only costs
                    // one reclassification.
                    if (fireDots.Count > 512) fireDots.Clear(); // id reuse is harmless on recompute
                    fire = IsFireDot(__instance);
                    fireDots[id] = fire;
                }
                InFireDot = fire;
            }
        }
        catch { }
    }
    static Exception DotUpdate_Finalizer(Exception __exception)
    {
        InDot = false; InFireDot = false;
        return __exception;
    }

    static void BurnDamage_Prefix(ref float __0)
    {
        // Scales only damage dealt inside a fire tick. The multiplier is clamped to 0..3, so a
        // setting of 5 gives triple damage and a negative one gives zero.
        if (InFireDot && Cfg5.On && Cfg5.BurnDamage != null) __0 *= Mathf.Clamp(Cfg5.BurnDamage.Value, 0f, 3f);
    }

    /// <summary>
    /// Called on battle start so that per-effect ids and flags from the last battle do not carry
    /// over.
    /// </summary>
    internal static void ClearBattle()
    {
        extendedBurns.Clear(); fireDots.Clear();
        InDot = false; InFireDot = false;
        BlastSource.Reset();
        ShockXRay.ClearAll();
        SmokeFade.Clear();
        FireStarter.Clear();
        FireKeepAlive.Clear();
    }

    // Whenever a unit's material is set, the shock X-ray on that unit is
    // forced off.
    static void SetMaterial_Prefix(UnitColorHandler __instance)
    {
        try { if (__instance != null) ShockXRay.ForceOff(__instance.transform.root); }
        catch { }
    }

    // Records the attacker data, team and weapon body of the weapon making
    // the current hit.
    internal static void NoteWeaponAttacker(CollisionWeapon w)
    {
        // Attacker data is tried in order: the weapon's own data handler, then its owner unit,
        // then any Unit on the root object.
        if (w == null) return;
        DataHandler d = null;
        if (WeaponData != null) d = WeaponData(w);
        if (d == null && WeaponOwnUnit != null) { var u = WeaponOwnUnit(w); if (u != null) d = u.data; }
        if (d == null) { var u = w.transform.root.GetComponent<Unit>(); if (u != null) d = u.data; }
        // AttackerTeam is left unchanged when no data handler is found, so it can still hold the
        // previous hit's team.
        if (d != null) { HitContext.AttackerData = d; if (d.unit != null) HitContext.AttackerTeam = (int)d.unit.Team; }
        // Falls back to a Rigidbody on the weapon's own object when the reflected rig field is
        // missing or empty.
        Rigidbody body = WeaponBody != null ? WeaponBody(w) : null;
        if (body == null) body = w.GetComponent<Rigidbody>();
        HitContext.WeaponRig = body;
    }

    // The owner of this blast as far up as it can be traced: the team holder's
    // team and spawner unit, else the unit the blast sits under.
    internal static void BlastBegin(Explosion e)
    {
        // -1 means no team could be found, and d stays null when no unit can be traced.
        int team = -1; DataHandler d = null;
        try
        {
            TeamHolder th = BlastTeamHolder != null ? BlastTeamHolder(e) : null;
            if (th == null) th = e.GetComponentInParent<TeamHolder>();
            if (th != null)
            {
                team = (int)th.team;
                if (th.spawner != null)
                {
                    var u = th.spawner.GetComponentInParent<Unit>();
                    if (u != null) d = u.data;
                }
            }
            // The enclosing unit supplies the data and fills in the team only if the team holder
            // gave none.
            if (d == null) { var u = e.GetComponentInParent<Unit>(); if (u != null) { d = u.data; if (team < 0) team = (int)u.Team; } }
        }
        catch { }
        // The push happens even if tracing threw, so every BlastBegin adds one entry to
        // BlastSource.
        BlastSource.Push(team, d);
        HitContext.AttackerTeam = team; HitContext.AttackerData = d;
    }

    internal static bool IsFireDot(DamageOverTimeEffect d)
    {
        string n = d.gameObject.name;
        if (d.color != null && !string.IsNullOrEmpty(d.color.colorName)) n += " " + d.color.colorName;
        // The color name is appended so that a fire color on an effect with a neutral object name
        // still counts as fire.
        return HitClassifier.ElementOf(n) == 1;
    }

    internal static void OnDotPing(DamageOverTimeEffect d, OverhaulUnit u)
    {
        if (d == null || u == null || !Cfg5.On || !IsFireDot(d)) return;
        int id = d.GetInstanceID();
        // The extendedBurns set makes the stretch happen once per effect, even though this runs on
        // every ping; later pings only report the burn to the unit.
        if (!extendedBurns.Contains(id))
        {
            extendedBurns.Add(id);
            // Noted as the template before its time is stretched, so a fire cloned from it is
            // stretched once, on its own first ping.
            StretchFireVisuals(d);
            // The two clamped factors multiply, e.g. a duration of 2 and a fire length of 1.5 give
            // 3x effectTime. The full range is 0.0625..80.
            float burnScale = Mathf.Clamp(Cfg5.BurnDuration.Value, 0.25f, 10f)
                            * Mathf.Clamp(Cfg52.FireLength != null ? Cfg52.FireLength.Value : 1f, 0.25f, 8f);
            // Scales that are within 1% of 1 are skipped, as is a non-positive effectTime.
            if (Mathf.Abs(burnScale - 1f) > 0.01f && d.effectTime > 0f) d.effectTime *= burnScale;
        }
        u.NoteBurn(d);
    }

    // Fades the effect's fire smoke, notes the fire effect, then scales the
    // particle lifetimes by the visual-length setting (capped at 2x).
    static void StretchFireVisuals(DamageOverTimeEffect d)
    {
        if (d != null)
        {
            SmokeFade.FadeFireChildren(d.gameObject);
            FireStarter.NoteFireEffect(d);
        }

        // The setting is clamped to 0.25..6 and then capped at 2, e.g. 4 becomes 2 and 0.1 becomes
        // 0.25.
        float mul = Mathf.Min(2f, Mathf.Clamp(Cfg52.FireVisualLength != null ? Cfg52.FireVisualLength.Value : 1f, 0.25f, 6f));
        // Smoke fade and fire noting above still run when the visual length is left at about 1.
        if (Mathf.Abs(mul - 1f) < 0.01f) return;
        try
        {
            var ps = d.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i] == null) continue;
                // ParticleSystem.main is a struct handle, and setting through it changes the live
                // system. Calling this again would compound the scale.
                var m = ps[i].main; m.startLifetimeMultiplier = m.startLifetimeMultiplier * mul;
            }
        }
        catch (Exception e) { Report("fire visuals", e); }
    }


    internal static float BurnLeft(DamageOverTimeEffect d)
    {
        if (d == null || DotTime == null) return 0f;
        float cur = DotTime(d);
        // A timer already past its duration counts as no burn left.
        if (cur >= d.effectDuration) return 0f;
        // Remaining timer units times effectTime, with effectTime floored at 0.01. For example, a
        // duration of 5, a current time of 3 and an effectTime of 2 give 4.
        return (d.effectDuration - cur) * Mathf.Max(0.01f, d.effectTime);
    }

    internal static void EndBurnQuiet(DamageOverTimeEffect d)
    {
        if (d == null || DotTime == null) return;
        // Pushing the timer just past effectDuration makes BurnLeft return 0, and zeroing the
        // pending damage means nothing further is dealt.
        DotTime(d) = d.effectDuration + 0.01f;
        if (DotDamageLeft != null) DotDamageLeft(d) = 0f;
    }
    internal static void Extinguish(DamageOverTimeEffect d)
    {
        // FireKeepAlive is told about the douse before the null checks, so it hears of it even
        // when the timer cannot be changed.
        FireKeepAlive.Douse(d);
        if (d == null || DotTime == null) return;
        DotTime(d) = d.effectDuration + 0.01f;
        if (DotDamageLeft != null) DotDamageLeft(d) = 0f;
    }
}

/* =====================================================================
   Camera-frustum tests, cached once per frame from the active camera.
   Visible uses the exact frustum; Warm uses a frustum whose four side
   planes are pushed out by a few meters, so graphics just outside the
   view are treated as in view. Without a camera everything is visible.
   ===================================================================== */
internal static class ViewCull
{
    static readonly Plane[] planes = new Plane[6];
    static readonly Plane[] warm = new Plane[6];
    static int frame = -1;
    static bool have;
    static Vector3 camPos, camFwd;

    public static Vector3 CameraPos { get { Refresh(); return camPos; } }
    public static bool HasCamera { get { Refresh(); return have; } }

    static void Refresh()
    {
        // Planes and camera state are computed at most once per frame, however many tests run.
        if (frame == Time.frameCount) return;
        frame = Time.frameCount;
        var cam = Cinematics.ActiveCamera;
        have = cam != null;
        if (!have) return;
        GeometryUtility.CalculateFrustumPlanes(cam, planes);
        camPos = cam.transform.position;
        camFwd = cam.transform.forward;
        // Widen the four side planes by a few meters; keep near/far exact.
        for (int i = 0; i < 6; i++)
        {
            var p = planes[i];
            // Raising a plane's distance moves it outward by 4 units along its inward normal.
            // Indices 4 and 5 are the near and far planes, which stay exact.
            warm[i] = i < 4 ? new Plane(p.normal, p.distance + 4f) : p;
        }
    }

    public static bool Visible(Vector3 p, float radius)
    {
        Refresh();
        if (!have) return true;
        // 36 is 6 squared, so anything within 6 m of the camera counts as visible.
        if ((p - camPos).sqrMagnitude < 36f) return true; // point-blank never cull
        return GeometryUtility.TestPlanesAABB(planes,
            new Bounds(p, Vector3.one * (radius * 2f)));
    }

    public static bool Visible(Bounds b)
    {
        Refresh();
        if (!have) return true;
        return GeometryUtility.TestPlanesAABB(planes, b);
    }

    // The wider warming frustum, for unit graphics: something just around the
    // edge of the exact frustum still counts as in view.
    public static bool Warm(Bounds b)
    {
        Refresh();
        if (!have) return true;
        // 64 is 8 squared, so bounds within 8 m of the camera always count as warm.
        if (b.SqrDistance(camPos) < 64f) return true; // point-blank never cull
        return GeometryUtility.TestPlanesAABB(warm, b);
    }
}
