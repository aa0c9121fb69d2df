// Stand-in for BepInEx's plug-in base class, attributes, plug-in registry and folder paths (the real mod loader can't be had here).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            // A version string that does not parse gives 0.0 in this stub, while BepInEx gives
            // null.
            Version = System.Version.TryParse(version, out var parsed) ? parsed : new System.Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGUID;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => Metadata == null ? "(no metadata)" : Metadata.Name + " " + Metadata.Version;
    }

    // The constructor registers the plug-in in Chainloader.PluginInfos (reusing an entry the host added
    // for the same GUID) and opens <Paths.ConfigPath>/<GUID>.cfg, so Config is ready before Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info == null || !(info.Instance == null))
            {
                info = new PluginInfo();
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Metadata = metadata;
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    // The host calls Paths.SetRoot(gameFolder) before creating any plug-in; until then the current folder is the game root.
    public static class Paths
    {
        static Paths() => Assign(Directory.GetCurrentDirectory());

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }

        public static void SetRoot(string gameRootPath)
        {
            Assign(gameRootPath);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
            Directory.CreateDirectory(PluginPath);
        }

        private static void Assign(string gameRootPath)
        {
            GameRootPath = Path.GetFullPath(gameRootPath);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
