using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;

namespace CinematicOverhaul
{
    /// <summary>
    /// How a TABS bomber sounds: propeller drone with Doppler past the camera, a whistle while it drops,
    /// a sub-bass boom that arrives with delay once the bomb lands, and an air-raid siren.
    /// All waveforms are synthesized at runtime from seeded, reproducible noise.
    /// </summary>
    internal static class BombAudio
    {
        /// <summary>
        /// Every clip is mono at this sample rate, and the filter coefficients and all length and
        /// time maths below assume the same value.
        /// </summary>
        private const int Rate = 44100;
        private static AudioClip engineClip, whistleClip, sirenClip;
        private static AudioClip[] boomClips;
        private static bool failed;

        /// <summary>
        /// Effective volume scale. It is zero when sound is off, otherwise the configured volume
        /// clamped to 0..2 times the Cfg59 factor, so 2 with a factor of 1 gives 2.
        /// </summary>
        private static float Vol
        {
            get
            {
                if (!Cfg.SoundEnabled.Value) return 0f;
                return Mathf.Clamp(Cfg.SoundVolume.Value, 0f, 2f) * Cfg59.Volume;
            }
        }

        /// <summary>
        /// Pitch follows game speed but never drops below 0.55. At timeScale 0.5 this gives 0.775,
        /// and at 0 or below it gives 0.55.
        /// </summary>
        private static float SlowPitch
        {
            get { return Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(Time.timeScale)); }
        }

        /// <summary>
        /// Builds every clip on the first call. Once a build throws, it always returns false, so
        /// synthesis is never retried each frame.
        /// </summary>
        private static bool Ready()
        {
            if (failed) return false;
            // engineClip is built first, so a non-null value means an earlier call got through.
            if (engineClip != null) return true;
            try
            {
                engineClip = Clip("CO_BomberEngine", EngineData());
                whistleClip = Clip("CO_BombWhistle", WhistleData());
                sirenClip = Clip("CO_AirRaidSiren", SirenData());
                boomClips = new AudioClip[3];
                for (int i = 0; i < boomClips.Length; i++)
                    boomClips[i] = Clip("CO_BombBoom" + i, BoomData(i * 7919 + 13));
                return true;
            }
            catch (System.Exception e)
            {
                // The clip fields set before the throw stay assigned, but the failed flag keeps
                // every caller off them.
                failed = true;
                Plugin.Log.LogWarning("Bombing sounds: " + e.Message);
                return false;
            }
        }

