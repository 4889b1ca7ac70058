// Stand-in for the game's own code: weapons, holding, projectiles and their hits.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Landfall.TABS;

/// <summary>The unit's weapons and its attack pause.</summary>
public class WeaponHandler : MonoBehaviour
{
    public Weapon rightWeapon;
    public Weapon leftWeapon;
    public float attackSpeedMultiplier = 1f;
    private float stopAttacksUntil;

    public bool CanAttack => Time.time >= stopAttacksUntil;

    public void StopAttacksFor(float seconds)
    {
        stopAttacksUntil = Mathf.Max(stopAttacksUntil, Time.time + seconds);
    }

    /// <summary>
    /// The hand argument is ignored in this stub, so the weapon always becomes rightWeapon and
    /// leftWeapon is never set here; the game's handler puts the weapon in the hand it is given.
    /// </summary>
    public void SetWeapon(Weapon weapon, HoldingHandler.HandType hand)
    {
        rightWeapon = weapon;
        if (weapon != null) weapon.Connect(GetComponent<DataHandler>());
    }

    public void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection)
    {
        if (rightWeapon != null) rightWeapon.Attack(targetPosition, targetRig, forcedDirection);
    }
}

/// <summary>A weapon: its reach and its own cooldown.</summary>
public class Weapon : MonoBehaviour
{
    public float maxRange = 1.6f;
    public float internalCooldown = 1f;
    public float internalCounter;
    public float attackSpeedM = 1f;
    public new Rigidbody rigidbody;
    public DataHandler connectedData;

    protected virtual void Awake() { if (rigidbody == null) rigidbody = GetComponent<Rigidbody>(); }

    protected virtual void Update() { internalCounter += Time.deltaTime * Mathf.Max(0.1f, attackSpeedM); }

    internal virtual void Connect(DataHandler owner)
    {
        connectedData = owner;
        if (rigidbody == null) rigidbody = GetComponent<Rigidbody>();
        CollisionWeapon cw = GetComponent<CollisionWeapon>();
        if (cw != null) cw.Connect(owner);
    }

    public virtual void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection, bool isPlayerAttack = false) { }

    protected bool Ready()
    {
        if (internalCounter < internalCooldown) return false;
        internalCounter = 0f;
        return true;
    }
}

/// <summary>A swung weapon: a swing throws it at the target; the blow lands through its CollisionWeapon.</summary>
public class MeleeWeapon : Weapon
{
    public bool isSwinging;
    public float swingSpeed = 10f;
    public float swingTime = 0.35f;
    private Vector3 specificSwingDirection;
    private float swingEnd, strikeAt;
    private Vector3 swingFrom;
    private Rigidbody swingTarget;
    private bool struck;

    public void SetSpecificSwingDirection(Vector3 direction) { specificSwingDirection = direction; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection, bool isPlayerAttack = false)
    {
        if (isSwinging || !Ready()) return;
        isSwinging = true;
        struck = false;
        swingTarget = targetRig;
        swingEnd = Time.time + swingTime;
        strikeAt = Time.time + swingTime * 0.4f;
        swingFrom = rigidbody != null ? rigidbody.position : transform.position;
        CollisionWeapon cw = GetComponent<CollisionWeapon>();
        if (cw != null) cw.NewSwing();
        Vector3 dir = SwingDirection(targetPosition, forcedDirection);
        if (rigidbody != null) rigidbody.AddForce(dir * swingSpeed, ForceMode.VelocityChange);
    }

    private Vector3 SwingDirection(Vector3 targetPosition, Vector3 forcedDirection)
    {
        if (specificSwingDirection.sqrMagnitude > 0.0001f) return specificSwingDirection.normalized;
        if (forcedDirection.sqrMagnitude > 0.0001f) return forcedDirection.normalized;
        Vector3 from = rigidbody != null ? rigidbody.position : transform.position;
        Vector3 d = targetPosition - from;
        return d.sqrMagnitude > 0.0001f ? d.normalized : transform.forward;
    }

