// Stand-in for the game's own code: units, their data, health, input, movement, standing, colours and eyes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace Landfall.TABS
{
    public enum Team { Red = 0, Blue = 1 }

    /// <summary>A unit: its team, blueprint, ranges and attack timing.</summary>
    public class Unit : MonoBehaviour
    {
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public DataHandler data;
        public bool IsRider;
        public float m_AttackDistance = 1.6f;
        public float m_PreferedDistance = 1.2f;
        public float attackCounter;
        public float lowestAttackTimeOfWeapons = 1f;
        public float InRangeAttackCooldown = 3f;
        public float MaxInRangeAttackCooldown = 3f;
        public float thickness = 0.3f;
        public float turnSpeed = 360f;

        public WeaponHandler WeaponHandler => data != null ? data.weaponHandler : null;

        private void Update()
        {
            if (data == null || data.Dead) return;
            float speed = WeaponHandler != null ? WeaponHandler.attackSpeedMultiplier : 1f;
            attackCounter += Time.deltaTime * speed;
        }

        /// <summary>Fires the unit's weapons at a target when the attack timer is ready; resets the timer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection)
        {
            if (data == null || data.Dead || attackCounter < lowestAttackTimeOfWeapons) return;
            WeaponHandler wh = WeaponHandler;
            if (wh == null || !wh.CanAttack) return;
            attackCounter = 0f;
            wh.Attack(targetPosition, targetRig, forcedDirection);
            // The target sees the blow coming.
            Unit target = targetRig != null ? targetRig.GetComponentInParent<Unit>() : null;
            if (target != null && target != this) target.WasAttacked(wh.rightWeapon != null ? wh.rightWeapon.rigidbody : null, data.mainRig);
        }

        /// <summary>Told when an enemy attacks this unit: the enemy's weapon body and the enemy's torso.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WasAttacked(Rigidbody attackingWeapon, Rigidbody attackerRig) { }
    }

    /// <summary>Marks what a projectile or blast belongs to.</summary>
    public class TeamHolder : MonoBehaviour
    {
        public Team team;
        public GameObject spawner;
    }
}

namespace Landfall.TABS.AI.Components
{
    /// <summary>Tag data marking a dead unit for the game's AI.</summary>
    public struct IsDead : Unity.Entities.IComponentData { }

    /// <summary>What the AI knows about its current target.</summary>
    public struct TargetData : Unity.Entities.IComponentData
    {
        public float DistanceToTarget;
        public int TargetInAttackRange;
        public int TargetInPreferredRange;
    }
}

namespace Landfall.TABS.AI
{
    using Landfall.TABS.AI.Components;
    using Unity.Mathematics;

    /// <summary>The AI's handle on a unit: target, sight, look and movement speed.</summary>
    public class UnitAPI : MonoBehaviour
    {
        private DataHandler m_unitData;
        private GeneralInput m_input;
        private Unit m_unit;

        public bool IsPossessed;
        public bool IsRemotelyControlled;
        public bool IsRangedUnit;
        public bool Active => enabled && m_unitData != null && !m_unitData.Dead;

        /// <summary>Direction (world, flat) the AI wants to move in; scaled by SetMovementSpeed.</summary>
        public Vector3 MoveDirection;
        public bool TargetInAttackRange { get; private set; }
        public bool TargetInPreferredRange { get; private set; }

        private void Awake() { Bind(); }

        internal void Bind()
        {
            if (m_unitData == null) m_unitData = GetComponent<DataHandler>();
            if (m_input == null) m_input = GetComponent<GeneralInput>();
            if (m_unit == null) m_unit = GetComponent<Unit>();
        }

