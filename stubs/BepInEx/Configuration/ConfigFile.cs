// Stand-in for BepInEx 5's configuration namespace (BepInEx.Configuration): src imports the
// namespace but uses none of its members, so it holds only this empty type.
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
    }
}