    protected override void Update()
    {
        base.Update();
        if (!isSwinging) return;
        float now = Time.time;
        if (!struck && now >= strikeAt)
        {
            struck = true;
            // The blade reaches the struck body when it is within the weapon's reach of the wielder.
            if (swingTarget != null && connectedData != null && connectedData.mainRig != null && !connectedData.Dead)
            {
                Vector3 closest = swingTarget.position;
                float reach = Vector3.Distance(connectedData.mainRig.position, closest);
                CollisionWeapon cw = GetComponent<CollisionWeapon>();
                if (cw != null && reach <= maxRange + 0.9f)
                {
                    Vector3 dir = SwingDirection(closest, Vector3.zero);
                    Vector3 weaponVel = dir * swingSpeed;
                    if (rigidbody != null && rigidbody.velocity.sqrMagnitude > weaponVel.sqrMagnitude) weaponVel = rigidbody.velocity;
                    Rigidbody part = StruckPart(dir, out Vector3 point);
                    Collider col = part.GetComponent<Collider>();
                    Vector3 normal = (swingFrom - point).sqrMagnitude > 0.0001f ? (swingFrom - point).normalized : -dir;
                    cw.OnCollisionEnter(GameCollisions.Make(part, col, point, normal, part.velocity - weaponVel));
                }
            }
        }
        if (now >= swingEnd) { isSwinging = false; specificSwingDirection = Vector3.zero; }
    }

    // The part of the target's body the swing meets first along its path from where it began;
    // when the path meets none, the part passing nearest to it.
    private Rigidbody StruckPart(Vector3 dir, out Vector3 point)
    {
        DataHandler target = swingTarget.GetComponentInParent<DataHandler>();
        Rigidbody[] parts = target != null && target.allRigs != null ? target.allRigs.AllRigs : new[] { swingTarget };
        float length = maxRange + 1.5f;
        Ray path = new Ray(swingFrom, dir);
        Rigidbody best = null;
        float bestD = float.MaxValue;
        point = swingTarget.position;
        for (int i = 0; i < parts.Length; i++)
        {
            Collider c = BodyCollider(parts[i], target);
            if (c != null && c.Raycast(path, out RaycastHit h, length) && h.distance < bestD) { bestD = h.distance; best = parts[i]; point = h.point; }
        }
        if (best != null) return best;
        for (int i = 0; i < parts.Length; i++)
        {
            Collider c = BodyCollider(parts[i], target);
            if (c == null) continue;
            Vector3 onPath = swingFrom + dir * Mathf.Clamp(Vector3.Dot(parts[i].worldCenterOfMass - swingFrom, dir), 0f, length);
            Vector3 p = c.ClosestPoint(onPath);
            float d = (p - onPath).sqrMagnitude;
            if (d < bestD) { bestD = d; best = parts[i]; point = p; }
        }
        return best != null ? best : swingTarget;
    }

    // A part's collider while the part is still on the target's body (a cut-off limb is not).
    private static Collider BodyCollider(Rigidbody part, DataHandler target)
    {
        if (part == null || (target != null && part.GetComponentInParent<DataHandler>() != target)) return null;
        Collider c = part.GetComponent<Collider>();
        return c != null && c.enabled ? c : null;
    }
}

/// <summary>Deals a weapon's damage when it strikes another unit's body.</summary>
public class CollisionWeapon : MonoBehaviour
{
    public float damage = 35f;
    public float onImpactForce = 4f;
    private Unit ownUnit;
    private DataHandler connectedData;
    private Rigidbody rig;
    private readonly HashSet<int> hitThisSwing = new HashSet<int>();

    internal void Connect(DataHandler owner)
    {
        connectedData = owner;
        ownUnit = owner != null ? owner.unit : null;
        rig = GetComponent<Rigidbody>();
    }

