// Stand-in for the game's own code: services, game state, network flag, content database, camera holder.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Registry of the game's services; the host registers them, unregistered ones read as null.</summary>
public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static T GetService<T>() where T : class
    {
        return services.TryGetValue(typeof(T), out object s) ? s as T : null;
    }

    public static void RegisterService<T>(T service) where T : class { services[typeof(T)] = service; }
}

/// <summary>Plays the game's particle effects by id.</summary>
public class ParticlePlayer
{
    public void PlayEffect(int id, Vector3 position, Vector3 direction, SkinnedMeshRenderer skinnedMeshRenderer) { }
}

public static class SoundEffectVariations
{
    public enum MaterialType { Default }
}

/// <summary>Plays the game's sound effects by reference name.</summary>
public class SoundPlayer
{
    public void PlaySoundEffect(string soundRef, float volume, Vector3 position, SoundEffectVariations.MaterialType material, Transform parent, float pitch) { }
}

/// <summary>The game's main camera holder.</summary>
public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera m_camera;

    private void Awake()
    {
        instance = this;
        if (m_camera == null) m_camera = GetComponent<Camera>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private bool following;
    private Vector3 homePosition;
    private Quaternion homeRotation;

    // While a unit is possessed the camera sits at its head and looks where it faces; when the
    // possession ends it goes back to where it stood.
    private void LateUpdate()
    {
        DataHandler d = Possessed();
        if (d == null)
        {
            if (following) transform.SetPositionAndRotation(homePosition, homeRotation);
            following = false;
            return;
        }
        if (!following) { homePosition = transform.position; homeRotation = transform.rotation; following = true; }
        Vector3 facing = d.characterForwardObject != null ? d.characterForwardObject.forward : d.head.forward;
        transform.SetPositionAndRotation(d.head.position, Quaternion.LookRotation(facing));
    }

    private static DataHandler Possessed()
    {
        foreach (DataHandler d in Landfall.TABS.TeamManagement.TeamSystem.Units)
        {
            if (d == null || d.head == null) continue;
            Landfall.TABS.AI.UnitAPI api = d.GetComponentInParent<Landfall.TABS.AI.UnitAPI>();
            if (api != null && api.IsPossessed) return d;
        }
        return null;
    }
}

namespace TFBGames
{
    public interface INetworkService
    {
        bool IsRunning { get; }
    }

    /// <summary>Offline network service: never running.</summary>
    public class OfflineNetworkService : INetworkService
    {
        public bool IsRunning => false;
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { Simulation, Battle, Inactive }

    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.Simulation;

        public void SetState(GameState state) { GameState = state; }
    }
}

namespace DM
{
    /// <summary>The game's content database (projectile prefabs).</summary>
    public class ContentDatabase
    {
        private static ContentDatabase instance;

        public LandfallContentDatabase LandfallContentDatabase = new LandfallContentDatabase();

        public static ContentDatabase Instance()
        {
            if (instance == null) instance = new ContentDatabase();
            return instance;
        }
    }

    public class LandfallContentDatabase
    {
        private readonly List<GameObject> projectiles = new List<GameObject>();

        public IEnumerable<GameObject> GetProjectiles()
        {
            projectiles.RemoveAll(p => p == null);
            return projectiles;
        }

        public void AddProjectile(GameObject prefab)
        {
            if (prefab != null && !projectiles.Contains(prefab)) projectiles.Add(prefab);
        }
    }
}