        /// <summary>Told the unit's ranges changed; the AI reads them from the unit, so nothing is kept here.</summary>
        public void UpdateECSValues() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(float3 targetPos, Rigidbody mainRig, DataHandler unitData, TargetData targetData, bool canSeeTarget)
        {
            if (m_unitData == null) return;
            m_unitData.targetData = unitData;
            m_unitData.targetMainRig = mainRig;
            m_unitData.distanceToTarget = targetData.DistanceToTarget;
            m_unitData.CanSeeTarget = canSeeTarget;
            TargetInAttackRange = targetData.TargetInAttackRange != 0;
            TargetInPreferredRange = targetData.TargetInPreferredRange != 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCanSeeTarget(bool canSee)
        {
            if (m_unitData != null) m_unitData.CanSeeTarget = canSee;
        }

        /// <summary>Turns the unit's facing towards a direction at its turn speed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 localDirection)
        {
            localDirection.y = 0f;
            if (m_input == null || m_unitData == null || localDirection.sqrMagnitude < 0.0001f) return;
            if (!m_input.AllowRotationChange || m_input.Direction == null) return;
            float rate = m_unit != null ? m_unit.turnSpeed : 360f;
            Quaternion target = Quaternion.LookRotation(localDirection.normalized, Vector3.up);
            m_input.SetRotation(Quaternion.RotateTowards(m_input.Direction.rotation, target, rate * Time.deltaTime));
        }

        /// <summary>Writes the movement input: the chosen move direction at this speed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float movementSpeed, bool forceSet)
        {
            if (m_input == null || m_unitData == null || m_input.hasControl) return;
            if (m_unitData.Dead || (!forceSet && m_unitData.DontMoveSeconds > 0f)) { m_input.inputDirection = Vector3.zero; return; }
            Transform fwd = m_unitData.characterForwardObject;
            Vector3 dir = MoveDirection;
            dir.y = 0f;
            Vector3 local = fwd != null ? fwd.InverseTransformDirection(dir) : dir;
            local.y = 0f;
            m_input.inputDirection = local * movementSpeed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecrementInRangeAttackCounter()
        {
            if (m_unit != null) m_unit.InRangeAttackCooldown = Mathf.Max(0f, m_unit.InRangeAttackCooldown - 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetInRangeAttackCounter()
        {
            if (m_unit != null) m_unit.InRangeAttackCooldown = m_unit.MaxInRangeAttackCooldown;
        }
    }
}

/// <summary>A unit's recipe: its name and cost.</summary>
public class UnitBlueprint
{
    public string name;
    public int cost = 100;
    public GameObject UnitBase;
    public object TargetingComponent;

    public string Name => name;

    public int GetUnitCost(bool includeEquipment) { return cost; }
}

public enum DamageType { Default, Fire, Water }

/// <summary>Anything that takes damage.</summary>
public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default);
}

/// <summary>Everything the game knows about a unit's body and state.</summary>
public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public GeneralInput input;
    public RigidbodyHolder allRigs;

    public Rigidbody mainRig;
    public Rigidbody hip;
    public Transform head, leftArm, rightArm, leftHand, rightHand, legLeft, legRight, footLeft, footRight;
    public Transform characterForwardObject;

    public DataHandler targetData;
    public Rigidbody targetMainRig;
    public float distanceToTarget;
    public bool CanSeeTarget;

    public bool Dead;
    public float health = 100f;
    public float maxHealth = 100f;
    public float ragdollControl = 1f;
    public bool isGrounded;
    public bool canFall = true;
    public float cantFallForSeconds;
    public float fallTime;
    public float sinceGrounded;
    public Vector3 lastPos;
    public Vector3 lookDirectionIntent;

    private float dontMoveFor;
    private bool started;

    internal float DontMoveSeconds => dontMoveFor;

    /// <summary>Links the unit's parts together; every unit passes through here once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (started) return;
        started = true;
        if (unit == null) unit = GetComponent<Unit>();
        if (healthHandler == null) healthHandler = GetComponent<HealthHandler>();
        if (weaponHandler == null) weaponHandler = GetComponent<WeaponHandler>();
        if (input == null) input = GetComponent<GeneralInput>();
        if (allRigs == null) allRigs = GetComponent<RigidbodyHolder>();
        if (unit != null) unit.data = this;
        health = Mathf.Min(health, maxHealth);
    }

    // How fast a living unit's muscle control comes back after a hit or a fall lowered it, per second.
    private const float controlRecovery = 0.4f;

    private void Update()
    {
        if (dontMoveFor > 0f) dontMoveFor -= Time.deltaTime;
        if (cantFallForSeconds > 0f) cantFallForSeconds -= Time.deltaTime;
        if (!Dead && ragdollControl < 1f) ragdollControl = Mathf.Min(1f, ragdollControl + controlRecovery * Time.deltaTime);
    }
}

/// <summary>A unit's health: damage and death.</summary>
public class HealthHandler : Damagable
{
    private DataHandler data;

    private void Awake() { if (data == null) data = GetComponent<DataHandler>(); }

