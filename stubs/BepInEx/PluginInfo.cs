// Stand-in for BepInEx 5's BepInEx.PluginInfo: what the loader knows about a loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata)
        {
            Metadata = metadata;
        }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}
