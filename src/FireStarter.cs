/*
 * Sets units on fire for gunpowder blasts and for other callers of Ignite, and decides which
 * explosions count as gunpowder. Ignite clones a fire damage-over-time effect onto the unit. The
 * source is a loaded asset that Prefab finds in a throttled search, or else the inactive copy that
 * NoteFireEffect keeps, or else a hand-built effect from OwnFire. Blast rolls a chance per unit
 * for explosions that IsGunpowder accepts. IsGunpowder sorts each explosion's combined names
 * against keyword lists and caches each verdict in kinds until the configured extra word lists
 * change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Sets units on fire by cloning the game's fire effect, or with the mod's own fire when none is loaded.
    internal static class FireStarter
    {
        /// <summary>
        /// Once Prefab finds an asset, it is returned from then on without searching again.
        /// </summary>
        private static DamageOverTimeEffect prefab;
        private static GameObject template;
        private static GameObject templateHolder;
        /// <summary>
        /// The unscaled time before which Prefab will not search again, and 0 after Clear so the
        /// next call searches at once.
        /// </summary>
        private static float nextSearch;
        /// <summary>
        /// Clear does not reset this, so the fallback message is logged at most once while it stays
        /// set.
        /// </summary>
        private static bool warnedNone;

        internal static void Clear()
        {
            // Drops the cached explosion verdicts and lets the next Prefab call search
            // immediately; prefab and template are kept.
            kinds.Clear();
            nextSearch = 0;
        }

        internal static void Tick()
        {
        }

        // Keep a copy of the first effect the mod sees, held under an inactive object, ready to clone.
        internal static void NoteFireEffect(DamageOverTimeEffect d)
        {
            // Only the first effect is kept: after a prefab or template exists, later calls do
            // nothing.
            if (d == null || prefab != null || template != null) return;
            try
            {
                if (templateHolder == null)
                {
                    templateHolder = new GameObject("CO_FireTemplate");
                    // Because the holder is inactive, the copy placed under it is inactive in the
                    // hierarchy and does not run; DontDestroyOnLoad keeps it across scene loads.
                    templateHolder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(templateHolder);
                }
                template = UnityEngine.Object.Instantiate(d.gameObject, templateHolder.transform);
                // A copy of "Fire(Clone)" is named "Fire", so clones made from the template keep a
                // clean name.
                template.name = d.gameObject.name.Replace("(Clone)", "").Trim();
            }
            catch (Exception e)
            {
                V5Hooks.Report("fire template", e);
                // A failed copy leaves template null, so a later NoteFireEffect call can try
                // again.
                template = null;
            }
        }

        private static DamageOverTimeEffect Prefab()
        {
            if (prefab != null) return prefab;
            // While nothing has been found, the search over all loaded effects runs at most once
            // every 15 unscaled seconds.
            if (Time.unscaledTime < nextSearch) return null;
            nextSearch = Time.unscaledTime + 15f;
            try
            {
                DamageOverTimeEffect best = null;
                foreach (DamageOverTimeEffect d in Resources.FindObjectsOfTypeAll<DamageOverTimeEffect>())
                {
                    // Skips anything that is in a valid scene or has a parent, so only unplaced
                    // root assets are candidates.
                    if (d == null || d.gameObject.scene.IsValid() || d.transform.parent != null) continue;
                    if (d.damagePerStack <= 0f || !V5Hooks.IsFireDot(d)) continue;
                    // Keeps the weakest fire asset: with per-stack damage of 50 and 120 it picks
                    // 50.
                    if (best == null || d.damagePerStack < best.damagePerStack) best = d;
                }
                prefab = best;
                if (prefab != null) Plugin.Log.LogInfo("Small fires use the game's fire effect '" + prefab.gameObject.name + "'.");
            }
            catch (Exception e)
            {
                V5Hooks.Report("fire prefab", e);
            }
            return prefab;
        }

        internal static bool Ignite(OverhaulUnit u, bool small, string why)
        {
            if (u == null || u.unit == null || u.data == null) return false;
            if (u.V5Burning || u.InWaterAny || u.IsSpecialUnit || !Cfg5.On) return false;
            try
            {
                GameObject victim = u.UnitRoot.gameObject;
                DamageOverTimeEffect pf = Prefab();
                // The searched asset wins over the template copy made by NoteFireEffect.
                GameObject src = pf != null ? pf.gameObject : template;
                if (src == null)
                {
                    if (!warnedNone)
                    {
                        warnedNone = true;
                        Plugin.Log.LogInfo("The game's fire effect isn't loaded in this battle; gunpowder and spreading fires use the mod's own fire until it is.");
                    }
                    return OwnFire(u, small, why);
                }

                // Inactive children are not returned. A unit that already carries a fire effect
                // gets that effect pinged instead of a second copy, and this counts as a
                // successful ignition.
                foreach (DamageOverTimeEffect existing in victim.GetComponentsInChildren<DamageOverTimeEffect>(false))
                {
                    if (existing == null || !V5Hooks.IsFireDot(existing)) continue;
                    existing.Ping();
                    u.NoteIgnited(small);
                    Note(u, why);
                    return true;
                }

                GameObject go = UnityEngine.Object.Instantiate(src, victim.transform);
                go.name = src.name;
                // Activates the clone if its source was stored with itself inactive, so its effect
                // can run.
                if (!go.activeSelf) go.SetActive(true);
                // The small forward nudge is added to the Flat result so LookRotation is not given
                // a zero vector if that term is zero.
                go.transform.SetPositionAndRotation(victim.transform.position,
                    Quaternion.LookRotation(OverhaulUnit.Flat(UnityEngine.Random.onUnitSphere) + Vector3.forward * 0.01f));

                DamageOverTimeEffect d = go.GetComponent<DamageOverTimeEffect>();
                // A source without the effect component yields nothing usable, so the clone is
                // discarded and the ignition fails.
                if (d == null) { UnityEngine.Object.Destroy(go); return false; }
                // Small fires deal 55% of the source's damage multiplier.
                if (small) d.damageMultiplier *= 0.55f;
                d.DoEffect();

                u.NoteIgnited(small);
                Note(u, why);
                return true;
            }
            catch (Exception e)
            {
                V5Hooks.Report("ignite", e);
                return false;
            }
        }

        private static bool OwnFire(OverhaulUnit u, bool small, string why)
        {
            Transform victim = u.UnitRoot;
            // Without a UnitColorHandler anywhere under the unit root, no mod fire is made.
            if (victim == null || victim.GetComponentInChildren<UnitColorHandler>() == null) return false;

            GameObject go = new GameObject("CO_Fire");
            try
            {
                // The effect is set up while the object is inactive. Unity defers Awake and
                // OnEnable of the added component until activation at the end, after every field
                // below is filled.
                go.SetActive(false);
                go.transform.SetParent(victim, false);
                go.transform.SetPositionAndRotation(victim.position,
                    Quaternion.LookRotation(OverhaulUnit.Flat(UnityEngine.Random.onUnitSphere) + Vector3.forward * 0.01f));

                var d = go.AddComponent<DamageOverTimeEffect>();
                // Fresh empty events, so the effect's event fields are not left unset.
                d.spawnEvent = new UnityEngine.Events.UnityEvent();
                d.pingEvent = new UnityEngine.Events.UnityEvent();
                d.dmgEvent = new UnityEngine.Events.UnityEvent();
                float max = u.data.maxHealth > 0 ? u.data.maxHealth : 100f;
                // Half of max health, held between 40 and 600. At 100 health this gives 50, at
                // 2000 it gives 600, at 50 it gives 40, and a non-positive max health is treated
                // as 100.
                d.damagePerStack = Mathf.Clamp(max * 0.5f, 40f, 600f);
                d.forcePerStack = 0f;
                d.effectTime = 3f;
                d.effectDuration = 1f;
                d.damageCurve = AnimationCurve.Constant(0f, 1f, 1f);
                // The tint starts at 0.55, eases to 0.35 at 70% of the curve and reaches 0 at its
                // end.
                d.colorCurve = new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.7f, 0.35f), new Keyframe(1f, 0f));
                d.color = new UnitColorInstance { colorName = "CO_Fire", color = new Color(1f, 0.32f, 0.04f, 1f), acceptWhenDead = true };
                if (small) d.damageMultiplier *= 0.55f;

                go.SetActive(true);
                d.DoEffect();
                u.NoteIgnited(small);
                Note(u, why + ", mod fire");
                return true;
            }
            catch (Exception e)
            {
                V5Hooks.Report("own fire", e);
                // Removes the half-built object so a failed attempt leaves nothing on the unit.
                UnityEngine.Object.Destroy(go);
                return false;
            }
        }

        private static void Note(OverhaulUnit u, string why)
        {
            // Logged only when hit-type logging is enabled.
            if (Cfg.LogHitTypes.Value) Plugin.Log.LogInfo("Fire: '" + u.DebugName + "' caught fire (" + why + ")");
        }

        // ----- Item 56: gunpowder -----

        internal static void Blast(Explosion e, List<OverhaulUnit> units, List<float> prox)
        {
            if (e == null || units == null || units.Count == 0 || !Cfg5.On) return;
            if (Cfg52.GunpowderFires == null || !Cfg52.GunpowderFires.Value) return;
            if (!IsGunpowder(e)) return;
            // The configured chance is clamped to 0–1, and a chance of zero ends the blast early.
            float baseChance = Mathf.Clamp01(Cfg52.GunpowderFireChance.Value);
            if (baseChance <= 0f) return;
            int started = 0;
            for (int i = 0; i < units.Count; i++)
            {
                // Only successful Ignite calls count toward the limit of three.
                if (started >= 3) break;  // a few notches, not a brush fire
                OverhaulUnit u = units[i];
                if (u == null || u.data == null) continue;
                // Expects prox to line up with units, one closeness value per unit, clamped to
                // 0–1.
                float p = Mathf.Clamp01(prox[i]);
                // For a base chance of 0.3, a unit at p=1 gets 0.42 and a unit at p=0 gets 0.06. A
                // dead unit gets half of that.
                float chance = baseChance * Mathf.Lerp(0.2f, 1.4f, p) * (u.data.Dead ? 0.5f : 1f);
                if (UnityEngine.Random.value < chance && Ignite(u, true, "gunpowder blast")) started++;
            }
        }

        internal static bool IsGunpowder(Explosion e)
        {
            // Explosions that AerialBombing owns always count as gunpowder and are not cached.
            if (AerialBombing.Owns(e)) return true;
            // The key joins the explosion's name, its parent's name and the root's name. The root
            // is added only when it differs from both and is not a Unit. "Shell(Clone)" under
            // "Cannon" becomes "shell cannon".
            string n = e.gameObject.name;
            Transform parent = e.transform.parent;
            if (parent != null) n += " " + parent.gameObject.name;
            Transform root = e.transform.root;
            if (root != null && root != e.transform && root != parent && root.GetComponent<Landfall.TABS.Unit>() == null)
                n += " " + root.gameObject.name;
            n = n.ToLowerInvariant().Replace("(clone)", "");

            // Refreshing before the lookup clears stale verdicts when the user's word lists have
            // changed.
            RefreshExtra();
            bool known;
            if (kinds.TryGetValue(n, out known)) return known;

            // The first matching rule wins. A name that matches none keeps the false that the
            // failed TryGetValue put in known. Because "rocket" is tested before the built-in
            // exclusions, "rocket" is not blocked by "rock".
            string why = "no gunpowder word";
            if (HitClassifier.ElementOf(n) != 0) { known = false; why = "fire/electric blast (the game handles it)"; }
            else if (Any(n, extraNoWords)) { known = false; why = "NotGunpowderNames"; }
            else if (Any(n, extraYesWords)) { known = true; why = "GunpowderNames"; }
            else if (n.Contains("rocket") || n.Contains("missile")) { known = true; why = "rocket"; }
            else if (Any(n, NotGunpowderWords)) { known = false; why = "not gunpowder"; }
            else if (Any(n, GunpowderWords)) { known = true; why = "gunpowder"; }

            // Every verdict is cached, including negative ones, so each distinct name is
            // classified and logged once.
            kinds[n] = known;
            if (Cfg.LogHitTypes.Value)
                Plugin.Log.LogInfo("Explosion '" + n + "' -> " + (known ? "can start fires" : "no fires") + " (" + why + ")");
            return known;
        }

        /// <summary>
        /// These are matched as substrings, so "gun" also matches any longer name containing it.
        /// </summary>
        private static readonly string[] GunpowderWords = {
            "cannon", "tank", "shell", "bomb", "grenade", "mortar", "dynamite", "tnt", "powder", "keg",
            "rocket", "missile", "artillery", "howitzer", "explosive", "landmine", "mine", "nade", "barrel", "flak",
            "blunderbuss", "firework", "c4", "gun"
        };

        // Words that are never fire, so a modded creature called "zeus" or "dust" cannot.
        private static readonly string[] NotGunpowderWords = {
            "catapult", "trebuchet", "boulder", "rock", "stone", "dust", "log", "ice", "frost", "snow", "water",
            "magic", "holy", "zeus", "lightning", "storm", "tesla", "shock", "poison", "acid", "bubble", "wind",
            "void", "dark", "shadow", "ghost", "spirit", "mammoth", "stomp", "slam", "jump", "landing", "punch",
            "candy", "love", "heart"
        };

        /// <summary>
        /// Verdicts keyed by the combined lower-case name built in IsGunpowder.
        /// </summary>
        private static readonly Dictionary<string, bool> kinds = new Dictionary<string, bool>();
        /// <summary>
        /// The last configured strings seen, compared on each call to notice edits.
        /// </summary>
        private static string extraYes = "";
        private static string extraNo = "";
        private static string[] extraYesWords = new string[0];
        private static string[] extraNoWords = new string[0];

        private static void RefreshExtra()
        {
            // A missing config entry or a null value counts as an empty list.
            string yes = Cfg52.GunpowderNames != null ? (Cfg52.GunpowderNames.Value ?? "") : "";
            string no = Cfg52.NotGunpowderNames != null ? (Cfg52.NotGunpowderNames.Value ?? "") : "";
            // Unchanged settings keep both the split word arrays and the verdict cache.
            if (yes == extraYes && no == extraNo) return;
            extraYes = yes; extraNo = no;
            extraYesWords = Split(yes); extraNoWords = Split(no);
            kinds.Clear();
        }

        /// <summary>
        /// " Keg, ,BOMB " yields ["keg", "bomb"]: pieces are trimmed and lower-cased, and empty
        /// ones are dropped.
        /// </summary>
        private static string[] Split(string s)
        {
            var list = new List<string>();
            foreach (string p in s.Split(','))
            {
                string t = p.Trim().ToLowerInvariant();
                if (t.Length > 0) list.Add(t);
            }
            return list.ToArray();
        }

        private static bool Any(string s, string[] words)
        {
            // Returns true on the first word found anywhere in s.
            for (int i = 0; i < words.Length; i++) if (s.Contains(words[i])) return true;
            return false;
        }
    }
}
