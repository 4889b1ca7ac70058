/*
 * Turns per-kind sample data into pooled, positional playback. Start runs SynthAll, normally on a
 * background thread, which fills a jagged float array and then raises synthDone. Update, polling
 * on the game thread, calls Build once to turn that data into clips and 28 voices, then refills
 * per-kind tokens each frame and looks for a mixer group every 3 s until one is found. Play is the
 * caller's entry point: it drops muted, out-of-reach, rate-limited or repeated sounds, or ones
 * that cannot win a voice, and otherwise sets up a voice and starts it. All per-kind tables are
 * indexed by the Kind value, so their order must match the enum.
 */
using System;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;

namespace CinematicOverhaul
{
    /// <summary>
    /// Plays synthesized blood, gore and ambience sounds through a small pool of voices.
    /// The bank is synthesized on a background thread and turned into clips on the game thread once it is ready.
    /// Output goes to the game's own SFX channel, found by probing where the game's own sources play.
    /// Each kind is rate-limited. When every voice is busy, a sound may only take over a voice that is no more important than itself.
    /// </summary>
    public class Sfx : MonoBehaviour
    {
        /// <summary>
        /// Last instance to run Awake; the static members reach all state through it.
        /// </summary>
        private static Sfx inst;
        /// <summary>
        /// Null until an instance exists and FindGroup has picked a channel.
        /// </summary>
        internal static AudioMixerGroup Group { get { return inst != null ? inst.group : null; } }

        public enum Kind
        {
            Drip, Pat, Splat, Patter,
            Rip, Crack, Meat, Slice, Stab, Thud, Squish, Spurt, Gurgle,
            Heartbeat, Ring, Whiz, Caw, Buzz, Clod, Wind
        }

        /// <summary>
        /// Must equal the number of Kind values; each table below holds one entry per kind in enum
        /// order.
        /// </summary>
        const int KindCount = 20;
        /// <summary>
        /// Clips per kind; the variant index doubles as the synthesis seed.
        /// </summary>
        static readonly int[] Variants =   { 8, 8, 8, 6, 10, 10, 8, 10, 10, 10, 10, 8, 8, 3, 2, 8, 6, 4, 4, 3 };
        /// <summary>
        /// Token bucket capacity: how many plays of a kind may happen back to back.
        /// </summary>
        static readonly float[] Burst =    { 8, 8, 5, 4, 4, 6, 6, 6, 6, 6, 8, 4, 2, 2, 1, 5, 3, 2, 3, 1 };
        /// <summary>
        /// Tokens regained per second. Example: Crack holds 6 and regains 7 per second, so once
        /// empty it can play again about 0.14 s later; Ring holds 1 and regains 0.5, one play per 2
        /// s.
        /// </summary>
        static readonly float[] Refill =   { 12, 14, 7, 5, 4, 7, 8, 8, 7, 9, 12, 4, 1.5f, 3, 0.5f, 7, 0.8f, 0.6f, 2, 0.3f };
        static readonly float[] Reach =    { 28, 30, 45, 40, 90, 90, 60, 70, 70, 70, 60, 45, 25, 8, 8, 9, 90, 7, 80, 14 };
        static readonly float[] MinDist =  { 1.2f, 1.2f, 2, 2, 4, 4, 2.5f, 3, 3, 3, 2.5f, 2, 1.5f, 3, 3, 1.5f, 6, 0.6f, 6, 8 };
        /// <summary>
        /// Unity's AudioSource priority scale, where a lower number is more important; Wind at 230
        /// yields to almost everything, Ring at 20 to almost nothing.
        /// </summary>
        static readonly int[] Priority =   { 200, 190, 140, 150, 40, 30, 110, 60, 55, 70, 80, 120, 130, 25, 20, 95, 170, 210, 90, 230 };

        readonly float[] tokens = new float[KindCount];
        struct Recent { public Kind kind; public Vector3 pos; public float time; }
        /// <summary>
        /// Ring buffer of the last 24 accepted plays; recentCursor marks the slot overwritten next.
        /// </summary>
        readonly Recent[] recent = new Recent[24];