    internal void NewSwing() { hitThisSwing.Clear(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision)
    {
        if (collision == null || collision.rigidbody == null) return;
        if (connectedData == null || connectedData.Dead) return;
        MeleeWeapon melee = GetComponent<MeleeWeapon>();
        if (melee != null && !melee.isSwinging) return;
        DataHandler target = collision.rigidbody.GetComponentInParent<DataHandler>();
        if (target == null || target == connectedData || target.Dead || target.healthHandler == null) return;
        if (ownUnit != null && target.unit != null && target.unit.Team == ownUnit.Team) return;
        if (!hitThisSwing.Add(target.GetInstanceID())) return;

        Vector3 rv = -collision.relativeVelocity;
        float speed = rv.magnitude;
        Vector3 dir = speed > 0.01f ? rv / speed : (collision.rigidbody.position - transform.position).normalized;
        float dealt = damage * Mathf.Clamp(speed / 8f, 0.6f, 1.5f);
        collision.rigidbody.AddForce(dir * onImpactForce, ForceMode.VelocityChange);
        target.healthHandler.TakeDamage(dealt, dir, ownUnit, DamageType.Default);
    }
}

/// <summary>Something a hand can hold.</summary>
public class Holdable : MonoBehaviour
{
    public bool held;
    public Rigidbody rig;

    private void Awake() { if (rig == null) rig = GetComponent<Rigidbody>(); }
}

/// <summary>The unit's hands and what they hold.</summary>
public class HoldingHandler : MonoBehaviour
{
    public enum HandActivity { None = 0, HoldingRightObject = 1, NotHolding = 2, GrabedOther = 3, NotGrabed = 4 }
    public enum HandType { rightHand }

    public Holdable rightObject;
    public Holdable leftObject;
    public HandActivity rightHandActivity = HandActivity.None;
    public HandActivity leftHandActivity = HandActivity.None;
    public Rigidbody rightHand;
    public Rigidbody leftHand;
    private Joint rightHandJoint;
    private Joint leftHandJoint;

    /// <summary>Takes an object into the right hand (every caller asks for it), the left hand joining when two-handed.</summary>
    public void GrabObject(Holdable holdable, bool twoHanded, bool right)
    {
        if (holdable == null || rightHand == null) return;
        if (holdable.rig == null) holdable.rig = holdable.GetComponent<Rigidbody>();
        if (rightObject != null) LetGoOfWeapon(rightObject.gameObject);
        holdable.transform.position = rightHand.position + rightHand.transform.up * -0.1f;
        holdable.transform.rotation = rightHand.transform.rotation;
        rightHandJoint = Attach(holdable, rightHand);
        holdable.held = true;
        rightObject = holdable; rightHandActivity = HandActivity.HoldingRightObject;
        if (twoHanded && leftHand != null)
        {
            leftHandJoint = Attach(holdable, leftHand);
            leftHandActivity = HandActivity.HoldingRightObject;
        }
        IgnoreOwnBody(holdable);
    }

    private static Joint Attach(Holdable holdable, Rigidbody hand)
    {
        ConfigurableJoint j = holdable.gameObject.AddComponent<ConfigurableJoint>();
        j.connectedBody = hand;
        j.xMotion = ConfigurableJointMotion.Locked;
        j.yMotion = ConfigurableJointMotion.Locked;
        j.zMotion = ConfigurableJointMotion.Locked;
        j.angularXMotion = ConfigurableJointMotion.Locked;
        j.angularYMotion = ConfigurableJointMotion.Locked;
        j.angularZMotion = ConfigurableJointMotion.Locked;
        return j;
    }

    private void IgnoreOwnBody(Holdable holdable)
    {
        Collider[] mine = GetComponentsInChildren<Collider>();
        Collider[] its = holdable.GetComponentsInChildren<Collider>();
        for (int i = 0; i < mine.Length; i++)
            for (int k = 0; k < its.Length; k++)
                Physics.IgnoreCollision(mine[i], its[k], true);
    }

    /// <summary>Drops the held object on this GameObject; true when something was let go.</summary>
    public bool LetGoOfWeapon(GameObject weapon)
    {
        if (weapon == null || rightObject == null || rightObject.gameObject != weapon) return false;
        Release(rightObject, ref rightHandJoint);
        if (leftHandActivity == HandActivity.HoldingRightObject) { if (leftHandJoint != null) Destroy(leftHandJoint); leftHandJoint = null; leftHandActivity = HandActivity.None; }
        rightObject = null; rightHandActivity = HandActivity.None;
        return true;
    }

    public void LetGoOfAll()
    {
        if (rightObject != null) LetGoOfWeapon(rightObject.gameObject);
        if (leftHandJoint != null) { Destroy(leftHandJoint); leftHandJoint = null; }
        rightHandActivity = leftHandActivity = HandActivity.None;
    }

