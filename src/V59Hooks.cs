/*
 * Lets an overhaul unit's mind override what the game's AI API is told. Each prefix first calls
 * Mind, which returns a unit only for live, AI-driven units while minds are on. SetMovementSpeed
 * passes the speed to MindTick; while MindOverriding is set, the sight flag, attack counters and
 * attack target are replaced with the mind's values. Failures are logged at most five times and
 * let the game's call go on.
 */
using System;
using HarmonyLib;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Unity.Mathematics;
using UnityEngine;

namespace CinematicOverhaul;

// Independent minds: prefixes on the AI's speed, sight, attack counters and target choice let a unit's mind override the game's decisions.
internal static class V59Hooks
{
    private static int errors;

    public static void Apply(Harmony h)
    {
        Patch(h, AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.SetMovementSpeed)), nameof(SetMovementSpeed_Prefix));
        Patch(h, AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.SetCanSeeTarget)), nameof(SetCanSee_Prefix));
        Patch(h, AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.DecrementInRangeAttackCounter)), nameof(Decrement_Prefix));
        Patch(h, AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.ResetInRangeAttackCounter)), nameof(Reset_Prefix));
        Patch(h, AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.SetAttackTarget)), nameof(SetAttackTarget_Prefix));
    }

    /// <summary>
    /// A missing target only logs a warning, and the remaining hooks are still attempted.
    /// </summary>
    private static void Patch(Harmony h, System.Reflection.MethodInfo target, string prefix)
    {
        if (target == null) { Plugin.Log.LogWarning($"Independent minds: hook target for {prefix} not found; units keep the game's targets."); return; }
        try { h.Patch(target, prefix: new HarmonyMethod(typeof(V59Hooks), prefix)); }
        catch (Exception e) { Plugin.Log.LogError($"Failed to patch {target.DeclaringType.Name}.{target.Name}: {e.Message}"); }
    }

    private static void Report(Exception e) { if (errors++ < 5) Plugin.Log.LogWarning($"Independent minds: {e}"); }

    // The mind speaks for AI-driven units only; possessed or remotely driven ones stay vanilla.
    private static OverhaulUnit Mind(UnitAPI api)
    {
        if (api == null || api.IsPossessed || api.IsRemotelyControlled || !Minds.On) return null;
        DataHandler d = Ref.ApiData(api);
        if (d == null || d.Dead) return null;
        return OverhaulUnit.For(d);
    }

    private static void SetMovementSpeed_Prefix(UnitAPI __instance, ref float movementSpeed)
    {
        try { var ou = Mind(__instance); if (ou != null) ou.MindTick(ref movementSpeed); }
        catch (Exception e) { Report(e); }
    }

    private static void SetCanSee_Prefix(UnitAPI __instance, ref bool canSee)
    {
        try { var ou = Mind(__instance); if (ou != null && ou.MindOverriding) canSee = ou.MindSees; }
        catch (Exception e) { Report(e); }
    }

    // While the mind overrides and the target is out of range, the in-range attack counter is held at its maximum.
    private static bool Decrement_Prefix(UnitAPI __instance)
    {
        try
        {
            OverhaulUnit ou = Mind(__instance);
            // Skipping the original keeps the counter full, so the unit doesn't count down toward
            // an in-range attack on a target its mind judges out of range.
            if (ou != null && ou.MindOverriding && !ou.MindInRange && ou.unit != null) { ou.unit.InRangeAttackCooldown = ou.unit.MaxInRangeAttackCooldown; return false; }
        }
        catch (Exception e) { Report(e); }
        return true;
    }

    private static bool Reset_Prefix(UnitAPI __instance)
    {
        try
        {
            OverhaulUnit ou = Mind(__instance);
            // While the mind says the target is in range, the cooldown drops by one in place of
            // the game's reset, and the original is skipped.
            if (ou != null && ou.MindOverriding && ou.MindInRange && ou.unit != null) { ou.unit.InRangeAttackCooldown -= 1f; return false; }
        }
        catch (Exception e) { Report(e); }
        return true;
    }

    private static void SetAttackTarget_Prefix(UnitAPI __instance, ref float3 targetPos, ref Rigidbody mainRig, ref DataHandler unitData, ref TargetData targetData, ref bool canSeeTarget)
    {
        try
        {
            OverhaulUnit ou = Mind(__instance);
            // MindOverride returning false leaves the game's choice in place. Otherwise every ref
            // argument is rewritten so the game aims at the mind's target.
            if (ou == null || !ou.MindOverride(unitData, out OverhaulUnit tgt, out float dist, out bool inAttack, out bool sees)) return;
            Rigidbody rb = tgt.data.mainRig;
            targetPos = rb.position;
            mainRig = rb;
            unitData = tgt.data;
            targetData.DistanceToTarget = dist;
            targetData.TargetInAttackRange = inAttack ? 1 : 0;
            float prefRange = ou.unit != null && ou.unit.m_PreferedDistance > 0.1f ? ou.unit.m_PreferedDistance : 0f;
            // A preferred distance at or under 0.1 counts as none, and the threshold never falls
            // below 0.5. With no preference, a target at 0.4 is in preferred range and one at 0.6
            // is not.
            targetData.TargetInPreferredRange = dist <= Mathf.Max(prefRange, 0.5f) ? 1 : 0;
            canSeeTarget = sees;
        }
        catch (Exception e) { Report(e); }
    }
}
