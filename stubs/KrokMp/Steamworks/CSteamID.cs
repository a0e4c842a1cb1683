// Stand-in for Steamworks.NET's CSteamID (Steamworks): a Steam id (here of a lobby).
namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public override string ToString() => m_SteamID.ToString();
    }
}
