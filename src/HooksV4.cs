/*
 * Installs Harmony patches on game methods for attacks, weapon collisions, damage-over-time pings,
 * chain lightning, incoming hits, melee swings, water contact and damage taken, and provides the
 * prefix and postfix bodies they call. Apply is called with a Harmony instance and sends each
 * patch through Patch, which logs and skips targets that are missing or fail to patch. Prefixes
 * that return false stop the game's method from running, which is how attacks are gated and water
 * buoyancy is replaced. The handlers share a flag marking water damage, a cache of water colliders
 * and a lazily looked-up layer index.
 */
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace CinematicOverhaul
{
    // V4 patches, each guarded so a missing target just degrades quietly.
    internal static class HooksV4
    {
        /// <summary>
        /// Handler names are passed as strings and resolved as methods on HooksV4, so each string
        /// must match a method name below.
        /// </summary>
        public static void Apply(Harmony h)
        {
            // Attack gating: blocked or unaimed units don't swing, blocked weapons don't hit.
            Patch(h, AccessTools.Method(typeof(Unit), nameof(Unit.Attack),
                new[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3) }), "Attack_Block");
            // OnCollisionEnter is looked up by string, so if the game lacks it AccessTools returns
            // null and Patch only logs a warning.
            Patch(h, AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter"), "Weapon_Block");

            // DoT elements: damage-over-time pings apply their element.
            Patch(h, AccessTools.Method(typeof(DamageOverTimeEffect), "Ping"), null, "Dot_Postfix");

            // Chain lightning: hits during a chain count as lightning.
            Patch(h, AccessTools.Method(typeof(ChainLightning), "DoEffect"), "Chain_Prefix");

            // Velocity-aware combat: what is hitting the unit, and how fast.
            Patch(h, AccessTools.Method(typeof(Unit), nameof(Unit.WasAttacked)), null, "WasAttacked_Postfix");
            Patch(h, AccessTools.Method(typeof(MeleeWeapon), "Attack"), null, "MeleeAttack_Postfix");

            // Buoyancy physics: our own, in place of vanilla Water.OnTriggerStay.
            Patch(h, AccessTools.Method(typeof(Water), "OnTriggerStay"), "WaterStay_Prefix");

            // Headshots: extra damage on hits to the head.
            var take = AccessTools.Method(typeof(HealthHandler), "TakeDamage");
            // When TakeDamage is missing, no headshot patch is attempted and no warning is logged.
            if (take != null)
            {
                var p = take.GetParameters();
                // Headshot_Prefix rewrites its first argument as a ref float, so it is patched
                // only when that parameter really is a float.
                bool damageFirst = p.Length > 0 && p[0].ParameterType == typeof(float);
                if (damageFirst) Patch(h, take, "Headshot_Prefix");
                else Plugin.Log.LogWarning("Headshots: HealthHandler.TakeDamage doesn't take damage first; headshot damage disabled.");
            }
        }

        static void Patch(Harmony h, System.Reflection.MethodInfo target, string prefix, string postfix = null)
        {
            // A null target means the game lacks the method, so only that feature is lost and the
            // remaining patches still run.
            if (target == null) { Plugin.Log.LogWarning("Hook target not found for " + (prefix ?? postfix) + "; that feature is off."); return; }
            try
            {
                h.Patch(target,
                    prefix == null ? null : new HarmonyMethod(typeof(HooksV4), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(HooksV4), postfix));
            }
            catch (System.Exception e)
            {
                // Catching here lets one failed patch leave the rest of Apply working.
                Plugin.Log.LogError("Failed to patch " + target.DeclaringType.Name + "." + target.Name + " (" + (prefix ?? postfix) + "): " + e.Message);
            }
        }

        // True only while overhaul water physics applies its contact damage.
        internal static bool InWaterDamage;

        /// <summary>
        /// Harmony prefix: returning false skips Unit.Attack, and null data or any exception falls
        /// back to true so the vanilla attack runs.
        /// </summary>
        static bool Attack_Block(Landfall.TABS.Unit __instance)
        {
            try
            {
                if (__instance == null || __instance.data == null) return true;
                var ou = OverhaulUnit.For(__instance.data);
                if (ou != null && ou.AttackBlocked) return false;   // attack blocked
                // The attack is skipped whenever AimGate() returns true.
                if (ou != null && ou.AimGate()) return false;       // aim gate not passed
            }
            catch { }
            return true;
        }

        /// <summary>
        /// -2 means "not looked up yet", which keeps it apart from the -1 that NameToLayer returns
        /// for an unknown layer. A -1 never equals a real object layer, so contact damage stays
        /// off.
        /// </summary>
        static int mainRigLayer = -2;

        // Cached per-water collider, so GetComponent isn't called on every contact.
        static readonly System.Collections.Generic.Dictionary<int, Collider> waterCols
            = new System.Collections.Generic.Dictionary<int, Collider>();

        // Our buoyancy, replacing vanilla Water.OnTriggerStay entirely. Contact
        // damage only applies to colliders on the MainRig layer.
        static bool WaterStay_Prefix(Water __instance, Collider other)
        {
            // With no collider or water, returning true hands the contact to vanilla.
            if (other == null || __instance == null) return true;
            if (!WaterPhysics.On)
            {
                // Drowning-only (water physics off): vanilla buoyancy but no
                // contact damage, since V5Hooks owns drowning damage.
                return !V5Hooks.DrowningActive || VanillaWaterNoDamage(__instance, other);
            }
            try
            {
                var body = other.attachedRigidbody;
                if (body == null) body = other.GetComponentInParent<Rigidbody>();
                // Returning false with no rigidbody skips vanilla too, so such contacts get no
                // force at all.
                if (body == null) return false;

                int caid = __instance.GetInstanceID();
                // A cached entry whose collider was destroyed compares equal to null, so it is
                // fetched again. Once the cache holds more than 256 entries it is emptied all at
                // once.
                if (!waterCols.TryGetValue(caid, out var collider) || collider == null)
                {
                    collider = __instance.GetComponent<Collider>();
                    if (waterCols.Count > 256) waterCols.Clear();
                    waterCols[caid] = collider;
                }
                var wt = __instance.transform;
                // The water surface is the top of the collider's bounds, falling back to the water
                // transform's height.
                float surfaceY = collider != null ? collider.bounds.max.y : wt.position.y;
                var data = WaterPhysics.RootData(other);
                // Depth below the sink line times 10, clamped to 0..10, then scaled by the frame
                // time. Example: water at y 0, offset 0.5, object at 0.2 gives 3 × deltaTime.
                float weight = Mathf.Clamp((wt.position.y + __instance.waterSinkOffset - other.transform.position.y) * 10f, 0f, 10f)
                               * Time.deltaTime;
                if (data != null)
                {
                    if (mainRigLayer == -2) mainRigLayer = LayerMask.NameToLayer("MainRig");
                    if (__instance.damageOverTime != 0f && !data.Dead
                        && other.gameObject.layer == mainRigLayer && data.healthHandler != null && !V5Hooks.DrowningActive)
                    {
                        // The finally below clears the flag even if TakeDamage throws, so it never
                        // stays set past this call.
                        InWaterDamage = true;
                        // damageOverTime works as percent of max health per second. Example: 5
                        // with maxHealth 200 and deltaTime 0.02 deals 0.2 this frame.
                        try { data.healthHandler.TakeDamage(__instance.damageOverTime * Time.deltaTime * (0.01f * data.maxHealth), Vector3.zero, null, default(DamageType)); }
                        finally { InWaterDamage = false; }
                    }
                    // Caps sinceGrounded at 1 while in water and leaves smaller values unchanged.
                    data.sinceGrounded = Mathf.Clamp(data.sinceGrounded, float.NegativeInfinity, 1f);
                }
                var stream = __instance.streamForce != 0f ? __instance.streamForce * weight * wt.forward : Vector3.zero;
                WaterPhysics.Apply(body, surfaceY, data, stream);
                // Returning false means vanilla buoyancy never runs on top of WaterPhysics.Apply.
                // On an exception the catch reports it and lets vanilla handle that contact.
                return false;
            }
            catch (System.Exception e) { WaterPhysics.Report(e); return true; }
        }

        // Drowning without buoyancy: vanilla Water.OnTriggerStay minus its
        // contact damage.
        static bool VanillaWaterNoDamage(Water w, Collider other)
        {
            try
            {
                // Mirrors vanilla forces: dead-body lift, buoyancy and stream, all scaled by the
                // same clamped depth weight used above.
                var body = other.GetComponentInParent<Rigidbody>();
                if (body == null) return false;
                var dataH = other.transform.root.GetComponentInChildren<DataHandler>();
                if (dataH != null)
                {
                    float weight = Mathf.Clamp((w.transform.position.y + w.waterSinkOffset - other.transform.position.y) * 10f, 0f, 10f)
                                   * Time.deltaTime;
                    if (dataH.Dead && w.deadForce != 0f)
                        body.AddForce(w.deadForce * weight * Vector3.up, ForceMode.Acceleration);
                    dataH.sinceGrounded = Mathf.Clamp(dataH.sinceGrounded, float.NegativeInfinity, 1f);
                    body.AddForce(w.force * weight * Vector3.up, ForceMode.Acceleration);
                    body.AddForce(w.streamForce * weight * w.transform.forward, ForceMode.Acceleration);
                }
                // This runs for every contact call, so velocities shrink to 15% each time and
                // moving bodies slow sharply.
                body.angularVelocity *= 0.15f;   // water drag
                body.velocity *= 0.15f;
                // False skips the vanilla method, whose contact damage this copy leaves out.
                return false;
            }
            catch { return true; }
        }

        static bool Weapon_Block(CollisionWeapon __instance)
        {
            // Returning false skips OnCollisionEnter, so a blocked weapon's contact does nothing.
            // Errors fall through to the vanilla hit.
            try { if (__instance != null && OverhaulUnit.WeaponBlocked(__instance.gameObject)) return false; } catch { }
            return true;
        }

        static void Dot_Postfix(DamageOverTimeEffect __instance)
        {
            try
            {
                if (__instance == null) return;
                var u = __instance.transform.root.GetComponent<Unit>();
                var ou = u != null && u.data != null ? OverhaulUnit.For(u.data) : null;
                // OnDotPing runs even when element reactions are switched off in the config.
                if (ou != null) V5Hooks.OnDotPing(__instance, ou);
                if (!Cfg.ElementReactions.Value || ou == null) return;
                // The effect's object name plus its color name picks the element.
                var s = __instance.gameObject.name;
                if (__instance.color != null && !string.IsNullOrEmpty(__instance.color.colorName)) s += " " + __instance.color.colorName;
                // An element of 0 means the name matched none, and nothing is applied.
                int el = HitClassifier.ElementOf(s);
                if (el != 0) ou.ElementTouch(el);
            }
            catch { }
        }

        // Tell the unit who attacked it and what came in.
        static void WasAttacked_Postfix(Unit __instance, Rigidbody __0, Rigidbody __1)
        {
            try
            {
                if (__instance != null && __instance.data != null)
                {
                    var ou = OverhaulUnit.For(__instance.data);
                    // __1 is passed as the attacker, and both rigidbody arguments go to
                    // OnIncoming.
                    if (ou != null) { ou.MindAttackedBy(__1); ou.OnIncoming(__0, __1); }
                }
            }
            catch { }
        }

        static void MeleeAttack_Postfix(MeleeWeapon __instance, Vector3 __0, Rigidbody __1)
        {
            try
            {
                // The technique is chosen only when the weapon is mid-swing and bound to unit
                // data.
                if (__instance != null && __instance.isSwinging && __instance.connectedData != null)
                {
                    var ou = OverhaulUnit.For(__instance.connectedData);
                    if (ou != null) ou.ChooseTechnique(__instance, __0, __1);
                }
            }
            catch { }
        }

        // A chained zap is lightning.
        static void Chain_Prefix()
        {
            // Outside an active hit context this does nothing, so chain effects with no current
            // hit are left unmarked.
            if (HitContext.Has) HitContext.Element = 2;
        }

        // Headshots: extra damage on hits to the head; ranged hits get the full
        // multiplier and bullets may instakill. Expects damage first (checked at
        // patch time) and skips bleed ticks, explosions and forced deaths.
        static int headshotLogs;
        /// <summary>
        /// Prefix that scales the incoming damage by ref before TakeDamage applies it. Example: a
        /// multiplier of 3 stays 3 for bullets and pierces but becomes Lerp(1,3,0.5) = 2 for melee.
        /// With instakill on, a bullet to a unit at 50/100 health deals at least 50 + 200 = 250. A
        /// head hit means the rig part is the head bone or its direct child. Beasts are skipped,
        /// and only the first three headshots are logged because the counter advances only while
        /// debug logging is on.
        /// </summary>
        static void Headshot_Prefix(HealthHandler __instance, ref float __0)
        {
            try
            {
                if (HitContext.BleedTick || !HitContext.Has || HitContext.Explosion || HitContext.Rig == null || Hooks.ForceDie) return;
                var data = Ref.HealthData(__instance);
                if (data == null || data.Dead || data.head == null) return;
                var t = HitContext.Rig.transform;
                bool isHead = t == data.head || t.parent == data.head;
                if (!isHead) return;
                // Beasts are headshot-immune.
                var beast = OverhaulUnit.For(data);
                if (beast != null && beast.IsBeast) return;
                var kind = HitContext.Kind;
                bool ranged = kind == HitKind.Bullet || kind == HitKind.Pierce;
                float mult = Mathf.Max(1f, Cfg.HeadshotMultiplier.Value);
                if (!ranged) mult = Mathf.Lerp(1f, mult, 0.5f);   // melee heads: milder bonus
                __0 *= mult;
                if (Cfg.HeadshotInstakill.Value && kind == HitKind.Bullet)
                    __0 = Mathf.Max(__0, data.health + data.maxHealth * 2f);
                if (beast != null) beast.NoteHeadshot();
                if (Cfg.DebugLog.Value && headshotLogs++ < 3)
                    Plugin.Log.LogInfo("Headshot: x" + mult.ToString("0.0") + (ranged ? " (ranged)" : " (melee)"));
            }
            catch { }
        }
    }
}
