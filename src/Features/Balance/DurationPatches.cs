using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using HarmonyLib;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Writes the botanist's tuned action times and water thresholds on the server, and remembers what was written
/// for the settings panel.
/// </summary>
internal static class DurationPatches
{
    /// <summary>The least distance the water level keeps above the critical water level.</summary>
    private const float PairGap = 0.05f;

    /// <summary>
    /// The clamp warning is logged once, then again only after the pair was valid in between.
    /// </summary>
    private static bool _clampLogged;

    /// <summary>
    /// Keyed by option instance. Holds the last write per option for the settings panel.
    /// </summary>
    private static readonly Dictionary<FloatOption, Reading> _seen = new();
    /// <summary>
    /// NaN marks a threshold that has not been written yet.
    /// </summary>
    private static float _critical = float.NaN;
    private static float _water = float.NaN;

    private struct Reading
    {
        internal float Result;
        internal float Before;
        internal float Value;
        internal bool PerUnit;
    }

    /// <summary>The duration last written for an option.</summary>
    internal static string Seen(FloatOption o)
    {
        if (!_seen.TryGetValue(o, out var r))
        {
            return "not seen yet";
        }

        return r.PerUnit
            ? Eff.F(r.Result) + " s (vanilla " + Eff.F(r.Before) + " s, " + Eff.F(r.Value) + " s per unit)"
            : Eff.F(r.Result) + " s";
    }

    /// <summary>The critical or the regular water threshold last written.</summary>
    internal static string SeenThreshold(string which)
    {
        var v = which == "critical" ? _critical : _water;
        return float.IsNaN(v) ? "not seen yet" : Eff.F(v);
    }

    /// <summary>Replaces the duration with the option's seconds.</summary>
    internal static void Fixed(ref float result, FloatOption o)
    {
        // Clients keep the game's duration.
        if (!Net.IsServer)
        {
            return;
        }

        try
        {
            if (!Vanilla.Active(o))
            {
                return;
            }

            // Replaces the duration outright. For example, a vanilla 4 s with the option at 2.5
            // gives 2.5 s.
            result = o.Value;
            _seen[o] = new Reading { Result = result, Value = o.Value };
        }
        catch (Exception ex)
        {
            Core.Caught("balance: duration " + o.Key, ex);
        }
    }

    /// <summary>Multiplies the duration by the option's seconds per unit.</summary>
    internal static void PerUnit(ref float result, FloatOption o)
    {
        if (!Net.IsServer)
        {
            return;
        }

        try
        {
            if (!Vanilla.Active(o))
            {
                return;
            }

            var before = result;
            // Example: a duration of 3 with the option at 2 gives 6. Both the 3 and the 6 are kept
            // for the panel.
            result = before * o.Value;
            _seen[o] = new Reading { Result = result, Before = before, Value = o.Value, PerUnit = true };
        }
        catch (Exception ex)
        {
            Core.Caught("balance: per-unit duration " + o.Key, ex);
        }
    }

    /// <summary>
    /// Reads both water levels, the defaults for options that are off. A water level not above the critical one is
    /// raised above it, and true is returned then.
    /// </summary>
    private static bool Pair(out float critical, out float water)
    {
        // An option that is off contributes its Default, so the pair is always checked with two
        // numbers.
        critical = Vanilla.Active(Options.BotanistCriticalWaterLevel) ? Options.BotanistCriticalWaterLevel.Value : Options.BotanistCriticalWaterLevel.Default;
        water = Vanilla.Active(Options.BotanistWaterLevel) ? Options.BotanistWaterLevel.Value : Options.BotanistWaterLevel.Default;
        // The comparison is strict, so equal levels are clamped as well.
        if (critical < water)
        {
            _clampLogged = false;
            return false;
        }

        var configured = water;
        // Example: critical 0.4 over water 0.3 gives water 0.45. Critical 0.98 gives 1, since the
        // level is capped at full.
        water = Math.Min(1f, critical + PairGap);
        if (!_clampLogged)
        {
            _clampLogged = true;
            Core.Log?.Warning("[bal-botanist] Critical water level " + Eff.F(critical) + " is not below water level " + Eff.F(configured) + "; the botanist uses " + Eff.F(water) + " as water level.");
        }

        return true;
    }

