// Stand-in for BepInEx 5's PluginInfo (BepInEx): what the chainloader knows of one loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }
}
