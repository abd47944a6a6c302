/*
 * Makes chemists count as working while their cauldron behaviour is active, by raising the result
 * of IsAnyWorkInProgress through a Harmony postfix, and about once a second checks every chemist
 * for idleness. A chemist with enabled chore behaviours but no active behaviour is timed in
 * _idleSince, keyed by instance id. After ChemistIdleTimeout seconds of idleness, all of those
 * behaviours are disabled inside one Fix3LockLeak batch. The timer is dropped whenever a behaviour
 * runs or no work is enabled, so the idleness must be unbroken.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Compat;
using HarmonyLib;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;

namespace ActuallyWorkingEmployees.Features.Reliability;

/// <summary>A chemist whose cauldron is running reports no work in progress, and a chemist with tasks enabled can sit idle with none of them running.</summary>
internal sealed class Fix2ChemistWork : IFeature
{
    internal const string FeatureName = "fix2-chemist-work";

    /// <summary>
    /// Maps instance id to the Time.time at which the chemist was first seen idle; an entry lives
    /// only while the chemist stays idle.
    /// </summary>
    private static readonly Dictionary<int, float> _idleSince = new();
    private static readonly List<Employee> _employees = new();
    /// <summary>
    /// Shared buffer returned by EnabledWork; each call clears it, so its contents hold only until
    /// the next call.
    /// </summary>
    private static readonly List<Behaviour> _enabledWork = new();

    private static int _cauldronWork, _resets;

    private float _next;

    public string Name => FeatureName;

    public void Init()
    {
    }

    public void Reset() => _idleSince.Clear();

    public string Status => "on=" + (Options.FixChemistWorkInProgress.Value ? 1 : 0) +
                            " cauldronWork=" + _cauldronWork + " idleResets=" + _resets;

    /// <summary>Reports work in progress while the chemist's cauldron behaviour is active. Never clears a true result.</summary>
    internal static void Apply(Chemist chemist, ref bool result)
    {
        // The patch only turns false into true; a result the game already set to true is kept.
        if (result) return;
        if (!Rel.Gate(FeatureName, Options.FixChemistWorkInProgress.Value)) return;

        StartCauldronBehaviour c = chemist.StartCauldronBehaviour;
        if (c == null || !c.Active) return;

        result = true;
        _cauldronWork++;
    }

    public void Tick(float dt)
    {
        if (Time.time < _next) return;
        // Throttles the scan to at most one pass per second, whatever the frame rate.
        _next = Time.time + 1.0f;

        if (!Rel.Gate(FeatureName, Options.FixChemistWorkInProgress.Value)) return;

        Rel.EmployeesInto(_employees);
        for (int i = 0; i < _employees.Count; i++)
        {
            Employee e = _employees[i];
            try
            {
                Chemist c = e.TryCast<Chemist>();
                if (c == null) continue;
                CheckIdle(c, false);
            }
            catch (Exception ex) { Core.Caught("fix2: idle check " + Rel.Name(e), ex); }
        }
    }

    /// <summary>Every behaviour of the chemist that is switched on and that is one of his chores.</summary>
    private static List<Behaviour> EnabledWork(Chemist c)
    {
        _enabledWork.Clear();
        Il2CppSystem.Collections.Generic.List<Behaviour> enabled = c.Behaviour.enabledBehaviours;
        if (enabled == null) return _enabledWork;

        for (int i = 0; i < enabled.Count; i++)
        {
            Behaviour b = enabled[i];
            if (b != null && Rel.IsWork(b)) _enabledWork.Add(b);
        }

        return _enabledWork;
    }

    /// <summary>A chemist with work enabled and no behaviour running for longer than <c>ChemistIdleTimeout</c>,
    /// or at once when forced, has every enabled task disabled in one batch.</summary>
    private static void CheckIdle(Chemist c, bool force)
    {
        int id = c.GetInstanceID();
        if (c.Behaviour == null)
        {
            Rel.MsgOnce("fix2:nobeh:" + id, "[fix2-chemist-work] " + Rel.Name(c) + " has no behaviour component.");
            return;
        }

        List<Behaviour> work = EnabledWork(c);
        // A running behaviour, or no enabled chores, means the chemist is not stuck, so any idle
        // timer is dropped.
        if (c.Behaviour.activeBehaviour != null || work.Count == 0)
        {
            _idleSince.Remove(id);
            return;
        }

        // The first idle sighting starts the clock at zero; with a timeout of 30 and one-second
        // ticks, the reset happens on roughly the 31st idle tick.
        if (!_idleSince.TryGetValue(id, out float since)) { _idleSince[id] = Time.time; since = Time.time; }
        float idle = Time.time - since;

        if (!force && idle < Options.ChemistIdleTimeout.Value) return;

        // Rel.Enter and the Rel.Leave in the finally are paired; the reset is skipped when Enter
        // refuses.
        if (!Rel.Enter("fix2.reset")) return;
            try
            {
            // Cleared first so that, if the chemist is still idle afterwards, a fresh timeout
            // starts.
            _idleSince.Remove(id);

            string msg = "[Fix2] reset " + Rel.Name(c) + ": " + work.Count + " task(s) enabled but none running for " +
                         idle.ToString("F1") + " s (" + string.Join(", ", work.ConvertAll(Rel.TypeName)) + ").";
            if (force) Core.Log?.Msg(msg); else Rel.Action("fix2.reset", msg);

            int n = work.Count;
            // The disable loop runs over a copy, so it does not depend on the shared _enabledWork
            // buffer, which any later EnabledWork call clears.
            Behaviour[] list = new Behaviour[n];
            work.CopyTo(list);

            // The finally makes sure EndBatch runs even if one of the disables throws.
            Fix3LockLeak.BeginBatch();
            try
            {
                for (int i = 0; i < n; i++) list[i].Disable_Networked(null);
            }
            finally
            {
                Fix3LockLeak.EndBatch(c, "idle reset of " + n + " task(s)");
            }

            _resets++;
        }
        finally { Rel.Leave("fix2.reset"); }
    }
}

[HarmonyPatch(typeof(Chemist), nameof(Chemist.IsAnyWorkInProgress))]
internal static class Awe_Fix2_IsAnyWorkInProgress_Patch
{
    /// <summary>
    /// Harmony may call Prepare with null before it names a target, so that case returns true;
    /// otherwise NativeMethods decides.
    /// </summary>
    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);

    private static void Postfix(Chemist __instance, ref bool __result)
    {
        // When Rel.Enter refuses, the game's result is left untouched.
        if (!Rel.Enter("fix2.isanywork")) return;
            try { Fix2ChemistWork.Apply(__instance, ref __result); }
        catch (Exception e) { Core.Failed("fix2: IsAnyWorkInProgress postfix", e); }
        finally { Rel.Leave("fix2.isanywork"); }
    }
}