    /// <summary>Replaces the vanilla critical (0.2) or regular (0.3) watering threshold with the tuned one.</summary>
    internal static void Threshold(ref float threshold)
    {
        if (!Net.IsServer)
        {
            return;
        }

        try
        {
            // The requested threshold is recognised only by the vanilla value passed in. Any other
            // value passes through unchanged.
            var isCritical = Math.Abs(threshold - 0.2f) < 0.001f;
            var isWater = Math.Abs(threshold - 0.3f) < 0.001f;
            if (!isCritical && !isWater)
            {
                return;
            }

            // The pair is read before either branch so that a clamp can raise the water level even
            // while its own option is off.
            var clamped = Pair(out var critical, out var water);
            if (isCritical && Vanilla.Active(Options.BotanistCriticalWaterLevel))
            {
                threshold = critical;
                _critical = critical;
            }
            else if (isWater && (clamped || Vanilla.Active(Options.BotanistWaterLevel)))
            {
                threshold = water;
                _water = water;
            }
        }
        catch (Exception ex)
        {
            Core.Caught("balance: water threshold", ex);
        }
    }
}

/// <summary>
/// Scales the wait a botanist's PerformAction coroutine holds before its action to the option's seconds, on the
/// server. The coroutine class is found by its waiting-time field, its generated name is not known at compile time.
/// Without it the vanilla times stay and a warning is logged.
/// </summary>
[HarmonyPatch]
internal static class Awe_GrowAction_Duration_Patch
{
    /// <summary>The waiting-time local of the PerformAction coroutine.</summary>
    private const string WaitField = "_waitTime_5__2";

    /// <summary>The state field's name in the generated coroutine class.</summary>
    private const string StateFieldName = "__1__state";

    /// <summary>The owner field's name in the generated coroutine class.</summary>
    private const string SelfFieldName = "__4__this";

    /// <summary>The coroutine's MoveNext the patch targets.</summary>
    private static System.Reflection.MethodInfo? _target;

    /// <summary>The state field of the generated coroutine class.</summary>
    private static System.Reflection.PropertyInfo? _state;

    /// <summary>The owner field of the generated coroutine class.</summary>
    private static System.Reflection.PropertyInfo? _owner;

    /// <summary>The waiting-time local in the generated coroutine class.</summary>
    private static System.Reflection.PropertyInfo? _wait;

    /// <summary>One PerformAction override and the option its time counts towards.</summary>
    private struct Target
    {
        /// <summary>
        /// The behaviour type, matched by name against the owner's runtime type.
        /// </summary>
        internal Type Type;
        internal Func<FloatOption> Option;
        internal bool PerUnit;
    }

    /// <summary>The behaviour types whose action time an option sets, the harvests per unit.</summary>
    private static readonly Target[] _targets =
    {
        new() { Type = typeof(AddSoilToGrowContainerBehaviour), Option = () => Options.BotanistSoilTime },
        new() { Type = typeof(ApplyAdditiveToGrowContainerBehaviour), Option = () => Options.BotanistAdditiveTime },
        new() { Type = typeof(ApplySpawnToMushroomBedBehaviour), Option = () => Options.BotanistMushroomBedTime },
        new() { Type = typeof(SowSeedInPotBehaviour), Option = () => Options.BotanistSowTime },
        new() { Type = typeof(WaterPotBehaviour), Option = () => Options.BotanistWaterTime },
        new() { Type = typeof(HarvestPotBehaviour), Option = () => Options.BotanistHarvestTimePerUnit, PerUnit = true },
        new() { Type = typeof(HarvestMushroomBedBehaviour), Option = () => Options.BotanistMushroomHarvestTimePerUnit, PerUnit = true },
    };

