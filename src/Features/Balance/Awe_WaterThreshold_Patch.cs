using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using HarmonyLib;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Applies the tuned watering thresholds to the botanist's watering check, and refuses containers that
/// <see cref="SprinklerCoverage"/> rejects.
/// </summary>
[HarmonyPatch(typeof(WaterPotBehaviour), "AreTaskConditionsMetForContainer", typeof(GrowContainer), typeof(float))]
internal static class Awe_WaterThreshold_Patch
{
    private static bool Prepare(System.Reflection.MethodBase? original) => original == null || NativeMethods.AllowPatch(original);

    private static bool Prefix(GrowContainer container, ref float wateringThreshold, ref bool __result)
    {
        // The threshold argument is rewritten first, so when the original runs it sees the tuned
        // value.
        DurationPatches.Threshold(ref wateringThreshold);
        if (SprinklerCoverage.Refuses(container))
        {
            // Skipping the original with false reports the container as not needing water.
            __result = false;
            return false;
        }

        return true;
    }
}
