// Stand-in for the game's own code: its fire, a damage-over-time effect kept as an asset, and what sets it on units.
using System;
using UnityEngine;
using Landfall.TABS;

/// <summary>
/// The game's fire effect: an asset (no scene, no parent) carrying the burn itself, flame and smoke
/// particles and a crackling sound. Copies of it are parented to the unit that burns.
/// </summary>
internal static class FireEffect
{
    private static GameObject asset;

    public static GameObject Asset()
    {
        if (asset != null) return asset;
        asset = new GameObject("Fire");
        asset.SetActive(false);
        DamageOverTimeEffect d = asset.AddComponent<DamageOverTimeEffect>();
        d.damagePerStack = 40f;
        d.effectTime = 3f;
        d.effectDuration = 1f;
        d.damageCurve = AnimationCurve.Constant(0f, 1f, 1f);
        d.colorCurve = new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 0f));
        d.color = new UnitColorInstance { colorName = "Fire", color = new Color(1f, 0.35f, 0.05f) };
        // The burning object outlasts the burn a little, then goes.
        asset.AddComponent<RemoveAfterSeconds>().seconds = 4f;
        Particles("Flames", 30f, 0.6f, new Color(1f, 0.55f, 0.1f));
        Particles("Smoke", 10f, 2f, new Color(0.25f, 0.25f, 0.25f, 0.6f));
        AudioSource crackle = asset.AddComponent<AudioSource>();
        crackle.clip = Crackle();
        crackle.loop = true;
        crackle.volume = 0.7f;
        crackle.spatialBlend = 1f;
        EngineLoop.MarkAsAsset(asset);
        return asset;
    }

    private static void Particles(string name, float rate, float lifetime, Color color)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(asset.transform, false);
        go.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.startLifetime = lifetime;
        main.startSpeed = 1.5f;
        main.startSize = 0.4f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ps.emission.rateOverTime = rate;
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = name, color = color };
    }

    // Half a second of crackle: sparse random pops over a low hiss.
    private static AudioClip Crackle()
    {
        const int rate = 22050;
        var rng = new System.Random(3);
        float[] data = new float[rate / 2];
        for (int i = 0; i < data.Length; i++)
            data[i] = (float)(rng.NextDouble() * 2.0 - 1.0) * (rng.Next(40) == 0 ? 0.9f : 0.08f);
        AudioClip clip = AudioClip.Create("Fire Crackle", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

}

/// <summary>Where a fire weapon lands: every enemy standing in reach catches the given fire effect.</summary>
public class SetOnFire : MonoBehaviour
{
    public GameObject effect;
    public float radius = 1.6f;

    private void Start()
    {
        TeamHolder th = GetComponent<TeamHolder>();
        foreach (DataHandler d in FindObjectsOfType<DataHandler>())
        {
            if (d == null || d.Dead || d.mainRig == null || effect == null) continue;
            if (th != null && d.unit != null && d.unit.Team == th.team) continue;
            if (Vector3.Distance(transform.position, d.mainRig.position) > radius) continue;
            Burn(d.transform.root);
        }
        Destroy(gameObject);
    }

    // A unit already burning with this effect burns on; otherwise it gets its own copy.
    private void Burn(Transform root)
    {
        foreach (DamageOverTimeEffect burning in root.GetComponentsInChildren<DamageOverTimeEffect>())
            if (burning.gameObject.name == effect.name) { burning.Ping(); return; }
        GameObject go = Instantiate(effect, root);
        go.name = effect.name;
        go.transform.position = root.position;
        go.SetActive(true);
        foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>()) a.Play();
    }
}