        float[][][] synthData;
        /// <summary>
        /// Volatile so the game thread sees completion; SynthAll assigns synthData before setting
        /// this.
        /// </summary>
        volatile bool synthDone;
        volatile bool synthFailed;
        float synthStart;
        AudioClip[][] clips;
        AudioSource[] voices;
        /// <summary>
        /// Unscaled time each voice begins, delay included, so voices still waiting on PlayDelayed
        /// are not reused and ties in Voice go to the oldest.
        /// </summary>
        float[] voiceStart;
        int[] voicePri;
        int recentCursor;
        AudioMixerGroup group;
        float nextGroupSearch;
        AudioListener listener;
        float nextListener;
        /// <summary>
        /// Set by a failed synthesis or any exception in Build or PlayInternal, and never cleared,
        /// silencing the component.
        /// </summary>
        bool failed;
        float lastRefill;

        /// <summary>
        /// Drip, Pat, Splat, Patter and Spurt fall through to the blood slider; ambience-type kinds
        /// ignore the sliders.
        /// </summary>
        static float CategoryVolume(Kind k)
        {
            switch (k)
            {
                case Kind.Rip: case Kind.Meat: case Kind.Slice: case Kind.Stab: case Kind.Thud: case Kind.Squish: case Kind.Gurgle:
                    return Cfg.GoreSoundVolume.Value;
                case Kind.Crack: return Cfg.BoneSoundVolume.Value;
                case Kind.Heartbeat: case Kind.Ring: case Kind.Whiz: case Kind.Caw: case Kind.Buzz: case Kind.Clod: case Kind.Wind: return 1f;
                default: return Cfg.BloodSoundVolume.Value;
            }
        }

        void Awake() { inst = this; }

        void Start()
        {
            synthStart = Time.realtimeSinceStartup;
            // If no thread can be created, synthesis runs inline and blocks this frame.
            try { new Thread(SynthAll) { IsBackground = true, Name = "CO sound synthesis" }.Start(); }
            catch (Exception e) { Plugin.Log.LogWarning("Sound: no background thread (" + e.Message + "), synthesizing now."); SynthAll(); }
        }

        void SynthAll()
        {
            try
            {
                var d = new float[KindCount][][];
                for (int k = 0; k < KindCount; k++)
                {
                    d[k] = new float[Variants[k]][];
                    for (int v = 0; v < Variants[k]; v++) d[k][v] = Synth((Kind)k, v);
                }
                // Recorded samples replace synthesized ones where available - failure here leaves the synthesized bank standing.
                try { SampleBank.Override(d); }
                catch (Exception e) { Plugin.Log.LogWarning("Sound: recorded samples unavailable (" + e.Message + "), using synthesized ones."); }
                // Published only once the whole bank, overrides included, is complete.
                synthData = d;
            }
            catch (Exception e) { synthFailed = true; Plugin.Log.LogError("Sound synthesis failed: " + e); }
            // Set on success and failure alike so Update stops waiting; synthFailed tells them
            // apart.
            synthDone = true;
        }

        void Build()
        {
            // Clip counts follow each data array's length rather than the Variants table.
            clips = new AudioClip[KindCount][];
            int made = 0;
            for (int k = 0; k < KindCount; k++)
            {
                var kind = (Kind)k;
                var data = synthData[k];
                clips[k] = new AudioClip[data.Length];
                for (int v = 0; v < data.Length; v++)
                {
                    // Mono, 44.1 kHz, not streamed; named like CO_Crack3.
                    var clip = AudioClip.Create("CO_" + kind + v, data[v].Length, 1, 44100, false);
                    clip.SetData(data[v], 0);
                    clips[k][v] = clip;
                    made++;
                }
            }
            synthData = null;

            voices = new AudioSource[28];
            voiceStart = new float[voices.Length];
            voicePri = new int[voices.Length];
            for (int i = 0; i < voices.Length; i++)
            {
                var go = new GameObject("CO_Sfx" + i);
                go.transform.SetParent(transform, false);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false; src.loop = false;
                src.spatialBlend = 1f; src.dopplerLevel = 0f;
                src.rolloffMode = AudioRolloffMode.Logarithmic; src.maxDistance = 150f; src.spread = 20f;
                voices[i] = src;
                // A start time in the past marks every voice free from the first request.
                voiceStart[i] = -100f;
            }
            for (int k = 0; k < KindCount; k++) tokens[k] = Burst[k];
            Plugin.Log.LogInfo(string.Format("Sound: {0} sounds synthesized in {1:0} ms.",
                made, (Time.realtimeSinceStartup - synthStart) * 1000f));
        }

