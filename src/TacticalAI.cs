/*
 * Hooks that run after a unit's movement and look updates, letting a physics drive take over first
 * and otherwise handing steering and facing to a per-unit brain. AfterMovement runs the core
 * steering, then applies limp input to undriven units; OverrideLook rewrites the look direction
 * through a chain of overrides. Both paths skip possessed or remotely controlled units.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using Unity.Entities;
using UnityEngine;

namespace CinematicOverhaul
{
    internal static class TacticalAI
    {
        private static int errors;
        public static int CastsThisFrame;

        public static void ReportError(Exception e)
        {
            // The counter rises on every call, so only the first five errors are logged and later
            // ones are dropped silently.
            if (errors++ < 5) Plugin.Log.LogWarning("Tactical AI: " + e);
        }
        private static bool Usable(UnitAPI api)
        {
            return Cfg.AIEnabled.Value && api.Active && !api.IsRemotelyControlled && !api.IsPossessed
                && OverhaulManager.InBattle;
        }

        /// <summary>
        /// Frame count at which CastsThisFrame was last reset to zero.
        /// </summary>
        private static int castFrame;

        public static void AfterMovement(UnitAPI api, float speed)
        {
            AfterMovementCore(api, speed);

            DataHandler data = Ref.ApiData(api);
            GeneralInput inputs = Ref.ApiInput(api);
            // Runs even when the core returned early, and does not check Dead, so limp input can
            // still reach dead units.
            if (data != null && inputs != null && !inputs.hasControl
                && !api.IsPossessed && !api.IsRemotelyControlled)
            {
                OverhaulUnit overhaul = data.GetComponent<OverhaulUnit>();
                if (overhaul != null && !overhaul.Driving) overhaul.LimpInput(inputs);
            }
        }

        private static void AfterMovementCore(UnitAPI api, float speed)
        {
            DataHandler data = Ref.ApiData(api);
            GeneralInput inputs = Ref.ApiInput(api);

            if (data != null && inputs != null && !data.Dead
                && !inputs.hasControl && !api.IsPossessed && !api.IsRemotelyControlled
                && Cfg.PhysicsEnabled.Value)
            {
                OverhaulUnit drive = data.GetComponent<OverhaulUnit>();
                // A drive that reports success replaces brain steering for this call.
                if (drive != null && drive.ApplyDrive(inputs)) return;
            }

            if (!Usable(api) || data == null || inputs == null || data.Dead || inputs.hasControl)
                return;
            OverhaulUnit ov = OverhaulUnit.For(data);
            if (ov == null || ov.torso == null || ov.IsSpecialUnit || ov.BeastStands) return;

            // Example: the first call on frame 120 sets castFrame to 120 and zeroes
            // CastsThisFrame; later calls in frame 120 leave the count alone.
            if (Time.frameCount != castFrame) { castFrame = Time.frameCount; CastsThisFrame = 0; }
            ov.brain.Steer(api, inputs, speed);
        }

        public static void OverrideLook(UnitAPI api, ref Vector3 dir)
        {
            DataHandler data = Ref.ApiData(api);
            if (data != null && !data.Dead && !api.IsPossessed && !api.IsRemotelyControlled && Cfg.PhysicsEnabled.Value)
            {
                OverhaulUnit drive = data.GetComponent<OverhaulUnit>();
                // A drive look wins outright and skips every later override.
                if (drive != null && drive.DriveLook(out Vector3 look)) { dir = look; return; }
            }

            if (!Usable(api) || data == null || data.Dead) return;
            OverhaulUnit ov = OverhaulUnit.For(data);
            if (ov == null) return;

            if (ov.SpecialLook(out Vector3 special)) { dir = special; return; }

            if (ov.IsSpecialUnit || ov.BeastStands) return;

            // Later overrides replace earlier ones, so the aim override takes precedence over the
            // brain's override, which takes precedence over the mind look.
            if (ov.MindLook(out Vector3 mind)) dir = mind;

            // The brain receives the direction after any mind look has replaced it.
            ov.brain.GameDirection(dir);

            if (ov.brain.TryLookOverride(out Vector3 brained)) dir = brained;

            if (ov.AimOverride(out Vector3 aim, out _)) dir = aim;
        }
    }
}
