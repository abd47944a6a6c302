using System;
using Il2CppFishNet;
using Il2CppFishNet.Broadcast;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Server;

namespace ActuallyWorkingEmployees.Features.Whip;

/// <summary>
/// A client's lash in co-op: the client sends the hit employee's GUID to the host, the host
/// applies the whip there and sends the result back to that client, who shows it.
/// </summary>
internal static class WhipNet
{
    /// <summary>Lashes this client sent to the host.</summary>
    internal static int Sent;

    /// <summary>Lashes the host received from clients.</summary>
    internal static int Received;

    /// <summary>Results the host sent back.</summary>
    internal static int Answered;

    // The managers the handlers sit on; a new network (a new world) brings new managers.
    // Typed, so a Unity object's == compares the native objects and not the wrappers.
    private static ServerManager _server;
    private static ClientManager _client;

    /// <summary>
    /// Hook both message handlers into the network, once per network. Called at start and each
    /// tick: at start the network may not be up yet.
    /// </summary>
    internal static void HookMessages()
    {
        var server = InstanceFinder.ServerManager;
        var client = InstanceFinder.ClientManager;
        if (server == null || client == null || (server == _server && client == _client)) return;
        try
        {
            if (server != _server) server.RegisterBroadcast<Intent>(OnIntent);
            _server = server;
            if (client != _client) client.RegisterBroadcast<Result>(OnResult);
            _client = client;
            Core.Log?.Msg("[Whip] network messages hooked.");
        }
        catch (Exception ex) { Core.Caught("whip: hook the network messages", ex); }
    }

    internal static void SendIntent(string employeeGuid)
    {
        try
        {
            InstanceFinder.ClientManager.Broadcast(new Intent { Employee = employeeGuid });
            Sent++;
        }
        catch (Exception ex) { Core.Failed("whip: send the lash to the host", ex); }
    }

    internal static void SendResult(int client, string code, int minutes, string name, string reason)
    {
        try
        {
            if (!InstanceFinder.ServerManager.Clients.TryGetValue(client, out var conn) || conn == null)
            {
                Core.Log?.Warning($"[Whip] client {client} left before the result of its lash was sent.");
                return;
            }
            InstanceFinder.ServerManager.Broadcast(conn, new Result { Code = code, Minutes = minutes, Name = name, Reason = reason });
            Answered++;
        }
        catch (Exception ex) { Core.Failed("whip: answer client " + client, ex); }
    }

    // Host side: a client's lash arrives.
    private static void OnIntent(NetworkConnection conn, Intent msg)
    {
        Received++;
        try { Whip.HandleIntent(conn.ClientId, msg.Employee ?? ""); }
        catch (Exception ex) { Core.Failed("whip: handle a client's lash", ex); }
    }

    // Client side: the host's answer arrives.
    private static void OnResult(Result msg)
    {
        try { Whip.ShowResult(msg.Code ?? "fail", msg.Minutes, msg.Name ?? "?", msg.Reason ?? ""); }
        catch (Exception ex) { Core.Failed("whip: show the host's answer", ex); }
    }

    private struct Intent : IBroadcast
    {
        public string Employee;
    }

    private struct Result : IBroadcast
    {
        public string Code;
        public int Minutes;
        public string Name;
        public string Reason;
    }
}