        private static AudioClip Clip(string name, float[] data)
        {
            AudioClip c = AudioClip.Create(name, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            // Keeps runtime-built clips alive across unused-asset unloads. Nothing else holds a
            // reference to them as an asset.
            c.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return c;
        }

        private static AudioSource Source(GameObject go, float min, float max, float blend)
        {
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = blend;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = min;
            s.maxDistance = max;
            // Doppler is off by default. Only the engine turns it back on.
            s.dopplerLevel = 0f;
            s.priority = 40;
            AudioMixerGroup g = Sfx.Group;
            // Output uses the shared mixer group when one exists, and the default output
            // otherwise.
            if (g != null) s.outputAudioMixerGroup = g;
            return s;
        }

        private static Vector3 Ears
        {
            get
            {
                Camera c = Cinematics.ActiveCamera;
                return c == null ? Vector3.zero : c.transform.position;
            }
        }

        // --------------------------------------------------------------- engines

        /// <summary>One bomber group's drone: the looping engine clip, started at a random point with
        /// slight pitch variety, 3D with doppler; one looping emitter stands in for a whole group's hum.</summary>
        internal static AudioSource Engine(GameObject go, int planes)
        {
            if (!Ready()) return null;
            // The volume starts at 0, and UpdateEngine sets the real level each frame, so the hum
            // fades in without a pop.
            AudioSource s = Source(go, 32f, 900f, 0.92f);
            s.clip = engineClip;
            s.loop = true;
            s.dopplerLevel = 0.9f;
            s.volume = 0f;
            s.pitch = Random.Range(0.94f, 1.06f);
            // The start point is random and stays inside the first 90% of the clip, so several
            // groups do not drone in phase.
            s.time = Random.Range(0f, engineClip.length * 0.9f);
            s.Play();
            // Loudness grows with the square root of the plane count. Four planes give 0.75 times
            // 2, which is 1.5 before fade and volume.
            go.AddComponent<EngineGain>().gain = 0.75f * Mathf.Sqrt(planes);
            return s;
        }

        internal static void UpdateEngine(AudioSource s, float fade)
        {
            if (s == null) return;
            EngineGain g = s.GetComponent<EngineGain>();
            // The random pitch from Engine is captured on the first update. Later updates multiply
            // it by SlowPitch and never compound it.
            if (g != null && g.basePitch <= 0f) g.basePitch = s.pitch;
            // Without an EngineGain the gain falls back to 0.75, which is the same as a single
            // plane.
            s.volume = Mathf.Clamp01((g != null ? g.gain : 0.75f) * fade * Vol);
            s.pitch = (g != null ? g.basePitch : 1f) * SlowPitch;
        }

        // ----------------------------------------------------------------- bomb

        /// <summary>A falling bomb's scream: a sweeping sine and rasp as air buffets across it as it comes down.</summary>
        internal static AudioSource Whistle(GameObject bomb, float loud = 1f)
        {
            // Returns null when muted, and the Start and SlowMo methods accept null.
            if (!Ready() || Vol <= 0.001f) return null;
            AudioSource s = Source(bomb, 9f, 320f, 1f);
            s.clip = whistleClip;
            s.loop = false;
            s.volume = Mathf.Clamp01(0.55f * Vol * loud);
            return s;
        }

        /// <summary>Launch-time pitch: stretch the clip so the sweep ends when the bomb does.</summary>
        internal static void StartWhistle(AudioSource s, float timeLeft)
        {
            if (s == null) return;
            // Pitch is set so the 92% point of the clip lands at impact. With a 3.6 s clip and 1.5
            // s left, p is 2.208, clamped to 2.2, then jittered by ±7%. timeLeft is floored at 0.3
            // s.
            float p = Mathf.Clamp(whistleClip.length * 0.92f / Mathf.Max(0.3f, timeLeft), 0.7f, 2.2f) * Random.Range(0.93f, 1.07f);
            // Reuses EngineGain only to store the base pitch, so SlowMo can rescale it.
            s.gameObject.AddComponent<EngineGain>().basePitch = p;
            s.pitch = p * SlowPitch;
            s.Play();
        }

        internal static void SlowMo(AudioSource s)
        {
            if (s == null) return;
            EngineGain g = s.GetComponent<EngineGain>();
            if (g != null) s.pitch = g.basePitch * SlowPitch;
        }

        /// <summary>Air-raid siren: one non-spatial pass of the siren clip at the current sound level,
        /// with a slight random pitch.</summary>
        internal static void PlaySiren()
        {
            if (!Ready() || Vol <= 0.001f) return;
            GameObject go = new GameObject("CO_AirRaidSiren");
            AudioSource s = Source(go, 1f, 500f, 0f);
            s.clip = sirenClip;
            s.volume = Mathf.Clamp01(0.32f * Vol);
            s.pitch = Random.Range(0.97f, 1.03f);
            s.Play();
            // Destroyed half a second after the clip ends at unit pitch. The ±3% pitch jitter fits
            // inside that margin.
            Object.Destroy(go, sirenClip.length + 0.5f);
            // Tracked so StopAll can find the object. StopAll deliberately leaves the siren alone.
            oneShots.Add(go);
        }

        private static readonly List<GameObject> oneShots = new List<GameObject>();
        private static readonly List<float> boomTimes = new List<float>();

        /// <summary>Impact boom: distance delay (sound travels at ~343 m/s) so flashes usually beat
        /// the sound - as in reality - plus pitch/level variety and at most five booms per 1.2 seconds.</summary>
        internal static void Boom(Vector3 pos, float loud = 1f)
        {
            // Does nothing while paused. PlayDelayed runs on the DSP clock, not game time, so a
            // boom would still fire during a pause.
            if (!Ready() || Vol <= 0.001f || Time.timeScale <= 0.001f) return;
            float now = Time.unscaledTime;
            // Sliding window of boom times in real (unscaled) time, so slow motion does not widen
            // the 1.2 s limit.
            for (int i = boomTimes.Count - 1; i >= 0; i--)
                if (now - boomTimes[i] > 1.2f) boomTimes.RemoveAt(i);
            if (boomTimes.Count >= 5) return;   // carpet bombing: drop the extra booms
            boomTimes.Add(now);
            float dist = Vector3.Distance(Ears, pos);
            GameObject go = new GameObject("CO_BombBoom");
            go.transform.position = pos;
            AudioSource s = Source(go, 14f, 800f, 1f);
            s.clip = boomClips[Random.Range(0, boomClips.Length)];
            s.volume = Mathf.Clamp01(0.95f * Vol * loud);
            s.pitch = Random.Range(0.82f, 1.08f) * SlowPitch;
            // Delay is distance over 343 m/s, capped at 1.5 s. At 200 m it is about 0.58 s, and
            // anything past about 515 m waits the full 1.5 s.
            float delay = Mathf.Clamp(dist / 343f, 0f, 1.5f);
            s.PlayDelayed(delay);
            // Lifetime is the clip length divided by pitch, plus the delay and 0.3 s. For a 3.4 s
            // clip at pitch 0.82 with a 0.5 s delay, that is about 4.95 s.
            Object.Destroy(go, s.clip.length / Mathf.Max(0.3f, s.pitch) + delay + 0.3f);
            oneShots.Add(go);
            // Prunes entries that Unity has already destroyed. Destroyed objects compare equal to
            // null.
            for (int i = oneShots.Count - 1; i >= 0; i--)
                if (oneShots[i] == null) oneShots.RemoveAt(i);
        }

        /// <summary>
        /// Destroys in-flight booms but lets a running siren finish. The siren's own timed Destroy
        /// still removes it.
        /// </summary>
        internal static void StopAll()
        {
            for (int i = 0; i < oneShots.Count; i++)
                if (oneShots[i] != null && oneShots[i].name != "CO_AirRaidSiren") Object.Destroy(oneShots[i]);
            // Keeps only live sirens. The destroyed booms are dropped now rather than on the next
            // prune.
            oneShots.RemoveAll(delegate (GameObject g) { return g == null || g.name != "CO_AirRaidSiren"; });
        }

        // ---------------------------------------------------------- synthesis

        private struct Filter
        {
            /// <summary>
            /// Biquad coefficients, already divided by a0, and the two transposed direct-form II
            /// state values.
            /// </summary>
            private float b0, b1, b2, a1, a2, z1, z2;

            public void LowPass(float f, float q)
            {
                // Frequency is clamped to 10 Hz..20 kHz so w stays below pi at 44.1 kHz.
                double w = 2 * System.Math.PI * Mathf.Clamp(f, 10f, 20000f) / Rate;
                double al = System.Math.Sin(w) / (2 * q);
                double co = System.Math.Cos(w);
                double n = 1 + al;
                b0 = (float)((1 - co) / 2 / n); b1 = (float)((1 - co) / n); b2 = b0;
                a1 = (float)(-2 * co / n); a2 = (float)((1 - al) / n);
            }

            /// <summary>
            /// Constant 0 dB peak-gain band-pass. Recomputing it only swaps the coefficients and
            /// keeps the state, so sweeps stay continuous.
            /// </summary>
            public void BandPass(float f, float q)
            {
                double w = 2 * System.Math.PI * Mathf.Clamp(f, 10f, 20000f) / Rate;
                double al = System.Math.Sin(w) / (2 * q);
                double co = System.Math.Cos(w);
                double n = 1 + al;
                b0 = (float)(al / n); b1 = 0; b2 = (float)(-al / n);
                a1 = (float)(-2 * co / n); a2 = (float)((1 - al) / n);
            }

            public float Run(float x)
            {
                float y = b0 * x + z1;
                z1 = b1 * x - a1 * y + z2;
                z2 = b2 * x - a2 * y;
                return y;
            }
        }

        private static float Frac(double x) { return (float)(x - System.Math.Floor(x)); }

        /// <summary>
        /// The floor of 0.0001 keeps silent buffers from dividing by zero. They are scaled by at
        /// most peak/0.0001.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            float m = 0.0001f;
            for (int i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
            float k = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= k;
        }

        /// <summary>Four slightly detuned engines, each a sawtooth exhaust train plus a power-stroke pulse
        /// with its own slow throb, low-passed, over low-passed rumble noise and a faint 330 Hz tone.
        /// Rendered twice and only the second pass kept, so the filters are settled in the loop.</summary>
        private static float[] EngineData()
        {
            int n = (int)(Rate * 3f);
            // Two copies of a 3 s cycle. The first pass only warms up the filters.
            float[] d = new float[n * 2];
            // The first three rates complete whole cycles in 3 s (162, 167, 172), so the loop seam
            // is continuous for those engines.
            double[] hz = { 54, 55.666666666666664, 57.333333333333336, 59 };        // firing rates, Hz
            double[] down = { 15, 16.333333333333332, 17, 15.333333333333334 };      // throb rates, Hz
            double[] ph = { 0.00, 0.31, 0.57, 0.83 };          // firing-cycle offsets, in periods
            System.Random rng = new System.Random(1234);
            float[] noise = new float[n];
            for (int i = 0; i < n; i++) noise[i] = (float)(rng.NextDouble() * 2 - 1);
            for (int i = 0; i < n * 2; i++)
            {
                // Time wraps every n samples, so the second half repeats the first exactly.
                double t = (i % n) / (double)Rate;
                float o = 0;
                for (int k = 0; k < 4; k++)
                {
                    float cyc = Frac(hz[k] * t + ph[k]);
                    float fire = 2f * cyc - 1f;                                 // sawtooth exhaust train
                    float burst = cyc < 0.22f ? 1f : -0.28f;                    // power stroke
                    float pulse = 1f + 0.30f * (float)System.Math.Sin(2 * System.Math.PI * down[k] * t + ph[k] * 6);
                    o += (0.55f * fire + 0.45f * burst) * pulse;
                }
                d[i] = o * 0.25f;
            }
            Filter lp1 = new Filter(); lp1.LowPass(380, 0.8f);
            Filter lp2 = new Filter(); lp2.LowPass(520, 0.7f);
            Filter n1 = new Filter(); n1.LowPass(130, 0.7f);
            Filter n2 = new Filter(); n2.LowPass(130, 0.7f);
            float[] o2 = new float[n];
            for (int i = 0; i < n * 2; i++)
            {
                float v = lp2.Run(lp1.Run(d[i]));
                float rumble = n2.Run(n1.Run(noise[i % n]));
                // Only the second pass is kept. By then the filter state matches the end of a
                // previous cycle, which makes the loop seam continuous.
                if (i >= n)
                {
                    double t = (i - n) / (double)Rate;
                    o2[i - n] = v * 0.9f + rumble * 1.6f
                              + 0.035f * (float)System.Math.Sin(2 * System.Math.PI * 330 * t); // faint tone
                }
            }
            Normalize(o2, 0.85f);
            return o2;
        }

        /// <summary>Falling bomb whistle: frequency falls as the bomb comes down
        /// (1650 Hz -> ~560 Hz, an exponential in time), sine with a weak 2nd harmonic, over hiss
        /// through a band-pass whose centre tracks the falling frequency, growing louder to the end.</summary>
        private static float[] WhistleData()
        {
            float secs = 3.6f;
            int n = (int)(Rate * secs);
            float[] d = new float[n];
            System.Random rng = new System.Random(77);
            Filter bp = new Filter();
            double phase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float p = t / secs;
                // exponential fall with mild buffeting wobble
                float f = 1650f * Mathf.Pow(0.34f, p) * (1f + 0.006f * Mathf.Sin(t * 37f));
                phase += f / Rate;
                float tone = (float)System.Math.Sin(2 * System.Math.PI * phase)
                           + 0.22f * (float)System.Math.Sin(4 * System.Math.PI * phase);
                // The band-pass retunes every 32 samples, about 0.73 ms, which is close enough to
                // track the sweep for much less work.
                if ((i & 31) == 0) bp.BandPass(f * 1.1f, 2.5f);
                float hiss = bp.Run((float)(rng.NextDouble() * 2 - 1)) * 0.6f;
                // fade in at launch, ride to the impact, then cut - the boom takes over
                float env = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.45f))
                          * (0.45f + 0.55f * p) * (1f + 0.07f * Mathf.Sin(t * 38f));
                // A 40 ms fade at the end avoids a click when the clip stops.
                float cutoff = Mathf.Clamp01((secs - t) / 0.04f);
                d[i] = (tone + hiss) * env * cutoff;
            }
            Normalize(d, 0.8f);
            return d;
        }

        /// <summary>Air-raid siren: one slow rise, hold and fall built from four harmonics of falling
        /// strength, through a low-pass, with a short echo added.</summary>
        private static float[] SirenData()
        {
            float secs = 7.5f;
            int n = (int)(Rate * secs);
            float[] d = new float[n];
            double phase = 0;
            Filter lp = new Filter(); lp.LowPass(2300, 0.7f);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // rise over 2.8 s, top hold with slight wobble, slower fall over 3.7 s
                float f = t < 2.8f ? Mathf.Lerp(230f, 660f, Mathf.SmoothStep(0f, 1f, t / 2.8f))
                        : t < 3.8f ? 660f + 6f * Mathf.Sin(t * 30f)
                        : Mathf.Lerp(660f, 210f, Mathf.SmoothStep(0f, 1f, (t - 3.8f) / 3.7f));
                phase += f / Rate;
                double w = 2 * System.Math.PI * phase;
                float tone = (float)(System.Math.Sin(w) + 0.5 * System.Math.Sin(2 * w) + 0.3 * System.Math.Sin(3 * w) + 0.18 * System.Math.Sin(4 * w));
                float env = Mathf.Clamp01(t / 0.6f) * Mathf.Clamp01((secs - t) / 1.6f);
                d[i] = lp.Run(tone * env);
            }
            // echo
            int delay = (int)(Rate * 0.23f);
            // Runs forward in place, so echoes feed back. Each repeat is 0.33 times the one
            // before, 230 ms apart.
            for (int i = delay; i < n; i++) d[i] += d[i - delay] * 0.33f;
            Normalize(d, 0.75f);
            return d;
        }

        /// <summary>Bomb impact: noise through a plunging low-pass (crack), a 52 Hz thump with its own
        /// pitch drop, a low rumble tail, and a short debris scrape. Variants differ only in noise
        /// seed and tail wobble, so spamming carpets does not machine-gun.</summary>
        private static float[] BoomData(int seed)
        {
            float secs = 3.4f;
            int n = (int)(Rate * secs);
            float[] d = new float[n];
            System.Random rng = new System.Random(seed);
            Filter crackLp = new Filter(), crackHp = new Filter(), rumbleLp = new Filter();
            rumbleLp.LowPass(90, 0.8f);
            double thump = 0;
            // Drawn from the same seeded generator before any noise, so each variant gets a fixed
            // wobble between 0.9 and 1.5.
            float rumbleMul = 0.9f + (float)rng.NextDouble() * 0.6f;  // how fast the tail wobbles
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Cutoff is retuned every 64 samples, about 1.45 ms. It plunges from 1500 Hz
                // toward 70 Hz with a time constant of 0.35 s.
                if ((i & 63) == 0)
                {
                    float cf = Mathf.Lerp(1500f, 70f, 1f - Mathf.Exp(-t / 0.35f));
                    crackLp.LowPass(cf, 0.75f);
                    // Despite its name, this is a second low-pass set 20% higher, stacked for a
                    // steeper slope.
                    crackHp.LowPass(cf * 1.2f, 0.75f);
                }
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // crack: noise through two cascaded plunging low-passes
                float hardAtk = Mathf.Clamp01(t / 0.004f);            // ~4 ms ramp avoids a click
                float crack = crackHp.Run(crackLp.Run(noise)) * (Mathf.Exp(-t / 0.5f) + 0.28f * Mathf.Exp(-t / 1.7f)) * hardAtk * 2.2f;
                // thump: sine whose frequency itself decays (plunging thump), decaying envelope
                float tf = Mathf.Lerp(52f, 30f, Mathf.Clamp01(t / 0.6f));
                thump += tf / Rate;
                float body = (float)System.Math.Sin(2 * System.Math.PI * thump) * Mathf.Exp(-t / 0.32f) * hardAtk * 0.9f;
                // rumble tail: sub-heavy noise fading slowly, with slow amplitude waves
                float rumble = rumbleLp.Run(noise) * 3.2f * Mathf.Exp(-t / 1.4f)
                             * (0.7f + 0.3f * Mathf.Sin(t * 6f * rumbleMul)) * Mathf.Clamp01(t / 0.08f);
                // debris scrape: short noise burst right after the blast
                float scrape = t < 0.03f ? noise * (1f - t / 0.03f) * 0.5f : 0f;
                // The last 0.3 s fades to zero, so the clip ends silent.
                float cutoff = Mathf.Clamp01((secs - t) / 0.3f);
                d[i] = (crack + body + rumble + scrape) * cutoff;
            }
            Normalize(d, 0.95f);
            return d;
        }

        /// <summary>
        /// Per-source data read by UpdateEngine and SlowMo. Engines use gain and basePitch;
        /// whistles use basePitch only.
        /// </summary>
        private sealed class EngineGain : MonoBehaviour
        {
            public float gain;
            public float basePitch;
        }
    }
}
