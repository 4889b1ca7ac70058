/*
 * Plain data for one pending severance: rigidbody, joint, direction, launch, power, clean and
 * tearing flags, and timing values.
 */
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    // State of one pending severance.
    internal class SeverOrder
    {
        public Rigidbody rig;
        public Vector3 dir;
        public float launch;
        public float power;
        public bool clean;
        public bool tearing;
        public float tearStart;
        public float at;
        public ConfigurableJoint joint;
    }
}
