// Stand-in for the game engine (UnityEngine): joints (settings kept; springs pull; linear limits hold; breakForce breaks).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public struct JointDrive
    {
        public float positionSpring, positionDamper;
    }
    public struct SoftJointLimit { public float limit; }

    public class Joint : Component
    {
        private Rigidbody m_Connected;
        internal bool m_Registered, m_Broken;
        internal Rigidbody m_ConfiguredFor;
        internal bool m_Configured;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public float breakForce = Mathf.Infinity;
        public bool enableCollision;
        public Rigidbody connectedBody { get => m_Connected; set { m_Connected = value; m_Configured = false; } }

        internal override void OnAddedInternal() { m_Registered = false; m_Configured = false; Physics.RegisterJoint(this); }

        /// <summary>Allowed distance between the two anchors, or negative when the joint does not hold them.</summary>
        internal virtual float LinearLimit() => -1f;
    }

    public class SpringJoint : Joint
    {
        public float spring = 10f;
        public float damper = 0.2f;
        public float minDistance;
        public float maxDistance;
        public float tolerance = 0.025f;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free, yMotion = ConfigurableJointMotion.Free, zMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free, angularYMotion = ConfigurableJointMotion.Free, angularZMotion = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit, lowAngularXLimit, highAngularXLimit, angularYLimit, angularZLimit;
        public JointDrive xDrive, yDrive, zDrive, angularXDrive, angularYZDrive, slerpDrive;

        internal override float LinearLimit()
        {
            // A limit holds only when no axis is Free, and then as one distance between the
            // anchors, which is zero when all three are Locked; Unity constrains each Locked or
            // Limited axis on its own, so Free axes leave the others limited.
            if (xMotion == ConfigurableJointMotion.Free || yMotion == ConfigurableJointMotion.Free || zMotion == ConfigurableJointMotion.Free) return -1f;
            if (xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked) return 0f;
            return Mathf.Max(0f, linearLimit.limit);
        }
    }

    public static partial class Physics
    {
        private static readonly List<Joint> joints = new List<Joint>();

        internal static void RegisterJoint(Joint j)
        {
            if (j.m_Registered) return;
            j.m_Registered = true;
            joints.Add(j);
        }

        /// <summary>Springs pull their anchors into [minDistance, maxDistance]; other joints holding a linear limit keep
        /// their anchors within it. A joint whose force passes breakForce gets OnJointBreak and is destroyed.</summary>
        private static void StepJoints(float dt)
        {
            int w = 0;
            for (int i = 0; i < joints.Count; i++)
            {
                Joint j = joints[i];
                if (j.m_Destroyed || j.m_GameObject == null) { j.m_Registered = false; continue; }
                joints[w++] = j;
            }
            joints.RemoveRange(w, joints.Count - w);

            for (int i = 0; i < joints.Count; i++)
            {
                Joint j = joints[i];
                if (j.m_Broken || !j.gameObject.activeInHierarchy) continue;
                Rigidbody a = j.GetComponent<Rigidbody>();
                // A joint on an object without a Rigidbody is skipped here; Unity adds a Rigidbody
                // when a joint is added, so a joint there always has one.
                if (a == null) continue;
                Rigidbody b = j.connectedBody;
                if (b != null && !b.gameObject.activeInHierarchy) continue;
                Vector3 wa = a.transform.TransformPoint(j.anchor);
                if (!j.m_Configured || !ReferenceEquals(j.m_ConfiguredFor, b))
                {
                    if (j.autoConfigureConnectedAnchor)
                        j.connectedAnchor = b != null ? b.transform.InverseTransformPoint(wa) : wa;
                    j.m_Configured = true;
                    j.m_ConfiguredFor = b;
                }
                Vector3 wb = b != null ? b.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                Vector3 d = wb - wa;
                float dist = d.magnitude;
                Vector3 dir = dist > 1e-6f ? d / dist : Vector3.zero;
                float stretch = 0f, k = 0f, c = 0f;
                if (j is SpringJoint sj)
                {
                    if (dist > sj.maxDistance + sj.tolerance) stretch = dist - sj.maxDistance;
                    else if (dist < sj.minDistance - sj.tolerance) stretch = dist - sj.minDistance;
                    k = sj.spring; c = sj.damper;
                }
                else
                {
                    float lim = j.LinearLimit();
                    if (lim < 0f || dist <= lim) continue;
                    stretch = dist - lim;
                }
                if (stretch == 0f || dir == Vector3.zero) continue;

                bool aMoves = !a.isKinematic, bMoves = b != null && !b.isKinematic;
                float invA = aMoves ? 1f / a.mass : 0f, invB = bMoves ? 1f / b.mass : 0f;
                if (invA + invB <= 0f) continue;
                float mEff = 1f / (invA + invB);
                Vector3 va = a.GetPointVelocity(wa), vb = b != null ? b.GetPointVelocity(wb) : Vector3.zero;
                float sep = Vector3.Dot(vb - va, dir);   // rate at which the anchors move apart
                float bound = mEff * (sep + stretch / dt);  // impulse that would just close the stretch this step
                float impulse;
                if (j is SpringJoint)
                {
                    // Spring force plus damping, limited so one step never overshoots the rest range.
                    impulse = (k * stretch + c * sep) * dt;
                    impulse = stretch > 0f ? Mathf.Clamp(impulse, 0f, Mathf.Max(0f, bound)) : Mathf.Clamp(impulse, Mathf.Min(0f, bound), 0f);
                }
                else
                {
                    // A held limit: remove the separating velocity and close half the gap this step.
                    impulse = mEff * Mathf.Max(0f, sep + stretch * 0.5f / dt);
                }
                Vector3 J = dir * impulse;
                if (aMoves) a.ApplyImpulseNow(J, wa);
                if (bMoves) b.ApplyImpulseNow(-J, wb);
                float force = Mathf.Abs(impulse) / dt;
                if (force > j.breakForce)
                {
                    j.m_Broken = true;
                    EngineLoop.Send(a.gameObject, "OnJointBreak", force);
                    Object.Destroy(j);
                }
            }
        }
    }
}
