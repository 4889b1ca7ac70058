// Stand-in for the game engine (UnityEngine, UnityEngine.Audio): audio clips with their samples, sources that
// track play state over unscaled time, listeners, filters and mixer groups. Nothing is heard; every play is logged.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    /// <summary>Sample data of a sound, kept interleaved by channel.</summary>
    public sealed class AudioClip : Object
    {
        private float[] data;
        private int samplesCount, channelCount, freq;

        private AudioClip() { }

        public int samples { get { return samplesCount; } }
        public int channels { get { return channelCount; } }
        public int frequency { get { return freq; } }
        public float length { get { return freq > 0 ? (float)samplesCount / freq : 0f; } }
        public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }
        public bool LoadAudioData() { return true; }
        public bool UnloadAudioData() { return true; }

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

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samplesCount) throw new ArgumentException("offsetSamples out of range");
            int start = offsetSamples * channelCount, n = Math.Min(data.Length, this.data.Length);
            for (int i = 0; i < n; i++) data[i] = this.data[(start + i) % this.data.Length];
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
        private static readonly List<PlayRecord> log = new List<PlayRecord>();

        public struct PlayRecord
        {
            public string clip; public float time; public float delay; public float volume; public float pitch; public bool oneShot; public Vector3 position;
        }

        /// <summary>Plays started per clip name (Play, PlayDelayed, PlayOneShot, PlayClipAtPoint), as a copy.</summary>
        public static Dictionary<string, int> PlayedByClip() { return new Dictionary<string, int>(plays); }
        /// <summary>Every play in order (the last 4096 are kept).</summary>
        public static IReadOnlyList<PlayRecord> PlayLog { get { return log; } }
        public static int TotalPlays { get; private set; }
        public static void ResetPlayLog() { plays.Clear(); log.Clear(); TotalPlays = 0; }

        private static void Record(AudioClip c, float delay, float volume, float pitch, bool oneShot, Vector3 pos)
        {
            string n = c.name;
            plays[n] = plays.TryGetValue(n, out int k) ? k + 1 : 1;
            TotalPlays++;
            if (log.Count >= 4096) log.RemoveAt(0);
            log.Add(new PlayRecord { clip = n, time = Time.unscaledTime, delay = delay, volume = volume, pitch = pitch, oneShot = oneShot, position = pos });
        }

        // ---- settings ----
        private float m_Volume = 1f;
        public AudioClip clip { get; set; }
        public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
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
        public int timeSamples
        {
            get { AudioClip c = playingClip ?? clip; return c == null ? 0 : (int)(time * c.frequency); }
            set { AudioClip c = playingClip ?? clip; if (c != null) time = (float)value / c.frequency; }
        }

        public void Play() { PlayDelayed(0f); }
        public void Play(ulong delay) { PlayDelayed(clip != null ? (float)delay / 44100f : 0f); }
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
        public void PlayScheduled(double time) { PlayDelayed((float)Math.Max(0.0, time - AudioSettings.dspTime)); }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            if (Rate > 0f) oneShotEnds.Add(Now + clip.length / Rate);
            Record(clip, 0f, volume * volumeScale, pitch, true, transform.position);
        }

        public void Stop()
        {
            playing = false; paused = false; pendingPos = 0f;
            oneShotEnds.Clear();
        }
        public void Pause()
        {
            if (!playing || paused) return;
            pausedPos = time; paused = true;
        }
        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            startAt = Now - (Rate > 0f ? pausedPos / Rate : 0f);
        }

        /// <summary>Plays a clip at a point from a temporary object that removes itself when done.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.spatialBlend = 1f; s.volume = volume;
            s.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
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
        private static float m_Volume = 1f;
        public static float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
    }

    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
        public AnimationCurve customCutoffCurve { get; set; }
    }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock: unscaled seconds since start.</summary>
        public static double dspTime { get { return Time.unscaledTime; } }
        public static int outputSampleRate { get { return 48000; } }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Stand-in only: a mixer with the named groups (the first is the master).</summary>
        public AudioMixer(string name, params string[] groupNames)
        {
            this.name = name;
            foreach (string g in groupNames ?? new string[0]) groups.Add(new AudioMixerGroup(this, g));
        }

        public bool SetFloat(string name, float value) { parameters[name] = value; return true; }
        public bool GetFloat(string name, out float value) { return parameters.TryGetValue(name, out value); }
        public bool ClearFloat(string name) { return parameters.Remove(name); }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var r = new List<AudioMixerGroup>();
            foreach (var g in groups)
                if (string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0) r.Add(g);
            return r.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; private set; }
        internal AudioMixerGroup(AudioMixer mixer, string name) { audioMixer = mixer; this.name = name; }
    }
}
