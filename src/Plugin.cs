/*
 * Plugin entry point: on load it binds every config section, applies every set of Harmony patches
 * under one instance named by the plugin id, then creates one persistent hidden GameObject
 * carrying the manager and all the effect, camera, AI and audio components.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CinematicOverhaul
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.telvira.tabscinematicoverhaul";
        public const string NAME = "TABS Cinematic Overhaul";
        public const string VERSION = "5.9.1";
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        Harmony harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Config sections are bound before any patch or component exists, so code that reads
            // them later finds them ready.
            Cfg.Bind(Config);
            Cfg5.Bind(Config);
            Cfg52.Bind(Config);
            Cfg53.Bind(Config);
            Cfg54.Bind(Config);
            Cfg55.Bind(Config);
            Cfg56.Bind(Config);
            Cfg57.Bind(Config);
            Cfg58.Bind(Config);
            Cfg581.Bind(Config);
            Cfg59.Bind(Config);

            harmony = new Harmony(GUID);
            Hooks.Apply(harmony);
            V5Hooks.Apply(harmony);
            V52Hooks.Apply(harmony);
            V55Hooks.Apply(harmony);
            V58Hooks.Apply(harmony);
            V59Hooks.Apply(harmony);

            var go = new GameObject("CinematicOverhaul");
            // The host object survives scene loads and is hidden and never saved, so one set of
            // components serves the whole session.
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<OverhaulManager>();
            go.AddComponent<BloodFX>();
            go.AddComponent<BloodStreams>();
            go.AddComponent<ScreenFX>();
            go.AddComponent<ImpactFX>();
            go.AddComponent<Cinematics>();
            go.AddComponent<SquadCommander>();
            go.AddComponent<Sfx>();
            go.AddComponent<HeroDirector>();
            go.AddComponent<TestDirector>();
            go.AddComponent<GraphicsFX>();
            go.AddComponent<AIDebug>();
            go.AddComponent<FxLights>();
            go.AddComponent<GroundScars>();
            go.AddComponent<Aftermath>();
            go.AddComponent<AerialBombing>();
            Log.LogInfo("TABS Cinematic Overhaul 5.9.1 loaded.");
        }
    }
}
