// Stand-in for BepInEx 5's BepInEx.Bootstrap.Chainloader: the registry of loaded plugins and the manager
// object they live on. Stand-in only: LoadPlugin(Type) loads one plugin type the way the chainloader does.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object every plugin component is added to; kept across scene loads.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in only: registers the plugin's PluginInfo and adds the plugin to the manager object (its
        /// constructor sets up Info, Logger and Config, then Unity runs Awake). Returns null, and loads
        /// nothing, while a plugin with the same GUID is still alive.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
                throw new ArgumentException(pluginType.FullName + " is not a BaseUnityPlugin.", nameof(pluginType));
            BepInPlugin metadata = BepInPlugin.FromType(pluginType)
                ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.", nameof(pluginType));

            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null)
            {
                Log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "] because a plugin with GUID "
                    + metadata.GUID + " is already loaded.");
                return null;
            }

            var info = new PluginInfo(metadata);
            PluginInfos[metadata.GUID] = info;
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(ManagerObject);
            }
            Log.LogInfo("Loading [" + info + "]");
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}
