// Stand-in for Mirror (networking): a plain replacement so the mod can run off the game; not Mirror's code.
// The lobby state the game reports; the level sets it.
namespace Mirror;

public static class NetworkClient
{
    public static bool isConnected { get; set; }
}

public static class NetworkServer
{
    public static bool active { get; set; }
}
