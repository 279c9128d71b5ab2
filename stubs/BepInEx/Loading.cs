// Stand-in for BepInEx 5 (the mod loader), a small working replacement: the preloader, which
// runs each patcher's Initialize from BepInEx/patchers, and the chainloader, which loads the
// plugins of BepInEx/plugins onto one game object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static int resolverInstalled;

        /// <summary>Every plugin found, by GUID; a plugin that fails to load is removed.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host API: finds every plugin, then adds them to "BepInEx_Manager" dependencies first (running each Awake).</summary>
        public static void Start()
        {
            InstallResolver();
            var log = Logger.Core;
            foreach (var assembly in LoadAssemblies(Paths.PluginPath, log))
                foreach (var type in TypesOf(assembly).Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var info = PluginInfo.For(type, assembly.Location);
                    if (info == null) continue;
                    // The first plugin found for a GUID is kept, in file path order, while BepInEx
                    // keeps the one with the highest version.
                    if (PluginInfos.TryGetValue(info.Metadata.GUID, out var first)) log.LogWarning("Skipping [" + info + "]: GUID " + info.Metadata.GUID + " is already used by [" + first + "]");
                    else PluginInfos.Add(info.Metadata.GUID, info);
                }
            log.LogInfo(PluginInfos.Count + " plugins to load");

            var ordered = new List<PluginInfo>();
            var visited = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (!visited.Add(info.Metadata.GUID)) return;
                foreach (var dependency in info.Dependencies)
                    if (PluginInfos.TryGetValue(dependency.DependencyGUID, out var needed)) Visit(needed);
                ordered.Add(info);
            }
            foreach (var info in PluginInfos.Values.ToList()) Visit(info);

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var info in ordered)
                if (!Load(info, manager, log)) PluginInfos.Remove(info.Metadata.GUID);
            log.LogMessage("Chainloader startup complete");
        }

        private static bool Load(PluginInfo info, GameObject manager, ManualLogSource log)
        {
            // Only the presence of a hard dependency's GUID is checked; BepInEx also checks a
            // dependency's minimum version and the BepInIncompatibility and BepInProcess
            // attributes.
            var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
            if (missing != null)
            {
                log.LogError("Could not load [" + info + "] because it has a missing dependency: " + missing.DependencyGUID);
                return false;
            }
            log.LogInfo("Loading [" + info + "]");
            try { info.Instance = (BaseUnityPlugin)manager.AddComponent(info.Type); return true; }
            catch (Exception e) { log.LogError("Error loading [" + info + "]: " + ((e as TargetInvocationException)?.InnerException ?? e)); return false; }
        }

        /// <summary>Loads each .NET assembly under a folder (recursive), skipping other .dll files.</summary>
        internal static List<Assembly> LoadAssemblies(string folder, ManualLogSource log)
        {
            var loaded = new List<Assembly>();
            if (folder == null || !Directory.Exists(folder)) return loaded;
            foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try { AssemblyName.GetAssemblyName(file); loaded.Add(Assembly.LoadFrom(file)); }
                catch (BadImageFormatException) { log.LogInfo("Skipping " + file + ": not a .NET assembly"); }
                catch (Exception e) { log.LogError("Could not load " + file + ": " + e.Message); }
            }
            return loaded;
        }

        /// <summary>The types that load; a type needing a missing assembly (an absent optional mod) is left out.</summary>
        internal static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Resolves a plugin's or patcher's reference to a loaded assembly or a .dll of that name under plugins or patchers.</summary>
        internal static void InstallResolver()
        {
            if (Interlocked.Exchange(ref resolverInstalled, 1) == 1) return;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                if (loaded != null) return loaded;
                foreach (string folder in new[] { Paths.PluginPath, Paths.PatcherPluginPath })
                {
                    if (folder == null || !Directory.Exists(folder)) continue;
                    string file = Directory.GetFiles(folder, name + ".dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                    if (file == null) continue;
                    try { return Assembly.LoadFrom(file); }
                    catch (BadImageFormatException) { }
                }
                return null;
            };
        }
    }
}

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        /// <summary>Host API: calls Initialize() of every public static patcher class (one with TargetDLLs) under BepInEx/patchers.</summary>
        public static void Run()
        {
            Chainloader.InstallResolver();
            var log = Logger.CreateLogSource("Preloader");
            foreach (var assembly in Chainloader.LoadAssemblies(Paths.PatcherPluginPath, log))
                foreach (var type in Chainloader.TypesOf(assembly).Where(t => t.IsPublic && t.IsAbstract && t.IsSealed))
                {
                    var initialize = type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    // Only Initialize is run here; BepInEx also loads the assemblies the patcher
                    // names in TargetDLLs, passes each to its Patch method and afterwards calls
                    // Finish.
                    if (type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) == null || initialize == null) continue;
                    log.LogInfo("Loaded patcher " + type.FullName + " from [" + assembly.GetName().Name + " " + assembly.GetName().Version + "]");
                    try { initialize.Invoke(null, null); }
                    catch (Exception e) { log.LogError("Initialize of patcher " + type.FullName + " failed: " + ((e as TargetInvocationException)?.InnerException ?? e)); }
                }
        }
    }
}
