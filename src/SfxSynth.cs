/*
 * Synthesizes procedural mono sound effects at 44100 Hz, each returned as a new float array. Every
 * public effect mixes its seed into a System.Random with its own constants, sizes a buffer with
 * Buffer, and adds layers into it in place using shared building blocks (Grain, Mode,
 * RisingBubble, Bubble, Squelch, Crunch, Thump). Most effects then saturate with Drive, and every
 * one ends in Finish, which normalizes to a peak and fades both ends. The same Random is threaded
 * through the helpers in call order, so adding, removing or reordering any draw changes the output
 * of every later layer for every seed.
 */
using System;

namespace CinematicOverhaul
{
    /// <summary>
    /// Procedural sound-effect synthesis. Every effect renders to a new float[] mono buffer at
    /// 44100 Hz; the seed selects the variant.
    /// </summary>
    internal static class SfxSynth
    {
        /// <summary>
        /// Sample rate used for every seconds-to-samples conversion and in every filter coefficient
        /// formula.
        /// </summary>
        public const int Rate = 44100;

        /// <summary>
        /// Second-order IIR filter in transposed direct form II, with coefficients already divided
        /// by a0. Being a struct, assigning it to another variable copies its delay state, so each
        /// filter must be run through the one variable that holds it.
        /// </summary>
        private struct Biquad
        {
            /// <summary>
            /// b0..b2 are feedforward and a1, a2 feedback coefficients; z1 and z2 are the delay
            /// state carried between Run calls, zero in a new value.
            /// </summary>
            private float b0, b1, b2, a1, a2, z1, z2;

            /// <summary>
            /// Returns a filter with zero delay state and low-pass coefficients.
            /// </summary>
            public static Biquad LowPass(float f, float q)
            {
                Biquad b = new Biquad();
                b.SetLowPass(f, q);
                return b;
            }
            public static Biquad HighPass(float f, float q)
            {
                Biquad b = new Biquad();
                // The clamp keeps w = 2πf/44100 between about 0.0014 and 2.85 radians, below
                // Nyquist.
                f = Clampf(f, 10f, 20000f);
                double w = 2 * Math.PI * f / Rate;
                // alpha = sin(w)/(2q) sets the bandwidth; larger q gives a smaller alpha and a
                // narrower, more resonant response.
                double a = Math.Sin(w) / (2 * q);
                double c = Math.Cos(w);
                double n = 1 + a;
                // High-pass numerator (1+c)/2, -(1+c), (1+c)/2 gives zero gain at DC and unity at
                // Nyquist. Example: f = 11025 Hz gives w = π/2 and c = 0; with q = 0.7071, alpha ≈
                // 0.707, n ≈ 1.707 and b0 ≈ 0.293.
                b.b0 = (float)((1 + c) / 2 / n); b.b1 = (float)(-(1 + c) / n); b.b2 = b.b0;
                b.a1 = (float)(-2 * c / n); b.a2 = (float)((1 - a) / n);
                return b;
            }
            public static Biquad BandPass(float f, float q)
            {
                Biquad b = new Biquad();
                b.SetBandPass(f, q);
                return b;
            }
            /// <summary>
            /// Rewrites coefficients only; z1 and z2 are kept, so the filter continues from its
            /// current state.
            /// </summary>
            public void SetLowPass(float f, float q)
            {
                f = Clampf(f, 10f, 20000f);
                double w = 2 * Math.PI * f / Rate;
                double a = Math.Sin(w) / (2 * q);
                double c = Math.Cos(w);
                double n = 1 + a;
                // Low-pass numerator (1-c)/2, 1-c, (1-c)/2: the DC gain works out to (2-2c)/(2-2c)
                // = 1, and the gain at Nyquist is zero.
                b0 = (float)((1 - c) / 2 / n); b1 = (float)((1 - c) / n); b2 = b0;
                a1 = (float)(-2 * c / n); a2 = (float)((1 - a) / n);
            }
            /// <summary>
            /// Band-pass with unity gain at the center frequency. Like SetLowPass it keeps the
            /// delay state, which lets Squelch, Rip, Slice and Wind sweep the center mid-stream
            /// without a click from a reset.
            /// </summary>
            public void SetBandPass(float f, float q)
            {
                f = Clampf(f, 10f, 20000f);
                double w = 2 * Math.PI * f / Rate;
                double a = Math.Sin(w) / (2 * q);
                double c = Math.Cos(w);
                double n = 1 + a;
                // b1 is zero and b2 = -b0, so both DC and Nyquist are rejected.
                b0 = (float)(a / n); b1 = 0f; b2 = (float)(-a / n);
                a1 = (float)(-2 * c / n); a2 = (float)((1 - a) / n);
            }
            /// <summary>
            /// Advances the filter by one sample. z1 must be computed from the old z2 before z2 is
            /// overwritten, so the two update lines cannot be swapped.
            /// </summary>
            public float Run(float x)
            {
                float y = b0 * x + z1;
                z1 = b1 * x - a1 * y + z2;
                z2 = b2 * x - a2 * y;
                return y;
            }
        }

        private static float Clampf(float v, float a, float b) { return v < a ? a : (v > b ? b : v); }
        /// <summary>
        /// NextDouble lies in [0, 1), so the result lies in [-1, 1). Each call consumes one draw.
        /// </summary>
        private static float Noise(Random r) { return (float)(r.NextDouble() * 2 - 1); }
        /// <summary>
        /// Uniform value in [a, b); consumes one draw from r.
        /// </summary>
        private static float R(Random r, float a, float b) { return a + (float)r.NextDouble() * (b - a); }
        /// <summary>
        /// Truncates to whole samples with a floor of 16; 0.14 s gives 6174 samples.
        /// </summary>
        private static float[] Buffer(float seconds) { return new float[Math.Max(16, (int)(seconds * Rate))]; }

