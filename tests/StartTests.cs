/*
 * Checks that starting the host binds at least one option, writes the options file to its path,
 * and logs a features line that lists what is active.
 */
using System.IO;
using System.Linq;
using ActuallyWorkingEmployees.Config;
using MelonLoader;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_binds_options_and_discovers_features()
        {
            Host.Start();
            Assert.NotEmpty(Options.All);
            Assert.True(File.Exists(OptionsFile.Path));
            lock (MelonLogger.Lines)
                Assert.Contains(MelonLogger.Lines, l => l.StartsWith("[ActuallyWorkingEmployees] [Features]") && l.Contains(" active: "));
        }
    }
}
