/*
 * Classifies each incoming hit by its source's name and physics, records it in the static
 * HitContext around the game's own hit calls, and turns the damage that HealthHandler.TakeDamage
 * applies into a reaction on the unit's OverhaulUnit. Hooks.Apply installs Harmony patches, and
 * the collision and projectile prefixes call HitClassifier and then HitContext.Set. The TakeDamage
 * prefix snapshots health, and the postfix measures the damage dealt and either calls OnHit at
 * once or, during an explosion, sums it per unit until Explosion_Finalizer delivers it. Finalizers
 * balance HitContext's Depth counter so the context is reset only when the outermost hit ends, and
 * Die_Prefix can swap the native death for a staged one while damage is being applied.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Decides hit kind, power and sharpness from lowercase substring matches on the cleaned object
    /// name, falling back to speed, force, scale and mass, and caches each result so later hits
    /// skip the word scans.
    /// </summary>
    static class HitClassifier
    {
        /// <summary>
        /// Keyed by cleaned projectile name and holding kind and power only; the first projectile
        /// seen under a name fixes the kind for every later one with that name, whatever its speed.
        /// </summary>
        static readonly Dictionary<string, Info> projectiles = new Dictionary<string, Info>();
        /// <summary>
        /// Keyed as name plus rounded mass (for example "club#12" for mass 11.6), so the same
        /// prefab at different masses is classified separately.
        /// </summary>
        static readonly Dictionary<string, Info> weapons = new Dictionary<string, Info>();

        /// <summary>
        /// Matched as substrings of the cleaned name, so a word counts anywhere inside it, not only
        /// as a whole word.
        /// </summary>
        static readonly string[] HeavyWords =
        {
            "cannon", "boulder", "catapult", "trebuchet", "rock", "stone", "barrel", "meteor",
            "anchor", "log", "mortar", "keg", "bomb", "siege", "ballista", "wreck"
        };
        /// <summary>
        /// Checked before HeavyWords in Projectile, so a name such as "hand cannon" is a Bullet
        /// even though it also contains "cannon".
        /// </summary>
        static readonly string[] BulletWords =
        {
            "bullet", "musket", "gun", "pistol", "rifle", "blunderbuss", "minigun", "gatling", "flintlock", "revolver",
            "sniper", "shotgun", "pellet", "laser", "blaster", "pew", "hand cannon", "handcannon",
            "m1911", "glock", "barrett", "ak47", "ak-47", "m16", "m4a1", "mp5", "mg-42", "mg42", "carbine", "ammo", "kar98", "mauser", "colt", "deagle"
        };
        /// <summary>
        /// Used only by Projectile; Weapon never consults this list.
        /// </summary>
        static readonly string[] PierceWords =
        {
            "arrow", "bolt", "spear", "javelin", "harpoon", "dart", "knife", "kunai",
            "shuriken", "throw", "axe", "dagger", "lance", "needle", "quill", "thorn", "pilum"
        };
        /// <summary>
        /// Only sets the sharp flag in Weapon and never changes the kind; "axe" appears here and in
        /// PierceWords.
        /// </summary>
        static readonly string[] SharpWords =
        {
            "sword", "axe", "blade", "katana", "halberd", "scythe", "glaive", "cleaver",
            "saber", "sabre", "machete", "scimitar", "falchion", "claymore", "executioner",
            "guillotine", "naginata", "sickle", "dao", "rapier", "cutlass", "zweihander"
        };
        // point-thrust weapons: only these skewer (stab). All 'sharp' ones slice.
        static readonly string[] PointWords =
        {
            "spear", "pike", "lance", "trident", "pitchfork", "fork", "dagger", "knife",
            "rapier", "estoc", "stiletto", "bayonet", "javelin", "pilum", "harpoon", "kunai"
        };
        /// <summary>
        /// Cache for Pointed, keyed by the raw name before Clean, and not emptied by Clear.
        /// </summary>
        static readonly Dictionary<string, bool> pointed = new Dictionary<string, bool>();

        /// <summary>
        /// Matched after ElectricWords, so a name containing words from both lists is electric.
        /// </summary>
        static readonly string[] FireWords =
        {
            // fire projectiles/attacks get a distinct burn + ignition look
            "fire", "flame", "burn", "molotov", "napalm", "inferno", "blaze", "torch", "dragon", "lava", "magma", "ember", "pyro", "phoenix", "hellfire"
        };
        /// <summary>
        /// Checked first in ElementOf: a name like "firestorm" contains "fire" and "storm" and
        /// yields 2.
        /// </summary>
        static readonly string[] ElectricWords =
        {
            // lightning bolts / shocks get a jolt + electric glow
            "lightning", "zeus", "tesla", "shock", "electric", "thunder", "storm", "spark", "volt", "zap", "lighting"
        };
        /// <summary>
        /// Cache for ElementOf keyed by the raw name; "Fireball(Clone)" and "Fireball" get separate
        /// entries with the same value, and Clear leaves it intact.
        /// </summary>
        static readonly Dictionary<string, int> elements = new Dictionary<string, int>();

        // 0 none, 1 fire, 2 electric (by source name)
        public static int ElementOf(string rawName)
        {
            // A null name returns 0 without being cached.
            if (rawName == null) return 0;
            if (elements.TryGetValue(rawName, out int e)) return e;
            string n = Clean(rawName);
            // Nested ternary: electric words win, then fire, else 0.
            e = Any(n, ElectricWords) ? 2 : Any(n, FireWords) ? 1 : 0;
            elements[rawName] = e;
            return e;
        }

        /// <summary>
        /// Cached per raw name; only the PointWords list decides, so a sharp blade that is not
        /// listed there is not pointed.
        /// </summary>
        public static bool Pointed(string rawName)  // thrust weapon (can stab/impale)
        {
            if (rawName == null) return false;
            if (pointed.TryGetValue(rawName, out bool p)) return p;
            p = Any(Clean(rawName), PointWords);
            pointed[rawName] = p;
            return p;
        }

        /// <summary>
        /// Returns on the first listed word found in n; the lists must stay lowercase because n is
        /// lowercased by Clean.
        /// </summary>
        static bool Any(string n, string[] words)
        {
            for (int i = 0; i < words.Length; i++) if (n.Contains(words[i])) return true;
            return false;
        }

        /// <summary>
        /// Cache record shared by both caches; Projectile stores only kind and power in it.
        /// </summary>
        class Info
        {
            public HitKind kind;
            public float power;
            public bool sharp;
            public bool point;        // pointed (spear/dagger) — can stab & impale
        }

        /// <summary>
        /// Fills direction on every call, but kind and power come from the cache after the first
        /// sighting of a name. Defaults are Pierce, power 1 and the projectile's forward vector.
        /// </summary>
        public static void Projectile(ProjectileHit p, out HitKind kind, out float power,
                                      out Vector3 velocity)
        {
            kind = HitKind.Pierce;
            power = 1f;
            velocity = p.transform.forward;
            var mt = p.GetComponent<MoveTransform>();
            float speed = 0f;
            // A MoveTransform velocity replaces the forward vector only above 0.1, so a nearly
            // stopped projectile keeps its facing as its direction.
            if (mt != null) { speed = mt.velocity.magnitude; if (speed > 0.1f) velocity = mt.velocity; }

            string n = Clean(p.gameObject.name);
            // The cache check comes after velocity is read, so the returned direction always
            // reflects this hit.
            if (projectiles.TryGetValue(n, out var cached)) { kind = cached.kind; power = cached.power; return; }

            // The floor of 100 keeps the heavy threshold positive for the division that derives
            // power below.
            float hv = Mathf.Max(100f, Cfg.HeavyProjectileForce.Value);
            float force = p.force;
            // Order of tests: name lists, then speed at least 75 with damage under 400 and scale.x
            // at most 1.6 gives Bullet, then force at least hv or scale.x over 1.6 gives Heavy,
            // then speed at least 90 gives Bullet, else Pierce. The third test is reached only by
            // a small, fast projectile with damage 400 or more and force under hv.
            string why;
            // name first...
            if (Any(n, BulletWords)) { kind = HitKind.Bullet; why = "name"; }
            else if (Any(n, HeavyWords)) { kind = HitKind.Heavy; why = "name"; }
            else if (Any(n, PierceWords)) { kind = HitKind.Pierce; why = "name"; }
            // ...then mechanical clues when the name says nothing
            else if (speed >= 75f && p.damage < 400f && p.transform.lossyScale.x <= 1.6f)
            { kind = HitKind.Bullet; why = "speed/damage"; }
            else if (force >= hv || p.transform.lossyScale.x > 1.6f)
            { kind = HitKind.Heavy; why = "force/size"; }
            else if (speed >= 90f)
            { kind = HitKind.Bullet; why = "speed"; }
            else { kind = HitKind.Pierce; why = "default"; }

            // Heavy power is force over hv clamped to 1..3: with hv 100, force 250 gives 2.5, and
            // a large projectile with force 50 gives 0.5, raised to 1. Every other kind keeps
            // power 1.
            if (kind == HitKind.Heavy) power = Mathf.Clamp(force / hv, 1f, 3f);

            // Stored before logging, so the log line appears once per cleaned name.
            projectiles[n] = new Info { kind = kind, power = power };
            if (Cfg.LogHitTypes.Value)
                Plugin.Log.LogInfo($"Hit type: projectile '{n}' -> {kind} (by {why}; force {force:0}, damage {p.damage:0}, speed {speed:0})");
        }

        /// <summary>
        /// Unlike Projectile, only the fixed per-weapon part is cached; the swing speed from this
        /// collision scales power on every call.
        /// </summary>
        public static void Weapon(CollisionWeapon w, Collision c, out HitKind kind, out float power, out bool sharp)
        {
            string n = Clean(w.gameObject.name);
            float mag = c.relativeVelocity.magnitude;
            var rb = w.GetComponent<Rigidbody>();
            // Without a rigidbody, mass counts as 1, which also sets the "#1" part of the key.
            float mass = rb != null ? rb.mass : 1f;

            // Rounded mass in the key means masses 11.6 and 12.4 share one entry.
            string key = n + "#" + Mathf.RoundToInt(mass);
            if (!weapons.TryGetValue(key, out var cached))
            {
                cached = new Info();
                // A weapon whose rigidbody is one of the owning unit's own rigs is treated as a
                // body strike instead of a held or thrown weapon.
                var hd = w.GetComponentInParent<DataHandler>();
                if (hd != null && rb != null && hd.allRigs != null && hd.allRigs.AllRigs != null
                    && Array.IndexOf(hd.allRigs.AllRigs, rb) >= 0)
                {
                    // a regular body weapon (hand/foot/head): a strong one hits
                    // as heavy melee, an ordinary one as melee; the swing speed
                    // keeps scaling it
                    cached.kind = mass >= 150f ? HitKind.HeavyMelee : HitKind.Melee;
                    // Body strikes of mass 150 or more get mass over 300 clamped to 1..3: mass 600
                    // gives 2, and mass 200 gives 0.67, raised to 1.
                    cached.power = mass >= 150f ? Mathf.Clamp(mass / 300f, 1f, 3f) : 1f;
                    cached.sharp = false;
                    weapons[key] = cached;
                    if (Cfg.LogHitTypes.Value)
                        Plugin.Log.LogInfo($"Hit type: body strike '{n}' -> {cached.kind} (mass {mass:0.0})");
                    // Returns before the shared tail below; the swing factor is mag over 9 clamped
                    // to 0.6..1.6, so mag 18 gives 1.6 and a 600-mass strike reaches 3.2.
                    kind = cached.kind; power = cached.power * Mathf.Clamp(mag / 9f, 0.6f, 1.6f); sharp = false; return;
                }
                // Anything with neither a MeleeWeapon nor a Holdable component counts as thrown or
                // a loose physics object.
                bool melee = w.GetComponent<MeleeWeapon>() != null || w.GetComponent<Holdable>() != null;
                // Sharpness is taken from the name for both branches, including thrown objects.
                cached.sharp = Any(n, SharpWords);
                string why;
                if (!melee)
                {
                    // Heavy by name or by mass at least the configured threshold; power is mass
                    // over that threshold (floored at 1) clamped to 1..3.
                    bool heavy = Any(n, HeavyWords) || mass >= Cfg.HeavyThrownMass.Value;
                    cached.kind = heavy ? HitKind.Heavy : HitKind.Pierce;
                    cached.power = heavy ? Mathf.Clamp(mass / Mathf.Max(1f, Cfg.HeavyThrownMass.Value), 1f, 3f) : 1f;
                    why = "thrown/physics projectile";
                }
                else
                {
                    // Light melee power grows with mass: 0.6 + 0.15 * mass clamped to 0.6..1.2, so
                    // mass 2 gives 0.9 and mass 5 reaches the 1.2 cap.
                    bool heavy = mass >= Cfg.HeavyMeleeMass.Value;
                    cached.kind = heavy ? HitKind.HeavyMelee : HitKind.Melee;
                    cached.power = heavy ? Mathf.Clamp(mass / Mathf.Max(1f, Cfg.HeavyMeleeMass.Value), 1f, 3f)
                                         : Mathf.Clamp(0.6f + mass * 0.15f, 0.6f, 1.2f);
                    why = cached.sharp ? "blade" : "melee";
                }
                weapons[key] = cached;
                if (Cfg.LogHitTypes.Value)
                    Plugin.Log.LogInfo($"Hit type: weapon '{n}' -> {cached.kind} ({why}; mass {mass:0.0})");
            }
            // Per-hit adjustments below work on copies, so the cached entry keeps its unscaled
            // power.
            kind = cached.kind;
            sharp = cached.sharp;
            power = cached.power;
            // a heavy thrown object that barely moves lands as an ordinary blow
            if (kind == HitKind.Heavy && mag < 4f)
            {
                // A heavy thrown object moving under 4 m/s, such as a resting boulder, is
                // downgraded to a plain blow with power 1.
                kind = HitKind.Melee;
                power = 1f;
                return;
            }
            // Melee and heavy melee scale by swing speed: mag 4.5 gives 0.5, raised to 0.6, and
            // mag 13.5 gives 1.5.
            if (kind == HitKind.HeavyMelee || kind == HitKind.Melee)
                power *= Mathf.Clamp(mag / 9f, 0.6f, 1.6f); // faster swing -> wallop
        }

        /// <summary>
        /// Only the two classification caches are emptied; the pointed and element caches persist.
        /// </summary>
        public static void Clear() { projectiles.Clear(); weapons.Clear(); }

        /// <summary>
        /// Lowercases, removes the first "(clone)" (7 characters) and trims, so "Arrow(Clone)"
        /// becomes "arrow"; null or empty yields "", which matches no word.
        /// </summary>
        static string Clean(string n)
        {
            if (string.IsNullOrEmpty(n)) return "";
            n = n.ToLowerInvariant();
            int i = n.IndexOf("(clone)");
            if (i >= 0) n = n.Remove(i, 7);
            return n.Trim();
        }
    }

    // What the game asked us to hit. TakeDamage is the one gateway for hit
    // reactions, but it strips all context. The collision/projectile/explosion
    // prefixes record it here, and their finalizers clear it again.
    static class HitContext
    {
        /// <summary>
        /// True while a collision, projectile or explosion context is open; TakeDamage_Postfix
        /// treats damage without it as context-free.
        /// </summary>
        public static bool Has;
        public static Vector3 Point;
        public static Vector3 Normal;
        public static Rigidbody Rig;
        public static bool Explosion;
        public static Vector3 ExplosionCenter;
        public static float ExplosionRadius;
        /// <summary>
        /// Set directly by Explosion_Prefix to Explosion, and reset to Unknown when the outermost
        /// context closes.
        /// </summary>
        public static HitKind Kind;
        public static float Power = 1f;
        public static bool Sharp;
        public static Vector3 Velocity;
        public static bool Stab;      // weapon is a pointed thrust type (can pin & impale)
        /// <summary>
        /// Counts open contexts: each Set or prefix increment is matched by one Clear from a
        /// finalizer, and only the last Clear resets the fields.
        /// </summary>
        public static int Depth;      // nesting (hit reactions can cascade)
        // damage that is not a blow at all (a bleed or burn tick)
        public static bool BleedTick;
        public static int Element;   // 0 none, 1 fire, 2 electric, set at each hit prefix
        /// <summary>
        /// -1 means no team was recorded; only ProjectileHit_Prefix fills it in the shown code.
        /// </summary>
        public static int AttackerTeam = -1;  // attacker's team, -1 when unknown
        public static UnityEngine.Rigidbody WeaponRig;  // attacking weapon's own rigidbody
        public static DataHandler AttackerData;  // projectile/weapon attacker

        /// <summary>
        /// Overwrites the whole context, including Element, Stab and attacker fields, so callers
        /// assign those after calling it. A nested Set replaces the outer hit's values, and they
        /// are not restored when the inner hit ends.
        /// </summary>
        public static void Set(Vector3 point, Vector3 normal, Rigidbody rig, HitKind kind, float power, bool sharp, Vector3 velocity)
        {
            Has = true;
            Point = point;
            Normal = normal;
            Rig = rig;
            Explosion = false;
            Kind = kind;
            Power = power;
            Sharp = sharp;
            Stab = false;
            Velocity = velocity;
            Element = 0;
            AttackerTeam = -1;  // dangerous default = unknown (no false protection)
            AttackerData = null;
            WeaponRig = null;
            Depth++;
        }

        /// <summary>
        /// Resets only when the count reaches zero, and clamps it there so an extra Clear cannot
        /// drive it negative. Point, Normal, the explosion centre and radius, and BleedTick are
        /// left as they were.
        /// </summary>
        public static void Clear()
        {
            Depth--;
            if (Depth <= 0)
            {
                Depth = 0;
                Has = false;
                Rig = null;
                Explosion = false;
                Kind = HitKind.Unknown;
                Power = 1f;
                Sharp = false;
                Stab = false;
                Velocity = Vector3.zero;
                Element = 0;
                AttackerTeam = -1;
                AttackerData = null;
                WeaponRig = null;
            }
        }
    }

    /// <summary>
    /// Installs the Harmony patches and holds the handlers that connect the game's hit, death,
    /// spawn and movement calls to the overhaul.
    /// </summary>
    static class Hooks
    {
        // true while HealthHandler.TakeDamage runs
        internal static bool InDamage;
        // when set, Die runs natively without a staged death
        internal static bool ForceDie;

        /// <summary>
        /// Filled by TakeDamage_Postfix during one Explode and drained by Explosion_Finalizer.
        /// </summary>
        static readonly List<PendingBlast> blasts = new List<PendingBlast>();
        /// <summary>
        /// Reused buffers, kept index-aligned with fireProx, for the units a blast reached and
        /// their proximity.
        /// </summary>
        static readonly List<OverhaulUnit> fireUnits = new List<OverhaulUnit>(16);
        static readonly List<float> fireProx = new List<float>(16);

        // One unit's summed share of a single blast.
        class PendingBlast
        {
            /// <summary>
            /// Damage is summed over every limb hit, and prox keeps the maximum; direction, point,
            /// rig and power come from the first limb hit.
            /// </summary>
            public OverhaulUnit u;
            public float damage;
            public Vector3 dir;
            public Vector3 point;
            public Rigidbody rig;
            public float prox;
            public float power;
        }

        /// <summary>
        /// Each target is resolved by name (Die and Attack by their parameter lists), so a renamed
        /// game method disables just that hook.
        /// </summary>
        public static void Apply(Harmony h)
        {
            TryPatch(h, AccessTools.Method(typeof(HealthHandler), "TakeDamage"), "TakeDamage_Prefix", "TakeDamage_Postfix", nameof(TakeDamage_Finalizer));
            TryPatch(h, AccessTools.Method(typeof(HealthHandler), "Die", new[] { typeof(Unit) }), nameof(Die_Prefix));
            TryPatch(h, AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter"), "CollisionWeapon_Prefix", null, nameof(Context_Finalizer));
            TryPatch(h, AccessTools.Method(typeof(ProjectileHit), "DoGameplayEffects"), "ProjectileHit_Prefix", null, nameof(Context_Finalizer));
            TryPatch(h, AccessTools.Method(typeof(Explosion), "Explode"), "Explosion_Prefix", null, nameof(Explosion_Finalizer));
            TryPatch(h, AccessTools.Method(typeof(DataHandler), "Start"), null, nameof(DataHandler_Start_Postfix));
            TryPatch(h, AccessTools.Method(typeof(UnitAPI), "SetMovementSpeed"), null, nameof(SetMovementSpeed_Postfix));
            TryPatch(h, AccessTools.Method(typeof(UnitAPI), "SetLookDirection"), nameof(SetLookDirection_Prefix));
            TryPatch(h, AccessTools.Method(typeof(Unit), "Attack", new[] { typeof(Vector3), typeof(Rigidbody), typeof(Vector3) }), "Attack_Prefix", "Attack_Postfix");
            HooksV4.Apply(h);
        }

        /// <summary>
        /// Handler names are looked up on Hooks itself; a missing target or a failing Patch call is
        /// logged and skipped, so later patches still apply.
        /// </summary>
        static void TryPatch(Harmony h, MethodInfo target, string prefix = null, string postfix = null, string finalizer = null)
        {
            if (target == null)
            {
                // a missing game hook is never fatal: log it and skip that feature
                Plugin.Log.LogError($"Hook target not found ({prefix ?? postfix ?? finalizer}); that feature is disabled.");
                return;
            }
            try
            {
                h.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(Hooks), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(Hooks), postfix),
                    transpiler: null,
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(Hooks), finalizer),
                    ilmanipulator: null);
            }
            catch (Exception e) { Plugin.Log.LogError($"Failed to patch {target.DeclaringType.Name}.{target.Name}: {e}"); }
        }

        // Finalizers run even when the original throws, so InDamage can never
        // stay set after a failed TakeDamage.
        static Exception TakeDamage_Finalizer(Exception __exception) { InDamage = false; return __exception; }

        // Direct death gate. Everything downstream (ragdoll, gib, corpse) hangs
        // off HealthHandler.Die. A death during TakeDamage may instead begin a
        // staged mortal act; returning false then skips the native Die.
        static bool Die_Prefix(HealthHandler __instance, Unit damager, ref bool __result)
        {
            // Declared outside the try so the catch can still release a unit already found.
            OverhaulUnit o = null;  // pre-init for the catch cleanup
            try
            {
                var touchData = Ref.HealthData(__instance);
                // Returning true lets the native Die run unchanged for units without data, already
                // dead, or without a main rig.
                if (touchData == null || touchData.Dead || touchData.mainRig == null) return true;
                o = touchData.GetComponent<OverhaulUnit>();
                // Records the killer even when the death is not diverted below.
                if (o != null && damager != null) o.LastDamager = damager;
                // The death is diverted only while a TakeDamage call is in progress and ForceDie
                // is off.
                if (!ForceDie && InDamage)
                {
                    if (o == null) o = OverhaulUnit.For(touchData);
                    if (o != null)
                    {
                        bool violentNow = ViolentNow(touchData) || OverhaulUnit.IsFinishingBlow(touchData);
                        // Death direction: the hit's velocity if it is meaningful, otherwise
                        // outward from a blast centre, otherwise zero.
                        Vector3 dir = HitContext.Has && HitContext.Velocity.sqrMagnitude > 0.01f
                            ? HitContext.Velocity
                            : (HitContext.Explosion ? (touchData.mainRig.position - HitContext.ExplosionCenter) : Vector3.zero);
                        // When a staged death begins, __result is set true and returning false
                        // skips the native Die.
                        if (o.TryBeginMortal(damager, violentNow, dir)) { __result = true; return false; }
                    }
                }
                // The game's own death is finishing: release any Mortal the
                // corpse still holds so it can actually fall.
                if (o != null && o.Mortal) o.ReleaseFromAct();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Death hook: {e.Message}"); try { if (o != null) o.ReleaseFromAct(); } catch { } }
            // Any failure falls through to the native death, after releasing the unit from a
            // staged act.
            return true;
        }

        // A blow violent at this unit: close to a blast's centre, a head hit,
        // or a heavy impact.
        static bool ViolentNow(DataHandler touchData)
        {
            // Bleed or burn ticks and hits without context are never violent.
            if (HitContext.BleedTick || !HitContext.Has) return false;
            if (HitContext.Explosion)
            {
                // The radius floor of 0.5 avoids dividing by a zero or tiny radius.
                float r = Mathf.Max(0.5f, HitContext.ExplosionRadius);
                // Violent when closer than 65% of the radius: radius 5 and distance 3 give 0.4,
                // violent; distance 3.5 gives 0.3, not violent.
                return 1f - Vector3.Distance(touchData.mainRig.position, HitContext.ExplosionCenter) / r > 0.35f;
            }
            // A hit whose recorded rig is the unit's head counts as violent at any power.
            if (HitContext.Rig != null && touchData.head != null
                && HitContext.Rig.transform == touchData.head) return true;
            HitKind k = HitContext.Kind;
            // Heavy always qualifies; heavy melee needs power 2 or more and a hit speed above 18.
            return k == HitKind.Heavy || (k == HitKind.HeavyMelee && HitContext.Power >= 2f && HitContext.Velocity.magnitude > 18f);
        }

        static void TakeDamage_Prefix(HealthHandler __instance, out float __state)
        {
            // -1 tells the postfix to skip this call: a bleed tick, missing data or an already
            // dead unit.
            __state = -1f;
            // Read by Die_Prefix; the finalizer clears it even if TakeDamage throws.
            InDamage = true;
            if (!HitContext.BleedTick)
            {
                var touchData = Ref.HealthData(__instance);
                if (touchData != null && !touchData.Dead) __state = touchData.health;
            }
        }

        // Routes one arriving hit through the unit's reaction. TakeDamage is
        // the single convergence point for melee, projectiles, AND explosions;
        // what came in is recorded by the collision/projectile/explosion
        // prefixes in HitContext.
        static void TakeDamage_Postfix(HealthHandler __instance, float __state, Vector3 direction)
        {
            // Skips the cases flagged by the prefix's -1.
            if (__state < 0f) return;   // bleed tick / dead unit
            try
            {
                var data = Ref.HealthData(__instance);
                if (data == null) return;
                // Damage is measured as the health drop, so whatever the game changed inside
                // TakeDamage is included.
                float dealt = __state - data.health;
                // A zero drop on a living unit is ignored; on a dead unit it passes on as a
                // killing hit.
                if (dealt <= 0.01f && !data.Dead) return;  // zero-damage touch - not a hit
                // A killing hit that lowered no health is given a tenth of max health, for example
                // 50 on a 500-health unit.
                if (dealt <= 0f) dealt = data.maxHealth * 0.1f;   // lethal overkill reads as a sizeable hit

                // A null result means the unit has no reaction component, and the hit is dropped.
                var o = OverhaulUnit.For(data);
                if (o == null) return;

                // Damage-over-time ticks are not impacts and get their own
                // reaction instead of a stagger.
                if (V5Hooks.InDot && Cfg5.On) { o.OnDotDamage(dealt, V5Hooks.InFireDot); return; }

                // Explosions are detected from the context, not from the direction argument.
                bool blast = HitContext.Has && HitContext.Explosion;
                Rigidbody closest = null;
                // Starts from the game's own direction; blasts and fast projectile-like hits
                // override it below.
                Vector3 dir = direction;                 // pushes away from the hit
                Vector3 at;
                if (blast)
                {
                    // The limb nearest the blast centre is the hit point, falling back to the main
                    // rig position.
                    closest = o.ClosestRig(HitContext.ExplosionCenter);
                    at = closest != null ? closest.worldCenterOfMass : data.mainRig.position;
                    Vector3 d = at - HitContext.ExplosionCenter; // the OUTWARD direction
                    // A limb sitting exactly on the centre keeps the game's direction instead of a
                    // zero vector.
                    if (d.sqrMagnitude > 0.0001f) dir = d.normalized;
                }
                else if (HitContext.Has)
                {
                    // Non-blast hits use the contact point and rig recorded by the collision or
                    // projectile prefix.
                    at = HitContext.Point;
                    closest = HitContext.Rig;
                }
                else
                {
                    // hits without context have no hit point of their own;
                    // aim them at the body's centre of mass
                    at = data.mainRig != null ? data.mainRig.worldCenterOfMass : __instance.transform.position;
                }

                if (HitContext.Has || blast) o.NoteWeaponHit();
                // Hits without context on a unit in water, or during water damage, stop here with
                // no reaction.
                if (HitContext.Has || blast) WaterFX.NoteHit(at);
                else if (o.InWaterAny || HooksV4.InWaterDamage) return;
                // Blasts are always Explosion; hits without context are Unknown.
                HitKind kind = blast ? HitKind.Explosion : (HitContext.Has ? HitContext.Kind : HitKind.Unknown);
                // Bullet, pierce and heavy hits push along the projectile's own travel direction;
                // melee keeps the game's direction.
                if (HitContext.Has && !blast && HitContext.Velocity.sqrMagnitude > 0.01f
                    && (kind == HitKind.Bullet || kind == HitKind.Pierce || kind == HitKind.Heavy))
                    dir = HitContext.Velocity.normalized;
                // how close to the blast's centre, 0 (graze) .. 1
                float prox = 0f;
                // prox is 1 minus distance over radius, clamped: radius 4 and distance 1 give
                // 0.75.
                if (blast)
                {
                    float r = Mathf.Max(0.5f, HitContext.ExplosionRadius);
                    prox = Mathf.Clamp01(1f - Vector3.Distance(at, HitContext.ExplosionCenter) / r);
                }
                if (blast)
                {
                    // A blast can hit several limbs of one unit; each damages
                    // the health pool, but the unit reacts once, after the
                    // blast, with the summed damage.
                    PendingBlast pb = null;
                    // Linear search by reference; one entry per unit per blast.
                    for (int i = 0; i < blasts.Count; i++) if (ReferenceEquals(blasts[i].u, o)) { pb = blasts[i]; break; }
                    // The first limb creates the entry; later limbs add damage and raise prox
                    // only.
                    if (pb == null) blasts.Add(new PendingBlast { u = o, damage = dealt, dir = dir, point = at, rig = closest, prox = prox, power = HitContext.Power });
                    else { pb.damage += dealt; pb.prox = Mathf.Max(pb.prox, prox); }
                }
                else
                {
                    // a context-free hit on a unit long off the ground and
                    // falling fast counts as an air hit
                    bool airHit = !HitContext.Has && data.sinceGrounded > 1.0f && data.mainRig != null && data.mainRig.velocity.y < -4f;
                    // Air hits apply only to hits without context; power, sharpness and speed fall
                    // back to 1, false and 0 without context.
                    o.OnHit(dealt, dir, at, closest, kind, HitContext.Has ? HitContext.Power : 1f, HitContext.Has && HitContext.Sharp, prox, HitContext.Has ? HitContext.Velocity.magnitude : 0f, airHit);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Hit hook: {e.Message}"); }
        }

        // Ends the hit context opened by the collision/projectile prefixes.
        static Exception Context_Finalizer(Exception __exception)
        {
            // Runs whether or not the patched method throws, closing the context its prefix
            // opened.
            HitContext.Clear();
            return __exception;
        }

        // Records the blow; handling happens after damage resolves (Postfix)
        // so HP and death are authoritative.
        static void CollisionWeapon_Prefix(CollisionWeapon __instance, Collision collision)
        {
            // Collisions with no contacts or no rigidbody open no context.
            if (collision == null || collision.contactCount == 0 || collision.rigidbody == null)
            {
                // Depth is still raised because the finalizer always calls Clear; this keeps an
                // outer context from being reset early.
                HitContext.Depth++; // balanced by Context_Finalizer's Clear
                return;
            }

            ContactPoint c = collision.GetContact(0);
            // These defaults stand if classification throws.
            HitKind kind = HitKind.Melee;
            float power = 1f;
            bool sharp = false;
            try { HitClassifier.Weapon(__instance, collision, out kind, out power, out sharp); }
            catch (Exception e) { Plugin.Log.LogWarning($"Weapon classify: {e.Message}"); }
            // The negated relative velocity is stored as the blow's velocity.
            HitContext.Set(c.point, c.normal, collision.rigidbody, kind, power, sharp, -collision.relativeVelocity);
            // Each of these extra steps is wrapped in its own try, so one failure leaves the rest
            // of the context in place.
            try { HitContext.Element = HitClassifier.ElementOf(__instance.gameObject.name); } catch { }
            try { V5Hooks.NoteWeaponAttacker(__instance); } catch { }
            try
            {
                Vector3 rv = collision.relativeVelocity;
                // Head-on means the swing runs within roughly 35 degrees of the contact normal in
                // either direction (|cos| above 0.82) at a speed above 1.
                bool head = rv.sqrMagnitude > 1f
                    && Mathf.Abs(Vector3.Dot(rv.normalized, c.normal)) > 0.82f;
                // A pointed weapon always stabs; another sharp weapon stabs only on a head-on hit
                // faster than 2.5.
                HitContext.Stab = HitClassifier.Pointed(__instance.gameObject.name) || (sharp && head && rv.magnitude > 2.5f);
            }
            catch { }
        }

        // Projectile contact: the same gateway as melee (TakeDamage), with the
        // projectile's own direction.
        static void ProjectileHit_Prefix(ProjectileHit __instance, HitData hit)
        {
            // Same Depth balancing as the collision prefix when there is no hit data.
            if (hit == null) { HitContext.Depth++; return; }
            HitKind kind = HitKind.Pierce;
            float power = 1f;
            Vector3 dir = Vector3.zero;
            try { HitClassifier.Projectile(__instance, out kind, out power, out dir); }
            catch (Exception e) { Plugin.Log.LogWarning($"Projectile classify: {e.Message}"); }
            // Projectiles are never marked sharp.
            HitContext.Set(hit.point, hit.normal, hit.rigidbody, kind, power, false, dir);
            try { HitContext.Element = HitClassifier.ElementOf(__instance.gameObject.name); } catch { }
            // Stabbing needs both the Pierce kind and a pointed name; a Bullet-classified dart
            // does not stab.
            HitContext.Stab = kind == HitKind.Pierce && HitClassifier.Pointed(__instance.gameObject.name);

            // every projectile discloses the team that fired it, and the
            // attacking unit when its spawner is known
            try
            {
                // Stays -1 when the projectile has no TeamHolder; NearMiss is still called with
                // that value.
                int team = -1;
                var th = __instance.GetComponent<Landfall.TABS.TeamHolder>();
                if (th != null)
                {
                    team = (int)th.team;
                    HitContext.AttackerTeam = team;
                    // The attacker is found by walking up from the spawner to a Unit; any failure
                    // there leaves AttackerData null.
                    try { if (th.spawner != null) { var au = th.spawner.GetComponentInParent<Landfall.TABS.Unit>(); if (au != null) HitContext.AttackerData = au.data; } } catch { }
                }
                OverhaulUnit.NearMiss(hit.point, hit.normal, dir, hit.rigidbody, team);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Near miss: {e.Message}"); }
        }

        // Blasts go through the same gateway with the blast as the source.
        static void Explosion_Prefix(Explosion __instance)
        {
            // Fields are set directly instead of through Set, so Point, Normal, Velocity, Sharp,
            // Stab and the attacker fields keep their previous values.
            AerialBombing.NoteExplode(__instance);
            // Balanced by the HitContext.Clear in Explosion_Finalizer.
            HitContext.Depth++;
            HitContext.Has = true;
            HitContext.Explosion = true;
            HitContext.ExplosionCenter = __instance.transform.position;
            HitContext.ExplosionRadius = __instance.radius;
            HitContext.Kind = HitKind.Explosion;
            // Power is blast damage over 150 clamped to 0.6..3: damage 300 gives 2, and damage 60
            // gives 0.4, raised to 0.6.
            HitContext.Power = Mathf.Clamp(__instance.damage / 150f, 0.6f, 3f);
            HitContext.Rig = null;
            try { HitContext.Element = HitClassifier.ElementOf(__instance.gameObject.name); }
            catch { }
            V5Hooks.BlastBegin(__instance);
        }

        // This finalizer ends the per-blast window even when Explode throws
        // mid-loop: it delivers the pending reactions and clears both
        // HitContext and BlastSource.
        static Exception Explosion_Finalizer(Explosion __instance, Exception __exception)
        {
            // Both buffers are emptied first in case an earlier call left entries behind.
            fireUnits.Clear();
            fireProx.Clear();
            // Set for the duration of the delivery loop and cleared right after it.
            AerialBombing.InBombBlast = AerialBombing.Owns(__instance);
            if (blasts.Count > 0)
            {
                // Iterates over a copy, so changes to blasts made during the OnHit calls cannot
                // disturb this loop.
                var pending = blasts.ToArray();
                blasts.Clear();
                foreach (var pb in pending)
                {
                    if (pb.u != null)
                    {
                        // Both lists are added to together, keeping their indices aligned for
                        // FireStarter.Blast.
                        fireUnits.Add(pb.u);
                        fireProx.Add(pb.prox);
                    }
                    try
                    {
                        // Each unit's delivery has its own try, so one failing unit does not stop
                        // the rest.
                        if (pb.u != null)
                            pb.u.OnHit(pb.damage, pb.dir, pb.point, pb.rig, HitKind.Explosion, pb.power, false, pb.prox, 0f, false);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Blast hit: {e.Message}"); }
                }
            }
            AerialBombing.InBombBlast = false;
            // Clears after delivery so reactions still see the explosion context while they run.
            HitContext.Clear();
            // fire visuals for the units this blast reached
            if (fireUnits.Count > 0)
            {
                // Fire visuals run only when at least one unit was reached.
                try { FireStarter.Blast(__instance, fireUnits, fireProx); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Blast fire: {e.Message}"); }
                fireUnits.Clear();
                fireProx.Clear();
            }
            try
            {
                // Blasts with damage of 20 or less skip the report and the after-blast step.
                if (__instance != null && __instance.damage > 20f)
                {
                    // The last argument is false only when NoDust is on and the blast is an animal
                    // blast.
                    OverhaulManager.ReportExplosion(__instance.transform.position, __instance.radius, __instance.damage, !Cfg56.NoDust || !V55Hooks.IsAnimalBlast(__instance));
                    V55Hooks.AfterBlast(__instance);
                }
                return __exception;
            }
            catch { return __exception; }
            finally
            {
                // The finally block pops BlastSource on every path, including a failed report.
                BlastSource.Pop();
            }
        }

        // Every unit funnels through DataHandler.Start; attach the overhaul
        // component there.
        static void DataHandler_Start_Postfix(DataHandler __instance)
        {
            // Attaches one OverhaulUnit per DataHandler; the null check stops a second Start from
            // adding a duplicate.
            try
            {
                if (__instance.GetComponent<OverhaulUnit>() == null)
                    __instance.gameObject.AddComponent<OverhaulUnit>();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Unit attach: {e.Message}"); }
        }

        static void SetMovementSpeed_Postfix(UnitAPI __instance, float movementSpeed, bool forceSet)
        {
            // Errors go to TacticalAI's own reporter instead of the log.
            try { TacticalAI.AfterMovement(__instance, movementSpeed); }
            catch (Exception e) { TacticalAI.ReportError(e); }
        }

        static void SetLookDirection_Prefix(UnitAPI __instance, ref Vector3 localDirection)
        {
            // The direction is passed by ref, so TacticalAI can rewrite where the unit looks
            // before the game applies it.
            try { TacticalAI.OverrideLook(__instance, ref localDirection); }
            catch (Exception e) { TacticalAI.ReportError(e); }
        }

        // Records a genuine swing only (attackCounter got armed).
        static void Attack_Prefix(Unit __instance, out float __state) => __state = __instance.attackCounter;
        /// <summary>
        /// Compares the counter from before and after Attack: a drop of more than 0.01 (for example
        /// 1.2 to 0) counts as a swing, and an unchanged counter does not.
        /// </summary>
        static void Attack_Postfix(Unit __instance, float __state)
        {
            if (__instance.attackCounter < __state - 0.01f)
            {
                // Units without data, or without a reaction component, are skipped.
                var o = __instance.data != null ? OverhaulUnit.For(__instance.data) : null;
                if (o != null) o.OnSwing();
            }
        }
    }
}
