/*
 * Drives two global post-processing volumes, tonemapping and motion blur, from config each time
 * Tick is called for the main camera. The volumes are rebuilt whenever the camera changes or
 * either volume is gone. Each effect is then switched purely by its volume weight, 1 or 0. Any
 * exception sets failed, and the effects are left untouched for the rest of the session.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace CinematicOverhaul
{
    internal static class FilmPost
    {
        private static PostProcessVolume toneVol, blurVol;
        private static ColorGrading grade;
        private static MotionBlur blur;
        private static Camera builtFor;
        private static bool failed;

        public static void Tick(Camera main, bool directing)
        {
            if (failed || main == null) return;
            try
            {
                // Without a PostProcessLayer or a volume mask, Build leaves toneVol null, so this
                // rebuild check runs again on the next Tick.
                if (builtFor != main || toneVol == null || blurVol == null) Build(main);
                if (toneVol == null) return;

                string tm = Cfg.FilmTonemapping != null ? Cfg.FilmTonemapping.Value : "Off";
                bool toneOn = tm == "ACES" || tm == "Neutral";
                if (toneOn)
                {
                    grade.tonemapper.value = tm == "ACES" ? Tonemapper.ACES : Tonemapper.Neutral;
                    // The exposure is clamped first, then offset: exposure 0.5 under Neutral gives
                    // 0.85, and exposure 5 under ACES gives 3.15.
                    grade.postExposure.value = Mathf.Clamp(Cfg.Exposure.Value, -3f, 3f) + (tm == "ACES" ? 0.15f : 0.35f);
                    if (!main.allowHDR) main.allowHDR = true;
                }
                toneVol.weight = toneOn ? 1f : 0f;

                string bm = Cfg.MotionBlurMode != null ? Cfg.MotionBlurMode.Value : "Off";
                // DirectorOnly blurs only while directing is true; a missing setting counts as
                // Off.
                bool blurOn = bm == "On" || (bm == "DirectorOnly" && directing);
                blur.shutterAngle.value = Mathf.Clamp(Cfg.MotionBlurShutter.Value, 10f, 360f);
                blurVol.weight = blurOn ? 1f : 0f;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Film post effects off: " + e.Message);
            }
        }

        private static void Build(Camera c)
        {
            if (toneVol != null) UnityEngine.Object.Destroy(toneVol.gameObject);
            if (blurVol != null) UnityEngine.Object.Destroy(blurVol.gameObject);
            toneVol = null; blurVol = null;
            builtFor = c;

            var layer = c.GetComponent<PostProcessLayer>();
            if (layer == null) return;
            int mask = layer.volumeLayer.value;
            if (mask == 0) return;
            int bit = 0;
            while (((mask >> bit) & 1) == 0) bit++;   // lowest layer in the camera's volume mask

            // tonemapping — ColorGrading holds the tonemappers
            grade = ScriptableObject.CreateInstance<ColorGrading>();
            grade.enabled.Override(true);
            grade.gradingMode.Override(GradingMode.HighDefinitionRange);
            grade.tonemapper.Override(Tonemapper.Neutral);
            grade.postExposure.Override(0f);
            // Separate volumes at priorities 99 and 102 let each effect be weighted on or off on
            // its own.
            toneVol = PostProcessManager.instance.QuickVolume(bit, 99f, grade);
            toneVol.gameObject.name = "CinematicOverhaul.Tonemap";
            toneVol.weight = 0f;

            // motion blur — weight is set each frame from the blur mode
            blur = ScriptableObject.CreateInstance<MotionBlur>();
            blur.enabled.Override(true);
            blur.shutterAngle.Override(180f);
            blur.sampleCount.Override(12);
            blurVol = PostProcessManager.instance.QuickVolume(bit, 102f, blur);
            blurVol.gameObject.name = "CinematicOverhaul.MotionBlur";
            blurVol.weight = 0f;
        }
    }
}
