using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>Tiny component attached to a blood particle system's GameObject. Its only job
    /// is to relay OnParticleCollision back to the BloodFX instance that owns the system.
    /// Unity sends that message to a MonoBehaviour on the same GameObject as the particle
    /// system - this is that MonoBehaviour.</summary>
    public class BloodCollisionReceiver : MonoBehaviour
    {
        public BloodFX owner;

        /// <summary>
        /// Unity delivers this only to scripts on the particle system's own GameObject; with no
        /// owner, hits are dropped.
        /// </summary>
        void OnParticleCollision(GameObject other)
        {
            if (owner != null) owner.OnDropletCollision(other);
        }
    }
}