        /// <summary>
        /// The variant index is the seed; Meat has no case of its own and arrives through default.
        /// </summary>
        static float[] Synth(Kind k, int seed)
        {
            switch (k)
            {
                case Kind.Drip: return SfxSynth.Drip(seed);
                case Kind.Pat: return SfxSynth.Pat(seed);
                case Kind.Splat: return SfxSynth.Splat(seed);
                case Kind.Patter: return SfxSynth.Patter(seed);
                case Kind.Rip: return SfxSynth.Rip(seed);
                case Kind.Crack: return SfxSynth.Crack(seed);
                case Kind.Slice: return SfxSynth.Slice(seed);
                case Kind.Stab: return SfxSynth.Stab(seed);
                case Kind.Thud: return SfxSynth.Thud(seed);
                case Kind.Squish: return SfxSynth.Squish(seed);
                case Kind.Spurt: return SfxSynth.Spurt(seed);
                case Kind.Gurgle: return SfxSynth.Gurgle(seed);
                case Kind.Heartbeat: return SfxSynth.Heartbeat(seed);
                case Kind.Ring: return SfxSynth.Ring(seed);
                case Kind.Whiz: return SfxSynth.Whiz(seed);
                case Kind.Caw: return SfxSynth.Caw(seed);
                case Kind.Buzz: return SfxSynth.Buzz(seed);
                case Kind.Clod: return SfxSynth.Clod(seed);
                case Kind.Wind: return SfxSynth.Wind(seed);
                default: return SfxSynth.Meat(seed);
            }
        }

        void Update()
        {
            // Until clips exist, each frame waits for synthesis and tries Build once; any failure
            // sets failed and stops further attempts.
            if (clips == null)
            {
                if (!synthDone || failed) return;
                if (!synthFailed && synthData != null)
                {
                    try { Build(); }
                    catch (Exception e) { failed = true; Plugin.Log.LogError("Sound init failed: " + e); }
                }
                else failed = true;
                return;
            }

            float now = Time.unscaledTime;
            // Clamped to one second so a stall or the first frame (lastRefill starts at 0) adds at
            // most one second of refill.
            float dt = Mathf.Clamp(now - lastRefill, 0f, 1f);
            lastRefill = now;
            for (int k = 0; k < KindCount; k++) tokens[k] = Mathf.Min(Burst[k], tokens[k] + Refill[k] * dt);

            // Retried every 3 s until a group is found, then never searched again.
            if (group == null && now >= nextGroupSearch) { nextGroupSearch = now + 3f; FindGroup(); }
        }

        /// <summary>
        /// Skips this component's own voices and groups whose names suggest music, voice, UI, menu
        /// or ambience. Names with sfx or effect score 3, sound 2, anything else 1; only a strictly
        /// higher score replaces the pick, so the first source found wins ties.
        /// </summary>
        void FindGroup()
        {
            var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            AudioMixerGroup best = null;
            int bestScore = 0;
            foreach (var s in sources)
            {
                if (s == null || s.outputAudioMixerGroup == null || s.transform.IsChildOf(transform)) continue;
                string n = s.outputAudioMixerGroup.name.ToLowerInvariant();
                if (n.Contains("music") || n.Contains("voice") || n.Contains("ui") || n.Contains("menu") || n.Contains("ambien")) continue;
                int score = n.Contains("sfx") || n.Contains("effect") ? 3 : (n.Contains("sound") ? 2 : 1);
                if (score > bestScore) { bestScore = score; best = s.outputAudioMixerGroup; }
            }
            if (best == null) return;
            group = best;
            for (int i = 0; i < voices.Length; i++) voices[i].outputAudioMixerGroup = group;
            Plugin.Log.LogInfo("Sound: playing through the game's '" + group.name + "' channel.");
        }

        Vector3 ListenerPos()
        {
            // Distances are measured from the active listener, falling back to the main camera.
            if (listener != null && !listener.isActiveAndEnabled) { listener = null; nextListener = 0f; }
            // A missing listener is searched for at most every 2 s; until one is found the main
            // camera, then the world origin, is used.
            if (listener == null && Time.unscaledTime >= nextListener)
            { nextListener = Time.unscaledTime + 2f; listener = LiveListener(); }
            if (listener != null) return listener.transform.position;
            var cam = Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        /// <summary>The first listener in the scene that is active and enabled.</summary>
        internal static AudioListener LiveListener()
        {
            var all = UnityEngine.Object.FindObjectsOfType<AudioListener>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].isActiveAndEnabled) return all[i];
            return null;
        }