    private static void Release(Holdable h, ref Joint joint)
    {
        if (joint != null) Destroy(joint);
        joint = null;
        h.held = false;
    }
}

/// <summary>Where a projectile struck.</summary>
public class HitData
{
    public Vector3 point;
    public Vector3 normal;
    public Rigidbody rigidbody;
    public Collider collider;
    public Transform transform;
}

/// <summary>Flies a projectile along its velocity (with gravity) and reports the first thing it meets.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public float gravity = 1f;
    public float lifetime = 8f;
    private float age;
    private static readonly RaycastHit[] hits = new RaycastHit[32];

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        age += dt;
        if (age > lifetime || transform.position.y < -50f) { Destroy(gameObject); return; }
        velocity += Physics.gravity * gravity * dt;
        Vector3 step = velocity * dt;
        float len = step.magnitude;
        Vector3 from = transform.position;
        if (len > 0.0001f)
        {
            TeamHolder th = GetComponent<TeamHolder>();
            Transform own = th != null && th.spawner != null ? th.spawner.transform.root : null;
            int n = Physics.RaycastNonAlloc(from, step / len, hits, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || c.transform.root == transform.root) continue;
                if (own != null && c.transform.root == own) continue;
                if (c.GetComponentInParent<Weapon>() != null && c.attachedRigidbody != null && c.GetComponentInParent<DataHandler>() == null) continue;
                DataHandler d = c.GetComponentInParent<DataHandler>();
                // Arrows pass through friends and the fallen.
                if (d != null && (d.Dead || (th != null && d.unit != null && d.unit.Team == th.team))) continue;
                if (best < 0 || hits[i].distance < hits[best].distance) best = i;
            }
            if (best >= 0)
            {
                RaycastHit h = hits[best];
                transform.position = h.point;
                ProjectileHit ph = GetComponent<ProjectileHit>();
                if (ph != null) ph.Land(h, velocity);
                else Destroy(gameObject);
                return;
            }
            transform.position = from + step;
            transform.rotation = Quaternion.LookRotation(step / len);
        }
    }
}

/// <summary>A thing a projectile's hit spawns (a blast, an effect).</summary>
[Serializable]
public class ObjectToSpawn
{
    public enum Rotation { Identity = 2 }

    public GameObject objectToSpawn;
    public int particleID = -1;
    public Rotation spawnRotation = Rotation.Identity;
}

/// <summary>Spawns an object when it starts.</summary>
public class SpawnObject : MonoBehaviour
{
    public GameObject objectToSpawn;
}

/// <summary>What a projectile does where it lands: damage, push, spawned objects, sound.</summary>
public class ProjectileHit : MonoBehaviour
{
    public float damage = 60f;
    public float force = 300f;
    public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];
    private string soundRef = "Projectile Hit";
    private bool done;

    internal void Land(RaycastHit h, Vector3 velocity)
    {
        if (done) return;
        done = true;
        HitData hit = new HitData
        {
            point = h.point,
            normal = h.normal,
            rigidbody = h.collider != null ? h.collider.attachedRigidbody : null,
            collider = h.collider,
            transform = h.collider != null ? h.collider.transform : null
        };
        DoGameplayEffects(hit, velocity);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoGameplayEffects(HitData hit, Vector3 velocity)
    {
        if (hit == null) return;
        Vector3 dir = velocity.sqrMagnitude > 0.0001f ? velocity.normalized : transform.forward;
        TeamHolder th = GetComponent<TeamHolder>();
        Unit shooter = th != null && th.spawner != null ? th.spawner.GetComponentInParent<Unit>() : null;
        if (hit.rigidbody != null)
        {
            hit.rigidbody.AddForce(dir * force * 0.01f, ForceMode.VelocityChange);
            DataHandler target = hit.rigidbody.GetComponentInParent<DataHandler>();
            if (target != null && !target.Dead && target.healthHandler != null
                && (th == null || target.unit == null || target.unit.Team != th.team))
            {
                target.healthHandler.TakeDamage(damage, dir, shooter, DamageType.Default);
            }
        }
        for (int i = 0; i < objectsToSpawn.Length; i++)
        {
            ObjectToSpawn o = objectsToSpawn[i];
            if (o == null) continue;
            if (o.particleID != -1) { ParticlePlayer pp = ServiceLocator.GetService<ParticlePlayer>(); if (pp != null) pp.PlayEffect(o.particleID, hit.point, hit.normal, null); }
            if (o.objectToSpawn == null) continue;
            GameObject spawned = Instantiate(o.objectToSpawn, hit.point, Quaternion.identity);
            spawned.name = o.objectToSpawn.name;
            TeamHolder sth = spawned.GetComponent<TeamHolder>();
            if (sth == null) sth = spawned.AddComponent<TeamHolder>();
            if (th != null) { sth.team = th.team; sth.spawner = th.spawner; }
            spawned.SetActive(true);
        }
        SoundPlayer sp = ServiceLocator.GetService<SoundPlayer>();
        if (sp != null && !string.IsNullOrEmpty(soundRef)) sp.PlaySoundEffect(soundRef, 1f, hit.point, SoundEffectVariations.MaterialType.Default, null, 1f);
    }
}

