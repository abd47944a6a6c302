// Plays MelonLoader's part for the mod, and no more: creates the mod's MelonMod, applies every
// [HarmonyPatch] in its assembly, calls its lifecycle, loads the stand-in world and runs frames.
using System;
using ActuallyWorkingEmployees;
using HarmonyLib;
using MelonLoader;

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
            GameHost.EnterWorld();
            GameHost.Frames(50);
            GameHost.LeaveWorld();
        }
    }
}