        /// <summary>
        /// Scales the buffer in place so its largest magnitude equals peak, then applies a linear
        /// fade over the last 220 samples (about 5 ms) and the first 8 samples. It returns the same
        /// array it was given.
        /// </summary>
        private static float[] Finish(float[] s, float peak)
        {
            float maxAbs = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                float a = Math.Abs(s[i]);
                if (a > maxAbs) maxAbs = a;
            }
            // A buffer whose peak is at most 1e-6 gets k = 0 and becomes all zeros instead of
            // dividing by a near-zero peak.
            float k = maxAbs > 1e-6f ? peak / maxAbs : 0f;
            // A buffer shorter than 220 samples fades over its whole length.
            int ft = Math.Min(s.Length, 220);
            for (int i = 0; i < s.Length; i++)
            {
                float v = s[i] * k;
                // rem counts the samples after i, so the final sample is multiplied by 0. In a
                // 6174-sample buffer, sample 6000 has rem = 173 and is scaled by 173/220 ≈ 0.79.
                int rem = s.Length - 1 - i;
                if (rem < ft) v *= rem / (float)ft;
                // Fade-in: sample 0 is multiplied by 0 and sample 4 by 0.5.
                if (i < 8) v *= i / 8f;
                s[i] = v;
            }
            return s;
        }

        /// <summary>Band-passed noise burst with exponential decay.</summary>
        private static void Grain(float[] s, Random r, float at, float amp, float freq, float q, float decay)
        {
            // A new filter per grain, so no state carries between grains.
            Biquad f = Biquad.BandPass(freq, q);
            int start = (int)(at * Rate);
            // Length is seven decay constants plus 8 samples, after which e^-7 ≈ 0.0009 remains.
            // For example, decay 0.0012 s gives (int)370.44 = 370, plus 8 = 378 samples. The
            // result is clamped to the buffer.
            int end = Math.Min(s.Length, start + (int)(decay * 7 * Rate) + 8);
            // Max(0, start) only matters for a negative onset; t is still measured from the
            // unclamped start.
            for (int i = Math.Max(0, start); i < end; i++)
            {
                float t = (i - start) / (float)Rate;
                // One noise draw per sample from the shared Random, so a grain's length changes
                // what every later layer draws.
                s[i] += f.Run(Noise(r)) * amp * (float)Math.Exp(-t / decay);
            }
        }

        /// <summary>Frequency-glided sine with attack and exponential decay.</summary>
        private static void Mode(float[] s, float at, float amp, float f0, float f1, float glide, float decay, float attack = 0.0005f)
        {
            // Consumes no random draws.
            int start = (int)(at * Rate);
            int end = Math.Min(s.Length, start + (int)(decay * 7 * Rate) + 8);
            double ph = 0;
            for (int i = Math.Max(0, start); i < end; i++)
            {
                float t = (i - start) / (float)Rate;
                // Frequency decays exponentially from f0 toward f1 with time constant glide. For
                // example, f0 = 200, f1 = 150 and glide = 0.01 give about 168 Hz at t = 0.01 s.
                // With f0 == f1 the tone is steady. The 0.0001 floor keeps glide from being zero.
                float f = f1 + (f0 - f1) * (float)Math.Exp(-t / Math.Max(0.0001f, glide));
                // The phase is accumulated in double-precision radians, so a changing frequency
                // stays continuous.
                ph += 2 * Math.PI * f / Rate;
                // Exponential attack with time constant attack, multiplied by exponential decay.
                float env = (1 - (float)Math.Exp(-t / attack)) * (float)Math.Exp(-t / decay);
                s[i] += (float)Math.Sin(ph) * amp * env;
            }
        }

        /// <summary>Drip: short noise splat plus one or two rising bubbles.</summary>
        public static float[] Drip(int seed)
        {
            // Each effect mixes the seed with its own multiplier and offset, so one seed gives a
            // different stream in each effect.
            Random r = new Random(seed * 7919 + 11);
            float[] s = Buffer(0.14f);
            // The initial splat grain lasts about 378 samples (decay 1.2 ms).
            Grain(s, r, 0f, 0.35f, R(r, 3000f, 5000f), 0.8f, 0.0012f);
            float f0 = R(r, 900f, 1700f);
            // The main bubble's pitch rises by a factor of 1.5 to 2.3 over 20–35 ms.
            RisingBubble(s, 0.002f, 1f, f0, f0 * R(r, 1.5f, 2.3f), R(r, 0.02f, 0.035f), R(r, 0.014f, 0.026f));
            // The coin flip always consumes one draw; the R calls inside run only when the branch
            // is taken.
            if (r.NextDouble() < 0.5)
                RisingBubble(s, R(r, 0.03f, 0.06f), 0.3f, f0 * 1.4f, f0 * 2.2f, 0.02f, 0.01f);
            return Finish(s, 0.85f);
        }

        /// <summary>A sine bubble whose pitch rises from f0 to f1 over riseTime.</summary>
        private static void RisingBubble(float[] s, float at, float amp, float f0, float f1, float riseTime, float decay)
        {
            // Consumes no random draws; the attack time constant is fixed at 1.2 ms.
            int start = (int)(at * Rate);
            int end = Math.Min(s.Length, start + (int)(decay * 7 * Rate) + 8);
            double ph = 0;
            for (int i = Math.Max(0, start); i < end; i++)
            {
                float t = (i - start) / (float)Rate;
                float u = Clampf(t / riseTime, 0f, 1f);
                // For f0 = 1000 and f1 = 2000, the pitch at half of riseTime is u = 0.5, giving
                // 0.75 of the way, or 1750 Hz. From riseTime onward it holds f1.
                float f = f0 + (f1 - f0) * (u * (2f - u)); // ease out: fast departure, long tail
                ph += 2 * Math.PI * f / Rate;
                float env = (1 - (float)Math.Exp(-t / 0.0012f)) * (float)Math.Exp(-t / decay);
                s[i] += (float)Math.Sin(ph) * amp * env;
            }
        }

        /// <summary>Pat: a short band-passed noise splat over a quiet low gliding mode.</summary>
        public static float[] Pat(int seed)
        {
            Random r = new Random(seed * 104729 + 3);
            // 0.08 s gives 3528 samples.
            float[] s = Buffer(0.08f);
            Grain(s, r, 0f, 1f, R(r, 1100f, 2400f), R(r, 0.9f, 1.6f), R(r, 0.004f, 0.008f));
            // Quiet low tone under the grain, gliding down over about 10 ms.
            Mode(s, 0f, 0.15f, R(r, 170f, 260f), R(r, 140f, 200f), 0.01f, 0.012f, 0.0005f);
            return Finish(s, 0.8f);
        }

