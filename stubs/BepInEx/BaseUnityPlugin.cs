// Stand-in for BepInEx 5's BepInEx.BaseUnityPlugin: a plugin's MonoBehaviour. Its constructor (so before
// Awake) finds or registers its PluginInfo and gives it a logger named after it and BepInEx/config/<GUID>.cfg.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType())
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info.Instance != null)
            {
                info = new PluginInfo(metadata);
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
