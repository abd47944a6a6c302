using System;
using System.IO;
using MelonLoader;

namespace ActuallyWorkingEmployees.Tests
{
    /// <summary>Starts the mod once for the test run, with its settings in a fresh folder.</summary>
    static class Host
    {
        static readonly object _gate = new object();

        internal static Core Start()
        {
            lock (_gate)
            {
                if (!MelonEnvironment.UserDataDirectory.Contains("awe-tests"))
                    MelonEnvironment.UserDataDirectory = Path.Combine(Path.GetTempPath(), "awe-tests-" + Guid.NewGuid().ToString("N"));
                return Example.GameHost.Start();
            }
        }
    }
}
