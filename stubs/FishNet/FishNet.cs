// Stand-in for FishNet as the game ships it (Il2CppFishNet): which side this peer runs, the server's client
// connections, and broadcasts between the client and server managers. Only the members the mod calls.
using System;
using System.Collections.Generic;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; }
        public static bool IsClient { get; set; }
        public static Managing.Server.ServerManager ServerManager { get; set; } = new Managing.Server.ServerManager();
        public static Managing.Client.ClientManager ClientManager { get; set; }
    }
}

namespace Il2CppFishNet.Broadcast
{
    /// <summary>A message type that broadcasts carry.</summary>
    public interface IBroadcast
    {
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public sealed class ServerManager
    {
        readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();

        /// <summary>Connected clients by id; the host's own client is one of them.</summary>
        public Dictionary<int, Connection.NetworkConnection> Clients { get; } = new Dictionary<int, Connection.NetworkConnection>();

        public void RegisterBroadcast<T>(Action<Connection.NetworkConnection, T> handler, bool requireAuthentication = true) where T : struct, Broadcast.IBroadcast
            => _handlers[typeof(T)] = handler;

        /// <summary>Sends a message to one client: its client manager's handler for T receives it.</summary>
        public void Broadcast<T>(Connection.NetworkConnection connection, T message, bool requireAuthenticated = true) where T : struct, Broadcast.IBroadcast
            => connection.ClientManager?.Receive(message);

        /// <summary>A message from a client arrives here.</summary>
        public void Receive<T>(Connection.NetworkConnection from, T message) where T : struct, Broadcast.IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var h)) ((Action<Connection.NetworkConnection, T>)h)(from, message);
        }
    }
}

namespace Il2CppFishNet.Managing.Client
{
    public sealed class ClientManager
    {
        readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();

        /// <summary>This client's connection to the server, and the server it talks to.</summary>
        public Connection.NetworkConnection Connection { get; set; }
        public Server.ServerManager Server { get; set; }

        public void RegisterBroadcast<T>(Action<T> handler) where T : struct, Broadcast.IBroadcast
            => _handlers[typeof(T)] = handler;

        /// <summary>Sends a message to the server, which receives it from this client's connection.</summary>
        public void Broadcast<T>(T message) where T : struct, Broadcast.IBroadcast
            => Server?.Receive(Connection, message);

        /// <summary>A message from the server arrives here.</summary>
        public void Receive<T>(T message) where T : struct, Broadcast.IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var h)) ((Action<T>)h)(message);
        }
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; set; }
        public bool IsLocalClient { get; set; }
        /// <summary>The client manager at the far end of this connection.</summary>
        public Managing.Client.ClientManager ClientManager { get; set; }
    }
}
