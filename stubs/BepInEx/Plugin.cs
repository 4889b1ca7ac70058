// Stand-in for the mod loader (BepInEx): the plug-in attribute, the plug-in base class and the loader's folders.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plug-in class with its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out var v);
            this.Version = v;
        }
    }

    /// <summary>Folders the loader uses. The host may point ConfigPath elsewhere before plug-ins are created.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>Base of every plug-in: a MonoBehaviour that gets its log source and settings file on construction.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
