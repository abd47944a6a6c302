using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne.Networking;

namespace ActuallyWorkingEmployees.Networking
{
    /// <summary>This peer's side in a game: host (or single player), co-op client, and who else is there.</summary>
    internal static class Net
    {
        /// <summary>True on the host and in single player: the game's rules run here.</summary>
        internal static bool IsServer => InstanceFinder.IsServer;

        /// <summary>True on a co-op guest, whose host decides the shared settings.</summary>
        internal static bool IsClientOnly => InstanceFinder.IsClient && !InstanceFinder.IsServer;

        /// <summary>True while more than one player shares the game.</summary>
        internal static bool IsCoop() => IsClientOnly || RemoteClients() > 0 || LobbyPlayers() > 1;

        internal static string RoleText() => IsClientOnly ? "client" : !IsServer ? "offline" : IsCoop() ? "host" : "single player";

        /// <summary>Connections on the host other than its own client; 0 off the host.</summary>
        internal static int RemoteClients()
            => IsServer ? InstanceFinder.ServerManager.Clients.Values.Count(c => c != null && !c.IsLocalClient) : 0;

        /// <summary>Players in the game's lobby, 0 without one.</summary>
        internal static int LobbyPlayers() => Lobby.Instance?.PlayerCount ?? 0;
    }
}
