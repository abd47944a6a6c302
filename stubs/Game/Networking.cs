// Stand-in for the game's lobby (Il2CppScheduleOne.Networking): its players and its key/value data.
using System.Collections.Generic;

namespace Il2CppScheduleOne.Networking
{
    public interface ILobbyService
    {
        string GetLobbyData(string key);
        void SetLobbyData(string key, string value);
    }

    /// <summary>Lobby data held in memory; a host and a guest that share one instance see the same data.</summary>
    public sealed class MemoryLobbyService : ILobbyService
    {
        readonly Dictionary<string, string> _data = new Dictionary<string, string>();
        public string GetLobbyData(string key) => _data.TryGetValue(key, out var v) ? v : null;
        public void SetLobbyData(string key, string value) => _data[key] = value;
    }

    public class Lobby
    {
        public static Lobby Instance { get; set; }
        public ILobbyService _lobbyService;
        public int PlayerCount { get; set; } = 1;
        public void SetLobbyData(string key, string value) => _lobbyService.SetLobbyData(key, value);
    }
}
