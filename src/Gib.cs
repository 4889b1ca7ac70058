using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// An arm or leg flying off. It carries its own physics body so turning the unit ragdoll off never freezes it mid air,
    /// and it shrinks away once its lifetime runs out.
    /// </summary>
    public class Gib : MonoBehaviour
    {
        public Rigidbody rb;
        public Vector3 cutOut = Vector3.back;
        public float width = 0.12f;
        public float bleedScale = 1f;
        public float bleedUntil;
        public bool chunk;
        float born, nextSquirt, lastSplat, lastContact;
        bool grounded, shrinking;
        float shrinkStart;
        Vector3 baseScale;
        void Start() { born = Time.time; baseScale = transform.localScale; }
        void Update()
        {
            float now = Time.time;
            var bf = BloodFX.Instance;
            if (bf != null && Cfg.BloodEnabled.Value && now < bleedUntil && now >= nextSquirt)
            {
                // Squirt strength fades over the last 2.5 seconds of bleeding.
                float f = Mathf.Clamp01((bleedUntil - now) / 2.5f);
                bf.Squirt(transform.position, transform.TransformDirection(cutOut), rb != null ? rb.velocity : Vector3.zero, (0.25f + 0.55f * f) * bleedScale);
                nextSquirt = now + UnityEngine.Random.Range(0.12f, 0.28f);
            }
            // once the last contact point goes, fall back to falling
            if (grounded && now - lastContact > 0.3f)
            {
                grounded = false;
                if (bf != null) bf.EndSmear(this);
            }
            float life = Cfg.GibLifetime.Value;
            // A lifetime of 0 or less turns off shrinking.
            if (life > 0f && !shrinking && now - born > life)
            {
                shrinking = true;
                shrinkStart = now;
            }
            if (shrinking)
            {
                // Shrinks to nothing over 1.5 seconds, then destroys the object.
                float f = (now - shrinkStart) / 1.5f;
                if (f >= 1f) { Destroy(gameObject); return; }
                transform.localScale = baseScale * (1f - f);
            }
        }
        void OnCollisionEnter(Collision c)
        {
            var bf = BloodFX.Instance;
            if (bf == null || !Cfg.BloodEnabled.Value || c.rigidbody != null || c.contactCount == 0) return; // bodies with a rigidbody don't count
            float impact = c.relativeVelocity.magnitude;
            // Skips soft hits under 2 m/s, hits within 0.12 s of the last splat, and parts older
            // than 30 s.
            if (impact < 2f || Time.time - lastSplat < 0.12f || Time.time - born > 30f) return;
            var cp = c.GetContact(0);
            if (!BloodFX.IsSurface(cp.otherCollider)) return;
            lastSplat = Time.time;
            Sfx.Play(Sfx.Kind.Meat, cp.point, Mathf.Clamp(0.25f + impact * 0.06f, 0.25f, 0.9f) * (chunk ? 0.6f : 1f), 0f);
            // Splat size grows with impact from 0.12 to 0.42, e.g. 8 m/s gives 0.32; scaled to 60%
            // once bleeding has stopped.
            float s = Mathf.Clamp(0.12f + impact * 0.025f, 0.12f, 0.42f) * (Time.time < bleedUntil ? 1f : 0.6f);
            bf.ImpactSplat(cp.point, cp.normal, -c.relativeVelocity, s);
        }
        // sliding along the ground after the impact, the smear goes on for as long as the contact lasts
        void OnCollisionStay(Collision c)
        {
            var bf = BloodFX.Instance;
            // Smears only within 25 s of spawning, and needs rb for the speed check.
            if (bf == null || !Cfg.BloodEnabled.Value || c.rigidbody != null || c.contactCount == 0 || Time.time - born > 25f || rb == null) return;
            var cp = c.GetContact(0);
            if (!BloodFX.IsSurface(cp.otherCollider)) return;
            lastContact = Time.time;
            grounded = true;
            if (rb.velocity.sqrMagnitude < 0.3f) return; // nearly at rest, nothing to smear
            // drains out over 25 seconds, so the smears dry up as the part settles
            float drain = Mathf.Clamp01(1f - (Time.time - born) / 25f);
            bf.SmearPoint(this, cp.point, cp.normal, width, drain);
        }

        void OnDestroy()
        {
            // Deregisters everywhere so no other system keeps a destroyed gib.
            Gore.Unregister(this);
            GoreFX.Unregister(this);
            if (BloodFX.Instance != null) BloodFX.Instance.EndSmear(this);
        }

    }
}
