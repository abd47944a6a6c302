using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using ActuallyWorkingEmployees.Features.Reliability;
using HarmonyLib;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace ActuallyWorkingEmployees.Features.Balance
{
    // Each patches the one action behaviour whose duration the option owns, so an
    // option cannot move another station.
    internal static class DurationPatches
    {
        /// <summary>
        /// Before and PerUnit are filled only by the per-unit form.
        /// </summary>
        private struct Reading { internal float Result, Before, Value; internal bool PerUnit; }
        private static readonly Dictionary<FloatOption, Reading> _seen = new Dictionary<FloatOption, Reading>();
        /// <summary>
        /// Both stay NaN until a threshold is moved, and SeenThreshold shows NaN as not seen yet.
        /// </summary>
        private static float _critical = float.NaN, _water = float.NaN;
        internal static string Seen(FloatOption o)
        {
            Reading r;
            if (!_seen.TryGetValue(o, out r)) return "not seen yet";
            return r.PerUnit
                ? Eff.F(r.Result) + " s (vanilla " + Eff.F(r.Before) + " s, " + Eff.F(r.Value) + " s per unit)"
                : Eff.F(r.Result) + " s";
        }
        internal static string SeenThreshold(string which)
        {
            float v = which == "critical" ? _critical : _water;
            return float.IsNaN(v) ? "not seen yet" : Eff.F(v);
        }
        /// <summary>
        /// The forced water level sits this far above critical. For example, critical 0.4 gives
        /// 0.45, and critical 0.98 is capped at 1.
        /// </summary>
        private const float PairGap = 0.05f;
        /// <summary>
        /// The flag is cleared once the pair is valid again, so the warning fires once per
        /// conflict.
        /// </summary>
        private static bool _clampLogged;

        // Fixed patch body: replace the duration with the configured time.
        internal static void Fixed(ref float result, FloatOption o)
        {
            if (!Net.IsServer) return; // only the machine that simulates the action may edit it
            try
            {
                // An inactive option leaves the game's duration as it is.
                if (!Vanilla.Active(o)) return;
                result = o.Value;
                _seen[o] = new Reading { Result = result, Value = o.Value };
            }
            catch (Exception e) { Core.Caught("balance: duration " + o.Key, e); }
        }
        // Per-unit patch body: multiply vanilla duration by per-item configured time.
        internal static void PerUnit(ref float result, FloatOption o)
        {
            if (!Net.IsServer) return; // only the machine that simulates the action may edit it
            try
            {
                if (!Vanilla.Active(o)) return;
                float before = result;
                // For example, a vanilla 6 s with option 1.5 gives 9 s.
                result = before * o.Value;
                _seen[o] = new Reading { Result = result, Before = before, Value = o.Value, PerUnit = true };
            }
            catch (Exception e) { Core.Caught("balance: per-unit duration " + o.Key, e); }
        }

        // The pair as the player set it; the water level is raised above the critical level
        // when it is not below it.
        private static bool Pair(out float critical, out float water)
        {
            // An inactive option falls back to its default, so the comparison always has both
            // levels.
            critical = Vanilla.Active(Options.BotanistCriticalWaterLevel) ? Options.BotanistCriticalWaterLevel.Value : Options.BotanistCriticalWaterLevel.Default;
            water = Vanilla.Active(Options.BotanistWaterLevel) ? Options.BotanistWaterLevel.Value : Options.BotanistWaterLevel.Default;
            // A valid pair has critical strictly below water, so equal values are forced apart
            // too.
            if (critical < water) { _clampLogged = false; return false; }
            float setWater = water;
            water = Math.Min(1f, critical + PairGap);
            if (!_clampLogged)
            {
                _clampLogged = true;
                Core.Log?.Warning("[bal-botanist] Critical water level " + Eff.F(critical) + " is not below water level " + Eff.F(setWater) + "; the botanist uses " + Eff.F(water) + " as water level.");
            }
            return true;
        }

        internal static void Threshold(ref float threshold)
        {
            if (!Net.IsServer) return;
            try
            {
                // The incoming threshold is matched against these two values to tell which level
                // is being asked for. Any other value passes through unchanged.
                bool isCritical = Math.Abs(threshold - 0.2f) < 0.001f;
                bool isWater = Math.Abs(threshold - 0.3f) < 0.001f;
                if (!isCritical && !isWater) return; // not one of the botanist's thresholds

                float critical, water;
                bool forced = Pair(out critical, out water);
                // Each option only moves the threshold it owns, unless the pair had to be
                // forced apart.
                if (isCritical && Vanilla.Active(Options.BotanistCriticalWaterLevel))
                { threshold = critical; _critical = critical; }
                else if (isWater && (forced || Vanilla.Active(Options.BotanistWaterLevel)))
                { threshold = water; _water = water; }
            }
            catch (Exception e) { Core.Caught("balance: water threshold", e); }
        }
    }

    // A duration option is owned by the behaviour that runs the action. The harvest
    // behaviours return a quantity times a per-unit time, so they take the per-unit form.
    [HarmonyPatch]
    internal static class Awe_GrowAction_Duration_Patch
    {
        // The Botanist's own GetActionDuration implementations, each with its own
        // option, declared once so a moved or renamed type is noticed in one place.
        private struct Target { internal Type Type; internal Func<FloatOption> Option; internal bool PerUnit; }

        /// <summary>
        /// Postfix matches on type name and stops at the first match, so each name must appear only
        /// once here.
        /// </summary>
        private static readonly Target[] _targets =
        {
            new Target { Type = typeof(AddSoilToGrowContainerBehaviour), Option = () => Options.BotanistSoilTime },
            new Target { Type = typeof(ApplyAdditiveToGrowContainerBehaviour), Option = () => Options.BotanistAdditiveTime },
            new Target { Type = typeof(ApplySpawnToMushroomBedBehaviour), Option = () => Options.BotanistMushroomBedTime },
            new Target { Type = typeof(SowSeedInPotBehaviour), Option = () => Options.BotanistSowTime },
            new Target { Type = typeof(WaterPotBehaviour), Option = () => Options.BotanistWaterTime },
            new Target { Type = typeof(HarvestPotBehaviour), Option = () => Options.BotanistHarvestTimePerUnit, PerUnit = true },
            new Target { Type = typeof(HarvestMushroomBedBehaviour), Option = () => Options.BotanistMushroomHarvestTimePerUnit, PerUnit = true },
        };

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            List<System.Reflection.MethodBase> methods = new List<System.Reflection.MethodBase>();
            foreach (Target target in _targets)
            {
                // Only a method declared on the type itself counts. A missing one is skipped with
                // a warning, so the remaining targets are still patched.
                System.Reflection.MethodBase m = AccessTools.DeclaredMethod(target.Type, "GetActionDuration", Type.EmptyTypes);
                if (m == null)
                {
                    MelonLoader.MelonLogger.Warning("[Actually Working Employees] " + target.Type.Name + ".GetActionDuration not found, its action time option has no effect.");
                    continue;
                }
                methods.Add(m);
            }

            // Several targets may share one native address; each address is patched once.
            return NativeMethods.OnePerAddress("GetActionDuration", methods);
        }

        /// <summary>
        /// Runs after the game has computed __result, which is then overwritten or scaled.
        /// </summary>
        private static void Postfix(GrowContainerBehaviour __instance, ref float __result)
        {
            if (__instance == null)
            {
                Rel.MsgOnce("duration:null", "[bal-botanist] GetActionDuration ran without an instance, its value is left unchanged.");
                return;
            }

            // Keyed by the instance's own type, not by which target method was patched:
            // one address serves several types, so the patched method does not say which
            // one ran.
            string runtimeType = Rel.TypeName(__instance);
            foreach (Target target in _targets)
            {
                // The first target whose type name matches the running instance decides.
                if (target.Type.Name != runtimeType) continue;
                if (target.PerUnit) DurationPatches.PerUnit(ref __result, target.Option());
                else DurationPatches.Fixed(ref __result, target.Option());
                return;
            }

            // Logged once per runtime type.
            Rel.MsgOnce("duration:other:" + runtimeType, "[bal-botanist] GetActionDuration code is shared with " + runtimeType + ", its value is left unchanged.");
        }
    }

    // Moves the botanist's watering thresholds, and refuses pots a sprinkler covers.
    [HarmonyPatch(
        typeof(WaterPotBehaviour),
        "AreTaskConditionsMetForContainer",
        new Type[] { typeof(GrowContainer), typeof(float) })]
    internal static class Awe_WaterThreshold_Patch
    {
        private static bool Prepare(System.Reflection.MethodBase original)
        {
            // Harmony calls Prepare once with null before the target is resolved. Returning true
            // lets it go on to the per-method check.
            return original == null || NativeMethods.AllowPatch(original);
        }

        private static bool Prefix(GrowContainer container, ref float wateringThreshold, ref bool __result)
        {
            // Changing the ref parameter reaches the original method whenever it runs.
            DurationPatches.Threshold(ref wateringThreshold);

            // Refused before anything runs, so the task is not started at all.
            if (SprinklerCoverage.Refuses(container))
            {
                __result = false;
                // Returning false skips the original, so the false __result is what the caller
                // sees.
                return false;
            }
            return true;
        }
    }
}
