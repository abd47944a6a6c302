using System.Collections.Generic;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using HarmonyLib;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Remembers when a sprinkler last sprayed each pot, so the botanist can leave pots a sprinkler covers
/// (<see cref="Options.BotanistUseSprinklers"/>).
/// </summary>
internal static class SprinklerCoverage
{
    /// <summary>The last 3 game hours count as covered.</summary>
    private const int CoveredMinutes = 180;

    /// <summary>Game minute of the last spray, keyed by the pot's instance id.</summary>
    private static readonly Dictionary<int, int> _sprayed = new();

    private static int Now => TimeManager.Instance != null ? TimeManager.Instance.GetTotalMinSum() : 0;

    internal static void Sprayed(GrowContainer container)
    {
        if (container != null) _sprayed[container.GetInstanceID()] = Now;
    }

    /// <summary>True when the option is on and a sprinkler sprayed the container within the last 3 game hours.</summary>
    internal static bool Refuses(GrowContainer container)
        => Options.BotanistUseSprinklers.Value && container != null
            && _sprayed.TryGetValue(container.GetInstanceID(), out var at) && Now - at < CoveredMinutes;
}

[HarmonyPatch(typeof(Sprinkler), nameof(Sprinkler.ApplyWater))]
internal static class Awe_Sprinkler_ApplyWater_Patch
{
    private static bool Prepare(System.Reflection.MethodBase? original) => original == null || NativeMethods.AllowPatch(original);

    private static void Postfix(Sprinkler __instance)
    {
        foreach (var pot in __instance.Pots) SprinklerCoverage.Sprayed(pot);
    }
}