    internal void Bind(DataHandler d) { data = d; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
    {
        if (data == null) data = GetComponent<DataHandler>();
        if (data == null || data.Dead || damage <= 0f) return;
        data.health -= damage;
        if (data.mainRig != null && direction.sqrMagnitude > 0.0001f)
            data.mainRig.AddForce(direction.normalized * Mathf.Min(damage * 0.02f, 4f), ForceMode.VelocityChange);
        if (data.health <= 0f) Die(damager);
    }

    /// <summary>Kills the unit: it goes limp, drops its weapons and its eyes go dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Die(Unit damager = null)
    {
        if (data == null) data = GetComponent<DataHandler>();
        if (data == null || data.Dead) return false;
        data.Dead = true;
        if (data.health > 0f) data.health = 0f;
        data.ragdollControl = 0f;
        if (data.input != null) data.input.inputDirection = Vector3.zero;
        HoldingHandler holding = GetComponent<HoldingHandler>();
        if (holding != null) holding.LetGoOfAll();
        foreach (GooglyEye eye in GetComponentsInChildren<GooglyEye>()) eye.SetState(GooglyEye.EyeState.Dead);
        // The AI's entity is marked dead, so no one targets the body.
        Unity.Entities.GameObjectEntity ge = GetComponent<Unity.Entities.GameObjectEntity>();
        if (ge != null && ge.EntityManager != null && ge.EntityManager.Exists(ge.Entity)
            && !ge.EntityManager.HasComponent<Landfall.TABS.AI.Components.IsDead>(ge.Entity))
            ge.EntityManager.AddComponentData(ge.Entity, new Landfall.TABS.AI.Components.IsDead());
        return true;
    }
}

/// <summary>The unit's control input: where it walks (local to its facing) and whether it sprints.</summary>
public class GeneralInput : MonoBehaviour
{
    public Vector3 inputDirection;
    public bool shift;
    public bool hasControl;
    public bool IsRemotelyControlled;
    public bool AllowRotationChange = true;
    public Transform Direction;

    public void SetRotation(Quaternion rotation)
    {
        if (Direction != null) Direction.rotation = rotation;
    }
}

public class MovementInstance
{
    public int ID;
}

public class MovementData
{
    public List<MovementInstance> moves = new List<MovementInstance>();
}

/// <summary>Walks the unit's body along its input each physics step.</summary>
public class MovementHandler : MonoBehaviour
{
    public MovementData movementData = new MovementData();
    public float movementSpeed = 3.2f;
    public float sprintMultiplier = 1.6f;

    private DataHandler data;

    private void Awake()
    {
        if (movementData.moves.Count == 0)
        {
            movementData.moves.Add(new MovementInstance { ID = 1 });   // run
            movementData.moves.Add(new MovementInstance { ID = 2 });   // sprint
            movementData.moves.Add(new MovementInstance { ID = 3 });   // walk
        }
    }

    /// <summary>Pushes the body towards the input velocity; called once per physics step.</summary>
    public void BatchedFixedUpdate()
    {
        if (data == null) data = GetComponent<DataHandler>();
        if (data == null || data.Dead || data.input == null || data.mainRig == null) return;
        if (data.DontMoveSeconds > 0f || data.ragdollControl < 0.2f) return;
        Transform fwd = data.characterForwardObject;
        Vector3 local = data.input.inputDirection;
        Vector3 world = fwd != null ? fwd.TransformDirection(local) : local;
        world.y = 0f;
        if (world.sqrMagnitude > 1f) world.Normalize();
        float speed = movementSpeed * (data.input.shift ? sprintMultiplier : 1f) * data.ragdollControl;
        Vector3 want = world * speed;
        float grip = data.isGrounded ? 8f : 0f;   // no walking in the air
        Rigidbody[] rigs = data.allRigs != null ? data.allRigs.AllRigs : new[] { data.mainRig };
        for (int i = 0; i < rigs.Length; i++)
        {
            Rigidbody r = rigs[i];
            if (r == null || r.isKinematic) continue;
            Vector3 v = r.velocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            r.AddForce((want - flat) * grip, ForceMode.Acceleration);
        }
        if (fwd != null) fwd.position = data.hip != null ? data.hip.position : data.mainRig.position;
    }
}

/// <summary>Keeps a living unit upright over its feet; stepped in a batch once per physics step.</summary>
public class StandingHandler : MonoBehaviour
{
    private DataHandler data;
    public float standHeight = 1.0f;
    public float uprightStrength = 60f;
    private static int mapMask = -2;