/// <summary>A shooting or throwing weapon: spawns its projectile from its shoot position at the target.</summary>
public class RangeWeapon : Weapon
{
    public enum SpawnPosition { AtShootPosition, AwayFromTarget }

    public GameObject ObjectToSpawn;
    public GameObject unitToSpawn;
    public SpawnPosition spawnPosition = SpawnPosition.AtShootPosition;
    public float spawnDelay;
    public float delayPerSpawn = 0.1f;
    public int numberOfObjects = 1;
    public float projectileSpeed = 35f;
    public float spread = 1.5f;
    public AnimationCurve shootHelpAngleCurve;
    [SerializeField] private Transform shootPosition;

    internal void SetShootPosition(Transform t) { shootPosition = t; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection, bool isPlayerAttack = false)
    {
        if (ObjectToSpawn == null || !Ready()) return;
        Vector3 from = shootPosition != null ? shootPosition.position : transform.position;
        for (int i = 0; i < Mathf.Max(1, numberOfObjects); i++)
        {
            Vector3 aim = targetRig != null ? targetRig.position : targetPosition;
            Vector3 dir = forcedDirection.sqrMagnitude > 0.0001f ? forcedDirection.normalized : Lob(aim - from);
            dir = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * dir;
            GameObject go = Instantiate(ObjectToSpawn, from + dir * 0.3f, Quaternion.LookRotation(dir));
            go.name = ObjectToSpawn.name;
            SetProjectileStats(go, dir, 1f);
            go.SetActive(true);
        }
    }

    // The launch direction that lands a projectile of this speed on the offset, arcing under gravity.
    private Vector3 Lob(Vector3 offset)
    {
        MoveTransform mt = ObjectToSpawn.GetComponent<MoveTransform>();
        float g = -Physics.gravity.y * (mt != null ? mt.gravity : 1f);
        Vector3 flat = new Vector3(offset.x, 0f, offset.z);
        float x = flat.magnitude, y = offset.y, v = projectileSpeed;
        if (x < 0.01f || g <= 0f) return offset.normalized;
        float disc = v * v * v * v - g * (g * x * x + 2f * y * v * v);
        float angle = disc >= 0f ? Mathf.Atan((v * v - Mathf.Sqrt(disc)) / (g * x)) : Mathf.PI / 4f;
        return (flat / x * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)).normalized;
    }

    /// <summary>Gives a spawned projectile its velocity, team and shooter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProjectileStats(GameObject spawnedObject, Vector3 spawnDir, float levelMultiplier)
    {
        if (spawnedObject == null) return;
        MoveTransform mt = spawnedObject.GetComponent<MoveTransform>();
        if (mt != null) mt.velocity = spawnDir.normalized * projectileSpeed;
        TeamHolder th = spawnedObject.GetComponent<TeamHolder>();
        if (th == null) th = spawnedObject.AddComponent<TeamHolder>();
        if (connectedData != null)
        {
            th.spawner = connectedData.gameObject;
            if (connectedData.unit != null) th.team = connectedData.unit.Team;
        }
        ProjectileHit ph = spawnedObject.GetComponent<ProjectileHit>();
        if (ph != null) ph.damage *= levelMultiplier;
    }
}
