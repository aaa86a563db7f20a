// Small working replacement of BepInEx's Chainloader: loads plugin assemblies and adds each
// BepInPlugin type to the manager object, as the loader does when the game starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly Logging.ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads each assembly (by name when it is already beside the game) and starts its plugins.</summary>
        public static void Start(params string[] assemblyPaths)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (string path in assemblyPaths)
            {
                Assembly assembly = Assembly.Load(AssemblyName.GetAssemblyName(path));
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                    Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                    try
                    {
                        var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                        PluginInfos[metadata.GUID] = plugin.Info;
                    }
                    catch (Exception e) { Log.LogError("Error loading [" + metadata.Name + "]: " + e); }
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
