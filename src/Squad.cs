using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // A squad: a group of one team's units with a leader, a current order and its planning state.
    public class Squad
    {
        public readonly List<OverhaulUnit> members = new List<OverhaulUnit>();
        public int id;
        public int team;
        public bool ranged;
        public OverhaulUnit leader;
        public SquadOrder order;
        public Vector3 facing = Vector3.forward;
        public Vector3 moveDir = Vector3.forward;
        public float pace = 1f;
        public float orderSince;
        /// <summary>
        /// MaxValue stands for no enemy found yet.
        /// </summary>
        public float nearestEnemy = float.MaxValue;
        public float range = 2f;

        // set during planning
        public int side;
        public bool planned;
        public int startCount;
        public Vector3 centroid;
        public Vector3 objective;
        public Vector3 nearestEnemyPos;

        // flanking fallback state
        public Squad fallbackTo;
        public bool flankTried;
        public bool flankRanged;
        public Vector3 flankFocus;

        /// <summary>
        /// Starts at -10 so the first shout is not held back by any cooldown under ten seconds.
        /// </summary>
        public float lastShout = -10f;
        public float scale = 1f;
    }
}
