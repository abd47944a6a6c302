/*
 * Checks how options are stored and checked: a set value reaches the settings file, options are
 * found by trimmed key and by lower-case group, out-of-range values are refused unless
 * AllowOutOfRange is on, and the vanilla switch masks Value while Stored keeps the player's value.
 * Each test restores the options it touches in finally, since Options is shared by every test.
 */
using System.IO;
using ActuallyWorkingEmployees.Config;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void Changed_value_is_written_to_the_file()
        {
            Host.Start();
            try
            {
                Assert.True(Options.BotanistMaxPots.TrySet("12", out _));
                // The write happens on set, with no separate save call.
                Assert.Contains("MaxPots = 12", File.ReadAllText(OptionsFile.Path));
                // Find trims the surrounding spaces and returns the same option instance.
                Assert.Same(Options.BotanistMaxPots, Options.Find(" Botanist.MaxPots "));
                // Group lookup takes the lower-case group name.
                Assert.Contains(Options.BotanistMaxPots, Options.InGroup("botanist"));
            }
            finally { Options.BotanistMaxPots.ResetToDefault(); }
        }

        [Fact]
        public void Out_of_range_is_refused_then_allowed_then_clamped()
        {
            Host.Start();
            try
            {
                // 40 lies above the 1-32 range, so the set fails and the error names the range.
                Assert.False(Options.BotanistMaxPots.TrySet("40", out string error));
                Assert.Contains("outside 1-32", error);
                Assert.True(Options.AllowOutOfRange.TrySet("on", out _));
                // With AllowOutOfRange on, the same 40 is kept as-is.
                Assert.True(Options.BotanistMaxPots.TrySet("40", out _));
                Assert.Equal(40, Options.BotanistMaxPots.Value);
                int notified = 0;
                System.Action<Option> h = _ => notified++;
                Options.BotanistMaxPots.Changed += h;
                // Turning AllowOutOfRange off clamps 40 down to 32 and raises Changed on the
                // clamped option exactly once.
                Assert.True(Options.AllowOutOfRange.TrySet("off", out _));
                Options.BotanistMaxPots.Changed -= h;
                Assert.Equal(1, notified);
                Assert.Equal(32, Options.BotanistMaxPots.Value);
            }
            finally
            {
                Options.AllowOutOfRange.ResetToDefault();
                Options.BotanistMaxPots.ResetToDefault();
            }
        }

        [Fact]
        public void Vanilla_switch_holds_balance_options_at_default()
        {
            Host.Start();
            try
            {
                Assert.True(Options.BotanistWorkSpeed.TrySet("2", out _));
                Assert.True(Options.UseVanillaBalance.TrySet("true", out _));
                // With the vanilla switch on, Value reports the default 1.
                Assert.Equal(1f, Options.BotanistWorkSpeed.Value);
                // Stored still holds the 2 that was set before the switch.
                Assert.Equal(2f, Options.BotanistWorkSpeed.Stored);
            }
            finally
            {
                Options.UseVanillaBalance.ResetToDefault();
                Options.BotanistWorkSpeed.ResetToDefault();
            }
        }
    }
}
