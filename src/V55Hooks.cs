/*
 * Installs Harmony patches on game methods, logging a warning when a target is missing instead of
 * failing. One postfix stretches the countdown of RemoveAfterSeconds objects that
 * HitClassifier.ElementOf places in element 1. Another turns ranged-weapon shots into muzzle
 * flashes, smoke and shake, classifying each weapon by name and caching the result. AfterBlast
 * adds lights, gunpowder effects, scorch marks and concussion for stronger explosions, and a
 * prefix skips StandingHandler's update for units registered as swimming. All state lives in
 * static dictionaries and sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul;

internal static class V52Hooks
{
    /// <summary>
    /// This is null when the field can't be found, and Apply then skips the patch.
    /// </summary>
    internal static readonly AccessTools.FieldRef<RemoveAfterSeconds, float> RemoveCounter =
        SafeRef<RemoveAfterSeconds, float>("counter");

    /// <summary>
    /// Wraps FieldRefAccess so a missing field logs a warning and yields null instead of throwing
    /// during static initialisation.
    /// </summary>
    private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name) where T : class
    {
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e) { Plugin.Log.LogWarning($"Field {typeof(T).Name}.{name} not found ({e.Message})"); return null; }
    }

    public static void Apply(Harmony h)
    {
        try
        {
            MethodInfo remove = AccessTools.Method(typeof(RemoveAfterSeconds), "Start");
            if (remove != null && RemoveCounter != null)
            {
                h.Patch(remove, postfix: new HarmonyMethod(typeof(V52Hooks), nameof(RemoveStart_Postfix)));
            }
            else Plugin.Log.LogWarning("RemoveAfterSeconds.Start not found; lingering fire keeps its vanilla length.");
        }
        catch (Exception ex) { V5Hooks.Report("patch 5.2", ex); }
    }

    /// <summary>
    /// Runs after Start. A factor within 0.01 of 1 is skipped, as are objects carrying a Unit;
    /// otherwise the counter is multiplied by the setting clamped to 0.25..6. Example: 2 doubles
    /// the counter, and 10 acts as 6.
    /// </summary>
    private static void RemoveStart_Postfix(RemoveAfterSeconds __instance)
    {
        try
        {
            if (__instance == null || !Cfg5.On || Cfg52.FireVisualLength == null) return;
            float len = Mathf.Clamp(Cfg52.FireVisualLength.Value, 0.25f, 6f);
            if (Mathf.Abs(len - 1f) < 0.01f || __instance.GetComponent<Unit>() != null) return;
            if (HitClassifier.ElementOf(__instance.gameObject.name) != 1) return;
            RemoveCounter(__instance) *= len;
        }
        catch (Exception ex) { V5Hooks.Report("fire length", ex); }
    }
}

internal static class V55Hooks
{
    private enum Gun : byte { None, Small, Big }
    /// <summary>
    /// Keyed by the raw weapon-plus-projectile name, so each pairing is classified only once.
    /// </summary>
    private static readonly Dictionary<string, Gun> kinds = new Dictionary<string, Gun>();
    /// <summary>
    /// Maps a weapon's instance id to the Time.time of its last flash.
    /// </summary>
    private static readonly Dictionary<int, float> lastFlash = new Dictionary<int, float>();
    private static int flashFrame = -1;
    /// <summary>
    /// Shared by the muzzle and blast handlers, so only the first three failures across both get
    /// logged.
    /// </summary>
    private static int errors;
    private static int flashesThisFrame;

    public static void Apply(Harmony h)
    {
        try
        {
            MethodInfo stats = AccessTools.Method(typeof(RangeWeapon), "SetProjectileStats");
            if (stats == null)
            {
                Plugin.Log.LogWarning("RangeWeapon.SetProjectileStats not found; muzzle flashes and gun smoke are off.");
                return;
            }
            h.Patch(stats, postfix: new HarmonyMethod(typeof(V55Hooks), nameof(ProjectileStats_Postfix)));
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"Muzzle hook failed ({ex.Message}); muzzle flashes and gun smoke are off."); }
    }

    // Gun size comes from the weapon's own parts at first fire. Bows, thrown weapons and spells are excluded by name.
    private static readonly string[] SmallGunWords = { "musket", "gun", "pistol", "rifle", "blunderbuss", "minigun", "gatling", "flintlock",
        "revolver", "sniper", "shotgun", "handcannon", "hand cannon", "m1911", "glock", "barrett", "ak47", "ak-47", "m16", "m4a1", "mp5",
        "mg42", "mg-42", "carbine", "kar98", "mauser", "colt", "deagle", "bullet", "arquebus" };
    private static readonly string[] BigGunWords = { "cannon", "tank", "artillery", "howitzer", "mortar", "shell", "flak", "bombard", "culverin", "cannonball" };
    private static readonly string[] NotGunWords = { "bow", "arrow", "crossbow", "ballista", "catapult", "trebuchet", "boulder", "rock",
        "spear", "javelin", "throw", "magic", "wand", "staff", "laser", "blaster", "zeus", "lightning", "ice", "snow", "water", "bubble", "candy", "potion" };

    /// <summary>
    /// The order of checks matters. Rocket or missile always means Big; after that, any excluded
    /// word gives None, and big words are checked before small ones, so a name matching both is
    /// Big. Example: "Musket(Clone) Bullet" becomes "musket  bullet" → Small, while "Crossbow
    /// Arrow" → None.
    /// </summary>
    private static Gun KindOf(RangeWeapon w, GameObject spawned)
    {
        string raw = w.gameObject.name + " " + (spawned != null ? spawned.name : "");
        if (kinds.TryGetValue(raw, out Gun g)) return g;
        string s = raw.ToLowerInvariant().Replace("(clone)", "");
        g = Gun.None;
        if (s.Contains("rocket") || s.Contains("missile")) g = Gun.Big;
        else if (!Any(s, NotGunWords))
        {
            if (Any(s, BigGunWords)) g = Gun.Big;
            else if (Any(s, SmallGunWords)) g = Gun.Small;
        }
        kinds[raw] = g;
        if (Cfg.LogHitTypes.Value) Plugin.Log.LogInfo($"Muzzle: '{s.Trim()}' -> {g}");
        return g;
    }

    private static bool Any(string s, string[] words)
    {
        for (int i = 0; i < words.Length; i++) if (s.Contains(words[i])) return true;
        return false;
    }

    private static void ProjectileStats_Postfix(RangeWeapon __instance, GameObject spawnedObject, Vector3 spawnDir, Transform ___shootPosition)
    {
        try
        {
            if (__instance == null || spawnedObject == null || !OverhaulManager.InBattle ||
                (!Cfg55.On(Cfg55.MuzzleFlashes) && !Cfg55.On(Cfg55.MuzzleSmoke))) return;
            Gun kind = KindOf(__instance, spawnedObject);
            if (kind == Gun.None) return;
            // At most six shots per frame are handled, and later shots that frame get no effects.
            // Shots held back by the per-weapon gap below still count toward the six.
            if (Time.frameCount != flashFrame) { flashFrame = Time.frameCount; flashesThisFrame = 0; }
            if (flashesThisFrame >= 6) return;
            flashesThisFrame++;
            // Prefers the weapon's private shootPosition field, which Harmony injects through the
            // triple-underscore parameter name.
            Vector3 pos = ___shootPosition != null ? ___shootPosition.position : spawnedObject.transform.position;
            // Big guns get flash and smoke at three times the size, plus camera shake.
            float scale = kind == Gun.Big ? 3f : 1f;
            int gid = __instance.GetInstanceID();
            float now = Time.time;
            if (!lastFlash.TryGetValue(gid, out float t) || now - t > 0.07f)   // volley guns fire in bursts; one flash per cycle
            {
                lastFlash[gid] = now;
                FxLights.Muzzle(pos, scale);
                ImpactFX.MuzzleSmoke(pos, spawnDir, scale);
                if (kind == Gun.Big) Cinematics.Shake(pos, 0.12f);
            }
            // Once the table passes 600 weapons it is dropped whole.
            if (lastFlash.Count > 600) lastFlash.Clear();
        }
        catch (Exception ex) { if (errors++ < 3) Plugin.Log.LogWarning($"Muzzle: {ex.Message}"); }
    }

    // Animal roar / stomp blasts say so by name; anything planted under a unit reads the unit's flags instead.
    private static readonly string[] AnimalBlastWords = { "stomp", "trample", "footstep", "roar" };
    private static readonly Dictionary<string, bool> animalNames = new Dictionary<string, bool>();

    /// <summary>
    /// Name matches are cached per object name. Otherwise, an explosion parented under something
    /// holding a DataHandler is judged by whether that unit IsBeast. Any exception counts as not
    /// animal.
    /// </summary>
    internal static bool IsAnimalBlast(Explosion e)
    {
        if (e == null) return false;
        try
        {
            string raw = e.gameObject.name;
            if (!animalNames.TryGetValue(raw, out bool yes)) animalNames[raw] = yes = Any(raw.ToLowerInvariant(), AnimalBlastWords);
            if (yes) return true;
            Transform root = e.transform.root;
            if (root != null && root != e.transform)
            {
                DataHandler d = root.GetComponentInChildren<DataHandler>();
                if (d != null) { OverhaulUnit u = OverhaulUnit.For(d); return u != null && u.IsBeast; }
            }
        }
        catch { }
        return false;
    }

    internal static void AfterBlast(Explosion e)
    {
        try
        {
            // Explosions dealing 20 damage or less get no extra effects.
            if (e == null || e.damage <= 20f || !OverhaulManager.InBattle) return;
            if (Cfg56.NoDust && IsAnimalBlast(e)) return;   // dust and quake only; the damage stays whatever it was
            Vector3 p = e.transform.position;
            bool gun = FireStarter.IsGunpowder(e);
            FxLights.Blast(p, e.radius, e.damage, gun);
            if (gun)
            {
                ImpactFX.GunpowderBlast(p, e.radius, e.damage);
                // Only gunpowder blasts of 60 damage or more leave a scorch.
                if (e.damage >= 60f) GroundScars.ScorchAt(p, e.radius);
            }
            Cinematics.Concuss(p, e.radius, e.damage);
        }
        catch (Exception ex) { if (errors++ < 3) Plugin.Log.LogWarning($"Blast: {ex.Message}"); }
    }
}

// Units marked as swimming skip the game's standing logic, so they don't walk on the bottom of deep water.
internal static class V58Hooks
{
    /// <summary>
    /// Holds the DataHandler instance ids of units currently marked as swimming through
    /// SetSwimming.
    /// </summary>
    private static readonly HashSet<int> swimmers = new HashSet<int>();
    private static AccessTools.FieldRef<StandingHandler, DataHandler> dataRef;
    private static int errors;

    public static void Apply(Harmony h)
    {
        try
        {
            MethodInfo m = AccessTools.Method(typeof(StandingHandler), "BatchedFixedUpdate");
            if (m == null) { Plugin.Log.LogWarning("StandingHandler.BatchedFixedUpdate not found; units will stand on the bottom of deep water."); return; }
            // Reads the handler's private data field to learn which unit it belongs to.
            dataRef = AccessTools.FieldRefAccess<StandingHandler, DataHandler>("data");
            h.Patch(m, prefix: new HarmonyMethod(typeof(V58Hooks), nameof(Standing_Prefix)));
        }
        catch (Exception e) { Plugin.Log.LogError($"Failed to patch StandingHandler (swimming): {e.Message}"); }
    }

    internal static void SetSwimming(DataHandler d, bool on)
    {
        if (d == null) return;
        if (on) swimmers.Add(d.GetInstanceID()); else swimmers.Remove(d.GetInstanceID());
    }

    internal static void Clear() { swimmers.Clear(); }

    /// <summary>
    /// Returning false makes Harmony skip the original BatchedFixedUpdate for swimmers. The
    /// empty-set check keeps the common case cheap, and on an error the original still runs.
    /// </summary>
    private static bool Standing_Prefix(StandingHandler __instance)
    {
        if (swimmers.Count == 0) return true;
        try
        {
            DataHandler d = dataRef(__instance);
            return d == null || !swimmers.Contains(d.GetInstanceID());
        }
        catch (Exception e) { if (errors++ < 3) Plugin.Log.LogWarning($"Swimming: {e.Message}"); return true; }
    }
}
