/*
 * Declares the squad order and unit role enumerations.
 */
using UnityEngine;

namespace CinematicOverhaul
{
    public enum SquadOrder { Advance, Flank, Hold, Charge, FallBack, Engage }
    public enum UnitRole { None, Melee, Ranged, Artillery }
}
