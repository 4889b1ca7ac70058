/*
 * Forwards particle collisions on this object to its ImpactFX owner when set.
 */
using UnityEngine;

namespace CinematicOverhaul
{
    public class ClodReceiver : MonoBehaviour
    {
        public ImpactFX owner;

        void OnParticleCollision(GameObject other)
        {
            if (owner != null) owner.OnClodCollision(other);
        }
    }
}
