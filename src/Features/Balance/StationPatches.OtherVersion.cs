/*
 * Harmony postfixes that scale the drying rack's dry multiplier and the lab oven's cook duration
 * by StationBalance.Speed of their options. They only act when this machine is the server. A
 * multiplier within 0.0001 of 1 leaves the game value and the displayed note alone. Each write is
 * recorded in StationPatches under "rack" or "oven" for display. An exception goes to Core.Caught
 * and leaves the game value as it was.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using HarmonyLib;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;

namespace ActuallyWorkingEmployees.Features.Balance
{
    // Station speeds that do not come off the worker: the drying rack's multiplier and the
    // lab oven's cook duration.

    /// <summary>The last value each station patch wrote, for display.</summary>
    internal static class StationPatches
    {
        /// <summary>
        /// Returns "not seen yet" until a patch has noted the key, including after a multiplier of
        /// 1.
        /// </summary>
        internal static string Seen(string key)
        {
            string value;
            if (!_seen.TryGetValue(key, out value)) return "not seen yet";
            return value;
        }

        internal static void Note(string key, string value)
        {
            // Only the latest value per key is kept.
            _seen[key] = value;
        }

        private static readonly Dictionary<string, string> _seen = new Dictionary<string, string>();
    }

    // ---- drying rack ----------------------------------------------------------------------

    [HarmonyPatch(typeof(DryingRack), "GetDryMultiplier")]
    internal static class Awe_DryingRack_Speed_Patch
    {
        /// <summary>
        /// Harmony's first call with no method passes. After that, NativeMethods.AllowPatch decides
        /// whether this target is patched at all.
        /// </summary>
        private static bool Prepare(System.Reflection.MethodBase original)
        {
            return original == null || NativeMethods.AllowPatch(original);
        }

        private static void Postfix(ref float __result)
        {
            // Clients keep the game's value; the host's result is what counts.
            if (!Net.IsServer) return;
            try
            {
                float multiplier = StationBalance.Speed(Options.DryingRackSpeed);
                if (Math.Abs(multiplier - 1f) < 0.0001f) return;
                // Example: a game multiplier of 1 and a speed of 2 give 2; the note shows the
                // product, not the option.
                __result = __result * multiplier;
                StationPatches.Note("rack", "dry multiplier " + Eff.F(__result));
            }
            catch (Exception e) { Core.Caught("balance: drying rack speed", e); }
        }
    }

    // ---- lab oven kind --------------------------------------------------------------------

    [HarmonyPatch(typeof(OvenCookOperation), "GetCookDuration")]
    internal static class Awe_LabOven_Speed_Patch
    {
        private static bool Prepare(System.Reflection.MethodBase original)
        {
            return original == null || NativeMethods.AllowPatch(original);
        }

        // The duration is in whole minutes, so it is rounded and kept at one at least.
        private static void Postfix(ref int __result)
        {
            if (!Net.IsServer) return;
            try
            {
                float multiplier = StationBalance.Speed(Options.LabOvenSpeed);
                if (Math.Abs(multiplier - 1f) < 0.0001f) return;
                // Dividing shortens the cook: 360 minutes at speed 1.5 gives 240. Math.Round
                // rounds halves to even, so 2.5 gives 2. A result that rounds to 0, such as 10
                // minutes at speed 1000, is raised to 1.
                __result = Math.Max(1, (int)Math.Round(__result / multiplier));
                StationPatches.Note("oven", "cook duration " + __result + " min");
            }
            catch (Exception e) { Core.Caught("balance: lab oven speed", e); }
        }
    }
}
