using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Tools;
using MelonLoader;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>One station duration an employee's current action counts towards.</summary>
internal sealed class ActSpec
{
    internal readonly FloatOption Option;
    internal readonly float VanillaSeconds;

    internal ActSpec(FloatOption option, float vanillaSeconds)
    {
        this.Option = option;
        this.VanillaSeconds = vanillaSeconds;
    }
}

/// <summary>
/// Scales an employee's work speed so the current station action takes the option's seconds instead of the
/// vanilla ones.
/// </summary>
internal static class WorkSpeed
{
    internal const string Label = "AWE.balance";

    /// <summary>
    /// The wanted seconds and the base speed at the time the factor was written, kept for the
    /// settings panel.
    /// </summary>
    private struct Reading
    {
        internal float Want;
        internal float Base;
    }

    /// <summary>
    /// Factor per employee instance ID. An employee without an entry has nothing from this mod on
    /// its work speed stack.
    /// </summary>
    private static readonly Dictionary<int, float> _applied = new();
    private static readonly Dictionary<string, Reading> _live = new();

    /// <summary>Remembers the seconds and the base speed last written for an option.</summary>
    internal static void Note(string optionKey, float seconds, float baseSpeed) => _live[optionKey] = new Reading { Want = seconds, Base = baseSpeed };

    /// <summary>Clears the remembered factors and readings.</summary>
    internal static void Clear()
    {
        _applied.Clear();
        _live.Clear();
    }

    /// <summary>The seconds the last pass wrote, over the work speed it ran at.</summary>
    internal static string LiveSeconds(string optionKey) => _live.TryGetValue(optionKey, out var r)
        ? (r.Want / Math.Max(r.Base, 0.0001f)).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " s at work speed " + r.Base.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
        : "not seen yet";

    /// <summary>Drives one employee by its current action.</summary>
    internal static void Drive(Employee e, float baseSpeed, Dictionary<Act, ActSpec> specs)
    {
        var beh = e.Behaviour != null ? e.Behaviour.activeBehaviour : null;
        var kind = ActionKinds.Of(beh);
        // With no action, or an action without a spec, the factor is the base speed alone. A base
        // of one then removes any earlier entry in Apply.
        var factor = baseSpeed;
        if (kind != Act.None && specs.TryGetValue(kind, out var spec))
        {
            var want = spec.Option.Value;

            // At the vanilla duration the base speed stays untouched.
            if (Math.Abs(want - spec.VanillaSeconds) > 0.0001f && want > 0f)
            {
                // Example: vanilla 10 s, option 5 s, base speed 1 gives factor 2. Twice the speed
                // halves the duration.
                factor = baseSpeed * (spec.VanillaSeconds / want);
                Note(spec.Option.Key, want, baseSpeed);
            }
        }

        Apply(e, factor);
    }

    /// <summary>
    /// Adds the factor to the employee's work speed stack under the mod's label, and removes it again at factor one.
    /// </summary>
    private static void Apply(Employee e, float factor)
    {
        var wsc = e.WorkSpeedController;
        if (wsc == null)
        {
            Throttle.Warn("balance: work speed", "Employee " + e.name + " has no WorkSpeedController.", 30f);
            return;
        }

        var id = e.GetInstanceID();
        var had = _applied.TryGetValue(id, out var old);
        // A factor within 0.0005 of one counts as none. Any existing entry is removed rather than
        // rewritten as one.
        if (Math.Abs(factor - 1f) < 0.0005f)
        {
            if (had)
            {
                wsc.Remove(Label);
                _applied.Remove(id);
            }

            return;
        }

        // An unchanged factor is not re-added, so the stack is not rewritten on every pass.
        if (had && Math.Abs(old - factor) < 0.0005f)
        {
            return;
        }

        // Remove matches entries by this fixed label.
        wsc.Add(new FloatStack.StackEntry(Label, factor, FloatStack.EStackMode.Override, 100));
        _applied[id] = factor;
    }

    /// <summary>The factor this mod last applied, one while none is applied.</summary>
    internal static float AppliedFactor(Employee e) => _applied.TryGetValue(e.GetInstanceID(), out var f) ? f : 1f;
}
