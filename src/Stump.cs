using UnityEngine;

namespace CinematicOverhaul
{
    // A severed limb's wound on the body, made by Gore.Sever. The point and its outward
    // direction are kept in the parent rig's local space so they follow it; the unit pulses
    // blood from here (StumpBleeding), parks the hidden rigs on it and clutches it.
    public class Stump
    {
        public Rigidbody parent;
        public Vector3 local, localOut;
        public float start, intensity, nextPulse;
        // The severed set's rigs, kinematic and shrunk to nothing on the body.
        public Rigidbody[] hidden;
    }
}
