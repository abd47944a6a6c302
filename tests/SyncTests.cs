/*
 * Tests option sync between host and client through an in-memory lobby. On the server, an
 * OptionSync tick publishes the options under OptionSync.LobbyKey. On a client, a tick reads them
 * back as host values and makes the option read-only. Malformed text is refused and logged with
 * its reason. Every test calls RestoreState in finally to clear host values, both network flags,
 * the lobby and the changed option.
 */
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using Il2CppFishNet;
using Il2CppScheduleOne.Networking;
using MelonLoader;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class SyncTests
    {
        static MemoryLobbyService LobbyOfTwo()
        {
            var svc = new MemoryLobbyService();
            Lobby.Instance = new Lobby { _lobbyService = svc, PlayerCount = 2 };
            return svc;
        }

        static void RestoreState()
        {
            foreach (var o in Options.All) o.ClearHostValue();
            InstanceFinder.IsServer = false;
            InstanceFinder.IsClient = false;
            Lobby.Instance = null;
            Options.BotanistMaxPots.ResetToDefault();
        }

        [Fact]
        public void Host_setting_reaches_the_client()
        {
            Host.Start();
            try
            {
                var svc = LobbyOfTwo();
                InstanceFinder.IsServer = true;
                Assert.True(Options.BotanistMaxPots.TrySet("12", out _));
                new OptionSync().Tick(2f);
                // The published text begins with the wire version 2 followed by a bar.
                Assert.StartsWith("2|", svc.GetLobbyData(OptionSync.LobbyKey));

                // The local value is reset before switching to client, so the 12 read back can
                // only come from the lobby.
                Options.BotanistMaxPots.ResetToDefault();
                InstanceFinder.IsServer = false;
                InstanceFinder.IsClient = true;
                new OptionSync().Tick(2f);
                Assert.Equal("12", Options.BotanistMaxPots.HostValueText);
                Assert.False(Options.BotanistMaxPots.Editable);
            }
            finally { RestoreState(); }
        }

        [Theory]
        [InlineData("2|00000000|", "hash mismatch")]
        [InlineData("9|811c9dc5|", "unsupported wire version")]
        [InlineData("garbage", "not in the form")]
        public void Malformed_message_is_refused(string wire, string why)
        {
            Host.Start();
            try
            {
                var svc = LobbyOfTwo();
                svc.SetLobbyData(OptionSync.LobbyKey, wire);
                InstanceFinder.IsClient = true;
                new OptionSync().Tick(2f);
                // A refused message leaves no host value, and the log line must contain the reason
                // given with the case.
                Assert.Null(Options.BotanistMaxPots.HostValueText);
                lock (MelonLogger.Lines)
                    Assert.Contains(MelonLogger.Lines, l => l.Contains("could not decode") && l.Contains(why));
            }
            finally { RestoreState(); }
        }
    }
}
