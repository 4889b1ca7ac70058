/*
 * Reads 16-bit little-endian mono samples from embedded resources and resamples them from 32 kHz
 * to 44.1 kHz. The resulting variants replace or remix entries of a clip table indexed by
 * category. One generator seeded with 2121 supplies every random pitch, gain and offset, so
 * results repeat across runs but shift if the call order changes. Missing bone resources leave
 * their slot untouched, and a missing drip resource ends Override after the bone step.
 */
using System;
using System.Collections.Generic;

namespace CinematicOverhaul
{
    // Blood and bone sounds: embedded 16-bit mono PCM resources, resampled
    // and layered into the game's clip table.
    internal static class SampleBank
    {
        private const int SourceRate = 32000;
        private const int OutRate = 44100;
        public static int BonesLoaded;

        private static float[] Load(string name)
        {
            using (var s = typeof(SampleBank).Assembly.GetManifestResourceStream(
                "CinematicOverhaul.Sounds." + name + ".pcm"))
            {
                if (s == null) return null;
                var bytes = new byte[s.Length];
                // Reads until the buffer is full or the stream ends; an odd trailing byte is
                // dropped by off / 2.
                int off = 0, n;
                while (off < bytes.Length && (n = s.Read(bytes, off, bytes.Length - off)) > 0) off += n;
                var f = new float[off / 2];
                for (int i = 0; i < f.Length; i++)
                    f[i] = ((short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8))) / 32768f;
                return f;
            }
        }

        // Linear-interpolating resample from SourceRate to OutRate, scaled
        // by pitch and gain.
        private static float[] Resample(float[] src, float pitch, float gain)
        {
            // At pitch 1 the step is about 0.726, so 32000 source samples become 44100; pitch 2
            // halves the length and raises the tone.
            double step = (double)SourceRate / OutRate * pitch;
            int n = Math.Max(1, (int)(src.Length / step));
            float[] o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double p = i * step;
                int j = (int)p;
                float t = (float)(p - j);
                // Indices clamp to the last sample instead of reading past the end.
                float a = src[Math.Min(j, src.Length - 1)];
                float b = src[Math.Min(j + 1, src.Length - 1)];
                o[i] = (a + (b - a) * t) * gain;
            }
            return o;
        }

        private static float[] Layer(float[] src, int count, float spread, System.Random rng,
            float pitchLo, float pitchHi, float gain)
        {
            var parts = new List<float[]>();
            var offs = new List<int>();
            int len = 0;
            for (int i = 0; i < count; i++)
            {
                var v = Resample(src, pitchLo + (float)rng.NextDouble() * (pitchHi - pitchLo),
                    gain * (0.45f + 0.55f * (float)rng.NextDouble()));
                int off = (int)(rng.NextDouble() * spread * OutRate);
                parts.Add(v); offs.Add(off); len = Math.Max(len, off + v.Length);
            }
            var o = new float[len];
            for (int i = 0; i < parts.Count; i++)
                for (int j = 0; j < parts[i].Length; j++) o[offs[i] + j] += parts[i][j];
            float peak = 0f;
            for (int i = 0; i < o.Length; i++) peak = Math.Max(peak, Math.Abs(o[i]));
            // Rescales only when the summed peak exceeds 0.95.
            if (peak > 0.95f)
            {
                float k = 0.95f / peak;
                for (int i = 0; i < o.Length; i++) o[i] *= k;
            }
            return o;
        }

        public static void Override(float[][][] clips)
        {
            var rng = new System.Random(2121);
            var bones = new List<float[]>();
            for (int b = 1; b <= 10; b++)
            {
                var s = Load("bone" + b);
                if (s != null) bones.Add(s);
            }
            int C_SDEATH = 5;
            if (bones.Count > 0)
            {
                // Keeps at least the slot's existing count; with 3 bones and 8 clips, entries 3 to
                // 7 reuse bone i % 3 at pitch 0.88 to 1.08.
                var sb = new float[Math.Max(bones.Count, clips[C_SDEATH].Length)][];
                for (int i = 0; i < sb.Length; i++)
                {
                    var b = bones[i % bones.Count];
                    float pitch = i < bones.Count ? 1f : 0.88f + (float)rng.NextDouble() * 0.2f;
                    sb[i] = Resample(b, pitch, 0.95f);
                }
                clips[C_SDEATH] = sb;
                BonesLoaded = bones.Count;
            }

            var drip = Load("blooddrip");
            if (drip == null) return;

            int C_DROP = 0;
            var drop = new float[8][];
            for (int i = 0; i < 8; i++)
                drop[i] = Resample(drip, 0.78f + 0.08f * i + (float)rng.NextDouble() * 0.05f, 0.85f);
            clips[C_DROP] = drop;

            int C_BLADE = 1;
            var blade = new float[8][];
            for (int i = 0; i < 8; i++)
                blade[i] = Layer(drip, 2, 0.05f, rng, 0.6f, 0.95f, 0.8f);
            clips[C_BLADE] = blade;

            int C_SPURT = 3;
            var sp = new float[6][];
            for (int i = 0; i < 6; i++)
                sp[i] = Layer(drip, 5 + i, 0.35f, rng, 0.7f, 1.3f, 0.7f);
            clips[C_SPURT] = sp;

            // Existing clips get layered drips mixed over them.
            int C_LEAK = 2;
            var lk = clips[C_LEAK];
            for (int i = 0; i < lk.Length; i++)
            {
                var drips = Layer(drip, 3, 0.04f, rng, 0.5f, 0.7f, 0.9f);
                var mist = lk[i];
                var mix = new float[Math.Max(drips.Length, mist.Length)];
                for (int j = 0; j < mix.Length; j++)
                    mix[j] = (j < drips.Length ? drips[j] : 0f) * 0.8f
                           + (j < mist.Length ? mist[j] : 0f) * 0.35f;
                lk[i] = mix;
            }
        }
    }
}
