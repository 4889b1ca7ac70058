using System;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace CinematicOverhaul
{
    /// <summary>
    /// Shared weapon equipping for both controllers: grab the physics object, publish it
    /// as the unit's active weapon, and match the range the AI reasons about to the
    /// weapon's actual reach - otherwise a short weapon left the unit circling at the
    /// old distance.
    /// </summary>
    internal static class WeaponGrab
    {
        /// <summary>
        /// Exceptions so far. After 9 of them, TryEquip always refuses, since nothing shown resets
        /// the count.
        /// </summary>
        private static int failures;

        public static bool TryEquip(OverhaulUnit u, HoldingHandler hh, Holdable h, bool twoHanded)
        {
            // An object that is already held is never taken.
            if (u == null || hh == null || h == null || h.held || failures > 8) return false;
            try
            {
                Weapon w = h.GetComponent<Weapon>();
                if (w == null) w = h.GetComponentInChildren<Weapon>();
                if (h.rig != null) h.rig.isKinematic = false;
                hh.GrabObject(h, twoHanded, true);
                WeaponHandler wh = u.data.weaponHandler;
                if (w != null && wh != null)
                {
                    wh.SetWeapon(w, HoldingHandler.HandType.rightHand);
                    if (u.unit != null)
                    {
                        u.unit.m_AttackDistance = w.maxRange;
                        // The unit stops 0.3 m inside the weapon's reach, but never nearer than
                        // 0.5 m. A maxRange of 2 gives 1.7, and any range below 0.8 gives 0.5.
                        u.unit.m_PreferedDistance = Mathf.Max(0.5f, w.maxRange - 0.3f);
                        UnitAPI api = u.unit.GetComponent<UnitAPI>();
                        if (api != null) api.UpdateECSValues();
                    }
                }
                // True only when the object ended up in the right hand. The weapon and ranges
                // above may already be set even when this is false.
                return hh.rightObject == h;
            }
            catch (Exception e)
            {
                failures++;
                if (failures <= 2) Plugin.Log.LogWarning("Weapon pickup failed: " + e.Message);
                return false;
            }
        }
    }
}
