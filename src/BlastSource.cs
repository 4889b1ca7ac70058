using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    // Records who caused the current detonation. Detonations can nest, so each one pushes the
    // previous owner onto a stack and restores it when it ends.
    internal static class BlastSource
    {
        static readonly Stack<Entry> stack = new Stack<Entry>();
        public static bool Active;
        public static int Team = -1;
        public static DataHandler Owner;

        public static void Push(int team, DataHandler owner)
        {
            // Saves the previous owner, even the idle -1/null state, so that Pop can restore it.
            stack.Push(new Entry { team = Team, owner = Owner });
            Active = true; Team = team; Owner = owner;
        }

        public static void Pop()
        {
            if (stack.Count > 0)
            {
                Entry e = stack.Pop();
                Team = e.team; Owner = e.owner;
                // Active stays true while an outer detonation is still open.
                Active = stack.Count > 0;
                return;
            }
            // A Pop without a matching Push resets everything to idle.
            Active = false; Team = -1; Owner = null;
        }

        public static void Reset()
        {
            stack.Clear(); Active = false; Team = -1; Owner = null;
        }

        struct Entry { public int team; public DataHandler owner; }
    }
}
