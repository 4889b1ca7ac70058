/*
 * Keeps one realtime reflection probe near the camera for as long as callers keep calling Want.
 * Want creates a persistent host object lazily, and Update turns the probe off when the two-second
 * window lapses, the setting or preset disallows it, blood is off, or there is no camera.
 * Otherwise Update moves the probe under the camera and starts a new render on a timer. Both paths
 * set the shared static failed flag.
 */
using UnityEngine;
using UnityEngine.Rendering;

// A realtime reflection probe that follows the camera while liquids ask for it.
// Any failure leaves reflections off for the rest of the session.
namespace CinematicOverhaul
{
    internal class BloodReflections : MonoBehaviour
    {
        static BloodReflections inst;
        static float wantUntil;
        static bool failed;
        ReflectionProbe probe;
        float nextRender;
        int renderId = -1;

        static bool Allowed => !failed && Cfg.LiquidReflections != null && Cfg.LiquidReflections.Value && Cfg.Graphics != null && Cfg.Graphics.Value >= GraphicsPreset.High;

        public static void Want()
        {
            // Each call pushes the window forward; the host object is created only once, and only
            // while Allowed holds.
            wantUntil = Time.time + 2f;
            if (inst == null && Allowed)
            {
                try
                {
                    var go = new GameObject("CinematicOverhaul.LiquidReflections");
                    Object.DontDestroyOnLoad(go);
                    inst = go.AddComponent<BloodReflections>();
                }
                catch (System.Exception e)
                {
                    failed = true;
                    Plugin.Log.LogWarning("Liquid reflections unavailable: " + e.Message);
                }
            }
        }

        void Build()
        {
            // Called lazily from the first active Update, so the probe component exists only after
            // reflections were first wanted.
            probe = gameObject.AddComponent<ReflectionProbe>();
            probe.mode = ReflectionProbeMode.Realtime;
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
            probe.resolution = Cfg.Graphics.Value >= GraphicsPreset.Ultra ? 256 : 128;
            probe.size = new Vector3(220f, 90f, 220f);
            probe.importance = 100;
            probe.hdr = true;
            probe.boxProjection = false;
            probe.clearFlags = ReflectionProbeClearFlags.Skybox;
            probe.shadowDistance = 35f;
            probe.nearClipPlane = 0.3f;
            probe.farClipPlane = 400f;
            probe.blendDistance = 4f;
            probe.intensity = 1f;
            QualitySettings.realtimeReflectionProbes = true;
        }

        void Update()
        {
            try
            {
                var cam = Cinematics.ActiveCamera;
                if (cam == null) { cam = Camera.main; }
                if (!Allowed || Time.time >= wantUntil || cam == null || !Cfg.BloodEnabled.Value)
                {
                    if (probe != null && probe.enabled) { probe.enabled = false; }
                    return;
                }
                if (probe == null) { Build(); }
                // Resetting renderId on re-enable means a render id from before the pause is never
                // polled.
                if (!probe.enabled) { probe.enabled = true; renderId = -1; }
                Vector3 want = cam.transform.position; want.y -= 1.2f;
                transform.position = want;
                float now = Time.unscaledTime;
                // A render starts only once the interval has passed and the previous time-sliced
                // render has finished. Unscaled time keeps this cadence independent of the time
                // scale.
                if (now >= nextRender && (renderId < 0 || probe.IsFinishedRendering(renderId)))
                {
                    renderId = probe.RenderProbe();
                    nextRender = now + (Cfg.Graphics.Value >= GraphicsPreset.Ultra ? 0.2f : 0.45f);
                }
            }
            catch (System.Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Liquid reflections stopped: " + e.Message);
                if (probe != null) { probe.enabled = false; }
            }
        }
    }
}
