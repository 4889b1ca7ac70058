// Stand-in for the game engine (UnityEngine): particle system modules, curves, particles and emit parameters, the particle renderer and collision events.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Local = 1, Shape = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1 }
    public enum ParticleSystemSortMode { OldestInFront = 2 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }

    public partial class ParticleSystem
    {
        /// <summary>A number given as a constant, a random pick between two constants, a curve over the particle's
        /// life, or a random blend of two curves.</summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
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
            public Color colorMax;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public float probability;
        }

        /// <summary>One live particle.</summary>
        public struct Particle
        {
            private Vector3 m_Position, m_Velocity, m_Rotation3D, m_AngularVelocity3D, m_StartSize3D;
            private float m_StartLifetime, m_RemainingLifetime;
            private uint m_RandomSeed;
            internal float m_Lerp;       // per-particle random blend for two-constant/two-curve modules

            public Vector3 position { get => m_Position; set => m_Position = value; }
            public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
            public float startLifetime { get => m_StartLifetime; set => m_StartLifetime = value; }
            public float remainingLifetime { get => m_RemainingLifetime; set => m_RemainingLifetime = value; }
            public float startSize { get => m_StartSize3D.x; set { m_StartSize3D = new Vector3(value, value, value); } }
            public uint randomSeed { get => m_RandomSeed; set => m_RandomSeed = value; }
            public Vector3 rotation3D { get => m_Rotation3D; set => m_Rotation3D = value; }
            public Vector3 angularVelocity3D { get => m_AngularVelocity3D; set => m_AngularVelocity3D = value; }

            internal float AgeFraction => m_StartLifetime > 0f ? Mathf.Clamp01(1f - m_RemainingLifetime / m_StartLifetime) : 1f;

            /// <summary>Start size times the size-over-lifetime curve at the particle's age.</summary>
            public float GetCurrentSize(ParticleSystem system)
            {
                float s = startSize;
                if (system != null && system.sizeOverLifetime.enabled) s *= system.sizeOverLifetime.size.Evaluate(AgeFraction, m_Lerp);
                return s;
            }
        }

        /// <summary>Overrides for Emit: each value set here replaces the system's own start value.</summary>
        public struct EmitParams
        {
            internal Vector3 m_Position, m_Velocity, m_Rotation3D, m_AngularVelocity3D;
            internal float m_StartSize, m_StartLifetime;
            internal uint m_RandomSeed;
            internal bool m_HasPosition, m_HasVelocity, m_HasRotation, m_HasAngular, m_HasSize, m_HasLifetime, m_HasSeed;
            internal bool m_ApplyShape;

            public Vector3 position { get => m_Position; set { m_Position = value; m_HasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_HasVelocity = true; } }
            public float startSize { get => m_StartSize; set { m_StartSize = value; m_HasSize = true; } }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_HasLifetime = true; } }
            /// <summary>
            /// Stored but never read when emitting in this stub, and particles here carry no
            /// colour, unlike Unity, where a set start colour overrides the system's start colour
            /// for each emitted particle.
            /// </summary>
            public Color32 startColor { get; set; }
            public float rotation { get => m_Rotation3D.z; set { m_Rotation3D = new Vector3(0f, 0f, value); m_HasRotation = true; } }
            public Vector3 rotation3D { get => m_Rotation3D; set { m_Rotation3D = value; m_HasRotation = true; } }
            /// <summary>When false (the default), a given position is used as is; when true the shape's offset is added to it.</summary>
            public bool applyShapeToPosition { get => m_ApplyShape; set => m_ApplyShape = value; }
        }

        // ---------------- modules (reference handles that keep what is set) ----------------

        public class Module { internal Module Copy() => (Module)MemberwiseClone(); }

        public sealed class MainModule : Module
        {
            public float duration = 5f;
            public bool loop = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public bool startRotation3D;
            public MinMaxCurve startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public float simulationSpeed = 1f;
            public bool useUnscaledTime;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public float startLifetimeMultiplier { get => startLifetime.Multiplier; set => startLifetime.Multiplier = value; }
        }

        public sealed class EmissionModule : Module
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            internal List<Burst> bursts = new List<Burst>();
            public float rateOverTimeMultiplier { get => rateOverTime.Multiplier; set => rateOverTime.Multiplier = value; }
            public float rateOverDistanceMultiplier { get => rateOverDistance.Multiplier; set => rateOverDistance.Multiplier = value; }
            internal new EmissionModule Copy() { var c = (EmissionModule)MemberwiseClone(); c.bursts = new List<Burst>(bursts); return c; }
        }

        public sealed class ShapeModule : Module
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, arc = 360f;
            public Vector3 position, rotation, scale = Vector3.one;
        }

        public sealed class VelocityOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, speedModifier = 1f;
        }

        public sealed class LimitVelocityOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve limit = 1f, drag = 0f;
            public float dampen;
        }

        /// <summary>
        /// Empty in this stub, so inherited velocity is never applied, unlike Unity's module, which
        /// has its own enabled flag and mode and passes the emitter's velocity on to its particles.
        /// </summary>
        public sealed class InheritVelocityModule : Module
        {
        }

        public sealed class ForceOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
        }

        public sealed class ColorOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        public sealed class SizeOverLifetimeModule : Module
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        public sealed class RotationOverLifetimeModule : Module
        {
            public bool enabled;
            public bool separateAxes;
            /// <summary>Spin rates in radians per second.</summary>
            public MinMaxCurve x = 0f, y = 0f, z = 0.7853982f;
        }

        public sealed class NoiseModule : Module
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public MinMaxCurve scrollSpeed = 0f;
            public bool damping = true;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }

        public sealed class CollisionModule : Module
        {
            public bool enabled;
            public ParticleSystemCollisionType type = ParticleSystemCollisionType.Planes;
            public ParticleSystemCollisionMode mode = ParticleSystemCollisionMode.Collision3D;
            public ParticleSystemCollisionQuality quality = ParticleSystemCollisionQuality.High;
            public MinMaxCurve dampen = 0f, bounce = 1f, lifetimeLoss = 0f;
            public float minKillSpeed, maxKillSpeed = 10000f, radiusScale = 1f, voxelSize = 0.5f;
            public LayerMask collidesWith = -1;
            public bool enableDynamicColliders = true, sendCollisionMessages;
        }

        /// <summary>
        /// Empty in this stub, as are the three module types below it, so no trails, texture sheet
        /// frames, sub-emitters or lights ever come from a system here, unlike Unity, whose modules
        /// each have settings and an enabled flag.
        /// </summary>
        public sealed class TrailModule : Module
        {
        }

        public sealed class TextureSheetAnimationModule : Module
        {
        }

        public sealed class SubEmittersModule : Module
        {
        }

        public sealed class LightsModule : Module
        {
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode;
        public float velocityScale, lengthScale = 2f;
        public float minParticleSize, maxParticleSize = 0.5f;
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
    }
}
