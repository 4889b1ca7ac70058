using UnityEngine;

namespace CinematicOverhaul
{
    // A passive spring for a dangling prop: its forward hangs toward gravity
    // around its parent and swings against the owner's motion, settling back
    // when the owner stops. Purely cosmetic.
    public class Dangle : MonoBehaviour
    {
        Vector3 restLocal;
        Vector3 dir;
        Vector3 lastPos;
        Vector3 swing;
        bool init;

        void LateUpdate()
        {
            var parent = transform.parent;
            if (parent == null) return;
            // dt is capped at 0.05 so a frame hitch cannot fling the prop.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (!init)
            {
                init = true;
                // The starting local forward is the rest pose; it is captured on the first frame
                // that has a parent.
                restLocal = transform.localRotation * Vector3.forward;
                dir = parent.TransformDirection(restLocal).normalized;
                lastPos = transform.position;
            }
            Vector3 pos = transform.position;
            Vector3 vel = dt > 0f ? (pos - lastPos) / dt : Vector3.zero;
            lastPos = pos;
            // Gravity folded into the rest direction, so the prop hangs down
            // when the owner is still.
            Vector3 rest = (parent.TransformDirection(restLocal).normalized * 0.35f + Vector3.down * 0.65f).normalized;
            // Swing eases toward a lag opposite to velocity; at 5 m/s it settles near 0.3 units of
            // offset.
            swing += (-vel * 0.06f - swing) * Mathf.Clamp01(dt * 6f);
            Vector3 target = (rest + swing).normalized;
            dir = Vector3.Slerp(dir, target, Mathf.Clamp01(dt * 7f));
            // A near-zero direction would make LookRotation fail, so the previous rotation is
            // kept.
            if (dir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(dir, parent.up);
        }
    }
}
