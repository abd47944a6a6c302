/*
 * Replaces the lab oven's cook duration on the server, after the game's GetCookDuration has run,
 * with the cookable's CookTime divided by the lab oven speed option. The result is also stored in
 * the operation's cookDuration field, so field and return value agree. A missing instance or
 * cookable leaves the game's value, with a one-time message.
 */
using System;
using System.Reflection;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using HarmonyLib;
using Il2CppScheduleOne.ObjectScripts;

namespace ActuallyWorkingEmployees.Features.Balance;

[HarmonyPatch(typeof(OvenCookOperation), nameof(OvenCookOperation.GetCookDuration))]
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Awe_LabOven_Speed_Patch
{
    private static bool Prepare(MethodBase original) => original == null || NativeMethods.AllowPatch(original);

    // Server only: the cook duration from the cookable's own time and the lab oven speed,
    // written to the operation and returned.
    private static void Postfix(OvenCookOperation __instance, ref int __result)
    {
        if (!Net.IsServer)
        {
            return;
        }

        if (__instance == null)
        {
            Rel.MsgOnce("oven:null", "[bal-stations] GetCookDuration ran without an instance, its value is left unchanged.");
            return;
        }

        try
        {
            var cookable = __instance.Cookable;
            if (cookable == null)
            {
                Rel.MsgOnce("oven:nocookable", "[bal-stations] a lab oven operation has no CookableModule, its cook time is left unchanged.");
                return;
            }

            // The CookableModule's own time (CookTime), plain vanilla.
            var cookTime = cookable.CookTime;
            var speed = StationBalance.Speed(Config.Options.LabOvenSpeed);
            // Example: CookTime 60 at speed 1.5 gives round(40) = 40. At speed 200 it gives
            // round(0.3) = 0, lifted to the minimum of 1 minute. A speed of 1 keeps CookTime
            // exactly.
            var result = Math.Abs(speed - 1f) < 0.0001f ? cookTime : Math.Max(1, (int)Math.Round(cookTime / speed));
            if (__instance.cookDuration != result)
            {
                // The instance's own field keeps the same duration as the returned value.
                __instance.cookDuration = result;
            }

            // When the game's value already matches, neither __result is assigned nor the note
            // written.
            if (__result == result)
            {
                return;
            }

            __result = result;
            StationPatches.Note("oven", FormattableString.Invariant($"cook duration {result} min"));
        }
        catch (Exception ex)
        {
            Core.Caught("balance: lab oven speed", ex);
        }
    }
}