    private void Awake() { data = GetComponent<DataHandler>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedFixedUpdate()
    {
        if (data == null) data = GetComponent<DataHandler>();
        if (data == null || data.hip == null || data.mainRig == null) return;
        float dt = Time.fixedDeltaTime;
        if (mapMask == -2)
        {
            int map = LayerMask.NameToLayer("Map");
            mapMask = map >= 0 ? (1 << map) : Physics.DefaultRaycastLayers;
        }
        float scale = Mathf.Max(0.2f, transform.localScale.y);
        Vector3 hipPos = data.hip.position;
        bool grounded = Physics.Raycast(hipPos + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, (standHeight + 0.5f) * scale, mapMask, QueryTriggerInteraction.Ignore);
        data.isGrounded = grounded;
        data.sinceGrounded = grounded ? 0f : data.sinceGrounded + dt;
        if (data.fallTime > 0f) data.fallTime -= dt;
        if (data.Dead || data.fallTime > 0f) return;
        float control = Mathf.Clamp01(data.ragdollControl);
        if (control <= 0.01f) return;

        // Hold the hip at standing height and the torso and head above it.
        if (grounded)
        {
            float want = hit.point.y + standHeight * scale;
            float err = want - hipPos.y;
            float vy = data.hip.velocity.y;
            Vector3 lift = Vector3.up * (err * 120f - vy * 14f) * control;
            data.hip.AddForce(lift - Physics.gravity * control, ForceMode.Acceleration);
            data.mainRig.AddForce(lift * 0.8f - Physics.gravity * control, ForceMode.Acceleration);
            Rigidbody headRig = data.head != null ? data.head.GetComponent<Rigidbody>() : null;
            if (headRig != null) headRig.AddForce(Vector3.up * 20f * control - Physics.gravity * control * 0.8f, ForceMode.Acceleration);
        }

        // Turn the torso and hip upright and towards the unit's facing.
        Vector3 facing = data.characterForwardObject != null ? data.characterForwardObject.forward : data.mainRig.transform.forward;
        Upright(data.mainRig, facing, control);
        Upright(data.hip, facing, control);
    }

    private void Upright(Rigidbody r, Vector3 facing, float control)
    {
        if (r == null || r.isKinematic) return;
        Vector3 up = r.transform.up;
        Vector3 tilt = Vector3.Cross(up, Vector3.up);
        facing.y = 0f;
        Vector3 turn = Vector3.zero;
        if (facing.sqrMagnitude > 0.0001f)
        {
            Vector3 f = r.transform.forward; f.y = 0f;
            if (f.sqrMagnitude > 0.0001f) turn = Vector3.up * Vector3.SignedAngle(f, facing, Vector3.up) * Mathf.Deg2Rad;
        }
        r.AddTorque((tilt * uprightStrength + turn * uprightStrength * 0.5f - r.angularVelocity * 8f) * control, ForceMode.Acceleration);
    }
}

/// <summary>All of a unit's body rigidbodies.</summary>
public class RigidbodyHolder : MonoBehaviour
{
    public Rigidbody[] AllRigs = new Rigidbody[0];
}

/// <summary>A named tint the unit's colour handler blends in.</summary>
public class UnitColorInstance
{
    public string colorName;
    public Color color = Color.white;
    public bool acceptWhenDead;
    internal float amount;
}

/// <summary>Tints the unit's renderers with its base material and any active colours.</summary>
public class UnitColorHandler : MonoBehaviour
{
    public List<UnitColorInstance> colors = new List<UnitColorInstance>();
    public Material material;
    private Color baseColor = Color.white;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaterial(Material mat)
    {
        material = mat;
        if (mat != null) baseColor = mat.color;
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
        {
            if (r == null || r.GetComponentInParent<Weapon>() != null) continue;
            r.sharedMaterial = mat;
        }
        UpdateColors();
    }

    public void SetColor(UnitColorInstance color, float amount)
    {
        if (color == null) return;
        DataHandler d = GetComponentInParent<DataHandler>();
        if (d != null && d.Dead && !color.acceptWhenDead) return;
        color.amount = Mathf.Clamp01(amount);
        if (!colors.Contains(color)) colors.Add(color);
        UpdateColors();
    }

    public void UpdateColors()
    {
        if (material == null) return;
        Color c = baseColor;
        for (int i = 0; i < colors.Count; i++)
            if (colors[i] != null) c = Color.Lerp(c, colors[i].color, colors[i].amount);
        material.color = c;
    }
}

/// <summary>A googly eye on a unit's head.</summary>
public class GooglyEye : MonoBehaviour
{
    public enum EyeState { Open, Closed, Dead }

    public GameObject open;
    public GameObject closed;
    public Transform pupil;
    public Vector3 eyeTarget;
    public float size = 0.06f;
    public EyeState currentEyeState = EyeState.Open;

    public void SetState(EyeState state)
    {
        currentEyeState = state;
        if (open != null) open.SetActive(state == EyeState.Open);
        if (closed != null) closed.SetActive(state != EyeState.Open);
    }

    private void LateUpdate()
    {
        if (pupil == null || currentEyeState != EyeState.Open) return;
        // The pupil rolls a little towards what the eye looks at.
        Vector3 to = eyeTarget - transform.position;
        Vector3 local = to.sqrMagnitude > 0.0001f ? transform.InverseTransformDirection(to.normalized) : Vector3.forward;
        pupil.localPosition = new Vector3(local.x * 0.25f, local.y * 0.25f, 0.3f);
    }
}

/// <summary>Spawns and keeps a unit's googly eyes.</summary>
public class EyeSpawner : MonoBehaviour
{
    public List<GooglyEye> spawnedEyes = new List<GooglyEye>();
}

/// <summary>Marker parts some units carry (riders, mounts, skeletons).</summary>
public class RiderHolder : MonoBehaviour { }
public class Mount : MonoBehaviour { }
public class SkeletonDeathAction : MonoBehaviour { }
