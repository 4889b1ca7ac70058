/*
 * Shared vocabulary types: enums for wound styles, blood and graphics quality levels, hit kinds
 * and hero acts, plus the Directive struct, which bundles an active flag, a movement vector, a
 * pace, and sprint and face-movement flags.
 */
using UnityEngine;

namespace CinematicOverhaul
{
    public enum WoundStyle
    {
        Auto,
        Puncture,
        Exit,
        Slash,
        Stab,
        Bruise,
        Split,
        Graze
    }

    public enum BloodQuality { Off, Low, Medium, High }

    public enum GraphicsPreset { Off, Low, Medium, High, Ultra }

    public enum HitKind { Unknown, Melee, HeavyMelee, Bullet, Pierce, Heavy, Explosion }

    public enum HeroAct
    {
        None,
        Rescue,
        Guard,
        Sacrifice,
        LastStand,
        Avenge,
        Assist,
        Comfort,
        Cover,
        Heal,
        Pickup,
        Retreat,
        Execute
    }

    public struct Directive
    {
        public bool active;
        public Vector3 move;
        public float pace;
        public bool sprint;
        public bool faceMove;
    }
}