    /// <summary>
    /// Finds the nested coroutine class with the waiting-time local, together with its state and owner fields and
    /// its MoveNext.
    /// </summary>
    private static System.Reflection.MethodBase? Find()
    {
        // A found target is reused. A failed search leaves _target null, so every call searches
        // and warns again.
        if (_target != null)
        {
            return _target;
        }

        // Il2CppInterop exposes the coroutine's fields as properties, hence GetProperty.
        foreach (var nested in typeof(GrowContainerBehaviour).GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            var wait = nested.GetProperty(WaitField, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (wait == null)
            {
                continue;
            }

            _wait = wait;
            _state = nested.GetProperty(StateFieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            _owner = nested.GetProperty(SelfFieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            _target = nested.GetMethod("MoveNext", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
            // All three members are required. If any is missing, the patch is left off rather than
            // half applied.
            if (_state == null || _owner == null || _target == null)
            {
                Core.Log?.Warning("[bal-botanist] the PerformAction coroutine " + nested.Name + " lacks state, owner or MoveNext; botanist action times keep their vanilla values.");
                // Cleared so that Prepare sees no target.
                _target = null;
                return null;
            }

            return _target;
        }

        Core.Log?.Warning("[bal-botanist] no PerformAction coroutine with " + WaitField + " in GrowContainerBehaviour; botanist action times keep their vanilla values.");
        return null;
    }

    /// <summary>Skips the patch when no coroutine was found or the target is refused.</summary>
    private static bool Prepare(System.Reflection.MethodBase? original) => original != null ? NativeMethods.AllowPatch(original) : Find() != null;

    /// <summary>The target is chosen at patch time.</summary>
    private static System.Reflection.MethodBase? TargetMethod() => Find();

    /// <summary>Notes whether this MoveNext starts from state 0, the coroutine's first run, on the server.</summary>
    private static void Prefix(object __instance, out bool __state)
    {
        // Defaults to false, so a failed read skips the postfix.
        __state = false;
        try
        {
            // Only the run from state 0 is flagged, so later resumptions of the same coroutine do
            // not scale the wait again.
            __state = Net.IsServer && (int)_state!.GetValue(__instance)! == 0;
        }
        catch (Exception ex)
        {
            Core.Caught("balance: action time state", ex);
        }
    }

    /// <summary>Scales the wait after the coroutine's first MoveNext.</summary>
    private static void Postfix(object __instance, bool __state)
    {
        if (!__state)
        {
            return;
        }

        try
        {
            Scale(__instance);
        }
        catch (Exception ex)
        {
            Core.Caught("balance: action time", ex);
        }
    }

    /// <summary>Writes the option's seconds into the wait local.</summary>
    private static void Scale(object routine)
    {
        var owner = _owner!.GetValue(routine) as GrowContainerBehaviour;
        if (owner == null)
        {
            Reliability.Rel.MsgOnce("duration:null", "[bal-botanist] a PerformAction coroutine has no behaviour, its action time is left unchanged.");
            return;
        }

        var runtime = Reliability.Rel.TypeName(owner);
        var gameSeconds = owner.GetActionDuration();
        if (!TryWanted(owner, gameSeconds, out var want))
        {
            Reliability.Rel.MsgOnce("duration:other:" + runtime, "[bal-botanist] " + runtime + " has no action time option, its value is left unchanged.");
            return;
        }

        // An unchanged time means a client, an option that is off, or an option at the vanilla
        // value. The wait stays as it is.
        if (Math.Abs(want - gameSeconds) < 0.0001f)
        {
            return; // No change at default or while off.
        }

        // A vanilla time of zero or less cannot serve as the divisor.
        if (gameSeconds <= 0f)
        {
            Reliability.Rel.MsgOnce("duration:zero:" + runtime, "[bal-botanist] " + runtime + " has a vanilla action time of " + Eff.F(gameSeconds) + " s, its option is left out.");
            return;
        }

        // Scales the wait by the ratio of the tuned to the vanilla action time.
        var wait = (float)_wait!.GetValue(routine)! * Math.Max(0f, want) / gameSeconds;
        // Example: wait 5 s, vanilla action 5 s, tuned 2 s gives a wait of 2 s. A negative
        // tuned time gives zero.
        _wait.SetValue(routine, wait);
    }

    /// <summary>Seconds the behaviour's action takes with its option applied, as Scale sets it; the game's time without one.</summary>
    internal static float WantedSeconds(GrowContainerBehaviour b)
    {
        TryWanted(b, b.GetActionDuration(), out var want);
        return want;
    }

    /// <summary>
    /// In <paramref name="want"/>, the game's action time <paramref name="gameSeconds"/> with the option of the behaviour's target applied; false, with the game's time unchanged,
    /// when no target has an option for its type.
    /// </summary>
    private static bool TryWanted(GrowContainerBehaviour b, float gameSeconds, out float want)
    {
        want = gameSeconds;
        // Compared by type name, since the owner is typed as the base behaviour.
        var runtime = Reliability.Rel.TypeName(b);
        foreach (var t in _targets)
        {
            // The first matching target handles the owner and ends the search.
            if (t.Type.Name != runtime)
            {
                continue;
            }

            if (t.PerUnit)
            {
                DurationPatches.PerUnit(ref want, t.Option());
            }
            else
            {
                DurationPatches.Fixed(ref want, t.Option());
            }

            return true;
        }

        return false;
    }
}
