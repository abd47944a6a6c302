// Stand-in for FishNet as the game ships it (Il2CppFishNet): which side this peer runs, and the
// server's client connections. Only the members the mod calls.
using System.Collections.Generic;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; }
        public static bool IsClient { get; set; }
        public static Managing.Server.ServerManager ServerManager { get; } = new Managing.Server.ServerManager();
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public sealed class ServerManager
    {
        /// <summary>Connected clients by id; the host's own client is one of them.</summary>
        public Dictionary<int, Connection.NetworkConnection> Clients { get; } = new Dictionary<int, Connection.NetworkConnection>();
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; set; }
        public bool IsLocalClient { get; set; }
    }
}
