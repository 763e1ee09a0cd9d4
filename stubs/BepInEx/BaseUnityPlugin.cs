// Stand-in for BepInEx's plugin base (BaseUnityPlugin), its BepInPlugin attribute and its Paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>
    /// A plugin is a MonoBehaviour whose Config is the file GUID.cfg in Paths.ConfigPath and whose
    /// Logger is named after the plugin.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("The plugin type has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// The host sets the root (the game folder) with SetRoot before any plugin is made.
    /// </summary>
    public static class Paths
    {
        private static string root;

        public static void SetRoot(string gameRoot) { root = Path.GetFullPath(gameRoot); }

        private static string Root => root ?? throw new InvalidOperationException("Paths.SetRoot has not been called.");

        public static string BepInExRootPath => Path.Combine(Root, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string ManagedPath => Path.Combine(Root, "Game_Data", "Managed");
    }
}
