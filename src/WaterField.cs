using System.Collections.Generic;
using UnityEngine;
namespace CinematicOverhaul;

/* =====================================================================
   Cached grid of water cells (0.35m). A cell is water when a water zone
   has a surface there and no solid, non-rigidbody floor reaches up to
   that surface. Probes are budgeted per frame; BankDistance finds how far
   from a point dry land begins.
   ===================================================================== */

static class WaterField
{
    const float Cell = 0.35f;
    static readonly RaycastHit[] hits = new RaycastHit[8];
    /// <summary>
    /// The values are 1 for water and 0 for dry. Probe results are kept until Clear, so zones that
    /// move later do not update cells already cached.
    /// </summary>
    static readonly Dictionary<long, sbyte> cells = new Dictionary<long, sbyte>(4096);
    static int probesFrame = -1, probes;

    public static void Clear() { cells.Clear(); }

    /// <summary>
    /// x fills the high 32 bits and z the low 32; casting z to uint keeps a negative z from
    /// sign-extending over x.
    /// </summary>
    static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

    public static bool IsWater(Vector3 p)
    {
        // Floor division keeps cells uniform across zero, so x = -0.1 maps to cell -1 and not 0.
        int x = Mathf.FloorToInt(p.x / Cell), z = Mathf.FloorToInt(p.z / Cell);
        long k = Key(x, z);
        sbyte cached;
        if (cells.TryGetValue(k, out cached)) return cached > 0;
        if (Time.frameCount != probesFrame) { probesFrame = Time.frameCount; probes = 0; }
        // The 122nd and later uncached lookups in a frame return water without being cached, so
        // they are probed on a later frame.
        if (probes++ > 120) return true; // over the probe budget: assume water
        // Probes at the cell center, so every point in a cell gets the same answer.
        Vector3 q = new Vector3((x + .5f) * Cell, p.y, (z + .5f) * Cell);
        bool w = false;
        float surf;
        if (WaterZones.SurfaceAt(q, out surf))
        {
            w = true;
            // A floor ABOVE the surface is a land bed, not water.
            // Bowl/seabed water keeps a floor BELOW its surface and is unaffected.
            int n = Physics.RaycastNonAlloc(new Vector3(q.x, surf + .6f, q.z), Vector3.down,
                hits, 8f, BloodFX.EnvMask, QueryTriggerInteraction.Ignore);
            float floor = float.MinValue;
            for (int i = 0; i < n; i++)
                if (hits[i].collider != null && hits[i].collider.attachedRigidbody == null
                    && !WaterZones.IsWater(hits[i].collider) && hits[i].point.y > floor)
                    floor = hits[i].point.y;
            // A floor within 3 cm below the surface also counts as land, which keeps puddle-thin
            // water out.
            if (floor > surf - 0.03f) w = false;
        }
        cells[k] = (sbyte)(w ? 1 : 0);
        // The cache is dropped entirely past 200000 cells to bound memory, and then refills as
        // cells are probed again.
        if (cells.Count > 200000) cells.Clear();
        return w;
    }

    // Distance from p to land: the first of max/3, 2max/3 and max at which
    // any of six horizontal directions leaves the water; max if none does.
    public static float BankDistance(Vector3 p, float max)
    {
        float best = max;
        for (int step = 1; step <= 3; step++)
        {
            float d = max * step / 3f;
            // A dry direction found at an earlier step ends the search, since later distances are
            // only larger.
            if (d >= best) break;
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f;
                if (!IsWater(p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d)) { best = Mathf.Min(best, d); break; }
            }
        }
        return best;
    }
}
