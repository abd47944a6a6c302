/*
 * Hooks the route panel's Start and Refresh so the row array grows to the bound route maximum and
 * the scroll viewport is built and kept in step. Start's prefix grows the rows and passes on
 * through __state whether it did. Start's postfix then refreshes with the first field's routes and
 * builds the viewport. Refresh's prefix repeats the growth for panels bound after Start. Its
 * postfix builds the viewport if needed before AfterRefresh compares route counts.
 */
using System;
using System.Reflection;
using HarmonyLib;
using WelteNia;
using Core = ActuallyWorkingEmployees.Core;
using Il2CppScheduleOne.UI.Management;
using ActuallyWorkingEmployees.Compat;

namespace ActuallyWorkingEmployees.Features.Packaging;

[HarmonyPatch(typeof(RouteListFieldUI), nameof(RouteListFieldUI.Start))]
[SourceNotice]
internal static class Awe_RouteListFieldUI_Start_Patch
{
    private static bool Prepare(MethodBase original)
    {
        // Harmony also calls Prepare with a null original, and that call must return true so the
        // class is kept for its real target.
        return original == null || NativeMethods.AllowPatch(original);
    }

    private static void Prefix(RouteListFieldUI __instance, out bool __state)
    {
        __state = false;
        try
        {
            int desired = RouteListRows.MaxOf(__instance);
            if (desired <= 0)
            {
                // Unbound: the Refresh prefix retries once it is bound.
                Core.Log?.Msg("[route-rows] " + __instance.name + " starts unbound; rows are checked on its next refresh.");
                return;
            }

            __state = RouteListRows.Ensure(__instance, desired);
        }
        catch (Exception e) { Core.Failed("route-rows: Start prefix", e); }
    }

    private static void Postfix(RouteListFieldUI __instance, bool __state)
    {
        try
        {
            RouteListRows.MarkStarted(__instance);

            // Rows were added: refresh so they show the current routes.
            if (__state)
            {
                // This Refresh runs through the Refresh patch too, whose postfix builds the
                // viewport and records the first route count; the Ensure below then finds the
                // viewport and returns.
                __instance.Refresh(__instance.Fields[0].Routes);
            }

            RouteListScroll.Ensure(__instance);
        }
        catch (Exception e) { Core.Failed("route-rows: Start postfix", e); }
    }
}

[HarmonyPatch(typeof(RouteListFieldUI), nameof(RouteListFieldUI.Refresh))]
[SourceNotice]
internal static class Awe_RouteListFieldUI_Refresh_Patch
{
    private static bool Prepare(MethodBase original)
    {
        return original == null || NativeMethods.AllowPatch(original);
    }

    // Normally a no-op: Start already grew the array. This covers a panel
    // that started unbound and was bound only afterwards.
    private static void Prefix(RouteListFieldUI __instance)
    {
        try
        {
            int desired = RouteListRows.MaxOf(__instance);
            if (desired > 0)
            {
                RouteListRows.Ensure(__instance, desired);
            }
        }
        catch (Exception e) { Core.Failed("route-rows: Refresh prefix", e); }
    }

    private static void Postfix(RouteListFieldUI __instance)
    {
        try
        {
            // Ensure runs first so the viewport exists before AfterRefresh looks it up.
            RouteListScroll.Ensure(__instance);

            var fields = __instance.Fields;
            if (fields != null && fields.Count > 0 && fields[0] != null)
            {
                RouteListScroll.AfterRefresh(__instance, fields[0].Routes.Count);
            }
        }
        catch (Exception e) { Core.Failed("route-scroll: Refresh postfix", e); }
    }
}
