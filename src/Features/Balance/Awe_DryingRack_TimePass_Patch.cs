/*
 * Speeds up drying racks on the server by adding time to every drying operation before the rack's
 * own OnTimePass advances them. The speed comes from StationBalance.Speed on the drying rack
 * option and is logged once each time it changes. A speed of 1, non-positive minutes, or no
 * operations leave the rack untouched. Prepare lets the patch through only when there is no target
 * yet or NativeMethods.AllowPatch accepts it.
 */
using System;
using System.Reflection;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace ActuallyWorkingEmployees.Features.Balance;

[HarmonyPatch(typeof(DryingRack), nameof(DryingRack.OnTimePass))]
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Awe_DryingRack_TimePass_Patch
{
    /// <summary>
    /// NaN makes the first comparison fail, so the first speed seen is always logged.
    /// </summary>
    private static float _loggedSpeed = float.NaN;

    private static bool Prepare(MethodBase original) => original == null || NativeMethods.AllowPatch(original);

    // Server only: before the rack advances its operations, adds the extra drying time
    // the drying rack speed option asks for.
    private static void Prefix(DryingRack __instance, int minutes)
    {
        if (!Net.IsServer)
        {
            return;
        }

        if (__instance == null)
        {
            Rel.MsgOnce("rack:null", "[bal-stations] DryingRack.OnTimePass ran without an instance, its drying is left unchanged.");
            return;
        }

        try
        {
            var speed = StationBalance.Speed(Config.Options.DryingRackSpeed);
            // Written as !(diff < tol) rather than diff >= tol so that the NaN start value counts
            // as a change.
            if (!(Math.Abs(speed - _loggedSpeed) < 0.0001f))
            {
                _loggedSpeed = speed;
                Core.Log?.Msg(FormattableString.Invariant($"[bal-stations] drying racks now dry at speed {Eff.F(speed)} (option {Eff.F(Config.Options.DryingRackSpeed.Value)}, station speed {(Config.Options.EnableStationSpeed.Value ? "on" : "off")})."));
            }

            if (Math.Abs(speed - 1f) < 0.0001f || minutes <= 0)
            {
                return;
            }

            var ops = __instance.DryingOperations;
            if (ops == null || ops.Count == 0)
            {
                return;
            }

            // The rack's own multiplier times the minutes, and the part the speed adds on top.
            var rackMultiplier = __instance.GetDryMultiplier();
            // Example: 10 minutes, rack multiplier 1.5 and speed 2 add 10 × 1.5 × 1 = 15 to each
            // operation's Time; a speed below 1 makes extra negative and takes time off.
            var extra = minutes * rackMultiplier * (speed - 1f);
            for (var i = 0; i < ops.Count; i++)
            {
                if (ops[i] != null)
                {
                    ops[i].Time += extra;
                }
            }

            StationPatches.Note("rack", FormattableString.Invariant($"dry multiplier {Eff.F(rackMultiplier * speed)} (speed {Eff.F(speed)})"));
        }
        catch (Exception ex)
        {
            Core.Caught("balance: drying rack time pass", ex);
        }
    }
}
