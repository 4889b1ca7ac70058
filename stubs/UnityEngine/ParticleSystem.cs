// Stand-in for the game engine (UnityEngine): ParticleSystem (emitting, aging, moving and colliding live particles).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        private MainModule m_Main = new MainModule();
        private EmissionModule m_Emission = new EmissionModule();
        private ShapeModule m_Shape = new ShapeModule();
        /// <summary>
        /// Velocity-over-lifetime, force-over-lifetime and the other modules with no getter below
        /// cannot be reached in this stub, so they keep their defaults (disabled or empty), unlike
        /// Unity, whose ParticleSystem exposes a property for each module.
        /// </summary>
        private VelocityOverLifetimeModule m_Vel = new VelocityOverLifetimeModule();
        private LimitVelocityOverLifetimeModule m_Limit = new LimitVelocityOverLifetimeModule();
        private InheritVelocityModule m_Inherit = new InheritVelocityModule();
        private ForceOverLifetimeModule m_Force = new ForceOverLifetimeModule();
        private ColorOverLifetimeModule m_Color = new ColorOverLifetimeModule();
        private SizeOverLifetimeModule m_Size = new SizeOverLifetimeModule();
        private RotationOverLifetimeModule m_Rot = new RotationOverLifetimeModule();
        private NoiseModule m_Noise = new NoiseModule();
        private CollisionModule m_Collision = new CollisionModule();
        private TrailModule m_Trails = new TrailModule();
        private TextureSheetAnimationModule m_Sheet = new TextureSheetAnimationModule();
        private SubEmittersModule m_Sub = new SubEmittersModule();
        private LightsModule m_Lights = new LightsModule();

        private List<Particle> m_Particles = new List<Particle>();
        internal Dictionary<GameObject, List<ParticleCollisionEvent>> m_Events = new Dictionary<GameObject, List<ParticleCollisionEvent>>();
        private bool m_Playing, m_Emitting, m_Paused;
        private float m_Time, m_EmitAccum;
        private Vector3 m_LastPos;
        private bool m_HasLastPos;
        /// <summary>
        /// The seed is fixed, so every system created here draws the same random sequence, unlike
        /// Unity, where a new system picks its random seed automatically by default and runs
        /// differ.
        /// </summary>
        private System.Random m_Rng = new System.Random(12345);
        private bool m_Registered;

        /// <summary>Particles this system has emitted (stand-in counter for the host).</summary>
        public long emittedCount { get; private set; }

        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_Limit;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;
        public RotationOverLifetimeModule rotationOverLifetime => m_Rot;
        public NoiseModule noise => m_Noise;
        public CollisionModule collision => m_Collision;

        public int particleCount => m_Particles.Count;
        public bool isEmitting => m_Playing && m_Emitting && !m_Paused;

        // ---------------- life cycle ----------------

        internal override void OnAddedInternal()
        {
            m_Registered = false;
            Register(this);
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (m_Main.playOnAwake) { m_Playing = true; m_Emitting = true; }
        }

        /// <summary>An Instantiate copy gets its own modules and no particles.</summary>
        internal override void ResetEngineStateInternal()
        {
            m_Main = (MainModule)m_Main.Copy(); m_Emission = m_Emission.Copy(); m_Shape = (ShapeModule)m_Shape.Copy();
            m_Vel = (VelocityOverLifetimeModule)m_Vel.Copy(); m_Limit = (LimitVelocityOverLifetimeModule)m_Limit.Copy();
            m_Inherit = (InheritVelocityModule)m_Inherit.Copy(); m_Force = (ForceOverLifetimeModule)m_Force.Copy();
            m_Color = (ColorOverLifetimeModule)m_Color.Copy(); m_Size = (SizeOverLifetimeModule)m_Size.Copy();
            m_Rot = (RotationOverLifetimeModule)m_Rot.Copy(); m_Noise = (NoiseModule)m_Noise.Copy();
            m_Collision = (CollisionModule)m_Collision.Copy(); m_Trails = (TrailModule)m_Trails.Copy();
            m_Sheet = (TextureSheetAnimationModule)m_Sheet.Copy(); m_Sub = (SubEmittersModule)m_Sub.Copy(); m_Lights = (LightsModule)m_Lights.Copy();
            m_Particles = new List<Particle>();
            m_Events = new Dictionary<GameObject, List<ParticleCollisionEvent>>();
            m_Rng = new System.Random(m_Rng.Next());
            m_Time = 0f; m_EmitAccum = 0f; m_HasLastPos = false;
            m_Playing = m_Main.playOnAwake; m_Emitting = m_Playing; m_Paused = false;
            emittedCount = 0;
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                if (!ps.m_Playing) { ps.m_Time = 0f; ps.m_EmitAccum = 0f; ps.m_HasLastPos = false; }
                ps.m_Playing = true; ps.m_Emitting = true; ps.m_Paused = false;
                Register(ps);
            }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.m_Emitting = false;
                ps.m_Paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.m_Particles.Clear(); ps.m_Playing = false; }
                else if (ps.m_Particles.Count == 0) ps.m_Playing = false;
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (ParticleSystem ps in Family(withChildren)) ps.m_Particles.Clear(); }

        // ---------------- particles ----------------

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            if (particles == null) return 0;
            int n = Math.Min(Math.Min(size, particles.Length), m_Particles.Count - offset);
            for (int i = 0; i < n; i++) particles[i] = m_Particles[offset + i];
            return Math.Max(0, n);
        }
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        /// <summary>Replaces the live particles with the given ones (those with no life left are dropped).</summary>
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            if (particles == null) return;
            if (offset == 0) m_Particles.Clear();
            else if (m_Particles.Count > offset) m_Particles.RemoveRange(offset, m_Particles.Count - offset);
            int n = Math.Min(size, particles.Length);
            for (int i = 0; i < n && m_Particles.Count < m_Main.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) m_Particles.Add(particles[i]);
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) EmitOne(default, false);
        }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) EmitOne(emitParams, true);
        }

        private float Rand() => (float)m_Rng.NextDouble();

        private Vector3 RandInsideSphere()
        {
            Vector3 v;
            do { v = new Vector3(Rand() * 2f - 1f, Rand() * 2f - 1f, Rand() * 2f - 1f); } while (v.sqrMagnitude > 1f);
            return v;
        }

        /// <summary>Start offset (in the system's local frame) and direction given by the shape module.</summary>
        private void ShapeSample(out Vector3 offset, out Vector3 dir)
        {
            if (!m_Shape.enabled) { offset = Vector3.zero; dir = Vector3.forward; return; }
            Vector3 s = m_Shape.scale;
            switch (m_Shape.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                {
                    Vector3 u = RandInsideSphere();
                    if (m_Shape.shapeType == ParticleSystemShapeType.Hemisphere) u.z = Mathf.Abs(u.z);
                    dir = u.sqrMagnitude > 1e-8f ? u.normalized : Vector3.forward;
                    offset = Vector3.Scale(u, s) * m_Shape.radius;
                    break;
                }
                case ParticleSystemShapeType.Box:
                    offset = Vector3.Scale(new Vector3(Rand() - 0.5f, Rand() - 0.5f, Rand() - 0.5f), s);
                    dir = Vector3.forward;
                    break;
                case ParticleSystemShapeType.Circle:
                {
                    float a = Rand() * m_Shape.arc * Mathf.Deg2Rad, r = Mathf.Sqrt(Rand()) * m_Shape.radius;
                    dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    offset = Vector3.Scale(dir * r, s);
                    break;
                }
                default:
                {
                    // Cone along +Z: a point on the base disc, direction opened by the cone angle.
                    float a = Rand() * Mathf.PI * 2f, r = Mathf.Sqrt(Rand());
                    Vector3 disc = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * r;
                    offset = Vector3.Scale(disc * m_Shape.radius, s);
                    float spread = Mathf.Tan(Mathf.Clamp(m_Shape.angle, 0f, 89f) * Mathf.Deg2Rad);
                    dir = (Vector3.forward + disc * spread).normalized;
                    break;
                }
            }
            Quaternion rot = Quaternion.Euler(m_Shape.rotation);
            offset = rot * offset + m_Shape.position;
            dir = rot * dir;
        }

        private bool World => m_Main.simulationSpace == ParticleSystemSimulationSpace.World;

        private void EmitOne(EmitParams ep, bool withParams)
        {
            if (m_Particles.Count >= Mathf.Max(0, m_Main.maxParticles)) return;
            Transform t = transform;
            float lerp = Rand();
            var p = new Particle();
            p.m_Lerp = lerp;

            bool hasPos = withParams && ep.m_HasPosition;
            Vector3 offset = Vector3.zero, dir = Vector3.forward;
            if (!hasPos || ep.m_ApplyShape || !(withParams && ep.m_HasVelocity)) ShapeSample(out offset, out dir);
            Vector3 pos;
            if (hasPos) pos = ep.m_Position + (ep.m_ApplyShape ? (World ? t.TransformVector(offset) : offset) : Vector3.zero);
            else pos = World ? t.TransformPoint(offset) : offset;
            p.position = pos;

            if (withParams && ep.m_HasVelocity) p.velocity = ep.m_Velocity;
            else
            {
                float speed = m_Main.startSpeed.Evaluate(Rand(), Rand());
                p.velocity = (World ? t.TransformDirection(dir) : dir) * speed;
            }
            if (withParams && ep.m_HasSize) p.startSize = ep.m_StartSize;
            else p.startSize = m_Main.startSize.Evaluate(Rand(), Rand());
            float life = withParams && ep.m_HasLifetime ? ep.m_StartLifetime : m_Main.startLifetime.Evaluate(Rand(), Rand());
            p.startLifetime = life;
            p.remainingLifetime = life;
            if (withParams && ep.m_HasRotation) p.rotation3D = ep.m_Rotation3D;
            else if (m_Main.startRotation3D)
                p.rotation3D = new Vector3(m_Main.startRotationX.Evaluate(Rand(), Rand()), m_Main.startRotationY.Evaluate(Rand(), Rand()), m_Main.startRotationZ.Evaluate(Rand(), Rand())) * Mathf.Rad2Deg;
            else p.rotation3D = new Vector3(0f, 0f, m_Main.startRotation.Evaluate(Rand(), Rand()) * Mathf.Rad2Deg);
            if (withParams && ep.m_HasAngular) p.angularVelocity3D = ep.m_AngularVelocity3D;
            p.randomSeed = withParams && ep.m_HasSeed ? ep.m_RandomSeed : (uint)m_Rng.Next();
            if (life <= 0f) return;
            m_Particles.Add(p);
            emittedCount++;
            Register(this);
        }

        // ---------------- the step ----------------

        private static readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        private static void Register(ParticleSystem ps)
        {
            if (ps.m_Registered) return;
            ps.m_Registered = true;
            systems.Add(ps);
        }

        /// <summary>Runs once per frame from the frame loop: every system of an active object emits, ages, moves and
        /// collides its particles, then collision messages go out.</summary>
        internal static void StepAllInternal(float dt)
        {
            Physics.SyncTransforms();
            int w = 0;
            for (int i = 0; i < systems.Count; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps.m_Destroyed || ps.m_GameObject == null) { ps.m_Registered = false; continue; }
                systems[w++] = ps;
            }
            systems.RemoveRange(w, systems.Count - w);
            for (int i = 0; i < systems.Count; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps.m_Destroyed || !ps.gameObject.activeInHierarchy) continue;
                float sdt = dt * Mathf.Max(0f, ps.m_Main.simulationSpeed);
                if (ps.m_Main.useUnscaledTime) sdt = Time.unscaledDeltaTime * ps.m_Main.simulationSpeed;
                if (ps.m_Paused) continue;
                ps.StepOne(sdt);
                ps.SendEvents();
            }
        }

        private readonly List<GameObject> m_Struck = new List<GameObject>();

        private void StepOne(float dt)
        {
            if (m_Events.Count > 64) m_Events.Clear();
            foreach (var kv in m_Events) kv.Value.Clear();
            m_Struck.Clear();
            if (dt <= 0f) return;
            Transform t = transform;

            // Emission by rate, distance and bursts while playing.
            if (m_Playing && m_Emitting)
            {
                float dur = Mathf.Max(0.0001f, m_Main.duration);
                float prevTime = m_Time;
                m_Time += dt;
                if (m_Emission.enabled)
                {
                    float frac = Mathf.Clamp01(prevTime / dur);
                    float rate = Mathf.Max(0f, m_Emission.rateOverTime.Evaluate(frac, Rand()));
                    m_EmitAccum += rate * dt;
                    Vector3 wp = t.position;
                    if (m_HasLastPos) m_EmitAccum += Mathf.Max(0f, m_Emission.rateOverDistance.Evaluate(frac, Rand())) * (wp - m_LastPos).magnitude;
                    m_LastPos = wp; m_HasLastPos = true;
                    for (int b = 0; b < m_Emission.bursts.Count; b++)
                    {
                        Burst bu = m_Emission.bursts[b];
                        // Each burst fires at most once per duration cycle here, because this
                        // stub's Burst has no cycle count or repeat interval, unlike Unity's
                        // bursts, which can repeat.
                        if (bu.time >= prevTime && bu.time < m_Time && Rand() <= bu.probability)
                            Emit(Mathf.RoundToInt(bu.count.Evaluate(Rand(), Rand())));
                    }
                    int n = (int)m_EmitAccum;
                    if (n > 0) { m_EmitAccum -= n; Emit(n); }
                }
                if (m_Time >= dur)
                {
                    if (m_Main.loop) m_Time -= dur;
                    else m_Emitting = false;
                }
            }

            Vector3 g = Physics.gravity;
            if (!World) g = t.InverseTransformDirection(g);
            // Only world collision in 3D is simulated here, so a collision module of type Planes
            // collides with nothing, unlike Unity, where it bounces particles off the given plane
            // transforms.
            bool collide = m_Collision.enabled && m_Collision.type == ParticleSystemCollisionType.World && m_Collision.mode == ParticleSystemCollisionMode.Collision3D;
            float now = Time.time;
            int wIdx = 0;
            for (int i = 0; i < m_Particles.Count; i++)
            {
                Particle p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) continue;
                float age = p.AgeFraction;
                float lerp = p.m_Lerp;
                Vector3 v = p.velocity;
                v += g * (m_Main.gravityModifier.Evaluate(age, lerp) * dt);
                if (m_Force.enabled) v += new Vector3(m_Force.x.Evaluate(age, lerp), m_Force.y.Evaluate(age, lerp), m_Force.z.Evaluate(age, lerp)) * dt;
                if (m_Limit.enabled)
                {
                    float lim = Mathf.Max(0f, m_Limit.limit.Evaluate(age, lerp));
                    float sp = v.magnitude;
                    if (sp > lim && sp > 1e-6f)
                    {
                        float ns = lim + (sp - lim) * Mathf.Pow(1f - Mathf.Clamp01(m_Limit.dampen), dt * 30f);
                        v *= ns / sp;
                    }
                    float drag = m_Limit.drag.Evaluate(age, lerp);
                    if (drag > 0f) v *= 1f / (1f + drag * dt);
                }
                Vector3 move = v * dt;
                if (m_Vel.enabled)
                    move += new Vector3(m_Vel.x.Evaluate(age, lerp), m_Vel.y.Evaluate(age, lerp), m_Vel.z.Evaluate(age, lerp)) * (dt * m_Vel.speedModifier.Evaluate(age, lerp));
                if (m_Noise.enabled)
                {
                    float str = m_Noise.strength.Evaluate(age, lerp), fr = m_Noise.frequency, sc = m_Noise.scrollSpeed.Evaluate(age, lerp) * now;
                    Vector3 q = p.position * fr;
                    float ph = (p.randomSeed % 1000u) * 0.37f;
                    // Three shifted PerlinNoise samples stand in for the noise field here, while
                    // Unity's noise module uses its own noise, so particle paths differ from
                    // Unity's even with the same settings.
                    Vector3 nz = new Vector3(Mathf.PerlinNoise(q.y + sc + ph, q.z) - 0.5f, Mathf.PerlinNoise(q.z + sc, q.x + ph) - 0.5f, Mathf.PerlinNoise(q.x + ph, q.y + sc) - 0.5f) * 2f;
                    move += nz * (str * dt);
                }
                if (m_Rot.enabled)
                {
                    Vector3 r = p.rotation3D;
                    r.z += m_Rot.z.Evaluate(age, lerp) * dt * Mathf.Rad2Deg;
                    if (m_Rot.separateAxes) { r.x += m_Rot.x.Evaluate(age, lerp) * dt * Mathf.Rad2Deg; r.y += m_Rot.y.Evaluate(age, lerp) * dt * Mathf.Rad2Deg; }
                    p.rotation3D = r;
                }
                else if (p.angularVelocity3D != Vector3.zero) p.rotation3D += p.angularVelocity3D * dt;

                Vector3 from = p.position;
                Vector3 to = from + move;
                bool dead = false;
                if (collide && move.sqrMagnitude > 1e-12f)
                {
                    Vector3 wf = World ? from : t.TransformPoint(from);
                    Vector3 wt = World ? to : t.TransformPoint(to);
                    float radius = p.GetCurrentSize(this) * 0.5f * Mathf.Max(0f, m_Collision.radiusScale);
                    Vector3 seg = wt - wf;
                    float len = seg.magnitude;
                    bool hitSomething = Physics.CastNearest(wf, seg, radius, len, m_Collision.collidesWith.value, QueryTriggerInteraction.Ignore, out RaycastHit hit,
                        m_Collision.enableDynamicColliders ? null : staticOnly);
                    if (hitSomething)
                    {
                        Vector3 n = hit.normal;
                        Vector3 wv = World ? v : t.TransformDirection(v);
                        Vector3 centre = wf + seg / len * hit.distance;
                        GameObject other = hit.collider.gameObject;
                        if (!m_Events.TryGetValue(other, out List<ParticleCollisionEvent> list)) m_Events[other] = list = new List<ParticleCollisionEvent>();
                        if (list.Count == 0) m_Struck.Add(other);
                        list.Add(new ParticleCollisionEvent { m_Intersection = hit.point, m_Normal = n, m_Velocity = wv, m_Collider = hit.collider });
                        // Bounce and dampen along the surface; lifetime loss; kill speeds.
                        Vector3 vn = n * Vector3.Dot(wv, n), vt = wv - vn;
                        Vector3 nv = vt * (1f - Mathf.Clamp01(m_Collision.dampen.Evaluate(age, lerp))) - vn * m_Collision.bounce.Evaluate(age, lerp);
                        p.remainingLifetime -= p.startLifetime * m_Collision.lifetimeLoss.Evaluate(age, lerp);
                        float sp = nv.magnitude;
                        if (p.remainingLifetime <= 0f || sp < m_Collision.minKillSpeed || wv.magnitude > m_Collision.maxKillSpeed) dead = true;
                        Vector3 rest = centre + n * 0.001f;
                        to = World ? rest : t.InverseTransformPoint(rest);
                        v = World ? nv : t.InverseTransformDirection(nv);
                    }
                }
                if (dead) continue;
                p.position = to;
                p.velocity = v;
                m_Particles[wIdx++] = p;
            }
            if (wIdx < m_Particles.Count) m_Particles.RemoveRange(wIdx, m_Particles.Count - wIdx);
            if (!m_Emitting && m_Particles.Count == 0) m_Playing = false;
        }

        private static readonly Func<Physics.Entry, bool> staticOnly = e => e.body == null;

        private void SendEvents()
        {
            if (m_Struck.Count == 0 || !m_Collision.sendCollisionMessages) return;
            GameObject self = gameObject;
            for (int i = 0; i < m_Struck.Count; i++)
            {
                GameObject other = m_Struck[i];
                if (other == null || self == null) continue;
                // Only the system's own object is told of each hit here, while Unity also sends
                // OnParticleCollision to the hit collider's object and passes it the system's
                // object.
                EngineLoop.Send(self, "OnParticleCollision", other);
            }
        }

        internal override void OnDestroyedInternal() { m_Particles.Clear(); }
    }
}
