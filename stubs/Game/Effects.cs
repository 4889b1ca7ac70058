// Stand-in for the game's own code: explosions, damage over time, chain lightning, timed removal, water.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using Landfall.TABS;

/// <summary>A blast: damages and pushes every body within its radius, by its team and root filters.</summary>
public class Explosion : MonoBehaviour
{
    public bool automatic = true;
    public float damage = 150f;
    public float radius = 3f;
    public float force = 600f;
    public float minMassCap = 10f;
    public LayerMask layerMask = -1;
    public List<Rigidbody> protectedRigs = new List<Rigidbody>();
    public UnityEvent hitEvent = new UnityEvent();
    public bool ignoreTeamMates;
    public bool onlyTeamMates;
    public bool ignoreRoot;
    public bool onlyRoot;
    private TeamHolder teamHolder;
    private bool exploded;

    private static readonly Collider[] buffer = new Collider[256];

    private void Start()
    {
        if (automatic && !exploded) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        exploded = true;
        if (teamHolder == null) teamHolder = GetComponentInParent<TeamHolder>();
        Vector3 center = transform.position;
        Unit attacker = teamHolder != null && teamHolder.spawner != null ? teamHolder.spawner.GetComponentInParent<Unit>() : null;
        int n = Physics.OverlapSphereNonAlloc(center, radius, buffer, layerMask.value, QueryTriggerInteraction.Ignore);
        var pushed = new HashSet<Rigidbody>();
        var units = new Dictionary<DataHandler, float>();
        bool any = false;
        Transform myRoot = transform.root;
        for (int i = 0; i < n; i++)
        {
            Collider c = buffer[i];
            Rigidbody rb = c != null ? c.attachedRigidbody : null;
            if (rb == null || rb.isKinematic || protectedRigs.Contains(rb) || !pushed.Add(rb)) continue;
            bool sameRoot = rb.transform.root == myRoot;
            if ((ignoreRoot && sameRoot) || (onlyRoot && !sameRoot)) continue;
            DataHandler d = rb.GetComponentInParent<DataHandler>();
            if (teamHolder != null && d != null && d.unit != null)
            {
                bool mate = d.unit.Team == teamHolder.team;
                if ((ignoreTeamMates && mate) || (onlyTeamMates && !mate)) continue;
            }
            Vector3 to = rb.worldCenterOfMass - center;
            float dist = to.magnitude;
            float falloff = Mathf.Clamp01(1f - dist / Mathf.Max(0.01f, radius));
            Vector3 dir = (dist > 0.001f ? to / dist : Vector3.up) + Vector3.up * 0.3f;
            rb.AddForce(dir.normalized * force * falloff * 0.2f / Mathf.Max(rb.mass, minMassCap), ForceMode.VelocityChange);
            any = true;
            if (d != null && !d.Dead && (!units.TryGetValue(d, out float f) || falloff > f)) units[d] = falloff;
        }
        foreach (var kv in units)
        {
            DataHandler d = kv.Key;
            if (d == null || d.Dead || d.healthHandler == null) continue;
            Vector3 dir = d.mainRig != null ? (d.mainRig.position - center).normalized : Vector3.up;
            d.healthHandler.TakeDamage(damage * Mathf.Max(0.2f, kv.Value), dir, attacker, DamageType.Default);
        }
        if (any && hitEvent != null) hitEvent.Invoke();
    }
}

/// <summary>Damage dealt over time to the unit it sits on (fire, poison), in stacks that pings add.</summary>
public class DamageOverTimeEffect : MonoBehaviour
{
    public float damagePerStack = 60f;
    public float damageMultiplier = 1f;
    public float forcePerStack;
    public float effectTime = 3f;
    public float effectDuration = 1f;
    public UnityEvent spawnEvent = new UnityEvent();
    public UnityEvent pingEvent = new UnityEvent();
    public UnityEvent dmgEvent = new UnityEvent();
    public AnimationCurve damageCurve;
    public AnimationCurve colorCurve;
    public UnitColorInstance color;
    private float currentTime;
    private float damageToDo;
    private DataHandler target;
    private UnitColorHandler colorHandler;
    private bool begun;

    private void Start() { if (!begun) DoEffect(); }

    /// <summary>Starts the effect on the unit it is parented to.</summary>
    public void DoEffect()
    {
        begun = true;
        target = transform.root.GetComponentInChildren<DataHandler>();
        colorHandler = transform.root.GetComponentInChildren<UnitColorHandler>();
        if (spawnEvent != null) spawnEvent.Invoke();
        Ping();
    }