        /// <summary>Splat: a soft noise body, a low resonant mode and a spray of grains.</summary>
        public static float[] Splat(int seed)
        {
            Random r = new Random(seed * 1299709 + 5);
            float[] s = Buffer(0.38f);
            // deposit body
            Biquad band = Biquad.BandPass(R(r, 700f, 1300f), 0.7f);
            // Both filters are fed the same noise sample, so the body costs one draw per sample
            // across the whole buffer.
            Biquad lowp = Biquad.LowPass(R(r, 900f, 1400f), 0.7f);
            float body0 = R(r, 0.025f, 0.04f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                // 1.5 ms exponential attack, then decay with a 25–40 ms time constant.
                float env = (1 - (float)Math.Exp(-t / 0.0015f)) * (float)Math.Exp(-t / body0);
                float nz = Noise(r);
                s[i] += (band.Run(nz) * 0.9f + lowp.Run(nz) * 0.7f) * env;
            }
            // wet resonant body
            Mode(s, 0f, 0.8f, R(r, 110f, 150f), R(r, 80f, 100f), 0.03f, R(r, 0.03f, 0.045f), 0.002f);
            // granular spray
            int nG = r.Next(3, 9);
            // nG is 3 to 8, because the upper bound of Next is exclusive.
            for (int gi = 0; gi < nG; gi++)
            {
                float at = R(r, 0.02f, 0.2f);
                // Later grains are quieter: onset 0.02 s scales by 0.93, and onset 0.2 s by 0.3.
                Grain(s, r, at, R(r, 0.12f, 0.4f) * (1 - at * 3.5f), R(r, 1500f, 3500f), 1.2f, R(r, 0.002f, 0.005f));
            }
            return Finish(s, 0.9f);
        }

        /// <summary>Patter: small grains at exponentially distributed onsets, like light rain.</summary>
        public static float[] Patter(int seed)
        {
            Random r = new Random(seed * 15485863 + 7);
            float[] s = Buffer(0.5f);
            // 14 to 29 onsets.
            int n = r.Next(14, 30);
            for (int i = 0; i < n; i++)
            {
                // Inverse-transform sampling of an exponential with a 0.07 s scale, so onsets
                // cluster near the start. The 0.97 factor keeps the logarithm's argument at 0.03
                // or above.
                float at = (float)(-Math.Log(1.0 - r.NextDouble() * 0.97)) * 0.07f;
                if (at > 0.42f) continue;
                // Amplitude falls with onset; at 0.2 s it is scaled by 0.68.
                float amp = R(r, 0.25f, 1f) * (1 - at * 1.6f);
                Grain(s, r, at, amp, R(r, 1400f, 4200f), R(r, 1f, 2f), R(r, 0.0015f, 0.004f));
                // About 30% of drops also get a faint low tone gliding toward 160 Hz.
                if (r.NextDouble() < 0.3)
                    Mode(s, at, amp * 0.25f, R(r, 180f, 320f), 160f, 0.01f, 0.008f, 0.0005f);
            }
            return Finish(s, 0.75f);
        }

        /// <summary>
        /// The rise time is 1.5 times decay, and the pitch ends at f0 × rise.
        /// </summary>
        private static void Bubble(float[] s, float at, float amp, float f0, float rise, float decay)
        {
            RisingBubble(s, at, amp, f0, f0 * rise, decay * 1.5f, decay);
        }

        /// <summary>
        /// Band-passed noise whose center slides linearly from f0 to f1 over dur, wobbling under
        /// two sines at wobHz and 2.7 × wobHz (the second at half depth). A fixed low-pass at 0.8 ×
        /// min(f0, f1) adds body. It draws two phases first, then one noise value per sample.
        /// </summary>
        private static void Squelch(float[] s, Random r, float at, float dur,
            float amp, float f0, float f1, float q, float wobHz, float wobDepth)
        {
            Biquad band = Biquad.BandPass(f0, q);
            // For f0 = 1000 and f1 = 300, the low-pass sits at 240 Hz.
            Biquad lowp = Biquad.LowPass(Math.Min(f0, f1) * 0.8f, 0.7f);
            int start = (int)(at * Rate);
            // Unlike Grain, the span is exactly dur with no decay tail.
            int end = Math.Min(s.Length, start + (int)(dur * Rate));
            float ph = R(r, 0, 6.28f);
            float ph2 = R(r, 0, 6.28f);
            for (int i = Math.Max(0, start); i < end; i++)
            {
                float t = (i - start) / (float)Rate;
                float prog = t / dur;
                // Retuned every 32 samples (about 0.73 ms). Halfway through with f0 = 1000 and f1
                // = 300, the center is 650 Hz before the wobble. A wobDepth of 0.3 can move it by
                // up to ±45%, and SetBandPass clamps it to 10–20000 Hz.
                if ((i - start) % 32 == 0)
                {
                    float cf = f0 + (f1 - f0) * prog;
                    cf *= 1f + wobDepth * (float)Math.Sin(2 * Math.PI * wobHz * t + ph)
                             + wobDepth * 0.5f * (float)Math.Sin(2 * Math.PI * wobHz * 2.7 * t + ph2);
                    band.SetBandPass(cf, q);
                }
                // Linear 6 ms attack times (1 - prog)^1.4, which reaches zero at dur.
                float env = Clampf(t / 0.006f, 0f, 1f)
                          * (float)Math.Pow(Math.Max(0f, 1f - prog), 1.4);
                float nz = Noise(r);
                s[i] += (band.Run(nz) * 1.6f + lowp.Run(nz) * 0.5f) * amp * env;
            }
        }

        /// <summary>
        /// Scatters count very short grains (0.5–1.6 ms) over dur.
        /// </summary>
        private static void Crunch(float[] s, Random r, float at, float dur, float amp,
            int count, float fLo, float fHi)
        {
            for (int i = 0; i < count; i++)
            {
                // u^1.3 skews onsets toward the start of the window.
                float t = at + (float)Math.Pow(r.NextDouble(), 1.3) * dur;
                // Amplitude falls linearly to 40% at the end of the window; the 0.001 floor keeps
                // a zero dur from dividing by zero.
                float a = amp * R(r, 0.35f, 1f) * (1 - ((t - at) / Math.Max(0.001f, dur)) * 0.6f);
                Grain(s, r, t, a, R(r, fLo, fHi), 1.4f, R(r, 0.0005f, 0.0016f));
            }
        }

