using QuasaVik.Contracts.Fleet;

namespace QuasaVik.Networking.Allocated
{
    public enum ServerRunMode : byte
    {
        DevLobby = 0,
        Allocated = 1
    }
}