    /// <summary>Adds a stack and restarts the timer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Ping()
    {
        damageToDo += damagePerStack * damageMultiplier;
        currentTime = 0f;
        if (target != null && forcePerStack != 0f && target.mainRig != null)
            target.mainRig.AddForce(Vector3.up * forcePerStack, ForceMode.VelocityChange);
        if (pingEvent != null) pingEvent.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!begun) return;
        float dt = Time.deltaTime;
        if (currentTime >= effectDuration || target == null)
        {
            if (colorHandler != null && color != null && colorHandler.colors.Remove(color)) colorHandler.UpdateColors();
            // A spent effect whose object has its own remover waits for it (its flames may still show).
            if (target != null && GetComponent<RemoveAfterSeconds>() != null) return;
            if (target != null && gameObject == target.gameObject) Destroy(this); else Destroy(gameObject);
            return;
        }
        float step = dt / Mathf.Max(0.01f, effectTime);
        float left = Mathf.Max(0.0001f, effectDuration - currentTime);
        float k = damageCurve != null ? Mathf.Max(0f, damageCurve.Evaluate(currentTime / Mathf.Max(0.0001f, effectDuration))) : 1f;
        float tick = damageToDo * Mathf.Min(1f, step / left) * k;
        currentTime += step;
        damageToDo = Mathf.Max(0f, damageToDo - tick);
        if (colorHandler != null && color != null)
            colorHandler.SetColor(color, colorCurve != null ? colorCurve.Evaluate(currentTime / Mathf.Max(0.0001f, effectDuration)) : 0.5f);
        if (tick > 0f && !target.Dead && target.healthHandler != null)
        {
            target.healthHandler.TakeDamage(tick, Vector3.zero, null, DamageType.Fire);
            if (dmgEvent != null) dmgEvent.Invoke();
        }
    }
}

/// <summary>A lightning bolt that jumps from unit to unit nearby.</summary>
public class ChainLightning : MonoBehaviour
{
    public float damage = 80f;
    public float jumpRange = 4f;
    public int jumps = 3;

    // The chain jumps as soon as it is spawned, still inside the projectile hit that spawned it.
    private void Awake() { DoEffect(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEffect()
    {
        TeamHolder th = GetComponentInParent<TeamHolder>();
        Vector3 from = transform.position;
        var struck = new HashSet<DataHandler>();
        DataHandler[] all = FindObjectsOfType<DataHandler>();
        for (int j = 0; j < jumps; j++)
        {
            DataHandler best = null;
            float bestD = jumpRange;
            foreach (DataHandler d in all)
            {
                if (d == null || d.Dead || d.mainRig == null || struck.Contains(d)) continue;
                if (th != null && d.unit != null && d.unit.Team == th.team) continue;
                float dist = Vector3.Distance(from, d.mainRig.position);
                if (dist < bestD) { bestD = dist; best = d; }
            }
            if (best == null) break;
            struck.Add(best);
            if (best.healthHandler != null) best.healthHandler.TakeDamage(damage, (best.mainRig.position - from).normalized, null, DamageType.Default);
            from = best.mainRig.position;
        }
    }
}

/// <summary>Destroys its object after a number of seconds.</summary>
public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 3f;
    private float counter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { counter = seconds; }

    private void Update()
    {
        counter -= Time.deltaTime;
        if (counter <= 0f) Destroy(gameObject);
    }
}

/// <summary>A water volume (trigger): lifts, drags and slowly hurts what stays in it.</summary>
public class Water : MonoBehaviour
{
    public float waterSinkOffset = 0.3f;
    public float damageOverTime = 5f;
    public float streamForce;
    public float deadForce = 4f;
    public float force = 14f;
    private static int mainRigLayer = -2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        if (other == null) return;
        Rigidbody body = other.attachedRigidbody;
        if (body == null) return;
        DataHandler d = other.transform.root.GetComponentInChildren<DataHandler>();
        float weight = Mathf.Clamp((transform.position.y + waterSinkOffset - other.transform.position.y) * 10f, 0f, 10f) * Time.deltaTime;
        if (d != null)
        {
            if (mainRigLayer == -2) mainRigLayer = LayerMask.NameToLayer("MainRig");
            if (d.Dead && deadForce != 0f) body.AddForce(deadForce * weight * Vector3.up, ForceMode.Acceleration);
            if (!d.Dead && damageOverTime != 0f && other.gameObject.layer == mainRigLayer && d.healthHandler != null)
                d.healthHandler.TakeDamage(damageOverTime * Time.deltaTime * 0.01f * d.maxHealth, Vector3.zero, null, DamageType.Water);
            d.sinceGrounded = Mathf.Min(d.sinceGrounded, 1f);
        }
        body.AddForce(force * weight * Vector3.up, ForceMode.Acceleration);
        if (streamForce != 0f) body.AddForce(streamForce * weight * transform.forward, ForceMode.Acceleration);
        body.velocity *= 0.97f;
        body.angularVelocity *= 0.95f;
    }
}

/// <summary>A map-wide sea surface (pirate maps).</summary>
public class PirateWaterManager : MonoBehaviour
{
    public static PirateWaterManager Instance;
    public float WaterLevel;

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public static float GetYLevel(Vector3 position) { return Instance != null ? Instance.WaterLevel : 0f; }
}
