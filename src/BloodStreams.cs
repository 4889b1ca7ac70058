/*
 * Simulates short-lived blood streams as chains of nodes drawn with pooled LineRenderers. Spawn
 * registers a stream after the wet, visibility and distance checks, evicting the oldest at the
 * cap. LateUpdate emits nodes on a fixed interval, integrates them, raycasts for landings within a
 * per-frame budget, turns old nodes into drops, and calls Draw. Draw makes lines from runs of live
 * nodes and pools the renderers it doesn't need. Ready builds the shared material lazily, and
 * Awake registers the single instance used by the static calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CinematicOverhaul
{
    // Persistent-stream blood. Up to two LineRenderers per stream, rebuilt each LateUpdate from a small spine
    // of emitted nodes: every node falls under gravity and a light drag, lands on surfaces it hits, and
    // breaks off as a drop once past the stream's break age.
    public class BloodStreams : MonoBehaviour
    {
        /// <summary>
        /// Caps the nodes a stream ever emits, since count only grows; emission stops at 22 even if
        /// emit time remains, and buf is sized to hold one full run.
        /// </summary>
        const int MaxNodes = 22;
        const int MaxStreams = 36;
        static BloodStreams inst;
        Material mat;
        bool failed;
        readonly List<Stream> streams = new List<Stream>();
        readonly Stack<LineRenderer> pool = new Stack<LineRenderer>();
        readonly Vector3[] buf = new Vector3[MaxNodes];

        class Stream
        {
            /// <summary>
            /// count is how many nodes were ever emitted; alive marks which of them still move, so
            /// the live nodes can have gaps.
            /// </summary>
            public int count;
            public Vector3[] p = new Vector3[MaxNodes], v = new Vector3[MaxNodes];
            public float[] born = new float[MaxNodes];
            public bool[] alive = new bool[MaxNodes];
            public LineRenderer[] lr = new LineRenderer[2];
            public Vector3 origin, dir, baseVel;
            public float speed, thick, t0, emitEnd, nextEmit, interval, breakAge, seed;
            public Color color;
            public bool done;
        }

        void Awake() { inst = this; }

        bool Ready()
        {
            if (mat != null) { return true; }
            // A failed build latches, so later calls return false without retrying.
            if (failed) { return false; }
            try
            {
                Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (sh == null || !sh.isSupported) { sh = Shader.Find("Particles/Alpha Blended"); }
                if (sh == null || !sh.isSupported) { sh = Shader.Find("Sprites/Default"); }
                if (sh == null) { failed = true; return false; }
                mat = new Material(sh);
                mat.name = "CO_BloodStream";
                mat.mainTexture = StreamTex();
                // Draws just after Unity's default transparent queue (3000).
                mat.renderQueue = 3002;
                if (mat.HasProperty("_TintColor")) { mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f)); }
                return true;
            }
            catch (System.Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Blood streams: " + e.Message);
                return false;
            }
        }

        // Soft line down the middle with a wet highlight band along one side.
        static Texture2D StreamTex()
        {
            int w = 8, h = 32;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // a maps each row centre onto -1..1: alpha is full within the middle two thirds
                // and fades to the edges, while wet adds up to 0.45 brightness peaking at a = 0.35
                // (m = 1.2 there).
                float a = ((y + 0.5f) / h) * 2f - 1f;
                float soft = Mathf.Clamp01((1f - Mathf.Abs(a)) * 3f);
                float wet = Mathf.Clamp01(1f - Mathf.Abs(a - 0.35f) * 6f) * 0.45f;
                float m = 0.75f + wet;
                for (int x = 0; x < w; x++) { px[y * w + x] = new Color(m, m, m, soft); }
            }
            t.SetPixels(px);
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Reused renderers are only reactivated; new ones take the shared material, so Ready must
        /// have succeeded first.
        /// </summary>
        LineRenderer Take()
        {
            LineRenderer l;
            if (pool.Count > 0)
            {
                l = pool.Pop();
                l.gameObject.SetActive(true);
                return l;
            }
            var go = new GameObject("CO_Stream");
            go.transform.SetParent(transform, false);
            l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = mat;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.useWorldSpace = true;
            l.numCapVertices = 3;
            l.numCornerVertices = 2;
            l.widthCurve = new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.5f, 0.85f), new Keyframe(1f, 1f));
            return l;
        }

        void Give(LineRenderer l)
        {
            if (l == null) { return; }
            // Clearing the positions keeps a reused renderer from showing stale points.
            l.positionCount = 0;
            l.gameObject.SetActive(false);
            pool.Push(l);
        }

        public static void Spawn(Vector3 origin, Vector3 dir, Vector3 baseVel, float speed, float thick, float duration)
        {
            // Nothing spawns when BloodFX.Wet reports true at the origin; its radius is twenty
            // times the thickness, clamped to 0.1–0.8.
            if (BloodFX.Wet(origin, Mathf.Clamp(thick * 20f, 0.1f, 0.8f))) { return; }
            if (inst == null || !Cfg.BloodEnabled.Value || !inst.Ready()) { return; }
            // Out of view: hand the flow to the offscreen path instead of building a chain.
            // Streams far from the camera are skipped entirely.
            if (!ViewCull.Visible(origin, 3f))
            {
                if (BloodFX.Instance != null) { BloodFX.Instance.OffscreenStream(origin, dir.normalized * speed + baseVel, thick, duration); }
                return;
            }
            var cam = Cinematics.ActiveCamera;
            // Streams more than 60 units from the active camera are dropped; with no active camera
            // this check is skipped.
            if (cam != null && (cam.transform.position - origin).sqrMagnitude > 60f * 60f) { return; }
            if (inst.streams.Count >= MaxStreams)
            {
                // Streams are appended, so index 0 is the oldest and is evicted first.
                inst.Finish(inst.streams[0]);
                inst.streams.RemoveAt(0);
            }
            if (dir.sqrMagnitude < 0.0001f) { dir = Vector3.up; }
            var s = new Stream();
            s.origin = origin;
            s.dir = dir.normalized;
            s.baseVel = baseVel;
            s.speed = speed;
            // BloodAmount 1 keeps thickness; 4 gives 2, clamped to 1.4; 0.1 is floored to 0.2, and
            // its root of 0.447 is clamped to 0.6.
            float amt = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.2f, Cfg.BloodAmount.Value)), 0.6f, 1.4f);
            s.thick = thick * amt;
            s.t0 = Time.time;
            s.emitEnd = Time.time + Mathf.Max(0.04f, duration);
            // Spreads about 18 nodes over the emit time, for example 0.02 s apart for a 0.36 s
            // stream.
            s.interval = Mathf.Max(0.01f, duration / 18f);
            s.nextEmit = Time.time;
            s.breakAge = Random.Range(0.22f, 0.42f);
            s.seed = Random.value * 50f;
            s.color = BloodLight.Tint(BloodPalette.Random01(), BloodLight.Air(origin));
            inst.streams.Add(s);
        }

        // One jet per spot within 0.16 s: tight echoes at the same point share one slot.
        static readonly Dictionary<int, float> jetTimes = new Dictionary<int, float>();
        public static bool JetReady(object owner, Vector3 point)
        {
            // Spatial hash on a quarter-metre grid.
            int key = Mathf.RoundToInt(point.x * 4f) * 73856093 ^ Mathf.RoundToInt(point.y * 4f) * 19349663 ^ Mathf.RoundToInt(point.z * 4f) * 83492791;
            float now = Time.time;
            if (jetTimes.TryGetValue(key, out float t0) && now - t0 < 0.16f) { return false; }
            // Wiping the whole table once it holds more than 256 keys bounds its size but also
            // forgets recent jets.
            if (jetTimes.Count > 256) { jetTimes.Clear(); }
            jetTimes[key] = now;
            return true;
        }

        public static void ClearAll()
        {
            if (inst == null) { return; }
            for (int i = 0; i < inst.streams.Count; i++) { inst.Finish(inst.streams[i]); }
            inst.streams.Clear();
        }

        void Finish(Stream s)
        {
            for (int i = 0; i < s.lr.Length; i++) { Give(s.lr[i]); s.lr[i] = null; }
            s.done = true;
        }

        int raysThisFrame;

        void LateUpdate()
        {
            if (streams.Count == 0) { return; }
            float dt = Time.deltaTime;
            if (dt <= 0f) { return; }
            float now = Time.time;
            raysThisFrame = 0;
            Vector3 g = Physics.gravity;
            BloodFX fx = BloodFX.Instance;
            // Walking backwards lets RemoveAt drop a finished stream without skipping the next
            // one.
            for (int si = streams.Count - 1; si >= 0; si--)
            {
                var s = streams[si];
                // After a long frame several nodes are emitted at once, each stamped with its
                // scheduled time, not now.
                while (now >= s.nextEmit && now <= s.emitEnd && s.count < MaxNodes)
                {
                    float u = (s.nextEmit - s.t0) / Mathf.Max(0.01f, s.emitEnd - s.t0);
                    // env runs from 0.75 at the ends to 1.2 mid-stream, so the flow surges and
                    // then tapers.
                    float env = 0.75f + 0.45f * Mathf.Sin(u * Mathf.PI);
                    float jx = Mathf.PerlinNoise(s.seed, u * 3f) - 0.5f;
                    float jy = Mathf.PerlinNoise(u * 3f, s.seed) - 0.5f;
                    Vector3 right = Vector3.Cross(s.dir, Vector3.up);
                    // A vertical direction makes the cross product zero, so world right is used
                    // instead.
                    if (right.sqrMagnitude < 0.001f) { right = Vector3.right; }
                    right.Normalize();
                    Vector3 up = Vector3.Cross(right, s.dir);
                    // Perlin jitter tilts each node by up to 0.11 along both perpendiculars before
                    // normalising.
                    Vector3 d = (s.dir + right * jx * 0.22f + up * jy * 0.22f).normalized;
                    int i = s.count++;
                    s.p[i] = s.origin;
                    s.v[i] = s.baseVel + d * s.speed * env;
                    s.born[i] = s.nextEmit;
                    s.alive[i] = true;
                    s.nextEmit += s.interval;
                }
                int alive = 0;
                for (int i = 0; i < s.count; i++)
                {
                    if (!s.alive[i]) { continue; }
                    Vector3 nv = s.v[i] + g * dt;
                    // Drag removes roughly 8 percent of the velocity per second.
                    nv *= 1f - 0.08f * dt;
                    Vector3 np = s.p[i] + nv * dt;
                    float age = now - s.born[i];
                    bool hit = false;
                    // Each node is tested every other frame, by index parity, with at most 220
                    // rays per frame across all streams. The ray is twice the step plus 0.02 long
                    // to cover the skipped frame.
                    if (raysThisFrame < 220 && ((i + Time.frameCount) & 1) == 0 && fx != null)
                    {
                        raysThisFrame++;
                        Vector3 seg = np - s.p[i];
                        float r = seg.magnitude * 2f + 0.02f;
                        if (r > 0.0001f && BloodFX.SurfaceRay(s.p[i], seg.normalized, r, out RaycastHit rh))
                        {
                            hit = true;
                            float th = Mathf.Clamp(s.thick * Random.Range(3.5f, 6.5f), 0.05f, 0.22f);
                            fx.StreamLand(rh.point, rh.normal, nv, th);
                        }
                    }
                    if (hit) { s.alive[i] = false; continue; }
                    // Breaking is staggered by 4 ms per index, so node 10 leaves 0.04 s after node
                    // 0 would.
                    if (age > s.breakAge + i * 0.004f)
                    {
                        s.alive[i] = false;
                        // Only about 70 percent of the nodes that break off become drops.
                        if (fx != null && Random.value < 0.7f) { fx.StreamDrop(np, nv, Mathf.Clamp(s.thick * Random.Range(1.2f, 2.2f), 0.012f, 0.06f)); }
                        continue;
                    }
                    s.p[i] = np;
                    s.v[i] = nv;
                    alive++;
                }
                // A stream ends once no node is alive and it can emit no more, either because its
                // time is over or because it is at the node cap.
                if (alive == 0 && (now > s.emitEnd || s.count >= MaxNodes))
                {
                    Finish(s);
                    streams.RemoveAt(si);
                    continue;
                }
                Draw(s, now);
            }
        }

        void Draw(Stream s, float now)
        {
            int n = 0;
            // Only runs of two or more consecutive live nodes make a line, and only the first two
            // runs are drawn.
            for (int i = 0; i < s.count; )
            {
                if (!s.alive[i]) { i++; continue; }
                int j = i;
                while (i < s.count && s.alive[i]) { i++; }
                int len = i - j;
                if (len >= 2 && n < s.lr.Length)
                {
                    if (s.lr[n] == null) { s.lr[n] = Take(); }
                    LineRenderer l = s.lr[n];
                    for (int k = 0; k < len; k++) { buf[k] = s.p[j + k]; }
                    l.positionCount = len;
                    l.SetPositions(buf);
                    // Width tapers with the age of the run's first node: thickness 0.02 gives 0.04
                    // when new and 0.024 at breakAge.
                    float f = Mathf.Clamp01((now - s.born[j]) / Mathf.Max(0.05f, s.breakAge));
                    l.widthMultiplier = s.thick * 2f * Mathf.Lerp(1f, 0.6f, f);
                    Color c = s.color;
                    Color head = c;
                    // The head is drawn at 0.85 alpha while the tail keeps the stream colour's
                    // alpha.
                    head.a = 0.85f;
                    l.startColor = head;
                    l.endColor = c;
                    n++;
                }
            }
            // Renderers left over from runs that vanished this frame go back to the pool.
            for (int k = n; k < s.lr.Length; k++)
            {
                if (s.lr[k] != null) { Give(s.lr[k]); s.lr[k] = null; }
            }
        }
    }
}
