// Stand-in for the game engine (UnityEngine, UnityEngine.Audio): audio clips with their samples, sources that
// track play state over unscaled time, listeners, a low-pass filter and mixer groups. Nothing is heard; every play is counted.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0 }

    /// <summary>Sample data of a sound, kept interleaved by channel.</summary>
    public sealed class AudioClip : Object
    {
        private float[] data;
        private int samplesCount, channelCount, freq;

        private AudioClip() { }
        public float length { get { return freq > 0 ? (float)samplesCount / freq : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samplesCount = lengthSamples, channelCount = channels, freq = frequency, data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples starting at the given sample frame (wrapping around the end).</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samplesCount) throw new ArgumentException("offsetSamples out of range");
            int start = offsetSamples * channelCount, n = Math.Min(data.Length, this.data.Length);
            var d = (float[])this.data.Clone();
            for (int i = 0; i < n; i++) d[(start + i) % d.Length] = data[i];
            this.data = d;
            return true;
        }
    }

    /// <summary>
    /// Plays clips in the stand-in's sense: a play starts at (unscaled) time now + delay and lasts the clip's
    /// length over |pitch| unless looping. Every started play is counted in <see cref="PlayedByClip"/>.
    /// </summary>
    public class AudioSource : Behaviour
    {
        // ---- stand-in only: the play log the host reads ----
        private static readonly Dictionary<string, int> plays = new Dictionary<string, int>();

        /// <summary>Plays started per clip name (Play, PlayDelayed), as a copy.</summary>
        public static Dictionary<string, int> PlayedByClip() { return new Dictionary<string, int>(plays); }

        private static void Record(AudioClip c, float delay, float volume, float pitch, bool oneShot, Vector3 pos)
        {
            string n = c.name;
            plays[n] = plays.TryGetValue(n, out int k) ? k + 1 : 1;
        }

        // ---- settings ----
        private float m_Volume = 1f;
        public AudioClip clip { get; set; }
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // ---- play state ----
        private bool playing, paused;
        private AudioClip playingClip;
        private float startAt;        // unscaled time when the sound (re)started at position 0
        private float pausedPos;
        private float pendingPos;     // time set while stopped, used by the next Play
        private List<float> oneShotEnds = new List<float>();

        private static float Now { get { return Time.unscaledTime; } }
        private float Rate { get { return Math.Abs(pitch); } }

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                oneShotEnds.RemoveAll(e => e <= Now);
                if (oneShotEnds.Count > 0) return true;
                if (!playing || paused || playingClip == null) return false;
                if (loop || Rate == 0f) return true;
                if ((Now - startAt) * Rate < playingClip.length) return true;
                playing = false;
                return false;
            }
        }

        /// <summary>Playback position in seconds within the clip.</summary>
        public float time
        {
            get
            {
                if (paused) return pausedPos;
                if (!playing || playingClip == null) return pendingPos;
                float t = Math.Max(0f, (Now - startAt) * Rate);
                float len = playingClip.length;
                if (len <= 0f) return 0f;
                return loop ? t % len : Math.Min(t, len);
            }
            set
            {
                float v = Math.Max(0f, value);
                if (paused) pausedPos = v;
                else if (playing) startAt = Now - (Rate > 0f ? v / Rate : 0f);
                else pendingPos = v;
            }
        }

        public void Play() { PlayDelayed(0f); }
        public void PlayDelayed(float delay)
        {
            if (clip == null || !isActiveAndEnabled) return;
            delay = Math.Max(0f, delay);
            playing = true; paused = false;
            playingClip = clip;
            startAt = Now + delay - (Rate > 0f ? pendingPos / Rate : 0f);
            pendingPos = 0f;
            Record(clip, delay, volume, pitch, false, transform.position);
        }

        public void Stop()
        {
            playing = false; paused = false; pendingPos = 0f;
            oneShotEnds.Clear();
        }

        internal override void OnEnabledChangedInternal()
        {
            // Disabling a source stops it.
            if (!enabled) Stop();
        }

        internal override void ResetEngineStateInternal()
        {
            playing = false; paused = false; playingClip = null;
            oneShotEnds = new List<float>();
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
