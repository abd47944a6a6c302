// Plays MelonLoader's part for the mod, and no more: creates the mod's MelonMod, applies every
// [HarmonyPatch] in its assembly, calls its lifecycle, loads the stand-in world and runs frames.
using System;
using ActuallyWorkingEmployees;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Example
{
    public static class GameHost
    {
        static Core _mod;

        /// <summary>Loads the mod once per process, as the loader does: create, patch, initialize.</summary>
        public static Core Start()
        {
            if (_mod != null) return _mod;
            _mod = MelonMod.Create<Core>("ActuallyWorkingEmployees");
            new Harmony("ActuallyWorkingEmployees").PatchAll(typeof(Core).Assembly);
            _mod.OnInitializeMelon();
            return _mod;
        }

        /// <summary>Loads the game's main scene.</summary>
        public static void EnterWorld() => Start().OnSceneWasLoaded(1, "Main");

        /// <summary>
        /// Builds a small world as a save load does: a property with a botanist, a chemist, a packager and a
        /// cleaner, a pot, a lab oven, a drying rack, a mixing station and routes between the stations.
        /// </summary>
        public static Il2CppScheduleOne.Property.Property LoadWorld()
        {
            Il2CppFishNet.InstanceFinder.IsServer = true;
            S1API.Lifecycle.GameLifecycle.RaisePreLoad();
            Il2CppScheduleOne.GameTime.TimeManager.Instance = new GameObject("TimeManager").AddComponent<Il2CppScheduleOne.GameTime.TimeManager>();
            Il2CppScheduleOne.Employees.EmployeeManager.Instance = new GameObject("EmployeeManager").AddComponent<Il2CppScheduleOne.Employees.EmployeeManager>();
            var prop = new GameObject("Barn").AddComponent<Il2CppScheduleOne.Property.Property>();
            prop.PropertyName = "Barn";
            prop.EmployeeIdlePoints = new[] { new GameObject("Idle 1").transform, new GameObject("Idle 2").transform };
            Il2CppScheduleOne.Property.Property.Properties.Add(prop);
            Il2CppScheduleOne.Property.Property.OwnedProperties.Add(prop);
            var pot = Place<Il2CppScheduleOne.ObjectScripts.Pot>(prop, "Pot");
            var oven = Place<Il2CppScheduleOne.ObjectScripts.LabOven>(prop, "Lab oven");
            var rack = Place<Il2CppScheduleOne.ObjectScripts.DryingRack>(prop, "Drying rack");
            var mixer = Place<Il2CppScheduleOne.ObjectScripts.MixingStation>(prop, "Mixing station");
            Hire<Il2CppScheduleOne.Employees.Botanist>(prop, "Botanist");
            Hire<Il2CppScheduleOne.Employees.Chemist>(prop, "Chemist");
            var packager = Hire<Il2CppScheduleOne.Employees.Packager>(prop, "Packager");
            Hire<Il2CppScheduleOne.Employees.Cleaner>(prop, "Cleaner");
            var routes = new Il2CppScheduleOne.Management.RouteListField { MaxRoutes = 5 };
            routes.Routes.Add(new Il2CppScheduleOne.Management.AdvancedTransitRoute(pot.Cast<Il2CppScheduleOne.Management.ITransitEntity>(), rack.Cast<Il2CppScheduleOne.Management.ITransitEntity>()));
            routes.Routes.Add(new Il2CppScheduleOne.Management.AdvancedTransitRoute(mixer.Cast<Il2CppScheduleOne.Management.ITransitEntity>(), oven.Cast<Il2CppScheduleOne.Management.ITransitEntity>()));
            packager.configuration = new Il2CppScheduleOne.Management.PackagerConfiguration { Routes = routes };
            return prop;
        }

        static T Place<T>(Il2CppScheduleOne.Property.Property prop, string name) where T : Il2CppScheduleOne.EntityFramework.BuildableItem
        {
            var item = new GameObject(name).AddComponent<T>();
            var accessPoint = new GameObject(name + " access point").transform;
            accessPoint.SetParent(item.transform, false);
            item.Cast<Il2CppScheduleOne.Management.ITransitEntity>().AccessPoints = new[] { accessPoint };
            prop.BuildableItems.Add(item);
            prop.Configurables.Add(item.Cast<Il2CppScheduleOne.Management.IConfigurable>());
            return item;
        }

        static T Hire<T>(Il2CppScheduleOne.Property.Property prop, string name) where T : Il2CppScheduleOne.Employees.Employee
        {
            var employee = new GameObject(name).AddComponent<T>();
            employee.AssignProperty(prop);
            Il2CppScheduleOne.Employees.EmployeeManager.Instance.AllEmployees.Add(employee);
            return employee;
        }

        public static void LeaveWorld() => Start().OnSceneWasUnloaded(1, "Main");

        /// <summary>Runs frames of the given length, each one calling the mod's OnUpdate.</summary>
        public static void Frames(int count, float dt = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Time.deltaTime = dt;
                UnityEngine.Time.time += dt;
                _mod.OnUpdate();
            }
        }
    }

    static class Program
    {
        static void Main()
        {
            MelonLogger.Written += Console.WriteLine;
            GameHost.Start();
            GameHost.LoadWorld();
            GameHost.EnterWorld();
            GameHost.Frames(50);
            GameHost.LeaveWorld();
        }
    }
}
