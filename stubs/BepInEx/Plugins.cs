// Stand-in for the BepInEx plug-in loader: the plug-in attributes, BaseUnityPlugin (a logger and a config
// file named after the plug-in's GUID) and the Chainloader that loads plug-ins, dependencies first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new();

        // Loads every plug-in class of the assemblies, each on its own GameObject, once its dependencies are in.
        public static void Start(string configPath, params Assembly[] assemblies)
        {
            Paths.ConfigPath = configPath;
            List<Type> pending = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin))).ToList();
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(type => type.GetCustomAttributes<BepInDependency>()
                    .All(dependency => PluginInfos.ContainsKey(dependency.DependencyGUID)));
                if (next == null)
                {
                    // Throws when a plug-in's dependencies never load, unlike BepInEx, which logs
                    // and skips that plug-in.
                    throw new InvalidOperationException("Missing plug-in dependencies: " + string.Join(", ", pending));
                }
                pending.Remove(next);
                BepInPlugin info = next.GetCustomAttribute<BepInPlugin>();
                // Gives each plug-in its own GameObject and maps its GUID to the plug-in itself.
                // BepInEx puts plug-ins on one manager object and maps GUIDs to PluginInfo
                // records.
                PluginInfos[info.GUID] = (BaseUnityPlugin)new GameObject(info.Name).AddComponent(next);
            }
        }
    }
}
