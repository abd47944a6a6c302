using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Stations;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>Diagnostics for what the station option writes.</summary>
internal static class StationPatches
{
    /// <summary>The last written value per option key, for the settings panel.</summary>
    private static readonly Dictionary<string, string> _seen = new();

    /// <summary>
    /// Text for the settings panel. The value stays "not seen yet" until a write is noted.
    /// </summary>
    internal static string Seen(string key) => _seen.TryGetValue(key, out var v) ? v : "not seen yet";

    internal static void Note(string key, string value) => _seen[key] = value;
}

/// <summary>
/// Scales the drying rate the rack's time-left display uses by the drying rack speed option. Host only; at the
/// default speed the display stays vanilla.
/// </summary>
[HarmonyPatch(typeof(DryingOperationUI), nameof(DryingOperationUI.UpdatePosition))]
internal static class Awe_DryingRack_TimeLeft_Patch
{
    /// <summary>Skips the patch where the target is refused.</summary>
    private static bool Prepare(System.Reflection.MethodBase? original) => original == null || NativeMethods.AllowPatch(original);

    private static void Prefix(DryingOperationUI __instance)
    {
        // Clients keep the vanilla time left.
        if (!Net.IsServer || __instance == null)
        {
            return;
        }

        try
        {
            var speed = StationBalance.Speed(Options.DryingRackSpeed);
            if (Math.Abs(speed - 1f) < 0.0001f) // Default or disabled, the display stays vanilla.
            {
                return;
            }

            var rack = Singleton<DryingRackInterface>.Instance?.Rack;
            if (rack == null)
            {
                // No rack open, nothing to scale by.
                Rel.MsgOnce("rack-ui:none", "[bal-stations] a drying operation UI updated without an open drying rack; its time left stays vanilla.");
                return;
            }

            // The displayed rate is the rack's multiplier times the option's speed.
            var rate = rack.GetDryMultiplier() * speed;
            // Example: a rack multiplier of 1.5 with the option's speed at 2 shows time left at
            // rate 3.
            __instance._dryMultiplier = rate;
            StationPatches.Note("rack-ui", "time left at rate " + Eff.F(rate));
        }
        catch (Exception ex)
        {
            Core.Caught("balance: drying rack time left", ex);
        }
    }
}
