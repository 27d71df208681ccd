// Stand-in for the UUVR VR mod's BepInEx plugin (raicuparta.uuvr-modern): binds its settings and starts its core.
using BepInEx;

namespace Uuvr
{
    [BepInPlugin("raicuparta.uuvr-modern", "UUVR", "0.4.0")]
    public class UuvrPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ModConfiguration.Instance = new ModConfiguration(Config);
            UuvrCore.Create();
        }
    }
}
