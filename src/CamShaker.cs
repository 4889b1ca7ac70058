using UnityEngine;

namespace CinematicOverhaul
{
    /// <summary>
    /// Applies the cinematic camera's offset (rotation + shake + zoom) locally around the render and
    /// then restores it, so the game's own camera controller keeps a clean state between frames and
    /// can never drift.
    /// </summary>
    public class CamShaker : MonoBehaviour
    {
        public Vector3 Rot;   // euler offset around the camera's local axes
        public Vector3 Pos;   // local translation
        public bool Active;
        public float Fov;     // field-of-view offset, degrees

        private bool applied;
        private Vector3 savedPos;
        private Quaternion savedRot;
        private Vector3 shakenPos;
        private Quaternion shakenRot;
        private Camera cam;
        private float savedFov;
        private bool fovApplied;

        private void OnPreCull()
        {
            // Undoes any pose or FOV left over from a previous render that got no OnPostRender, so
            // offsets never stack.
            Restore();
            if (Active && Mathf.Abs(Fov) > 0.01f)
            {
                if (cam == null) cam = GetComponent<Camera>();
                if (cam != null)
                {
                    // The FOV is saved every frame, so zoom changes made by the game between
                    // renders are kept.
                    savedFov = cam.fieldOfView;
                    cam.fieldOfView = Mathf.Clamp(savedFov + Fov, 10f, 120f);
                    fovApplied = true;
                }
            }
            // The FOV zoom and the pose offset are both gated on Active. The FOV is also skipped
            // when its offset is within 0.01°.
            if (!Active) return;
            Transform tr = transform;
            savedPos = tr.localPosition;
            savedRot = tr.localRotation;
            // The rotation offset is applied in the camera's own frame. The translation uses the
            // saved rotation, so it is not affected by the shake angle.
            tr.localRotation = savedRot * Quaternion.Euler(Rot.x, Rot.y, Rot.z);
            tr.localPosition = savedPos + savedRot * Pos;
            shakenPos = tr.localPosition;
            shakenRot = tr.localRotation;
            applied = true;
        }

        // Restore right after the render, so the next render starts clean and the shake
        // never accumulates. If something else moved the camera while it was shaken,
        // leave that change alone instead of writing the saved pose back.
        private void OnPostRender()
        {
            Restore();
        }

        /// <summary>
        /// Disabling the component mid-frame still puts back the saved pose and FOV.
        /// </summary>
        private void OnDisable()
        {
            Restore();
        }

        private void Restore()
        {
            // The FOV is restored unconditionally, but the pose only if it is unchanged.
            if (fovApplied)
            {
                fovApplied = false;
                if (cam != null) cam.fieldOfView = savedFov;
            }
            if (!applied) return;
            applied = false;
            Transform tr = transform;
            // The rotations are compared through their forward and up axes, because q and -q are
            // the same rotation but compare as unequal.
            if (tr.localPosition != shakenPos ||
                tr.localRotation * Vector3.forward != shakenRot * Vector3.forward ||
                tr.localRotation * Vector3.up != shakenRot * Vector3.up)
                return;
            tr.localPosition = savedPos;
            tr.localRotation = savedRot;
        }
    }
}
