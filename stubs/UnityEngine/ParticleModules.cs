// Stand-in for the game engine (UnityEngine): particle system modules, curves, particles and emit parameters, the particle renderer and collision events.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }

    public partial class ParticleSystem
    {
        /// <summary>A number given as a constant, a random pick between two constants, a curve over the particle's
        /// life, or a random blend of two curves.</summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        return Mathf.Lerp(curveMin != null ? curveMin.Evaluate(time) : 0f, curveMax != null ? curveMax.Evaluate(time) : 0f, lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
            /// <summary>What the module's "...Multiplier" property reads and writes.</summary>
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant) constantMax = value;
                    else if (mode == ParticleSystemCurveMode.TwoConstants) { float k = constantMax != 0f ? value / constantMax : 0f; constantMin *= k; constantMax = value; }
                    else curveMultiplier = value;
                }
            }
        }

        /// <summary>A colour given as a constant, a gradient over life, or a random pick between two.</summary>
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor:
                        return gradientMax != null ? gradientMax.Evaluate(mode == ParticleSystemGradientMode.RandomColor ? lerpFactor : time) : Color.white;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor);
                    default: return colorMax;
                }
            }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;
            public short minCount { get => (short)count.constantMin; set { count.constantMin = value; if (count.mode == ParticleSystemCurveMode.Constant) count.mode = ParticleSystemCurveMode.TwoConstants; } }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
        }

        /// <summary>One live particle.</summary>
        public struct Particle
        {
            private Vector3 m_Position, m_Velocity, m_Rotation3D, m_AngularVelocity3D, m_StartSize3D, m_Axis;
            private Color32 m_StartColor;
            private float m_StartLifetime, m_RemainingLifetime;
            private uint m_RandomSeed;
            internal float m_Lerp;       // per-particle random blend for two-constant/two-curve modules
            internal bool m_Size3D;

            public Vector3 position { get => m_Position; set => m_Position = value; }
            public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
            public Vector3 totalVelocity => m_Velocity;
            public float startLifetime { get => m_StartLifetime; set => m_StartLifetime = value; }
            public float remainingLifetime { get => m_RemainingLifetime; set => m_RemainingLifetime = value; }
            public float startSize { get => m_StartSize3D.x; set { m_StartSize3D = new Vector3(value, value, value); m_Size3D = false; } }
            public Vector3 startSize3D { get => m_StartSize3D; set { m_StartSize3D = value; m_Size3D = true; } }
            public Color32 startColor { get => m_StartColor; set => m_StartColor = value; }
            public uint randomSeed { get => m_RandomSeed; set => m_RandomSeed = value; }
            /// <summary>Rotation about the view axis in degrees (the z of rotation3D).</summary>
            public float rotation { get => m_Rotation3D.z; set => m_Rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 rotation3D { get => m_Rotation3D; set => m_Rotation3D = value; }
            public float angularVelocity { get => m_AngularVelocity3D.z; set => m_AngularVelocity3D = new Vector3(0f, 0f, value); }
            public Vector3 angularVelocity3D { get => m_AngularVelocity3D; set => m_AngularVelocity3D = value; }
            public Vector3 axisOfRotation { get => m_Axis; set => m_Axis = value; }

            internal float AgeFraction => m_StartLifetime > 0f ? Mathf.Clamp01(1f - m_RemainingLifetime / m_StartLifetime) : 1f;

            /// <summary>Start size times the size-over-lifetime curve at the particle's age.</summary>
            public float GetCurrentSize(ParticleSystem system)
            {
                float s = startSize;
                if (system != null && system.sizeOverLifetime.enabled) s *= system.sizeOverLifetime.size.Evaluate(AgeFraction, m_Lerp);
                return s;
            }
            public Vector3 GetCurrentSize3D(ParticleSystem system) { float k = startSize > 0f ? GetCurrentSize(system) / startSize : 0f; return m_StartSize3D * k; }
            /// <summary>Start colour times the colour-over-lifetime gradient at the particle's age.</summary>
            public Color32 GetCurrentColor(ParticleSystem system)
            {
                Color c = m_StartColor;
                if (system != null && system.colorOverLifetime.enabled) c *= system.colorOverLifetime.color.Evaluate(AgeFraction, m_Lerp);
                return c;
            }
        }

        /// <summary>Overrides for Emit: each value set here replaces the system's own start value.</summary>
        public struct EmitParams
        {
            internal Vector3 m_Position, m_Velocity, m_Rotation3D, m_AngularVelocity3D, m_StartSize3D, m_Axis;
            internal float m_StartSize, m_StartLifetime;
            internal Color32 m_StartColor;
            internal uint m_RandomSeed;
            internal bool m_HasPosition, m_HasVelocity, m_HasRotation, m_HasAngular, m_HasSize, m_HasSize3D, m_HasLifetime, m_HasColor, m_HasSeed, m_HasAxis;
            internal bool m_ApplyShape;

            public Vector3 position { get => m_Position; set { m_Position = value; m_HasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_HasVelocity = true; } }
            public float startSize { get => m_StartSize; set { m_StartSize = value; m_HasSize = true; m_HasSize3D = false; } }
            public Vector3 startSize3D { get => m_StartSize3D; set { m_StartSize3D = value; m_HasSize3D = true; m_HasSize = false; } }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_HasLifetime = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; m_HasColor = true; } }
            public uint randomSeed { get => m_RandomSeed; set { m_RandomSeed = value; m_HasSeed = true; } }
            public float rotation { get => m_Rotation3D.z; set { m_Rotation3D = new Vector3(0f, 0f, value); m_HasRotation = true; } }
            public Vector3 rotation3D { get => m_Rotation3D; set { m_Rotation3D = value; m_HasRotation = true; } }
            public float angularVelocity { get => m_AngularVelocity3D.z; set { m_AngularVelocity3D = new Vector3(0f, 0f, value); m_HasAngular = true; } }
            public Vector3 angularVelocity3D { get => m_AngularVelocity3D; set { m_AngularVelocity3D = value; m_HasAngular = true; } }
            public Vector3 axisOfRotation { get => m_Axis; set { m_Axis = value; m_HasAxis = true; } }
            /// <summary>When false (the default), a given position is used as is; when true the shape's offset is added to it.</summary>
            public bool applyShapeToPosition { get => m_ApplyShape; set => m_ApplyShape = value; }
            public void ResetPosition() { m_HasPosition = false; }
            public void ResetVelocity() { m_HasVelocity = false; }
            public void ResetStartSize() { m_HasSize = m_HasSize3D = false; }
            public void ResetStartLifetime() { m_HasLifetime = false; }
            public void ResetStartColor() { m_HasColor = false; }
            public void ResetRandomSeed() { m_HasSeed = false; }
        }

        // ---------------- modules (reference handles that keep what is set) ----------------

        public class Module { internal Module Copy() => (Module)MemberwiseClone(); }

        public sealed class MainModule : Module
        {
            public float duration = 5f;
            public bool loop = true;
            public bool prewarm;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public bool startSize3D;
            public MinMaxCurve startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public bool startRotation3D;
            public MinMaxCurve startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f;
            public float flipRotation;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public Transform customSimulationSpace;
            public float simulationSpeed = 1f;
            public bool useUnscaledTime;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode cullingMode;

            public float startDelayMultiplier { get => startDelay.Multiplier; set => startDelay.Multiplier = value; }
            public float startLifetimeMultiplier { get => startLifetime.Multiplier; set => startLifetime.Multiplier = value; }
            public float startSpeedMultiplier { get => startSpeed.Multiplier; set => startSpeed.Multiplier = value; }
            public float startSizeMultiplier { get => startSize.Multiplier; set => startSize.Multiplier = value; }
            public float startRotationMultiplier { get => startRotation.Multiplier; set => startRotation.Multiplier = value; }
            public float gravityModifierMultiplier { get => gravityModifier.Multiplier; set => gravityModifier.Multiplier = value; }
        }

        public sealed class EmissionModule : Module
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            internal List<Burst> bursts = new List<Burst>();
            public float rateOverTimeMultiplier { get => rateOverTime.Multiplier; set => rateOverTime.Multiplier = value; }
            public float rateOverDistanceMultiplier { get => rateOverDistance.Multiplier; set => rateOverDistance.Multiplier = value; }
            public int burstCount { get => bursts.Count; set { while (bursts.Count > value) bursts.RemoveAt(bursts.Count - 1); while (bursts.Count < value) bursts.Add(new Burst(0f, 30)); } }
            public void SetBursts(Burst[] b) { bursts = new List<Burst>(b ?? new Burst[0]); }
            public void SetBursts(Burst[] b, int size) { bursts = new List<Burst>(); for (int i = 0; i < size && i < b.Length; i++) bursts.Add(b[i]); }
            public int GetBursts(Burst[] b) { int n = Math.Min(b.Length, bursts.Count); for (int i = 0; i < n; i++) b[i] = bursts[i]; return n; }
            public void SetBurst(int index, Burst burst) { burstCount = Math.Max(burstCount, index + 1); bursts[index] = burst; }
            public Burst GetBurst(int index) => bursts[index];
            internal new EmissionModule Copy() { var c = (EmissionModule)MemberwiseClone(); c.bursts = new List<Burst>(bursts); return c; }
        }

        public sealed class ShapeModule : Module
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f, length = 5f, randomDirectionAmount, sphericalDirectionAmount, randomPositionAmount;
            public Vector3 position, rotation, scale = Vector3.one;
            public Vector3 boxThickness;
            public bool alignToDirection;
        }

        public sealed class VelocityOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, speedModifier = 1f, radial = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public float xMultiplier { get => x.Multiplier; set => x.Multiplier = value; }
            public float yMultiplier { get => y.Multiplier; set => y.Multiplier = value; }
            public float zMultiplier { get => z.Multiplier; set => z.Multiplier = value; }
            public float speedModifierMultiplier { get => speedModifier.Multiplier; set => speedModifier.Multiplier = value; }
        }

        public sealed class LimitVelocityOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve limit = 1f, limitX = 1f, limitY = 1f, limitZ = 1f, drag = 0f;
            public float dampen;
            public bool separateAxes, multiplyDragByParticleSize, multiplyDragByParticleVelocity;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public float limitMultiplier { get => limit.Multiplier; set => limit.Multiplier = value; }
            public float dragMultiplier { get => drag.Multiplier; set => drag.Multiplier = value; }
        }

        public sealed class InheritVelocityModule : Module
        {
            public bool enabled;
            public MinMaxCurve curve = 0f;
            public float curveMultiplier { get => curve.Multiplier; set => curve.Multiplier = value; }
        }

        public sealed class ForceOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public bool randomized;
            public float xMultiplier { get => x.Multiplier; set => x.Multiplier = value; }
            public float yMultiplier { get => y.Multiplier; set => y.Multiplier = value; }
            public float zMultiplier { get => z.Multiplier; set => z.Multiplier = value; }
        }

        public sealed class ColorOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        public sealed class SizeOverLifetimeModule : Module
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve size = 1f, x = 1f, y = 1f, z = 1f;
            public float sizeMultiplier { get => size.Multiplier; set => size.Multiplier = value; }
        }

        public sealed class RotationOverLifetimeModule : Module
        {
            public bool enabled;
            public bool separateAxes;
            /// <summary>Spin rates in radians per second.</summary>
            public MinMaxCurve x = 0f, y = 0f, z = 0.7853982f;
            public float xMultiplier { get => x.Multiplier; set => x.Multiplier = value; }
            public float yMultiplier { get => y.Multiplier; set => y.Multiplier = value; }
            public float zMultiplier { get => z.Multiplier; set => z.Multiplier = value; }
        }

        public sealed class NoiseModule : Module
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve strength = 1f, strengthX = 1f, strengthY = 1f, strengthZ = 1f;
            public float frequency = 0.5f;
            public MinMaxCurve scrollSpeed = 0f;
            public bool damping = true;
            public int octaveCount = 1;
            public float octaveMultiplier = 0.5f, octaveScale = 2f;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
            public MinMaxCurve positionAmount = 1f, rotationAmount = 0f, sizeAmount = 0f;
            public float strengthMultiplier { get => strength.Multiplier; set => strength.Multiplier = value; }
            public float scrollSpeedMultiplier { get => scrollSpeed.Multiplier; set => scrollSpeed.Multiplier = value; }
        }

        public sealed class CollisionModule : Module
        {
            public bool enabled;
            public ParticleSystemCollisionType type = ParticleSystemCollisionType.Planes;
            public ParticleSystemCollisionMode mode = ParticleSystemCollisionMode.Collision3D;
            public ParticleSystemCollisionQuality quality = ParticleSystemCollisionQuality.High;
            public MinMaxCurve dampen = 0f, bounce = 1f, lifetimeLoss = 0f;
            public float minKillSpeed, maxKillSpeed = 10000f, radiusScale = 1f, voxelSize = 0.5f, colliderForce;
            public LayerMask collidesWith = -1;
            public bool enableDynamicColliders = true, sendCollisionMessages, multiplyColliderForceByCollisionAngle = true;
            public int maxCollisionShapes = 256;
            public float dampenMultiplier { get => dampen.Multiplier; set => dampen.Multiplier = value; }
            public float bounceMultiplier { get => bounce.Multiplier; set => bounce.Multiplier = value; }
            public float lifetimeLossMultiplier { get => lifetimeLoss.Multiplier; set => lifetimeLoss.Multiplier = value; }
        }

        public sealed class TrailModule : Module
        {
            public bool enabled;
            public ParticleSystemTrailMode mode;
            public float ratio = 1f, minVertexDistance = 0.2f;
            public MinMaxCurve lifetime = 1f, widthOverTrail = 1f;
            public MinMaxGradient colorOverLifetime = Color.white, colorOverTrail = Color.white;
            public bool worldSpace, dieWithParticles = true, inheritParticleColor = true, sizeAffectsWidth = true;
            public float lifetimeMultiplier { get => lifetime.Multiplier; set => lifetime.Multiplier = value; }
        }

        public sealed class TextureSheetAnimationModule : Module
        {
            public bool enabled;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public MinMaxCurve frameOverTime = 0f, startFrame = 0f;
        }

        public sealed class SubEmittersModule : Module
        {
            public bool enabled;
            public int subEmittersCount => 0;
        }

        public sealed class LightsModule : Module
        {
            public bool enabled;
            public float ratio;
            public int maxLights = 20;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode;
        public float velocityScale, lengthScale = 2f, cameraVelocityScale, normalDirection = 1f, sortingFudge;
        public float minParticleSize, maxParticleSize = 0.5f;
        public Vector3 pivot;
        public Mesh mesh;
        public Material trailMaterial;
        public bool enableGPUInstancing;
    }

    /// <summary>One particle's hit of a collider, as GetCollisionEvents reports it.</summary>
    public struct ParticleCollisionEvent
    {
        internal Vector3 m_Intersection, m_Normal, m_Velocity;
        internal Component m_Collider;
        public Vector3 intersection => m_Intersection;
        public Vector3 normal => m_Normal;
        public Vector3 velocity => m_Velocity;
        public Component colliderComponent => m_Collider;
    }

    public static class ParticlePhysicsExtensions
    {
        /// <summary>This step's hits of the system's particles on the given object; returns how many.</summary>
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            if (ps == null || go == null) return 0;
            if (ps.m_Events.TryGetValue(go, out List<ParticleCollisionEvent> l)) collisionEvents.AddRange(l);
            return collisionEvents.Count;
        }
        public static int GetSafeCollisionEventSize(this ParticleSystem ps) => ps == null ? 0 : ps.m_EventCount;
    }
}
