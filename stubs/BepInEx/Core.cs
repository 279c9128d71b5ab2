// Stand-in for BepInEx 5 (the mod loader), a small working replacement: the game's folders,
// the plugin attributes and metadata, and BaseUnityPlugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>The game's folders; the host sets them with SetGamePaths before anything else runs.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ExecutablePath { get; private set; }
        public static string BepInExRootPath => Under(GameRootPath, "BepInEx");
        public static string ConfigPath => Under(BepInExRootPath, "config");
        public static string PluginPath => Under(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Under(BepInExRootPath, "patchers");

        /// <summary>Host API: the game folder (holding BepInEx/) and the game's executable.</summary>
        public static void SetGamePaths(string gameRootPath, string executablePath)
            => (GameRootPath, ExecutablePath) = (Path.GetFullPath(gameRootPath), executablePath);
        private static string Under(string folder, string name) => folder == null ? null : Path.Combine(folder, name);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
            => (this.GUID, this.Name, this.Version) = (GUID, Name, System.Version.TryParse(Version, out var parsed) ? parsed : null);
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// There is no constructor taking a minimum version, which BepInEx's BepInDependency
        /// offers.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
            => (this.DependencyGUID, this.Flags) = (DependencyGUID, Flags);
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; private set; }
        public IEnumerable<BepInDependency> Dependencies { get; private set; }
        public string Location { get; private set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;

        /// <summary>The plugin a type declares with [BepInPlugin], or null when it declares none.</summary>
        internal static PluginInfo For(Type type, string location)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            return metadata == null ? null : new PluginInfo
            {
                Metadata = metadata,
                Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                Location = location,
                Type = type
            };
        }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var type = GetType();
            Info = Chainloader.PluginInfos.Values.FirstOrDefault(info => info.Type == type) ?? PluginInfo.For(type, type.Assembly.Location)
                ?? throw new InvalidOperationException(type.FullName + " inherits from BaseUnityPlugin but has no [BepInPlugin] attribute.");
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
