using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace CinematicOverhaul
{
    /// <summary>Graphics presets for the game's maps: stronger real shadows, tuned FXAA/SMAA/TAA
    /// (with MSAA where it helps), ambient occlusion, directional ambient light and aerial haze,
    /// plus a visible sun, dust motes and light shafts. Everything is restored when the preset
    /// returns to Off.</summary>
    public class GraphicsFX : MonoBehaviour
    {
        public static GraphicsFX Instance;
        /// <summary>
        /// Starts outside the enum's range so the first Tick always differs from it and runs
        /// ApplyAll.
        /// </summary>
        private GraphicsPreset applied = (GraphicsPreset)(-1);

        // captured quality settings
        private bool qualitySaved;
        private ShadowQuality qShadows; private ShadowResolution qShadowRes; private ShadowProjection qShadowProj;
        private float qShadowDist; private int qCascades; private Vector3 qSplit4; private float qSplit2;
        private int qMsaa; private AnisotropicFiltering qAniso; private float qLod;
        private int qPixelLights; private bool qSoftParticles;

        // captured scene settings (ambient, fog)
        private bool sceneSaved;
        private AmbientMode aMode; private Color aSky, aEquator, aGround, aFlat;
        private SphericalHarmonicsL2 aProbe;
        private bool shOn;                        // we replaced the ambient probe with our own
        private SphericalHarmonicsL2 shWanted;    // the probe we want; must not be fought
        private float nextSh;
        private int shFights;                     // consecutive overwrites (map drives its own ambient)
        private bool fogOn; private FogMode fogMode; private float fogDensity; private Color fogColor;
        private static readonly Vector3[] shDirs = {
            Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back,
            new Vector3(1f, 1f, 1f).normalized, new Vector3(-1f, 1f, 1f).normalized,
            new Vector3(1f, 1f, -1f).normalized, new Vector3(-1f, 1f, -1f).normalized,
            new Vector3(1f, -1f, 1f).normalized, new Vector3(-1f, -1f, 1f).normalized,
            new Vector3(1f, -1f, -1f).normalized, new Vector3(-1f, -1f, -1f).normalized
        };

        // post processing
        private Camera cam;
        private PostProcessLayer layer;
        private PostProcessLayer.Antialiasing layerAA;
        private SubpixelMorphologicalAntialiasing.Quality layerSmaa;
        private bool camMsaa;
        private PostProcessVolume aoVolume;
        private AmbientOcclusion ao;
        private bool loggedAO;

        // directional light tracking
        private Light sun;
        private float nextSunSearch;
        private Material addMat;      // additive particle blend for the atmosphere sprites
        private Texture2D beamTex;    // soft cone: bright cone axis fading toward its edges
        private Texture2D dotTex;     // soft round blob for dust motes
        private GameObject beamGo;
        private Mesh beamMesh;
        private GameObject dustGo;
        private Mesh dustMesh;
        private struct Beam { public Vector3 pos; public float len, width, born, life, bright; public Vector3 drift; }
        private Beam[] beams = new Beam[0];
        private Vector3[] dust;       // world positions of the dust motes
        private Vector3[] dustVel;
        private float[] dustPhase;

        // visible sun: one soft additive sprite placed far out in the light's direction and
        // billboarded toward the camera, with a large halo that fades while something solid
        // is between the camera and the sun.
        private GameObject sunGo;
        private float sunVis;         // smoothed visibility
        private float nextCheck;
        private int warn;

        // ---------------------------------------------------------------------
        // Screen-space light shafts: render the view into a small mask with dense black fog,
        // so geometry comes out black and open sky stays the white background, multiply a
        // glow around the sun's viewport position by it, blur the result radially outward
        // from the sun and add it onto the finished frame. If the mask check on the first
        // render fails, the old halo beams stay on instead and the rest of the preset is
        // untouched.
        // ---------------------------------------------------------------------
        private Camera maskCam;
        private RenderTexture maskRT, rtA, rtB;
        private Material mulMat, shaftAddMat, compMat;
        private Texture2D glowTex, sunTex, haloTex;
        private bool shaftsFailed, shaftsReady, shaftsValid;
        private float shaftStrength;
        private Color shaftColor;
        private int shaftFrame;
        private float densitySave;
        private Camera shaftCam;
        private Vector2 shaftSun;
        private bool hookAdded;
        private bool sunsHidden;
        private GameObject haloGo;
        private int shaftWarn;
        private bool maskChecked;
        private bool shaftsHardFail;  // the shaders can't be made (missing in this build)

        private static GraphicsPreset Preset { get { return Cfg.Graphics == null ? GraphicsPreset.High : Cfg.Graphics.Value; } }

        /// <summary>True while the screen-space shafts are what is drawing the god rays.</summary>
        internal bool ShaftsOn
        {
            get { return !shaftsFailed && Cfg.GodRays.Value && Preset >= GraphicsPreset.Medium
                         && sun != null && sun.isActiveAndEnabled
                         && (Cfg.ScreenShafts == null || Cfg.ScreenShafts.Value); }
        }

        private void Awake()
        {
            Instance = this;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            RestoreAll();
        }

        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode m)
        {
            // Additive loads keep the current scene, so the captured state is still valid.
            if (m != UnityEngine.SceneManagement.LoadSceneMode.Single) return;
            lights.Clear();
            // Scene state and the hidden sun meshes belong to the old scene, so they are dropped
            // without being restored; quality settings are global and keep their saved copy.
            sceneSaved = false; shOn = false; sunsHidden = false; hiddenSuns.Clear(); maskChecked = false;
            // A hard failure means the shaders are absent from the build, so retrying on a new
            // scene would fail the same way; a soft failure came from one map's mask check and is
            // worth another try.
            shaftsFailed = shaftsFailed && shaftsHardFail;   // retry the shafts after a scene load unless the shaders are missing
            sun = null; cam = null;
            // Forces a full reapply against the new scene's lights, ambient and fog.
            applied = (GraphicsPreset)(-1);
        }

        private void LateUpdate()
        {
            // A throw here would repeat every frame, so only the first three are logged.
            try { Tick(); }
            catch (System.Exception e) { if (warn++ < 3) Plugin.Log.LogWarning("Graphics: " + e.Message); }
        }

        private void Tick()
        {
            GraphicsPreset p = Preset;
            Camera c = Cinematics.ActiveCamera;

            if (p == GraphicsPreset.Off)
            {
                if (applied != GraphicsPreset.Off) { RestoreAll(); applied = GraphicsPreset.Off; }
                return;
            }
            // Searches at most every 3 seconds while a sun is known, but every frame while none is
            // found.
            if (Time.unscaledTime >= nextSunSearch || sun == null) { nextSunSearch = Time.unscaledTime + 3f; FindSun(); }

            // (re)apply when the camera, the preset or the scene changed; otherwise just keep an
            // eye on directional lights, which some maps animate or toggle around.
            if (c != cam || p != applied || Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 5f;
                // A full reapply is only needed for a new camera or preset; the 5-second timer
                // only picks up directional lights that appeared since, because ApplyLights skips
                // lights it has already recorded.
                if (c != cam || p != applied) { cam = c; ApplyAll(p); applied = p; }
                else ApplyLights(p);
            }

            if (cam != null)
            {
                UpdateAtmosphere(p);
                UpdateShafts(p);
            }
            // Runs even without a camera so the ambient probe keeps being defended.
            KeepAmbient();
        }

        private void FindSun()
        {
            Light s = RenderSettings.sun;
            // Falls back to the brightest active directional light when the scene's sun is unset
            // or disabled.
            if (s == null || !s.isActiveAndEnabled)
            {
                s = null;
                foreach (Light l in FindObjectsOfType<Light>())
                {
                    if (l == null || l.type != LightType.Directional || !l.isActiveAndEnabled) continue;
                    if (s == null || l.intensity > s.intensity) s = l;
                }
            }
            sun = s;
        }

        // ------------------------------------------------------------------
        // capture / apply
        // ------------------------------------------------------------------

        private void SaveQuality()
        {
            // Captures only the first time, so repeated ApplyAll calls never save our own values
            // as the originals.
            if (qualitySaved) return;
            qualitySaved = true;
            qShadows = QualitySettings.shadows;
            qShadowRes = QualitySettings.shadowResolution;
            qShadowProj = QualitySettings.shadowProjection;
            qShadowDist = QualitySettings.shadowDistance;
            qCascades = QualitySettings.shadowCascades;
            qSplit4 = QualitySettings.shadowCascade4Split;
            qSplit2 = QualitySettings.shadowCascade2Split;
            qMsaa = QualitySettings.antiAliasing;
            qAniso = QualitySettings.anisotropicFiltering;
            qLod = QualitySettings.lodBias;
            qPixelLights = QualitySettings.pixelLightCount;
            qSoftParticles = QualitySettings.softParticles;
        }

        private void SaveScene()
        {
            // Cleared by RestoreAll and on scene load, so the next apply captures that scene's own
            // values.
            if (sceneSaved) return;
            sceneSaved = true;
            aMode = RenderSettings.ambientMode;
            aSky = RenderSettings.ambientSkyColor;
            aEquator = RenderSettings.ambientEquatorColor;
            aGround = RenderSettings.ambientGroundColor;
            aFlat = RenderSettings.ambientLight;
            fogOn = RenderSettings.fog;
            fogMode = RenderSettings.fogMode;
            fogDensity = RenderSettings.fogDensity;
            fogColor = RenderSettings.fogColor;
            aProbe = RenderSettings.ambientProbe;
        }

        private void ApplyAll(GraphicsPreset p)
        {
            SaveQuality();
            SaveScene();

            if (Cfg.BetterShadows.Value) ApplyShadows(p);

            // Everything below runs after the save, so RestoreAll can undo it.
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            // Keep LODs from popping: never let the LOD bias fall below a small safety floor.
            QualitySettings.lodBias = Mathf.Max(qLod, p >= GraphicsPreset.High ? 2.0f : 1.5f);
            // Mathf.Max means a map that already asks for more is never lowered.
            QualitySettings.pixelLightCount = Mathf.Max(qPixelLights, p >= GraphicsPreset.High ? 4 : 2);
            QualitySettings.softParticles = true;

            ApplyLights(p);
            if (Cfg.BetterLighting.Value) ApplyAmbient(p);
            ApplyPost(p);

            // Reads back the live values, so the log shows any ShadowDistance override too.
            Plugin.Log.LogInfo("Graphics: " + p + " applied (shadows " + QualitySettings.shadowDistance.ToString("0")
                + " m, " + QualitySettings.shadowCascades + " cascades"
                + (ao != null ? ", AO " + ao.mode.value : "")
                + (layer != null ? ", AA " + layer.antialiasingMode : "") + ").");
        }

        private void ApplyShadows(GraphicsPreset p)
        {
            // Forces shadows on even if the map had them off; the original is restored from
            // qShadows.
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.shadowProjection = ShadowProjection.StableFit;
            switch (p)
            {
                case GraphicsPreset.Low:      // low-end: no spare GPU, keep the look but cheap
                    QualitySettings.shadowResolution = ShadowResolution.Medium;
                    QualitySettings.shadowDistance = 60f;
                    QualitySettings.shadowCascades = 2;
                    QualitySettings.shadowCascade2Split = 0.25f;
                    break;
                case GraphicsPreset.Medium:
                    QualitySettings.shadowResolution = ShadowResolution.High;
                    QualitySettings.shadowDistance = 95f;
                    QualitySettings.shadowCascades = 2;
                    QualitySettings.shadowCascade2Split = 0.22f;
                    break;
                case GraphicsPreset.High:
                    QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
                    QualitySettings.shadowDistance = 140f;
                    QualitySettings.shadowCascades = 4;
                    QualitySettings.shadowCascade4Split = new Vector3(0.05f, 0.15f, 0.4f);
                    break;
                default:      // Ultra
                    QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
                    QualitySettings.shadowDistance = 220f;
                    QualitySettings.shadowCascades = 4;
                    QualitySettings.shadowCascade4Split = new Vector3(0.04f, 0.12f, 0.34f);
                    break;
            }
            // Global distance override.
            if (Cfg.ShadowDistance.Value > 0f) QualitySettings.shadowDistance = Cfg.ShadowDistance.Value;
        }

        private readonly Dictionary<Light, LightState> lights = new Dictionary<Light, LightState>();

        private class LightState
        {
            public LightShadows shadows; public float strength, bias, normalBias;
            public LightShadowResolution res; public float intensity; public Color color;
        }

        private void ApplyLights(GraphicsPreset p)
        {
            foreach (Light l in FindObjectsOfType<Light>())
            {
                // Each light's original state is recorded once; recording it again after we
                // changed it would make the restore keep our values.
                if (l == null || lights.ContainsKey(l)) continue;
                // Skips the mod's own objects, which all carry the CO_ prefix.
                if (l.name.StartsWith("CO_", System.StringComparison.Ordinal)) continue;   // ours
                // Point and spot lights are recorded too, so the restore covers every light seen,
                // even though only directional ones are changed.
                lights[l] = new LightState { shadows = l.shadows, strength = l.shadowStrength,
                    bias = l.shadowBias, normalBias = l.shadowNormalBias, res = l.shadowResolution,
                    intensity = l.intensity, color = l.color };
                if (l.type != LightType.Directional) continue;

                if (Cfg.BetterShadows.Value)
                {
                    l.shadows = LightShadows.Soft;
                    // For example 0.7 becomes max(0.7, 0.75) * 1.08 = 0.81; the clamp keeps the
                    // result between 0.6 and 0.95.
                    l.shadowStrength = Mathf.Clamp(Mathf.Max(l.shadowStrength, 0.75f) * 1.08f, 0.6f, 0.95f);
                    // Fewer warp artifacts on small, fast-panning subjects.
                    l.shadowBias = 0.04f;
                    l.shadowNormalBias = 0.3f;
                    l.shadowResolution = p == GraphicsPreset.Ultra ? LightShadowResolution.VeryHigh : LightShadowResolution.FromQualitySettings;
                }

                // A touch more punch on the sun so the shafts and the lit/shadow contrast read.
                if (Cfg.BetterLighting.Value && l == sun)
                {
                    // Multiplies the current value, which is safe only because each light reaches
                    // this line once until RestoreAll puts the saved intensity back.
                    l.intensity *= 1.06f;
                    l.color = Color.Lerp(l.color, new Color(1f, 0.95f, 0.86f, 1f), 0.12f);
                }
            }
        }

        private readonly Color[] shOut = new Color[14];

        private void ApplyAmbient(GraphicsPreset p)
        {
            Color sky;
            switch (aMode)
            {
                // Trilight's equator colour and Flat's single colour both serve as the base sky
                // tint.
                case AmbientMode.Trilight:   sky = aEquator; break;      // sky comes from the horizon color
                case AmbientMode.Flat:       sky = aFlat; break;
                default:
                    // skybox or custom probe: work from the probe the map ships
                    ApplyFog(p, aFlat);
                    ApplySkyboxAmbient(p);
                    return;
            }
            // Only Trilight and Flat maps come here and are switched to Trilight; skybox and
            // custom modes go to the probe path instead.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = sky * 1.12f + new Color(0.015f, 0.025f, 0.05f, 0f);
            RenderSettings.ambientEquatorColor = sky;
            // Ground gets the sky darkened toward warm, e.g. a grey sky of 0.5 gives 0.33, 0.30,
            // 0.275.
            RenderSettings.ambientGroundColor = new Color(sky.r * 0.66f, sky.g * 0.6f, sky.b * 0.55f, 1f);
            ApplyFog(p, sky);
            ApplyDirectionalAmbient(p, RenderSettings.ambientSkyColor, sky, RenderSettings.ambientGroundColor);
        }

        /// <summary>Maps driven by their skybox ship a usable ambient probe: read it above,
        /// below and at the four sides, and build the directional ambient from those.</summary>
        private void ApplySkyboxAmbient(GraphicsPreset p)
        {
            // Uses the probe captured in SaveScene, not the live one, so a reapply never builds
            // from our own earlier probe.
            aProbe.Evaluate(shDirs, shOut);
            // shDirs order: up, down, the four sides, then the eight corners.
            Color up = shOut[0], down = shOut[1];
            Color side = (shOut[2] + shOut[3] + shOut[4] + shOut[5]) * 0.25f;
            // Alpha is forced to 1 because the probe output's alpha is not a colour channel.
            up.a = down.a = side.a = 1f;
            ApplyDirectionalAmbient(p, up, side, down);
        }

        private static float Lum(Color c) { return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b; }

        private float AverageLum(SphericalHarmonicsL2 sh)
        {
            sh.Evaluate(shDirs, shOut);
            float t = 0f;
            // Negative lobes are clipped to zero so a dark direction cannot cancel a bright one.
            for (int i = 0; i < shOut.Length; i++) t += Mathf.Max(0f, Lum(shOut[i]));
            return t / shOut.Length;
        }

        private static Color Pos(Color c) { return new Color(Mathf.Max(0f, c.r), Mathf.Max(0f, c.g), Mathf.Max(0f, c.b), 1f); }

        /// <summary>Ambient that depends on which way a surface faces. Flat ambient has no
        /// direction, so everything looks the same. This replaces it with a spherical-harmonics
        /// probe: an even base, open sky from above, a cool fill from the side away from the sun
        /// and a warm ground bounce.</summary>
        private void ApplyDirectionalAmbient(GraphicsPreset p, Color sky, Color equator, Color ground)
        {
            shOn = false;
            // Leaves shOn false, so KeepAmbient stops defending any earlier probe.
            if (Cfg.DirectionalAmbient == null || !Cfg.DirectionalAmbient.Value || p < GraphicsPreset.Medium) return;
            float fill = Mathf.Clamp(Cfg.FillLight != null ? Cfg.FillLight.Value : 1f, 0f, 2f);
            // A near-zero fill would make the new probe no different in direction from the base,
            // so nothing is replaced.
            if (fill <= 0.001f) return;

            sky = Pos(sky); equator = Pos(equator); ground = Pos(ground);
            if (sun == null) FindSun();
            // Without a sun it assumes a light from above and slightly to the side.
            Vector3 s = sun != null ? -sun.transform.forward : new Vector3(0.4f, 0.8f, 0.4f).normalized;
            Vector3 horizontal = new Vector3(s.x, 0f, s.z);
            // When the sun is straight overhead there is no horizontal direction, so forward
            // stands in.
            horizontal = horizontal.sqrMagnitude > 1e-4f ? horizontal.normalized : Vector3.forward;
            Color sunCol = sun != null ? sun.color * Mathf.Clamp(sun.intensity, 0f, 2f) : Color.white;
            // For example s.y = 0.4 gives noon 0.6; any sun at about 42 degrees or higher reaches
            // 1.
            float noon = Mathf.Clamp01(s.y * 1.5f);
            float skyLum = Mathf.Max(0.02f, Lum(equator));

            SphericalHarmonicsL2 sh = default(SphericalHarmonicsL2);
            sh.Clear();
            sh.AddAmbientLight(equator * 0.62f);                            // even base, never pure black
            sh.AddDirectionalLight(Vector3.up, sky * 0.3f, 1.0f);           // open sky above
            Color fillCol = Color.Lerp(sky, new Color(0.62f, 0.74f, 1f, 1f) * Mathf.Max(Lum(sky), skyLum), 0.45f);
            sh.AddDirectionalLight((-horizontal * 0.75f + Vector3.up * 0.65f).normalized, fillCol * (0.42f * fill), 1.0f);
            Color bounce = Color.Lerp(ground, new Color(1f, 0.78f, 0.55f, 1f) * Mathf.Max(Lum(ground), skyLum * 0.5f), 0.5f);
            // The ground bounce is half tinted by the sun colour and scales from 0.2 at the
            // horizon to 0.65 at noon.
            Color bounceCol = Color.Lerp(bounce, new Color(bounce.r * sunCol.r, bounce.g * sunCol.g, bounce.b * sunCol.b, 1f), 0.5f) * (0.2f + 0.45f * noon);
            sh.AddDirectionalLight((Vector3.down + horizontal * 0.35f).normalized, bounceCol * (0.55f * fill), 1.0f);

            // Keep total brightness the same as what the scene would get from the path we replace,
            // so the Fill light changes direction, not exposure.
            SphericalHarmonicsL2 cur = default(SphericalHarmonicsL2);
            cur.Clear();
            cur.AddAmbientLight(equator * 0.3f);
            cur.AddDirectionalLight(Vector3.up, sky * 0.7f, 1.0f);
            cur.AddDirectionalLight(Vector3.down, ground * 0.7f, 1.0f);
            float curLum = AverageLum(cur), newLum = AverageLum(sh);
            // Bails out instead of dividing by a near-zero brightness.
            if (newLum <= 1e-4f || curLum <= 1e-4f) return;
            // For example curLum 0.3 and newLum 0.4 give a scale of 0.78; the clamp stops the
            // result going below half or above double.
            sh *= Mathf.Clamp(curLum / newLum * 1.04f, 0.5f, 2f);

            shWanted = sh;
            shOn = true; shFights = 0;
            RenderSettings.ambientProbe = sh;
            // The first check comes sooner than the later half-second ones.
            nextSh = Time.unscaledTime + 0.25f;
        }

        /// <summary>Keep our probe in place. If something keeps overwriting it, the map drives
        /// its own ambient light and we give up after a few tries.</summary>
        private void KeepAmbient()
        {
            if (!shOn || Time.unscaledTime < nextSh) return;
            nextSh = Time.unscaledTime + 0.5f;
            // Any difference counts as another overwrite; shFights counts up until
            // ApplyDirectionalAmbient runs again.
            if (RenderSettings.ambientProbe != shWanted)
            {
                // Gives up after the seventh overwrite, about three seconds of fighting.
                if (++shFights > 6)
                {
                    shOn = false;
                    Plugin.Log.LogInfo("Graphics: this map drives its own ambient light; directional ambient skipped.");
                    return;
                }
                RenderSettings.ambientProbe = shWanted;
            }
        }

        private void ApplyFog(GraphicsPreset p, Color ambient)
        {
            // fogOn is the map's fog as captured, so a reapply still sees the map's own setting,
            // not ours.
            if (fogOn) return;   // respect the map's own fog (several of these maps have some)
            if (p < GraphicsPreset.Medium || !Cfg.AerialHaze.Value) return;
            // A solid-colour camera background is matched, so distant geometry fades into it
            // rather than into a different tint.
            Color tint = cam != null && cam.clearFlags == CameraClearFlags.SolidColor ? cam.backgroundColor
                : Color.Lerp(ambient, new Color(0.75f, 0.83f, 0.92f), 0.6f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = tint;
            // With exponential-squared fog, 0.003 leaves about 45% visibility at 300 m.
            RenderSettings.fogDensity = p == GraphicsPreset.Medium ? 0.0022f : 0.003f;
        }

        // ------------------------------------------------------------------
        // post processing
        // ------------------------------------------------------------------

        private void ApplyPost(GraphicsPreset p)
        {
            if (cam == null) return;
            // Remember the layer's own AA settings for the restore.
            if (layer == null || layer.gameObject != cam.gameObject)
            {
                layer = cam.GetComponent<PostProcessLayer>();
                if (layer != null)
                {
                    layerAA = layer.antialiasingMode;
                    layerSmaa = layer.subpixelMorphologicalAntialiasing != null ? layer.subpixelMorphologicalAntialiasing.quality : SubpixelMorphologicalAntialiasing.Quality.High;
                    camMsaa = cam.allowMSAA;
                }
            }
            if (layer == null) return;

            if (Cfg.BetterAA.Value)
            {
                string mode = Cfg.AAMode != null ? Cfg.AAMode.Value : "Auto";
                // Auto picks FXAA on Low, TAA on Ultra and SMAA for the rest.
                if (mode == "Auto") mode = p == GraphicsPreset.Low ? "FXAA" : p == GraphicsPreset.Ultra ? "TAA" : "SMAA";
                // Without motion vector support, TAA falls through to the SMAA branch.
                if (mode == "TAA" && SystemInfo.supportsMotionVectors)
                {
                    layer.antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
                    if (layer.temporalAntialiasing != null)
                    {
                        layer.temporalAntialiasing.sharpness = Mathf.Clamp01(Cfg.TAASharpness != null ? Cfg.TAASharpness.Value : 0.45f);
                        layer.temporalAntialiasing.jitterSpread = 0.7f;
                        layer.temporalAntialiasing.stationaryBlending = 0.95f;
                        layer.temporalAntialiasing.motionBlending = 0.8f;
                    }
                    // MSAA is turned off under TAA.
                    QualitySettings.antiAliasing = 0;
                    cam.allowMSAA = false;
                }
                else if (mode == "FXAA")
                {
                    layer.antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
                    QualitySettings.antiAliasing = qMsaa;     // keep the map's own MSAA
                }
                else
                {
                    layer.antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
                    if (layer.subpixelMorphologicalAntialiasing != null)
                        layer.subpixelMorphologicalAntialiasing.quality = p <= GraphicsPreset.Medium ? SubpixelMorphologicalAntialiasing.Quality.Medium : SubpixelMorphologicalAntialiasing.Quality.High;
                    // Deferred rendering does not use MSAA, hence the forward-only check.
                    if (p == GraphicsPreset.Ultra && cam.actualRenderingPath == RenderingPath.Forward)
                    { QualitySettings.antiAliasing = 4; cam.allowMSAA = true; }   // 4xMSAA on the edges SMAA can't reach, forward only
                    else
                        QualitySettings.antiAliasing = qMsaa;
                }
            }

            // AO volume
            if (aoVolume != null) { Destroy(aoVolume.gameObject); aoVolume = null; ao = null; }
            // AO is off on Low; a volume removed above stays removed.
            if (!Cfg.AmbientOcclusion.Value || p == GraphicsPreset.Low) return;
            bool msvo, sao;
            AOSupport(out msvo, out sao);
            if (!msvo && !sao)
            {
                if (!loggedAO) { loggedAO = true; Plugin.Log.LogInfo("Graphics: this build has no ambient occlusion shaders; skipping AO."); }
                return;
            }
            // The volume has to sit on a layer the camera's PostProcessLayer listens to, or it has
            // no effect.
            int layerIndex = LayerIndex(layer);
            if (layerIndex >= 0)
            {
                ao = ScriptableObject.CreateInstance<AmbientOcclusion>();
                ao.enabled.Override(true);
                float str = Mathf.Clamp(Cfg.AOStrength.Value, 0f, 3f);
                // MSVO needs compute shaders and is reserved for High and Ultra; SAO covers the
                // rest.
                if (msvo && p >= GraphicsPreset.High)
                {
                    ao.mode.Override(AmbientOcclusionMode.MultiScaleVolumetricObscurance);
                    ao.intensity.Override((p == GraphicsPreset.Ultra ? 1.05f : 0.85f) * str);
                    ao.thicknessModifier.Override(p == GraphicsPreset.Ultra ? 1.4f : 1.15f);
                }
                else if (sao)
                {
                    ao.mode.Override(AmbientOcclusionMode.ScalableAmbientObscurance);
                    ao.intensity.Override((p == GraphicsPreset.Medium ? 0.55f : 0.75f) * str);
                    ao.radius.Override(0.35f);
                    ao.quality.Override(p == GraphicsPreset.Medium ? AmbientOcclusionQuality.Medium : AmbientOcclusionQuality.High);
                }
                else
                {
                    // Reached only when MSVO is supported and the preset is Medium.
                    ao.mode.Override(AmbientOcclusionMode.MultiScaleVolumetricObscurance);
                    ao.intensity.Override(0.7f * str);
                }
                ao.color.Override(new Color(0.05f, 0.03f, 0.06f, 1f));
                // Priority 50 puts this volume above lower-priority volumes the map may have.
                aoVolume = PostProcessManager.instance.QuickVolume(layerIndex, 50f, ao);
                aoVolume.gameObject.name = "CinematicOverhaul.AO";
            }
        }

        private static int LayerIndex(PostProcessLayer l)
        {
            int mask = l.volumeLayer.value;
            if (mask == 0) return -1;
            // Returns the lowest set bit; a mask of 0b1000 gives layer 3. The zero check above
            // keeps the loop from running without end.
            int i = 0; while ((mask >> i & 1) == 0) i++;
            return i;
        }

        /// <summary>Which AO flavours the loaded Post Processing v2 build ships shaders for.</summary>
        private void AOSupport(out bool msvo, out bool sao)
        {
            msvo = false; sao = false;
            try
            {
                // The resources are read by reflection from a non-public field, so a missing field
                // or any exception leaves both flags false.
                FieldInfo f = typeof(PostProcessLayer).GetField("m_Resources", BindingFlags.NonPublic | BindingFlags.Instance);
                PostProcessResources r = f != null ? f.GetValue(layer) as PostProcessResources : null;
                if (r == null) return;
                sao = r.shaders != null && r.shaders.scalableAO != null && r.shaders.scalableAO.isSupported;
                msvo = SystemInfo.supportsComputeShaders && r.shaders != null && r.shaders.multiScaleAO != null && r.shaders.multiScaleAO.isSupported
                    && r.computeShaders != null && r.computeShaders.multiScaleAORender != null
                    && r.computeShaders.multiScaleAODownsample1 != null && r.computeShaders.multiScaleAOUpsample != null;
            }
            catch { }
        }

        /// <summary>Put back everything the presets changed: quality settings, lights, ambient,
        /// fog, the layer's AA, and remove the AO volume and the atmosphere.</summary>
        private void RestoreAll()
        {
            // Only what was captured gets restored, so an Off preset before any apply changes
            // nothing.
            if (qualitySaved)
            {
                QualitySettings.shadows = qShadows;
                QualitySettings.shadowResolution = qShadowRes;
                QualitySettings.shadowProjection = qShadowProj;
                QualitySettings.shadowDistance = qShadowDist;
                QualitySettings.shadowCascades = qCascades;
                QualitySettings.shadowCascade4Split = qSplit4;
                QualitySettings.shadowCascade2Split = qSplit2;
                QualitySettings.antiAliasing = qMsaa;
                QualitySettings.anisotropicFiltering = qAniso;
                QualitySettings.lodBias = qLod;
                QualitySettings.pixelLightCount = qPixelLights;
                QualitySettings.softParticles = qSoftParticles;
            }
            foreach (KeyValuePair<Light, LightState> kv in lights)
            {
                Light l = kv.Key;
                // Lights destroyed since they were recorded are skipped.
                if (l == null) continue;
                LightState st = kv.Value;
                l.shadows = st.shadows;
                l.shadowStrength = st.strength;
                l.shadowBias = st.bias;
                l.shadowNormalBias = st.normalBias;
                l.shadowResolution = st.res;
                l.intensity = st.intensity;
                l.color = st.color;
            }
            // Cleared so the next apply records the lights fresh.
            lights.Clear();
            if (sceneSaved)
            {
                RenderSettings.ambientMode = aMode;
                RenderSettings.ambientSkyColor = aSky;
                RenderSettings.ambientEquatorColor = aEquator;
                RenderSettings.ambientGroundColor = aGround;
                RenderSettings.ambientLight = aFlat;
                RenderSettings.fog = fogOn;
                RenderSettings.fogMode = fogMode;
                RenderSettings.fogDensity = fogDensity;
                RenderSettings.fogColor = fogColor;
                RenderSettings.ambientProbe = aProbe;
                shOn = false;
                sceneSaved = false;
            }
            // layer is not cleared, so a later ApplyPost on the same camera does not capture the
            // AA again.
            if (layer != null)
            {
                layer.antialiasingMode = layerAA;
                if (layer.subpixelMorphologicalAntialiasing != null) layer.subpixelMorphologicalAntialiasing.quality = layerSmaa;
                if (cam != null) cam.allowMSAA = camMsaa;
            }
            if (aoVolume != null) { Destroy(aoVolume.gameObject); aoVolume = null; }
            // Also clears shaftsValid so the composite hook draws nothing.
            SetAtmosphereActive(false);
            ShowMapSun();
            ReleaseShafts();
        }

        // ------------------------------------------------------------------
        // atmosphere: shafts + dust + visible sun
        // ------------------------------------------------------------------

        private readonly List<Vector3> mv = new List<Vector3>();
        private readonly List<Vector2> muv = new List<Vector2>();
        private readonly List<Color> mc = new List<Color>();
        private readonly List<int> mt = new List<int>();

        /// <summary>Creates the shared additive material, the beam and dust meshes and the sun
        /// sprite. All shafts go into one mesh, one quad each, and so do the dust motes.</summary>
        private void EnsureAtmosphere()
        {
            // addMat marks the whole atmosphere as built; every other object made here depends on
            // it.
            if (addMat != null) return;
            // Soft additive blend: particles/additive, with fallbacks for builds that renamed it.
            Shader sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ??
                Shader.Find("Mobile/Particles/Additive");
            // soft is only used to word the log line.
            bool soft = sh != null;
            if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            addMat = new Material(sh) { name = "CO_LightShafts" };
            // 3100 draws these sprites after the default transparent queue.
            addMat.renderQueue = 3100;
            if (addMat.HasProperty("_TintColor")) addMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            Plugin.Log.LogInfo("Graphics: light shafts drawn with '" + sh.name + "'" + (soft ? "." : " (no additive shader in this build)."));

            beamTex = BeamTexture();
            dotTex = Tex.SoftDot(32, 1.6f);

            beamGo = new GameObject("CO_LightShafts");
            beamGo.transform.SetParent(transform, false);
            beamMesh = new Mesh(); beamMesh.MarkDynamic();
            beamGo.AddComponent<MeshFilter>().sharedMesh = beamMesh;
            MeshRenderer mr = beamGo.AddComponent<MeshRenderer>();
            // Each renderer gets its own copy of the material, so setting one texture or tint does
            // not change the others.
            mr.sharedMaterial = new Material(addMat) { mainTexture = beamTex };
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            dustGo = new GameObject("CO_Dust");
            dustGo.transform.SetParent(transform, false);
            dustMesh = new Mesh(); dustMesh.MarkDynamic();
            dustGo.AddComponent<MeshFilter>().sharedMesh = dustMesh;
            MeshRenderer dr = dustGo.AddComponent<MeshRenderer>();
            dr.sharedMaterial = new Material(addMat) { mainTexture = dotTex };
            dr.shadowCastingMode = ShadowCastingMode.Off;
            dr.receiveShadows = false;

            sunGo = new GameObject("CO_SunGlow");
            sunGo.transform.SetParent(transform, false);
            Mesh qm = new Mesh();
            qm.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
            qm.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            // A unit quad centred on its pivot, so localScale sets its size in metres.
            qm.triangles = new[] { 0, 1, 2, 0, 2, 3 }; qm.RecalculateBounds();
            sunGo.AddComponent<MeshFilter>().sharedMesh = qm;
            MeshRenderer sr = sunGo.AddComponent<MeshRenderer>();
            sr.sharedMaterial = new Material(addMat) { mainTexture = Tex.SoftDot(64, 2.4f) };
            sr.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>Shaft texture: U across (0.5 = axis, 0 and 1 = edges), V along the shaft,
        /// faded in at one end and out at the other. Bright in the middle, fading to both edges,
        /// with low-frequency noise that reads as mist rather than streaks.</summary>
        private static Texture2D BeamTexture()
        {
            int w = 32, h = 128;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h;
                // V fades in over the first 45% and out over the last 20%.
                float along = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v / 0.45f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - v) / 0.2f));
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * 2f - 1f;
                    // Tent from both edges to the center line; extra falloff near the edges.
                    float edge = Mathf.Exp(-u * u * 3.2f) * (1f - Mathf.Abs(u));
                    // Noise ranges from 0.75 to 1, so it thins the shaft without cutting holes.
                    float noise = 0.75f + 0.25f * Mathf.PerlinNoise(x * 0.35f, v * 2f);
                    float r = Mathf.Clamp01(edge * along * noise);
                    px[y * w + x] = new Color(1f, 1f, 1f, r);
                }
            }
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        private void SetAtmosphereActive(bool on)
        {
            if (haloGo != null && haloGo.activeSelf != on) haloGo.SetActive(on);
            // The atmosphere and the composite are switched off together.
            if (!on) shaftsValid = false;   // nothing may composite while the atmosphere is off
            if (beamGo != null && beamGo.activeSelf != on) beamGo.SetActive(on);
            if (dustGo != null && dustGo.activeSelf != on) dustGo.SetActive(on);
            if (sunGo != null && sunGo.activeSelf != on) sunGo.SetActive(on);
        }

        private void UpdateAtmosphere(GraphicsPreset p)
        {
            bool realSun = Cfg.RealSun == null || Cfg.RealSun.Value;   // visible sun sprite
            if (!(Cfg.GodRays.Value || realSun) || p < GraphicsPreset.Medium || sun == null || !sun.isActiveAndEnabled)
            { SetAtmosphereActive(false); if (sunsHidden) ShowMapSun(); return; }
            EnsureAtmosphere();
            SetAtmosphereActive(true);

            Transform ct = cam.transform;
            Vector3 camPos = ct.position, camFwd = ct.forward;
            Vector3 lightDir = sun.transform.forward;          // travel direction of the light
            Vector3 toSun = -lightDir;
            float height = Mathf.Clamp01(toSun.y);
            // 0 when facing more than about 99 degrees from the sun, 1 within about 32 degrees.
            float towards = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.15f, 0.85f, Vector3.Dot(camFwd, toSun)));
            float strength = Mathf.Clamp(Cfg.GodRayStrength.Value, 0f, 3f);
            Color sunCol = sun.color * Mathf.Clamp(sun.intensity, 0.3f, 1.6f);
            // Shafts reach full strength once the sun is about 10 degrees up and are gone at the
            // horizon.
            float low = Mathf.Clamp01(toSun.y * 6f);           // shafts fade as the sun sets
            // Keeps the sun sprite inside the far clip plane, at most 600 m out.
            float dist = Mathf.Min(cam.farClipPlane * 0.85f, 600f);

            // Visibility: nothing solid on the line from the viewer to the sun.
            bool blocked = Physics.Raycast(camPos, toSun, 300f, Nav.Mask, QueryTriggerInteraction.Ignore);
            // Fades over a quarter second, on unscaled time so it still moves while the game is
            // paused or slowed.
            sunVis = Mathf.MoveTowards(sunVis, blocked ? 0f : 1f, Time.unscaledDeltaTime * 4f);

            if (Cfg.RealSun == null || Cfg.RealSun.Value)
            {
                if (!sunGo.activeSelf) sunGo.SetActive(true);
                PlaceSun(camPos, toSun, ct.up, dist, sunCol, sunVis, Mathf.Clamp01(toSun.y * 10f + 0.2f), Mathf.Max(0.5f, strength));
                if (haloGo != null && !haloGo.activeSelf) haloGo.SetActive(true);
            }
            else
            {
                if (sunGo.activeSelf) sunGo.SetActive(false);
                if (haloGo != null && haloGo.activeSelf) haloGo.SetActive(false);
                if (sunsHidden) ShowMapSun();
            }

            // Too many overlapping big planes fight fill rate without reading as better
            // shafts, so Medium keeps six, High ten and Ultra fourteen. Screen-space shafts
            // replace the halo beams entirely, so in that mode the whole lot is skipped.
            int target = Cfg.GodRays.Value && !ShaftsOn ? (p == GraphicsPreset.Medium ? 6 : p == GraphicsPreset.High ? 10 : 14) : 0;
            if (beams.Length != target)
            {
                beams = new Beam[target];
                // anyAge starts the first set at random ages, so they do not all fade in together.
                for (int i = 0; i < beams.Length; i++) Respawn(ref beams[i], camPos, camFwd, lightDir, true);
            }
            float now = Time.time;
            float fade = strength * (0.35f + 0.65f * towards) * Mathf.Lerp(1.25f, 0.65f, height) * low;

            mv.Clear(); muv.Clear(); mc.Clear(); mt.Clear();
            for (int i = 0; i < beams.Length; i++)
            {
                Beam b = beams[i];
                float age = now - b.born;
                Vector3 toSelf = b.pos - camPos;
                // A beam is recycled when its life ends, when it drifts over 60 m away or when it
                // falls outside the forward view.
                if (age > b.life || age < 0f || toSelf.sqrMagnitude > 3600f || Vector3.Dot(toSelf.normalized, camFwd) < 0.15f)
                { Respawn(ref beams[i], camPos, camFwd, lightDir, false); b = beams[i]; age = 0f; }
                b.pos += b.drift * Time.deltaTime;
                beams[i].pos = b.pos;
                // Fades in and out over 2.5 s at each end of its life.
                float t = Mathf.Clamp01(age / 2.5f) * Mathf.Clamp01((b.life - age) / 2.5f);
                float a = 0.075f * b.bright * t * fade;
                if (a <= 0.002f) continue;

                Vector3 axis = lightDir;
                Vector3 toCam = camPos - b.pos;
                Vector3 side = toCam - axis * Vector3.Dot(toCam, axis);
                // A beam pointing straight at the camera has no width to show and is skipped.
                if (side.sqrMagnitude < 1e-4f) continue;
                Vector3 across = Vector3.Cross(axis, side).normalized * (b.width * 0.5f);
                Vector3 top = b.pos - axis * (b.len * 0.5f), bottom = b.pos + axis * (b.len * 0.5f);   // top is higher up
                int bi = mv.Count;
                // Bottom-left, top-left, top-right, bottom-right; U across the plane, V along the shaft.
                mv.Add(bottom - across); mv.Add(top - across); mv.Add(top + across); mv.Add(bottom + across);
                muv.Add(new Vector2(0, 0)); muv.Add(new Vector2(0, 1)); muv.Add(new Vector2(1, 1)); muv.Add(new Vector2(1, 0));
                Color col = new Color(1f, 0.94f, 0.8f, 1f) * sunCol; col.a = a;   // alpha doubles as brightness on the additive material
                mc.Add(col); mc.Add(col); mc.Add(col); mc.Add(col);
                mt.Add(bi); mt.Add(bi + 1); mt.Add(bi + 2); mt.Add(bi); mt.Add(bi + 2); mt.Add(bi + 3);
            }
            beamMesh.Clear();
            beamMesh.SetVertices(mv); beamMesh.SetUVs(0, muv); beamMesh.SetColors(mc); beamMesh.SetTriangles(mt, 0);
            // Fixed bounds around the camera, wide enough for beams up to 60 m away, so the mesh
            // is not culled.
            beamMesh.bounds = new Bounds(camPos, Vector3.one * 200f);

            UpdateDust(p, camPos, camFwd, ct, sunCol, strength, towards);
        }

        /// <summary>Material tint across the particle shaders with _TintColor and those
        /// with a plain main colour.</summary>
        private static void SetTint(Material m, Color c)
        {
            // _TintColor is doubled in these shaders; pre-halve so the colour given here is
            // what ends up on screen.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c * 0.5f);
            else m.color = c;
        }

        private void Respawn(ref Beam b, Vector3 camPos, Vector3 camFwd, Vector3 lightDir, bool anyAge)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // A random direction in a wide wedge around the camera's heading.
                Vector3 local = Quaternion.Euler(Random.Range(-12f, 6f), Random.Range(-38f, 38f), 0f) * Vector3.forward;
                Vector3 flat = new Vector3(camFwd.x, 0f, camFwd.z);
                // A camera looking straight up or down has no usable heading, so forward stands
                // in.
                if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
                Vector3 dir = Quaternion.LookRotation(flat.normalized) * local;
                float along = Random.Range(9f, 48f);
                Vector3 pos = camPos + dir * along;
                pos.y = camPos.y + Random.Range(-4f, 6f);
                // Keep the shaft above the ground and prefer spots with open sky toward the sun
                // (a beam ending under a roof just vanishes).
                Vector3 gp, gn;
                // Raises the beam 2 to 8 m above any ground found; the ground test starts 20 m up.
                if (Nav.Ground(pos + Vector3.up * 20f, 60f, out gp, out gn)) pos.y = Mathf.Max(pos.y, gp.y + Random.Range(2f, 8f));
                bool openSky = !Physics.Raycast(pos, -lightDir, 120f, ~(1 << 2), QueryTriggerInteraction.Ignore);   // all but Ignore Raycast
                // The fourth try takes the spot even under cover, so a respawn never loops without
                // end.
                if (!openSky && attempt < 3) continue;
                b.pos = pos; b.len = Random.Range(16f, 34f); b.width = Random.Range(1.2f, 4.5f);
                b.life = Random.Range(7f, 15f);
                b.born = Time.time - (anyAge ? Random.Range(0f, b.life * 0.8f) : 0f);
                b.bright = Random.Range(0.5f, 1.1f);
                b.drift = new Vector3(Random.Range(-0.25f, 0.25f), 0f, Random.Range(-0.25f, 0.25f));
                return;
            }
            // Unreachable as written, since the last try always returns; kept as a zero-brightness
            // fallback.
            b.born = Time.time; b.life = 1f; b.bright = 0f;      // invisible this round
        }

        private void UpdateDust(GraphicsPreset p, Vector3 camPos, Vector3 camFwd, Transform ct, Color sunCol, float strength, float towards)
        {
            // Only the dust object is turned off; the beams keep going.
            if (!Cfg.DustMotes.Value) { if (dustGo.activeSelf) dustGo.SetActive(false); return; }
            int n = p == GraphicsPreset.Medium ? 60 : p == GraphicsPreset.High ? 110 : 160;
            if (dust == null || dust.Length != n)
            {
                dust = new Vector3[n]; dustVel = new Vector3[n]; dustPhase = new float[n];
                for (int i = 0; i < n; i++) { dust[i] = camPos + Random.insideUnitSphere * 10f; dustVel[i] = Random.insideUnitSphere * 0.08f; dustPhase[i] = Random.value * 10f; }
            }
            float dt = Time.deltaTime, now = Time.time;
            Vector3 right = ct.right, up = ct.up;
            mv.Clear(); muv.Clear(); mc.Clear(); mt.Clear();
            Color warm = new Color(1f, 0.95f, 0.82f, 1f) * sunCol;
            for (int i = 0; i < n; i++)
            {
                // Lazy brownian drift plus a shared air current; recycle anything that strays
                // more than 12 m from the camera.
                Vector3 np = dust[i] + (dustVel[i] + new Vector3(Mathf.Sin(now * 0.30f + dustPhase[i]), Mathf.Sin(now * 0.21f + dustPhase[i] * 1.7f) * 0.5f, Mathf.Cos(now * 0.27f + dustPhase[i])) * 0.04f) * dt * 10f;
                Vector3 off = np - camPos;
                // 144 is 12 m squared; a stray mote is put back ahead of the camera.
                if (off.sqrMagnitude > 144f)
                { np = camPos + camFwd * Random.Range(1f, 10f) + Random.insideUnitSphere * 6f; off = np - camPos; }
                dust[i] = np;
                float d = off.magnitude;
                float s = 0.035f + 0.015f * Mathf.Sin(dustPhase[i] * 3f);   // world-space size, so near/far differ
                // Motes fade in from 0.6 m to 2.1 m and out from 8 m to 12 m, so none sit right in
                // front of the lens.
                float a = Mathf.Clamp01((d - 0.6f) / 1.5f) * Mathf.Clamp01((12f - d) / 4f) * (0.25f + 0.75f * towards) * 0.5f * strength;
                if (a <= 0.01f) continue;
                int bi = mv.Count;
                Vector3 rr = right * s, uu = up * s;
                mv.Add(np - rr - uu); mv.Add(np - rr + uu); mv.Add(np + rr + uu); mv.Add(np + rr - uu);
                muv.Add(new Vector2(0, 0)); muv.Add(new Vector2(0, 1)); muv.Add(new Vector2(1, 1)); muv.Add(new Vector2(1, 0));
                Color col = warm; col.a = a;
                mc.Add(col); mc.Add(col); mc.Add(col); mc.Add(col);
                mt.Add(bi); mt.Add(bi + 1); mt.Add(bi + 2); mt.Add(bi); mt.Add(bi + 2); mt.Add(bi + 3);
            }
            dustMesh.Clear();
            dustMesh.SetVertices(mv); dustMesh.SetUVs(0, muv); dustMesh.SetColors(mc); dustMesh.SetTriangles(mt, 0);
            dustMesh.bounds = new Bounds(camPos, Vector3.one * 30f);
        }

        private bool EnsureShafts()
        {
            if (shaftsReady) return true;
            // Once failed, no shader lookups run until a scene load clears a soft failure.
            if (shaftsFailed) return false;
            try
            {
                Shader mul = Shader.Find("Legacy Shaders/Particles/Multiply") ?? Shader.Find("Particles/Multiply") ?? Shader.Find("Mobile/Particles/Multiply");
                Shader add = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ?? Shader.Find("Mobile/Particles/Additive");
                if (mul == null || add == null)
                {
                    // Both failure paths are hard, so they are not retried on the next scene load.
                    shaftsFailed = true; shaftsHardFail = true;
                    Plugin.Log.LogInfo("Graphics: light shafts need the particle multiply/additive shaders, not in this build; using the old rays.");
                    return false;
                }
                mulMat = new Material(mul) { name = "CO_ShaftMul", hideFlags = HideFlags.HideAndDontSave };
                shaftAddMat = new Material(add) { name = "CO_ShaftAdd", hideFlags = HideFlags.HideAndDontSave };
                compMat = new Material(add) { name = "CO_ShaftComposite", hideFlags = HideFlags.HideAndDontSave };
                // _TintColor is doubled in these shaders, so 0.5 is neutral.
                Tint(mulMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
                Tint(shaftAddMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
                Tint(compMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
                glowTex = Tex.SoftDot(64, 1.35f);

                GameObject co = new GameObject("CO_ShaftMaskCam");
                // DontDestroyOnLoad keeps the mask camera alive across scene loads together with
                // the materials.
                co.hideFlags = HideFlags.HideAndDontSave; DontDestroyOnLoad(co);
                maskCam = co.AddComponent<Camera>();
                maskCam.enabled = false;                      // driven by hand in RenderMask
                maskCam.clearFlags = CameraClearFlags.SolidColor;
                maskCam.backgroundColor = Color.white;        // open sky stays white
                maskCam.renderingPath = RenderingPath.Forward;
                maskCam.allowHDR = false;
                maskCam.allowMSAA = false;
                maskCam.useOcclusionCulling = true;
                maskCam.depthTextureMode = DepthTextureMode.None;

                // The hook is added once for the component's whole life; CompositeShafts filters
                // by camera and validity.
                if (!hookAdded) { hookAdded = true; Camera.onPostRender += CompositeShafts; }
                shaftsReady = true;
                Plugin.Log.LogInfo("Graphics: screen-space light shafts ready.");
                return true;
            }
            catch (System.Exception e)
            {
                shaftsFailed = true; shaftsHardFail = true;
                Plugin.Log.LogWarning("Graphics: light shafts unavailable: " + e.Message);
                return false;
            }
        }

        private static void Tint(Material m, Color c)
        {
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            else if (m.HasProperty("_Color")) m.color = Color.white;   // most of these use vertex colour
        }

        private static RenderTexture MakeRT(RenderTexture rt, int w, int h, RenderTextureFormat f)
        {
            // Reused while the size is unchanged; a resize releases and destroys the old texture.
            if (rt != null && rt.width == w && rt.height == h) return rt;
            if (rt != null) { rt.Release(); Destroy(rt); }
            if (!SystemInfo.SupportsRenderTextureFormat(f)) f = RenderTextureFormat.Default;
            // A 16-bit depth buffer goes with the RGB565 mask only, since the mask render needs
            // depth testing.
            RenderTexture r = new RenderTexture(w, h, f == RenderTextureFormat.RGB565 ? 16 : 0, f) { name = "CO_Shafts" };
            r.wrapMode = TextureWrapMode.Clamp; r.filterMode = FilterMode.Bilinear; r.hideFlags = HideFlags.HideAndDontSave;
            r.Create();
            return r;
        }

        private void ReleaseShafts()
        {
            shaftsValid = false;       // nothing may composite until the mask is back
            foreach (RenderTexture r in new[] { maskRT, rtA, rtB })
                if (r != null) { r.Release(); Destroy(r); }
            maskRT = rtA = rtB = null;
        }

        /// <summary>The whole screen-shaft pass: build the mask, blur from the viewport
        /// sun position, remember the viewport position for the composite hook. Fades the
        /// strength to zero when the sun is behind the viewer or below the horizon.</summary>
        private void UpdateShafts(GraphicsPreset p)
        {
            // Stays false on every early return, so the hook never draws a stale frame.
            shaftsValid = false;
            // Stereo cameras are skipped, and the render textures are released when shafts are
            // off.
            if (!ShaftsOn || cam == null || cam.stereoEnabled || !EnsureShafts())
            { if (maskRT != null) ReleaseShafts(); return; }

            Vector3 sunDir = -sun.transform.forward;
            Vector3 vp = cam.WorldToViewportPoint(cam.transform.position + sunDir * 1000f);
            // Cheap culls: sun behind the viewer or below the horizon.
            float dotVF = Vector3.Dot(cam.transform.forward, sunDir);
            // The shafts fade over a third of a second instead of cutting off; the last good
            // buffers stay and compositing stops.
            if (vp.z <= 0f || dotVF < 0.05f || sunDir.y < -0.05f)
            {
                shaftStrength = Mathf.MoveTowards(shaftStrength, 0f, Time.unscaledDeltaTime * 3f);
                return;
            }
            float strength = Mathf.Clamp(Cfg.GodRayStrength.Value, 0f, 3f);
            float towards = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.55f, dotVF));
            // Strength fades in as the camera turns toward the sun and as the sun rises; it is
            // stronger low in the sky, at most 1.15 times the configured strength.
            shaftStrength = towards * Mathf.Clamp01(sunDir.y * 8f + 0.3f) * Mathf.Lerp(1.15f, 0.7f, Mathf.Clamp01(sunDir.y)) * strength;
            if (shaftStrength <= 0.01f) return;

            int div = p == GraphicsPreset.High ? 4 : p == GraphicsPreset.Ultra ? 3 : 5;
            // For example 1920 wide on High gives 480 by 270, which is exactly the cap.
            int w = Mathf.Clamp(Screen.width / div, 64, p == GraphicsPreset.High ? 480 : p == GraphicsPreset.Ultra ? 640 : 320);
            int h = Mathf.Max(36, Mathf.RoundToInt(w * (float)Screen.height / Mathf.Max(1, Screen.width)));
            maskRT = MakeRT(maskRT, w, h, RenderTextureFormat.RGB565);
            rtA = MakeRT(rtA, w, h, RenderTextureFormat.Default);
            rtB = MakeRT(rtB, w, h, RenderTextureFormat.Default);

            // The mask pass re-renders the whole (fogged) scene, so only refresh it often
            // enough to follow the sun: every 1 frame on Ultra, 2 on High, 3 on Medium.
            int minGap = p == GraphicsPreset.Medium ? 3 : p == GraphicsPreset.Ultra ? 1 : 2;
            // A new camera always gets a fresh mask, so no other view's mask is used.
            if (Time.frameCount - shaftFrame >= minGap || shaftCam != cam)  // and always on a new camera
            {
                shaftFrame = Time.frameCount;
                RenderMask(p);
                // Only the first mask after each scene load is checked.
                if (!maskChecked)
                {
                    maskChecked = true;
                    if (!MaskLooksRight())
                    {
                        shaftsFailed = true; ReleaseShafts();
                        Plugin.Log.LogInfo("Graphics: this map's shaders can't be masked for light shafts; using the old rays here.");
                        return;
                    }
                }
            }
            shaftCam = cam; shaftSun = new Vector2(vp.x, vp.y);
            BuildShafts(shaftSun);
            Color sunCol = sun.color * Mathf.Clamp(sun.intensity, 0.4f, 1.6f);
            shaftColor = new Color(1f, 0.93f, 0.8f, 1f) * sunCol;
            shaftsValid = true;
        }

        /// <summary>Re-render the camera's view into the mask with dense black fog, so all
        /// geometry comes out black and open sky keeps the white background. Shadows, pixel
        /// lights and the sun sprites are switched off for this pass and restored afterwards.</summary>
        private void RenderMask(GraphicsPreset p)
        {
            bool fog = RenderSettings.fog; FogMode fm = RenderSettings.fogMode; Color fc = RenderSettings.fogColor;
            // Linear fog uses start and end, and dense fog needs them changed too, so everything
            // is saved for the finally block.
            float fs = RenderSettings.fogStartDistance, fe = RenderSettings.fogEndDistance;
            float sd = QualitySettings.shadowDistance; int pl = QualitySettings.pixelLightCount;
            try
            {
                maskCam.transform.SetPositionAndRotation(cam.transform.position, cam.transform.rotation);
                maskCam.fieldOfView = cam.fieldOfView; maskCam.nearClipPlane = cam.nearClipPlane;
                maskCam.farClipPlane = Mathf.Min(cam.farClipPlane, 380f);   // far scenery need not occlude
                maskCam.aspect = cam.aspect;
                // Ultra masks everything but Ignore Raycast; lower presets mask only Nav.Mask; UI
                // is never drawn into the mask.
                maskCam.cullingMask = cam.cullingMask & (p == GraphicsPreset.Ultra ? ~(1 << 2) : Nav.Mask) & ~(1 << LayerMask.NameToLayer("UI"));
                maskCam.targetTexture = maskRT;
                densitySave = RenderSettings.fogDensity;
                // Keeps the map's fog mode, so its shaders take the fog path they were built for.
                FogMode keep = fog ? fm : FogMode.ExponentialSquared;
                RenderSettings.fog = true; RenderSettings.fogMode = keep;
                RenderSettings.fogColor = Color.black;      // dense black fog turns every surface black
                RenderSettings.fogStartDistance = 0f; RenderSettings.fogEndDistance = 0.001f;
                RenderSettings.fogDensity = 80f;
                // Zero shadow distance stops every subject stamping its shadow into the mask.
                QualitySettings.shadowDistance = 0f;        // every subject would stamp its shadow into the mask
                QualitySettings.pixelLightCount = 0;        // per-pixel lights are wasted on this pass
                bool h = haloGo != null && haloGo.activeSelf, s = sunGo != null && sunGo.activeSelf;
                // Our own sun sprites would otherwise render as sky-bright holes in the mask.
                if (h) haloGo.SetActive(false);
                if (s) sunGo.SetActive(false);
                maskCam.Render();
                if (h) haloGo.SetActive(true);
                if (s) sunGo.SetActive(true);
            }
            catch (System.Exception e) { if (shaftWarn++ < 3) Plugin.Log.LogWarning("Graphics: shaft mask: " + e.Message); }
            finally
            {
                RenderSettings.fog = fog; RenderSettings.fogMode = fm; RenderSettings.fogColor = fc;
                RenderSettings.fogStartDistance = fs; RenderSettings.fogEndDistance = fe;
                // The finally restores every setting even if Render throws.
                RenderSettings.fogDensity = densitySave; QualitySettings.shadowDistance = sd;
                QualitySettings.pixelLightCount = pl;
                maskCam.targetTexture = null;
            }
        }

        /// <summary>Read the mask back once and reject it if much of it is grey rather than
        /// black geometry against white sky.</summary>
        private bool MaskLooksRight()
        {
            RenderTexture prev = RenderTexture.active; Texture2D t = null;
            try
            {
                RenderTexture.active = maskRT;
                t = new Texture2D(maskRT.width, maskRT.height, TextureFormat.RGB24, false);
                t.ReadPixels(new Rect(0, 0, maskRT.width, maskRT.height), 0, 0, false);
                Color32[] px = t.GetPixels32();
                int greyish = 0, n = 0;
                // Sampling every 3rd pixel is enough for a fraction.
                for (int i = 0; i < px.Length; i += 3)          // every 3rd pixel is plenty
                {
                    int g = (px[i].r + px[i].g + px[i].b) / 3;
                    if (g > 40 && g < 215) greyish++;           // not pure black, not pure white
                    n++;
                }
                float frac = (float)greyish / Mathf.Max(1, n);
                Plugin.Log.LogInfo("Graphics: light shaft mask check " + (frac * 100f).ToString("0") + "% grey.");
                // An exception counts as a pass, so a readback failure does not disable the
                // shafts.
                return frac < 0.35f;   // a working mask is almost all black or white
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Graphics: shaft mask check: " + e.Message); return true; }
            finally { RenderTexture.active = prev; if (t != null) Destroy(t); }
        }

        /// <summary>Quad over a viewport rect (0..1 after GL.LoadOrtho); call inside
        /// GL.Begin(GL.QUADS) with a material pass set.</summary>
        private static void Quad(float x0, float y0, float x1, float y1, Color c)
        {
            GL.Color(c);
            GL.TexCoord2(0, 0); GL.Vertex3(x0, y0, 0);
            GL.TexCoord2(0, 1); GL.Vertex3(x0, y1, 0);
            GL.TexCoord2(1, 1); GL.Vertex3(x1, y1, 0);
            GL.TexCoord2(1, 0); GL.Vertex3(x1, y0, 0);
        }

        /// <summary>Full-screen quad scaled about a point (viewport space).</summary>
        private static void Scaled(Vector2 c, float s, Color col)
        {
            // Scale s about point c; s = 1 is the full screen and larger values zoom out around
            // the sun.
            Quad(c.x - c.x * s, c.y - c.y * s, c.x + (1 - c.x) * s, c.y + (1 - c.y) * s, col);
        }

        private void BuildShafts(Vector2 sunVp)
        {
            RenderTexture prev = RenderTexture.active;
            try
            {
                GL.PushMatrix();
                GL.LoadOrtho();
                // Stage 1: a soft glow around the sun's position, a wide one and a brighter core.
                RenderTexture.active = rtA;
                GL.Clear(false, true, Color.black);
                shaftAddMat.mainTexture = glowTex;
                shaftAddMat.SetPass(0);
                // Multiplying x by height/width keeps the blob round on a non-square texture.
                float ar = (float)rtA.height / rtA.width;  // blob is round in pixels, not viewport space
                float rr = 0.75f;
                GL.Begin(GL.QUADS);
                Quad(sunVp.x - rr * ar, sunVp.y - rr, sunVp.x + rr * ar, sunVp.y + rr, new Color(1f, 1f, 1f, 1f));
                Quad(sunVp.x - rr * ar * 0.35f, sunVp.y - rr * 0.35f, sunVp.x + rr * ar * 0.35f, sunVp.y + rr * 0.35f, new Color(1f, 1f, 1f, 0.6f));
                GL.End();

                // Stage 2: multiply by the mask, so the glow only survives over open sky.
                mulMat.mainTexture = maskRT;
                mulMat.SetPass(0);
                GL.Begin(GL.QUADS);
                Quad(0f, 0f, 1f, 1f, Color.white);
                GL.End();

                // Radial blur: add copies zoomed about the sun, three passes of growing step,
                // which pushes the light outwards along lines through the sun.
                float[] steps = { 0.022f, 0.075f, 0.2f };
                RenderTexture src = rtA, dst = rtB;
                for (int s = 0; s < steps.Length; s++)
                {
                    RenderTexture.active = dst;
                    GL.Clear(false, true, Color.black);
                    shaftAddMat.mainTexture = src;
                    shaftAddMat.SetPass(0);
                    GL.Begin(GL.QUADS);
                    for (int k = 0; k < 6; k++)
                        Scaled(sunVp, 1 + k * steps[s], new Color(1, 1, 1, 0.16666667f * (s == 0 ? 1.05f : 1f)));
                    GL.End();
                    // Ping-pongs the buffers; after three passes the result is in src.
                    RenderTexture t2 = src; src = dst; dst = t2;
                }
                // The result always ends up in rtA, which CompositeShafts reads.
                if (src != rtA) { RenderTexture t2 = rtA; rtA = rtB; rtB = t2; }
                GL.PopMatrix();
            }
            catch (System.Exception e) { shaftsValid = false; if (shaftWarn++ < 3) Plugin.Log.LogWarning("Graphics: shafts: " + e.Message); try { GL.PopMatrix(); } catch { } }
            finally { RenderTexture.active = prev; }
        }

        /// <summary>Adds the shafts onto the camera's finished frame.</summary>
        private void CompositeShafts(Camera c)
        {
            // Camera.onPostRender fires for every camera, including the mask camera; only the
            // camera the shafts were built for is drawn onto.
            if (!shaftsValid || c == null || c != shaftCam || rtA == null || compMat == null || shaftStrength <= 0.01f) return;
            try
            {
                compMat.mainTexture = rtA;
                Tint(compMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
                GL.PushMatrix();
                GL.LoadOrtho();
                compMat.SetPass(0);
                GL.Begin(GL.QUADS);
                // Alpha carries strength on the additive material, capped at 1.
                Color comp = shaftColor; comp.a = Mathf.Clamp01(shaftStrength * 0.8f);
                Quad(0f, 0f, 1f, 1f, comp);
                GL.End();
                GL.PopMatrix();
            }
            catch (System.Exception e) { if (shaftWarn++ < 3) Plugin.Log.LogWarning("Graphics: shaft composite: " + e.Message); }
        }

        // ---------------------------------------------------------------------
        // Visible sun: a solar disc with limb darkening, a colour gradient and a warm corona,
        // with a large soft halo around it. The halo fades (in UpdateAtmosphere) whenever
        // something solid stands between the camera and the sun.
        // ---------------------------------------------------------------------
        private static Texture2D SunTexture(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.name = "CO_Sun";
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);     // 0 centre .. 1 edge
                    float disc = 0.16f;                       // core radius 0..disc, corona beyond
                    // Half alpha exactly at the disc edge, ramping over about 1.2% of the radius.
                    float core = Mathf.Clamp01((disc - r) / 0.012f + 0.5f);      // soft disc edge
                    // limb darkening toward the edge of the disc
                    float mu = Mathf.Sqrt(Mathf.Max(0f, 1f - r * r / (disc * disc)));
                    float limb = 0.82f + 0.18f * mu;
                    // corona: bright close to the disc, then a long soft tail out to the edge
                    float corona = Mathf.Exp(-Mathf.Max(0f, r - disc) * 22f) * 0.75f + Mathf.Exp(-Mathf.Max(0f, r - disc) * 6f) * 0.25f;
                    // Reaches zero at r = 1, so the square's corners never show.
                    corona *= Mathf.Clamp01((1f - r) * 3f);     // fade to invisible before the edge of the square
                    float a = Mathf.Clamp01(core + corona * (1f - core));
                    float light = core * limb + (1f - core);
                    Color warm = Color.Lerp(new Color(1f, 0.86f, 0.62f), new Color(1f, 0.99f, 0.95f), core);
                    px[y * n + x] = new Color(warm.r * light, warm.g * light, warm.b * light, a);
                }
            }
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        /// <summary>Soft, wide, low-glow halo around the disc: a gentle falloff with no hard edge,
        /// additive blended, large and faint, to imply the Sun's glare spreading past the disc itself.</summary>
        private static Texture2D HaloTexture(int n)
        {
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp; t.name = "CO_SunHalo";
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f);  // long tail to the edge, no hard falloff
                    px[y * n + x] = new Color(1f, 0.9f, 0.75f, a);
                }
            }
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        private void HideMapSun()
        {
            // Runs once per scene, because PlaceSun calls it every frame.
            if (sunsHidden) return;
            sunsHidden = true;
            try
            {
                foreach (MeshRenderer r in FindObjectsOfType<MeshRenderer>())
                {
                    if (r == null || !r.enabled) continue;
                    string n = r.gameObject.name;
                    // Known sun mesh names; otherwise a mesh named like a sun under a directional light.
                    bool isSun = n.StartsWith("SM_Sun") || n == "Sun" || n.StartsWith("Sun_") || n.StartsWith("SM_Moon_Sun");
                    // Under a directional light any name containing "sun" counts.
                    if (!isSun && r.transform.parent != null && r.transform.parent.GetComponent<Light>() != null
                        && r.transform.parent.GetComponent<Light>().type == LightType.Directional)
                        isSun = n.IndexOf("sun", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isSun && !r.gameObject.name.StartsWith("CO_", System.StringComparison.Ordinal))
                    { r.enabled = false; hiddenSuns.Add(r); }
                }
                if (hiddenSuns.Count > 0) Plugin.Log.LogInfo("Graphics: replaced the map's sun (" + hiddenSuns.Count + " mesh" + (hiddenSuns.Count == 1 ? "" : "es") + ").");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Graphics: sun: " + e.Message); }
        }

        private void ShowMapSun()
        {
            for (int i = 0; i < hiddenSuns.Count; i++) if (hiddenSuns[i] != null) hiddenSuns[i].enabled = true;
            hiddenSuns.Clear(); sunsHidden = false;
        }

        private readonly List<Renderer> hiddenSuns = new List<Renderer>();

        /// <summary>Creates the sun disc and halo textures and the halo sprite, which gets its
        /// own material, and puts the disc texture on the sun sprite.</summary>
        private void EnsureSunVisuals()
        {
            if (sunTex == null) sunTex = SunTexture(256);
            if (haloTex == null) haloTex = HaloTexture(64);
            if (haloGo == null && sunGo != null)
            {
                // Cloning brings the quad mesh; the material is replaced so the halo texture does
                // not overwrite the disc's.
                haloGo = Object.Instantiate(sunGo, sunGo.transform.parent);   // the quad mesh comes along
                haloGo.name = "CO_SunHalo";
                MeshRenderer hr = haloGo.GetComponent<MeshRenderer>();
                hr.sharedMaterial = new Material(addMat) { mainTexture = haloTex };   // own glow texture
                hr.shadowCastingMode = ShadowCastingMode.Off; hr.receiveShadows = false;
            }
            if (sunGo != null)
            {
                MeshRenderer sr = sunGo.GetComponent<MeshRenderer>();
                if (sr.sharedMaterial.mainTexture != sunTex) sr.sharedMaterial.mainTexture = sunTex;
                // 2950 sits before the halo's 3100 queue, so the halo draws over the disc.
                sr.sharedMaterial.renderQueue = 2950;          // the disc under its own halo
            }
        }

        private void PlaceSun(Vector3 camPos, Vector3 toSun, Vector3 up, float dist, Color sunCol, float vis, float lowFade, float strength)
        {
            EnsureSunVisuals();
            HideMapSun();
            sunGo.transform.position = camPos + toSun * dist;
            sunGo.transform.rotation = Quaternion.LookRotation(-toSun, up);
            // atan(0.085) is about 4.9 degrees, whatever the distance.
            float sz = dist * 0.085f;  // about 4.9 degrees across
            sunGo.transform.localScale = new Vector3(sz, sz, 1f);
            MeshRenderer mr = sunGo.GetComponent<MeshRenderer>();
            Material m = mr.sharedMaterial;
            // warmer toward the horizon, whiter high up, scaled by the sun's brightness
            Color c = Color.Lerp(new Color(1f, 0.72f, 0.45f), new Color(1f, 0.97f, 0.9f), Mathf.Clamp01(toSun.y * 3f))
                      * Mathf.Max(0.6f, sunCol.maxColorComponent);
            c.a = Mathf.Clamp01(lowFade * 1.1f);   // fades out as the sun sinks below the horizon
            SetTint(m, c);
            // large halo around it, fading while the sun is blocked
            if (haloGo != null)
            {
                // Slightly nearer than the disc so the two quads do not fight for the same depth.
                haloGo.transform.position = camPos + toSun * (dist * 0.98f);
                haloGo.transform.rotation = sunGo.transform.rotation;
                float hs = dist * 0.55f;
                haloGo.transform.localScale = new Vector3(hs, hs, 1f);
                Color h = new Color(1f, 0.88f, 0.7f, 1f) * sunCol;
                // Strength over 2 does not brighten the halo further.
                h.a = 0.22f * vis * lowFade * Mathf.Clamp(strength, 0f, 2f);
                SetTint(haloGo.GetComponent<MeshRenderer>().sharedMaterial, h);
            }
        }
    }
}