        /// <summary>
        /// Requests are dropped before clips exist, after a failure, with sound disabled, or while
        /// timeScale is at or near zero; delay is in seconds.
        /// </summary>
        public static void Play(Kind k, Vector3 pos, float volume, float delay = 0f)
        {
            if (inst == null || inst.failed || inst.clips == null || !Cfg.SoundEnabled.Value) return;
            if (Time.timeScale <= 0.001f) return;
            try { inst.PlayInternal(k, pos, volume, delay); }
            catch (Exception e) { inst.failed = true; Plugin.Log.LogWarning("Sound: " + e.Message); }
        }

        void PlayInternal(Kind k, Vector3 pos, float volume, float delay)
        {
            // Example: volume 0.8, gore slider 0.5 and master 0.5 give 0.2; 0.01 or less is
            // dropped.
            float v = volume * CategoryVolume(k) * Cfg.SoundVolume.Value;
            if (v <= 0.01f) return;

            // The distance setting is floored at 0.2. Example: Rip reaches 90; with SoundDistance
            // 0.5 the cut-off is 45, compared as squared distance against 2025.
            float max = Reach[(int)k] * Mathf.Max(0.2f, Cfg.SoundDistance.Value);
            float d = (pos - ListenerPos()).sqrMagnitude;
            if (d > max * max || tokens[(int)k] < 1f) return;

            float now = Time.time;
            // Repeats of the same kind within 0.07 s of scaled time and 0.35 units (Drip, Pat) or
            // 0.6 units (others) count as one sound.
            float dedupe = (k == Kind.Drip || k == Kind.Pat) ? 0.35f : 0.6f;
            for (int i = 0; i < recent.Length; i++)
                if (recent[i].kind == k && now - recent[i].time < 0.07f && (recent[i].pos - pos).sqrMagnitude < dedupe * dedupe) return;

            int vi = Voice(Priority[(int)k]);
            if (vi < 0) return;

            // Tokens and the recent list change only after a voice is secured, so refused plays
            // cost nothing.
            tokens[(int)k] -= 1f;
            recent[recentCursor] = new Recent { kind = k, pos = pos, time = now };
            recentCursor = (recentCursor + 1) % recent.Length;

            var arr = clips[(int)k];
            var src = voices[vi];
            src.Stop();
            src.transform.position = pos;
            src.clip = arr[UnityEngine.Random.Range(0, arr.Length)];
            src.volume = Mathf.Clamp01(v);
            src.minDistance = MinDist[(int)k];
            src.priority = Priority[(int)k];
            // Random 10% pitch spread, lowered in slow motion: at timeScale 0.5 the factor is
            // 0.775, bottoming out at 0.55.
            src.pitch = UnityEngine.Random.Range(0.9f, 1.1f) * Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(Time.timeScale));

            voicePri[vi] = Priority[(int)k];
            voiceStart[vi] = Time.unscaledTime + delay;
            if (delay > 0.005f) src.PlayDelayed(delay); else src.Play();
        }

        /// <summary>
        /// Returns the first voice that is idle and past its start time. Otherwise it takes the
        /// voice with the largest priority number, oldest first on ties, and steals it only if that
        /// number is at least the requester's. Example: Crack (30) may take a voice playing Drip
        /// (200), but Wind (230) gets -1 if every voice holds 210 or lower.
        /// </summary>
        int Voice(int priority)
        {
            int best = -1;
            float bestAge = float.MaxValue;
            int lowest = -1;
            for (int i = 0; i < voices.Length; i++)
            {
                if (!voices[i].isPlaying && Time.unscaledTime >= voiceStart[i]) return i;
                if (voicePri[i] > lowest) { lowest = voicePri[i]; bestAge = voiceStart[i]; best = i; }
                else if (voicePri[i] == lowest && voiceStart[i] < bestAge) { bestAge = voiceStart[i]; best = i; }
            }
            return best >= 0 && lowest >= priority ? best : -1;
        }
    }
}
