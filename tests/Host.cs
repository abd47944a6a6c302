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

        /// <summary>Runs a test in the example's world with the given settings, loaded and entered as the game does, and takes the world away after.</summary>
        internal static void InWorld(Action<Il2CppScheduleOne.Property.Property> test, params (ActuallyWorkingEmployees.Config.Option option, string value)[] settings)
        {
            Start();
            var prop = Example.GameHost.LoadWorld();
            try
            {
                foreach (var (option, value) in settings) Xunit.Assert.True(option.TrySet(value, out _));
                Example.GameHost.EnterWorld();
                test(prop);
            }
            finally
            {
                foreach (var (option, _) in settings) option.ResetToDefault();
                Example.GameHost.LeaveWorld();
                Il2CppFishNet.InstanceFinder.IsServer = false;
            }
        }

        /// <summary>An employee of type T on the employee manager's roster, the manager created if the game has none yet.</summary>
        internal static T Employ<T>(string name) where T : Il2CppScheduleOne.Employees.Employee
        {
            var manager = Il2CppScheduleOne.Employees.EmployeeManager.Instance ??= new UnityEngine.GameObject("EmployeeManager").AddComponent<Il2CppScheduleOne.Employees.EmployeeManager>();
            var employee = new UnityEngine.GameObject(name).AddComponent<T>();
            manager.AllEmployees.Add(employee);
            return employee;
        }
    }
}