        /// <summary>
        /// A low tone gliding from f0 toward 0.62 × f0 (100 Hz heads toward 62 Hz), with a 1.5 ms
        /// attack. Under it is 450 Hz low-passed noise that decays faster, with time constant 0.6 ×
        /// decay.
        /// </summary>
        private static void Thump(float[] s, Random r, float at, float amp, float f0, float decay)
        {
            Mode(s, at, amp, f0, f0 * 0.62f, decay * 0.8f, decay, 0.0015f);
            Biquad lowp = Biquad.LowPass(450f, 0.7f);
            int start = (int)(at * Rate);
            // The noise runs for five decay constants, which is about 8.3 of its own time
            // constants.
            int end = Math.Min(s.Length, start + (int)(decay * 5 * Rate));
            for (int i = Math.Max(0, start); i < end; i++)
            {
                float t = (i - start) / (float)Rate;
                s[i] += lowp.Run(Noise(r)) * amp * 0.9f * (float)Math.Exp(-t / (decay * 0.6f));
            }
        }

        /// <summary>
        /// Normalizes to peak 1, then applies tanh(x × drive). The loudest sample lands at
        /// tanh(drive) (0.92 for drive 1.6) while quieter parts are raised relative to it. Finish
        /// renormalizes afterward, so drive sets only the shape, not the level. Silent buffers are
        /// left untouched.
        /// </summary>
        private static void Drive(float[] s, float drive)
        {
            float maxAbs = 0f;
            for (int i = 0; i < s.Length; i++) maxAbs = Math.Max(maxAbs, Math.Abs(s[i]));
            if (maxAbs < 1e-6f) return;
            float k = 1f / maxAbs;
            for (int i = 0; i < s.Length; i++) s[i] = (float)Math.Tanh(s[i] * k * drive);
        }

        /// <summary>Rip: thump, swept rattling noise, squelches, bubbles and crunch.</summary>
        public static float[] Rip(int seed)
        {
            Random r = new Random(seed * 32452843 + 13);
            // For non-negative seeds, this gives variant 0, 1 or 2.
            int variant = seed % 3;
            // Variant 1 runs longest (0.8–1.2 s); the buffer adds 0.25 s for tails.
            float dur = variant == 0 ? R(r, 0.45f, 0.65f) : (variant == 1 ? R(r, 0.8f, 1.2f) : R(r, 0.5f, 0.75f));
            float[] s = Buffer(dur + 0.25f);
            Thump(s, r, 0f, variant == 2 ? 1.2f : 0.8f, R(r, 70f, 100f), variant == 2 ? 0.09f : 0.06f);
            Biquad hum = Biquad.BandPass(2200f, 0.9f);
            float sweep0 = R(r, 1800f, 2800f), sweep1 = R(r, 450f, 800f);
            // Expected rattle events per second; variant 1 rattles less often.
            float racc = variant == 1 ? R(r, 40f, 80f) : R(r, 90f, 170f);
            float racket = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                // The center moves from sweep0 to sweep1 over dur, retuned every 64 samples, then
                // holds at sweep1.
                if (i % 64 == 0) hum.SetBandPass(sweep0 + (sweep1 - sweep0) * Clampf(t / dur, 0f, 1f), 0.9f);
                // Fires with probability racc/Rate per sample, about racc times per second. A new
                // hit can only raise racket, never lower it.
                if (r.NextDouble() < racc / Rate) racket = Math.Max(racket, R(r, 0.35f, 1f));
                // A per-sample decay of 0.9935 is a time constant of about 154 samples, or 3.5 ms.
                racket *= 0.9935f;
                // 25 ms ramp, flat until 0.3 × dur, then exponential decay with a time constant of
                // 0.4 × dur.
                float env = Clampf(t / 0.025f, 0f, 1f)
                          * (float)Math.Exp(-Math.Max(0f, t - dur * 0.3f) / (dur * 0.4f));
                s[i] += hum.Run(Noise(r)) * (0.2f + racket) * env * 0.9f;
            }
            // Variant 1 gets four squelches; the others get two.
            int nSq = variant == 1 ? 4 : 2;
            for (int i = 0; i < nSq; i++)
            {
                float at = R(r, 0f, dur * 0.6f);
                Squelch(s, r, at, R(r, 0.12f, 0.3f), R(r, 0.5f, 0.9f),
                    R(r, 500f, 1100f), R(r, 200f, 450f), R(r, 2f, 4f), R(r, 9f, 22f), R(r, 0.15f, 0.35f));
            }
            // 4 to 11 bubbles.
            int nBub = r.Next(4, 12);
            for (int i = 0; i < nBub; i++)
                Bubble(s, R(r, 0.05f, dur), R(r, 0.15f, 0.4f), R(r, 250f, 700f), R(r, 1.4f, 2.2f), R(r, 0.01f, 0.025f));
            // Arguments are evaluated left to right, so the onset is drawn before the duration and
            // the grain count; reordering them changes the output.
            Crunch(s, r, R(r, 0.05f, dur * 0.4f), R(r, 0.08f, 0.2f), 0.8f, r.Next(4, 12), 1800f, 4500f);
            if (r.NextDouble() < 0.6)
            {
                float at = R(r, 0.1f, dur * 0.7f);
                Mode(s, at, 0.35f, R(r, 220f, 420f), R(r, 150f, 200f), 0.03f, 0.05f, 0.0005f);
                Grain(s, r, at, 0.6f, 3000f, 1.5f, 0.0012f);
            }
            // Variant 2 is driven harder, which flattens it more.
            Drive(s, variant == 2 ? 2.2f : 1.6f);
            return Finish(s, 0.95f);
        }

        /// <summary>Crack: high-passed snap, ringing wood modes, crunch and a thump;
        /// the seed picks one of four variants.</summary>
        public static float[] Crack(int seed)
        {
            Random r = new Random(seed * 49979687 + 17);
            // For non-negative seeds, this gives variant 0–3; variant 1 gets the longer buffer.
            int variant = seed % 4;
            float[] s = Buffer(variant == 1 ? 0.6f : 0.45f);
            // Variant 2 lowers the snap and mode frequencies to 62% and lengthens the mode decays
            // by 1.5.
            float gm = variant == 2 ? 0.62f : 1f;
            Biquad hp = Biquad.HighPass(1100f * gm, 0.7f);
            // 529 samples is about 12 ms, or roughly 8.6 time constants of the 1.4 ms snap decay.
            int nSnap = 529;
            for (int i = 0; i < nSnap; i++)
            {
                float t = i / (float)Rate;
                s[i] += hp.Run(Noise(r)) * 1.9f * (float)Math.Exp(-t / 0.0014f);
            }
            // Four partials, each detuned by up to ±15%, with amplitudes 0.55, 0.45, 0.35 and
            // 0.25. f0 equals f1, so the glide argument has no effect.
            float[] modes = new[] { 1300f, 2150f, 3150f, 4400f };
            for (int m = 0; m < modes.Length; m++)
            {
                float f = modes[m] * gm * R(r, 0.85f, 1.15f);
                Mode(s, 0f, 0.55f - m * 0.1f, f, f, 1f, R(r, 0.006f, 0.02f) * (variant == 2 ? 1.5f : 1f), 0.0005f);
            }
            // Variant 1 gets a long crunch of 25–44 grains plus a later, shorter burst.
            if (variant == 1)
            {
                Crunch(s, r, 0.01f, R(r, 0.25f, 0.4f), 0.7f, r.Next(25, 45), 1500f, 5000f);
                Crunch(s, r, R(r, 0.15f, 0.3f), 0.1f, 0.6f, r.Next(6, 12), 1200f, 3500f);
            }
            else
            {
                Crunch(s, r, 0.008f, R(r, 0.06f, 0.13f), 0.7f, r.Next(5, 12), 2000f, 5000f);
            }
            float gf = variant == 2 ? 0.7f : 0.5f;
            // Variant 2 gets a deeper, louder, longer thump.
            Thump(s, r, 0f, gf, variant == 2 ? R(r, 60f, 80f) : R(r, 85f, 115f), variant == 2 ? 0.055f : 0.045f);
            // Only variant 3 adds a squelch and four bubbles.
            if (variant == 3)
            {
                Squelch(s, r, R(r, 0.01f, 0.04f), R(r, 0.15f, 0.25f), 0.6f, R(r, 700f, 1200f), R(r, 250f, 400f), 3f, R(r, 12f, 20f), 0.3f);
                for (int i = 0; i < 4; i++) Bubble(s, R(r, 0.05f, 0.3f), 0.2f, R(r, 300f, 600f), 1.8f, 0.015f);
            }
            // A 7.5 kHz low-pass over the whole mix, run before Drive.
            Biquad damp = Biquad.LowPass(7500f, 0.7f);
            for (int i = 0; i < s.Length; i++) s[i] = damp.Run(s[i]);
            Drive(s, 1.5f);
            return Finish(s, 0.95f);
        }

        /// <summary>Meat: damp low-passed thud, with a squelch for odd seeds.</summary>
        public static float[] Meat(int seed)
        {
            Random r = new Random(seed * 86028121 + 19);
            // True for odd positive seeds.
            bool flip = seed % 2 == 1;
            float[] s = Buffer(flip ? 0.35f : 0.22f);
            Biquad lowp = Biquad.LowPass(R(r, 900f, 1600f), 0.8f);
            float lf = R(r, 0.015f, 0.03f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                // 1 ms attack and 15–30 ms decay, at gain 1.4.
                s[i] += lowp.Run(Noise(r)) * (1 - (float)Math.Exp(-t / 0.001f)) * (float)Math.Exp(-t / lf) * 1.4f;
            }
            Thump(s, r, 0f, 0.8f, R(r, 110f, 160f), 0.035f);
            if (flip) Squelch(s, r, 0.01f, R(r, 0.12f, 0.22f), 0.6f, R(r, 600f, 1000f), R(r, 200f, 350f), 3f, R(r, 10f, 18f), 0.3f);
            // 1 to 4 grains.
            int nMeat = r.Next(1, 5);
            for (int i = 0; i < nMeat; i++)
                Grain(s, r, R(r, 0.01f, 0.1f), R(r, 0.1f, 0.3f), R(r, 1500f, 3000f), 1.3f, 0.003f);
            Drive(s, 1.4f);
            return Finish(s, 0.85f);
        }

        /// <summary>Slice: snap and thump plus a downward-swept band of rattling noise,
        /// a squelch and a few bubbles.</summary>
        public static float[] Slice(int seed)
        {
            Random r = new Random(seed * 2750159 + 23);
            float dur = R(r, 0.2f, 0.38f);
            float[] s = Buffer(dur + 0.12f);
            // The opening grain and thump come before the sweep.
            Grain(s, r, 0f, 1f, R(r, 900f, 1700f), 0.8f, 0.006f);
            Thump(s, r, 0f, 0.45f, R(r, 120f, 170f), 0.03f);
            // the downward glide
            Biquad glide = Biquad.BandPass(4000f, 1.2f);
            float hi = R(r, 3500f, 5500f), lo = R(r, 1500f, 2500f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                // The center slides from hi down to lo over dur, retuned every 64 samples.
                if (i % 64 == 0) glide.SetBandPass(hi + (lo - hi) * Clampf(t / dur, 0f, 1f), 1.2f);
                // Unlike Rip's decaying racket, each sample independently has an 8% chance of a
                // 0.5–1 spike and otherwise sits at 0.25. The R draw happens only when the spike
                // fires.
                float racket = r.NextDouble() < 0.08 ? R(r, 0.5f, 1f) : 0.25f;
                // 4 ms attack, then decay with a time constant of 0.35 × dur.
                float env = Clampf(t / 0.004f, 0f, 1f) * (float)Math.Exp(-t / (dur * 0.35f));
                s[i] += glide.Run(Noise(r)) * racket * env * 0.8f;
            }
            Squelch(s, r, 0.005f, dur * 0.8f, 0.8f, R(r, 900f, 1400f), R(r, 300f, 500f), R(r, 2f, 3.5f), R(r, 14f, 26f), 0.25f);
            for (int i = 0; i < r.Next(1, 4); i++)
                Bubble(s, R(r, 0.04f, dur), 0.18f, R(r, 400f, 900f), 1.8f, 0.012f);
            Drive(s, 1.6f);
            return Finish(s, 0.9f);
        }

        /// <summary>Stab: thump, squelch, crunch and bubbles, sometimes with a rising tail.</summary>
        public static float[] Stab(int seed)
        {
            Random r = new Random(seed * 3367900 + 29);
            // The tail flag is the first draw, and it picks a buffer of 0.65 s or 0.42 s.
            bool tail = r.NextDouble() < 0.5;
            float[] s = Buffer(tail ? 0.65f : 0.42f);
            Thump(s, r, 0f, 0.9f, R(r, 80f, 115f), 0.05f);
            Grain(s, r, 0f, 0.7f, R(r, 1200f, 2200f), 1f, 0.004f);
            Squelch(s, r, 0.004f, R(r, 0.1f, 0.18f), 1.1f, R(r, 1100f, 1600f), R(r, 220f, 320f), R(r, 3f, 5f), R(r, 16f, 30f), 0.2f);
            Crunch(s, r, 0.01f, 0.05f, 0.4f, r.Next(2, 6), 2000f, 4000f);
            int nB = r.Next(3, 8);
            for (int i = 0; i < nB; i++) Bubble(s, R(r, 0.06f, 0.32f), R(r, 0.15f, 0.35f), R(r, 220f, 600f), R(r, 1.5f, 2.3f), R(r, 0.012f, 0.03f));
            // This squelch sweeps upward, from 260–380 Hz to 900–1400 Hz, ending about 0.37–0.55 s
            // in, inside the longer buffer.
            if (tail) Squelch(s, r, R(r, 0.25f, 0.35f), R(r, 0.12f, 0.2f), 0.7f, R(r, 260f, 380f), R(r, 900f, 1400f), 3.5f, 20f, 0.2f);
            Drive(s, 1.8f);
            return Finish(s, 0.92f);
        }

        /// <summary>Thud: deep thump + noise grains and a short squelch.</summary>
        public static float[] Thud(int seed)
        {
            Random r = new Random(seed * 4256249 + 31);
            float[] s = Buffer(0.32f);
            // Three grains follow in different bands (mid, low, high), stacked on the thump.
            Thump(s, r, 0f, 0.9f, R(r, 70f, 110f), R(r, 0.03f, 0.05f));
            Grain(s, r, 0f, R(r, 0.9f, 1.3f), R(r, 700f, 1500f), 0.6f, R(r, 0.006f, 0.012f));
            Grain(s, r, 0.002f, 0.6f, R(r, 250f, 450f), 0.7f, R(r, 0.015f, 0.025f));
            Grain(s, r, 0f, 0.55f, R(r, 2000f, 3500f), 1f, 0.0025f);
            // 45% chance of crunch; the draw happens every time.
            if (r.NextDouble() < 0.45)
                Crunch(s, r, 0.003f, R(r, 0.03f, 0.07f), 0.5f, r.Next(3, 8), 1800f, 4500f);
            Squelch(s, r, 0.005f, R(r, 0.07f, 0.14f), R(r, 0.3f, 0.6f), R(r, 600f, 1000f), R(r, 220f, 320f), 2.5f, 12f, 0.2f);
            Drive(s, 2f);
            return Finish(s, 0.92f);
        }

        /// <summary>Heartbeat: lub-dub.</summary>
        public static float[] Heartbeat(int seed)
        {
            Random r = new Random(seed * 7919 + 101);
            float[] s = Buffer(0.55f);
            // Lub at 48–58 Hz, then a softer dub at 42–50 Hz, 0.18–0.22 s later.
            Thump(s, r, 0f, 1f, R(r, 48f, 58f), 0.075f);
            Thump(s, r, R(r, 0.18f, 0.22f), 0.7f, R(r, 42f, 50f), 0.065f);
            // Faint low noise under both beats.
            Grain(s, r, 0f, 0.12f, 180f, 0.7f, 0.03f);
            return Finish(s, 0.9f);
        }

        /// <summary>Ring: a long high metallic ring from three slow-attack modes.</summary>
        public static float[] Ring(int seed)
        {
            Random r = new Random(seed * 6271 + 7);
            float[] s = Buffer(2.6f);
            // Three steady tones with a 60 ms attack. The second sits 0.6% above the first, so at
            // 4000 Hz the pair beats at about 24 Hz; the third is an octave up.
            float f = R(r, 3600f, 4300f);
            // Seven decay constants (6.65 s) exceed the 2.6 s buffer, so the tone is cut by the
            // buffer length and Finish's end fade.
            Mode(s, 0f, 1f, f, f, 0.01f, 0.95f, 0.06f);
            Mode(s, 0f, 0.25f, f * 1.006f, f * 1.006f, 0.01f, 0.8f, 0.06f);
            Mode(s, 0f, 0.12f, f * 2f, f * 2f, 0.01f, 0.5f, 0.06f);
            // The peak is only 0.32.
            return Finish(s, 0.32f);
        }

        /// <summary>Whiz: two band-passed noise bursts over a falling sine sweep.</summary>
        public static float[] Whiz(int seed)
        {
            Random r = new Random(seed * 3571 + 13);
            float[] s = Buffer(0.3f);
            // The second burst starts 30 ms later, lower in pitch and longer-lived.
            Grain(s, r, 0f, 1f, R(r, 2200f, 3200f), 2.2f, 0.035f);
            Grain(s, r, 0.03f, 0.7f, R(r, 900f, 1400f), 1.6f, 0.05f);
            // The sine falls from 2000–2600 Hz toward 500–750 Hz with a 60 ms glide.
            Mode(s, 0f, 0.3f, R(r, 2000f, 2600f), R(r, 500f, 750f), 0.06f, 0.05f, 0.01f);
            return Finish(s, 0.75f);
        }

        /// <summary>Squish: a ~1ms contact click, thump, squelch and a few trailing grains.</summary>
        public static float[] Squish(int seed)
        {
            Random r = new Random(seed * 5800079 + 37);
            float[] s = Buffer(0.25f);
            // the ~1ms contact click
            Biquad click = Biquad.HighPass(2500f, 0.7f);
            // 200 samples is about 4.5 ms, or 4.5 time constants of the 1 ms decay; the 0.25 s
            // buffer holds 11025 samples.
            for (int i = 0; i < 200; i++)
                s[i] += click.Run(Noise(r)) * 1.2f * (float)Math.Exp(-(i / (float)Rate) / 0.001f);
            Thump(s, r, 0f, 0.8f, R(r, 110f, 150f), 0.03f);
            // A short, fast-wobbling squelch starting 2 ms in.
            Squelch(s, r, 0.002f, R(r, 0.05f, 0.09f), 0.9f, R(r, 1400f, 2200f), R(r, 500f, 800f), 2.5f, 25f, 0.15f);
            // 3 to 8 trailing grains.
            int n = r.Next(3, 9);
            for (int i = 0; i < n; i++)
                Grain(s, r, R(r, 0.03f, 0.2f), R(r, 0.08f, 0.25f), R(r, 1500f, 3500f), 1.3f, 0.002f);
            Drive(s, 1.7f);
            return Finish(s, 0.85f);
        }

        /// <summary>Spurt: band-passed noise with random amplitude gating, a low
        /// rumble and bubbles.</summary>
        public static float[] Spurt(int seed)
        {
            Random r = new Random(seed * 6871111 + 41);
            float dur = R(r, 0.35f, 0.6f);
            float[] s = Buffer(dur + 0.05f);
            Biquad band = Biquad.BandPass(R(r, 900f, 1700f), 1f);
            Biquad lowp = Biquad.LowPass(500f, 0.8f);
            // Expected gate changes per second. g holds its value between changes and scales only
            // the band-passed part, not the low rumble.
            float gate = R(r, 18f, 40f);
            float g = 1f;
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                if (r.NextDouble() < gate / Rate) g = R(r, 0.2f, 1f);
                // 20 ms ramp, then decay with a time constant of 0.5 × dur.
                float env = Clampf(t / 0.02f, 0f, 1f) * (float)Math.Exp(-t / (dur * 0.5f));
                float nz = Noise(r);
                s[i] += (band.Run(nz) * 0.9f * g + lowp.Run(nz) * 0.6f) * env;
            }
            // 5 to 11 bubbles.
            int nB = r.Next(5, 12);
            for (int i = 0; i < nB; i++)
                Bubble(s, R(r, 0f, dur * 0.8f), R(r, 0.15f, 0.35f), R(r, 200f, 500f), R(r, 1.5f, 2.2f), R(r, 0.01f, 0.025f));
            Drive(s, 1.5f);
            return Finish(s, 0.8f);
        }

        /// <summary>Gurgle: band-passed rumble with a 3-7Hz wobble and bubbles rising
        /// through it.</summary>
        public static float[] Gurgle(int seed)
        {
            Random r = new Random(seed * 7368787 + 43);
            float dur = R(r, 0.6f, 1.2f);
            float[] s = Buffer(dur + 0.1f);
            Biquad band = Biquad.BandPass(R(r, 180f, 320f), 2.5f);
            float wob = R(r, 3f, 7f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                // A half-sine over dur, zero at both ends and held at zero after dur.
                float env = (float)Math.Sin(Math.PI * Clampf(t / dur, 0f, 1f));
                // The wobble scales the level between 0.2 and 1.0.
                float w = 0.6f + 0.4f * (float)Math.Sin(2 * Math.PI * wob * t);
                s[i] += band.Run(Noise(r)) * env * w * 1.4f;
            }
            // The bubble count scales with length: a 1 s gurgle gets 25 to 54 bubbles.
            int nB = (int)(dur * R(r, 25f, 55f));
            for (int i = 0; i < nB; i++)
            {
                float t = R(r, 0.02f, dur * 0.95f);
                // Bubble loudness follows the same half-sine, so bubbles near the ends are faint.
                float env = (float)Math.Sin(Math.PI * (t / dur));
                Bubble(s, t, R(r, 0.2f, 0.6f) * env, R(r, 140f, 420f), R(r, 1.3f, 2f), R(r, 0.012f, 0.035f));
            }
            // A slow, deep wobble squelch spanning half the duration.
            Squelch(s, r, R(r, 0f, dur * 0.5f), dur * 0.5f, 0.3f, R(r, 350f, 600f), R(r, 200f, 300f), 4f, R(r, 5f, 9f), 0.35f);
            Drive(s, 1.3f);
            return Finish(s, 0.75f);
        }

        /// <summary>Caw: 1-3 calls, each a gliding pulse wave through three band-pass
        /// formants and a low breath layer.</summary>
        public static float[] Caw(int seed)
        {
            Random r = new Random(seed * 9241 + 59);
            // 1 to 3 calls, because Next(0, 3) returns 0, 1 or 2.
            int pairs = 1 + r.Next(0, 3);
            float call = R(r, 0.22f, 0.34f), gap = R(r, 0.12f, 0.24f);
            float[] s = Buffer(pairs * (call + gap) + 0.1f);
            float f0 = R(r, 330f, 470f);
            for (int p = 0; p < pairs; p++)
            {
                // Each call starts on a call-plus-gap grid with up to 30 ms of jitter.
                float at = p * (call + gap) + R(r, 0f, 0.03f);
                float dur = call * R(r, 0.85f, 1.1f);
                float f = f0 * R(r, 0.92f, 1.06f) * (1f - p * 0.04f); // each call a bit lower than last
                // Fresh filters per call, so no state carries from one call into the next.
                Biquad f1 = Biquad.BandPass(R(r, 1000f, 1250f), 3f);
                Biquad f2 = Biquad.BandPass(R(r, 1700f, 2100f), 4f);
                Biquad f3 = Biquad.BandPass(R(r, 2600f, 3200f), 5f);
                Biquad breath = Biquad.LowPass(900f, 0.8f);
                int start = (int)(at * Rate), stop = (int)(dur * Rate);
                double ph = 0;
                float vib = 0f;
                // The loop also stops at the buffer end, since jittered, stretched calls can
                // overrun.
                for (int i = 0; i < stop && start + i < s.Length; i++)
                {
                    float t = i / (float)Rate, prog = t / dur;
                    // Pitch contour: it starts at 0.86 × f, peaks at 1.06 at prog 0.3125, returns
                    // to 0.86 at prog 0.625, then falls linearly to 0.68 at the end.
                    float glide = 0.86f + 0.2f * (float)Math.Sin(Math.PI * Math.Min(1f, prog * 1.6f)) - 0.18f * Clampf((prog - 0.7f) / 0.3f, 0f, 1f);
                    // vibrato, re-drawn every 64 samples
                    if ((i & 63) == 0) vib = Noise(r) * 0.045f;
                    // Phase is counted in cycles and wrapped to [0, 1).
                    ph += f * glide * (1f + vib) / (double)Rate;
                    ph -= Math.Floor(ph);
                    // Pulse wave: +1 for 32% of each cycle and -0.48 otherwise, which averages
                    // about -0.006, so the DC level is near zero. Noise is added on top.
                    float saw = (ph < 0.32 ? 1f : -0.48f) + Noise(r) * 0.55f;
                    // 18 ms attack, then (1 - prog)^0.6, which stays loud longer than a linear
                    // fade.
                    float env = Clampf(t / 0.018f, 0f, 1f) * (float)Math.Pow(Math.Max(0f, 1f - prog), 0.6);
                    float y = f1.Run(saw) * 1.2f + f2.Run(saw) * 1f + f3.Run(saw) * 0.45f + breath.Run(saw) * 0.25f;
                    s[start + i] += y * env;
                }
            }
            Drive(s, 2.2f);
            return Finish(s, 0.7f);
        }

        /// <summary>Buzz: 1.1-1.9s loop - jittered 175-235Hz sawtooth through a band-pass
        /// and a high-pass, with wing-beat flutter.</summary>
        public static float[] Buzz(int seed)
        {
            Random r = new Random(seed * 4421 + 61);
            float dur = R(r, 1.1f, 1.9f);
            // The buffer is exactly dur long, so t never reaches dur and the envelope reaches zero
            // only at the seam.
            float[] s = Buffer(dur);
            float f0 = R(r, 175f, 235f);
            float jitRate = R(r, 2.5f, 5f), flutter = R(r, 0.6f, 1.4f), flPh = R(r, 0, 6.28f);
            Biquad rHi = Biquad.BandPass(R(r, 600f, 900f), 1.2f);
            Biquad rLo = Biquad.HighPass(140f, 0.7f);
            double ph = 0;
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                // Slow pitch swing of ±6% at jitRate, plus a per-sample random term of ±0.5%.
                float f = f0 * (1f + 0.06f * (float)Math.Sin(6.2832f * jitRate * t + flPh)
                                      + 0.025f * Noise(r) * 0.2f);
                ph += f / (double)Rate;
                ph -= Math.Floor(ph);
                // Phase in [0, 1) maps to a sawtooth in [-1, 1).
                float saw = (float)(ph * 2 - 1);
                // fades both ends so the loop seam is inaudible
                float wob = (float)Math.Sin(Math.PI * (t / dur)) * (0.55f + 0.45f * (float)Math.Sin(6.2832f * flutter * t + flPh * 0.5f));
                float y = saw + Noise(r) * 0.15f;
                // The 140 Hz high-pass path keeps a little broadband edge; the band-pass carries
                // the main buzz.
                s[i] += (rHi.Run(y) * 1.4f + rLo.Run(y) * 0.35f) * wob;
            }
            return Finish(s, 0.5f);
        }

        /// <summary>Clod: 4-8 low thumps with grit, weakening over time (slowing tumble).</summary>
        public static float[] Clod(int seed)
        {
            Random r = new Random(seed * 7177 + 67);
            float dur = R(r, 1.1f, 1.6f);
            float[] s = Buffer(dur + 0.2f);
            // 4 to 8 impacts.
            int n = r.Next(4, 9);
            for (int i = 0; i < n; i++)
            {
                // u^1.6 clusters onsets early, and no onset exceeds 0.8 × dur.
                float at = (float)Math.Pow(r.NextDouble(), 1.6) * dur * 0.8f;
                // A thump at 0.8 × dur is scaled by 0.56.
                float amp = R(r, 0.4f, 1f) * (1 - (at / dur) * 0.55f);
                Thump(s, r, at, amp, R(r, 55f, 120f), R(r, 0.02f, 0.045f));
                Grain(s, r, at, amp * 0.6f, R(r, 500f, 1100f), 0.8f, R(r, 0.004f, 0.01f));
            }
            // Bright grit spread over the whole duration, then a lower, sparser layer over its
            // first 60%.
            Crunch(s, r, 0.05f, dur, 0.55f, r.Next(30, 60), 1400f, 5200f);
            Crunch(s, r, 0.02f, dur * 0.6f, 0.35f, r.Next(10, 20), 600f, 1500f);
            Drive(s, 1.6f);
            return Finish(s, 0.85f);
        }

        /// <summary>Wind: 3.5-5.5s loop - two low-passed noise layers plus a swept whistle,
        /// under a sin(PI*t) envelope with slow gusts.</summary>
        public static float[] Wind(int seed)
        {
            Random r = new Random(seed * 3313 + 71);
            float dur = R(r, 3.5f, 5.5f);
            float[] s = Buffer(dur);
            Biquad lv = Biquad.LowPass(R(r, 380f, 650f), 0.7f);
            Biquad m = Biquad.LowPass(R(r, 900f, 1300f), 0.6f);
            Biquad whistle = Biquad.BandPass(R(r, 700f, 1100f), 9f);
            float rate = R(r, 0.25f, 0.5f), ph0 = R(r, 0f, 6.28f);
            for (int i = 0; i < s.Length; i++)
            {
                float t = i / (float)Rate;
                // The shape is sin^1.5 over the loop, times a slow swing between 0.2 and 1.0 at
                // 0.25–0.5 Hz.
                float gust = (float)Math.Pow(Math.Sin(Math.PI * (t / dur)), 1.5)
                           * (0.6f + 0.4f * (float)Math.Sin(6.2832f * rate * t + ph0));
                // sweep the whistle's center, re-tuned in 256-sample blocks
                if ((i & 255) == 0)
                    whistle.SetBandPass(Clampf(850f + 300f * (float)Math.Sin(1.068144f * t + ph0), 300f, 2000f), 9f);
                // One noise sample feeds all three filters.
                float noise = Noise(r);
                // The whistle term is multiplied by gust twice, so it is quieter than the body in
                // lulls and near the loop ends.
                s[i] += (lv.Run(noise) * 1.4f + m.Run(noise) * 0.25f + whistle.Run(noise) * 0.35f * gust) * gust;
            }
            return Finish(s, 0.6f);
        }
    }
}
