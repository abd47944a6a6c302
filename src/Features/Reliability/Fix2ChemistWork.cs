/*
 * Patches Chemist.IsAnyWorkInProgress with a Harmony postfix that passes its result to Apply, and
 * polls the employees once a second from Tick to find idle chemists. Tick casts each employee to
 * Chemist and hands it to CheckIdle. CheckIdle gathers enabled work behaviours through EnabledWork
 * and records in _idleSince when idleness began. Once the timeout has passed, it disables those
 * behaviours inside a Fix3LockLeak batch. Both paths are switched by the same option through
 * Rel.Gate, and Reset forgets every idle timer.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Compat;
using WelteNia;
using HarmonyLib;
using ActuallyWorkingEmployees.Infrastructure;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;

namespace ActuallyWorkingEmployees.Features.Reliability
{
    /// <summary>
    /// Two fixes for the chemist. A running StartCauldronBehaviour is counted as work in progress, which
    /// Chemist.IsAnyWorkInProgress does not do on its own. And a chemist whose work tasks are enabled while none of
    /// them runs for longer than the configured timeout gets those tasks disabled.
    /// </summary>
    [SourceNotice("ActuallyWorkingEmployees by Sample Modder, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class Fix2ChemistWork : IFeature
    {
        internal const string FeatureName = "fix2-chemist-work";

        /// <summary>
        /// Keyed by instance ID, holding the Time.time at which the chemist was first seen idle
        /// with work enabled; the entry is dropped as soon as he is busy, has no enabled work or is
        /// reset, so the next idle period is timed from scratch.
        /// </summary>
        private static readonly Dictionary<int, float> _idleSince = new Dictionary<int, float>();
        private static readonly List<Employee> _employees = new List<Employee>();
        /// <summary>
        /// Scratch list shared by every EnabledWork call and overwritten on each one, so its
        /// contents are only valid until the next call.
        /// </summary>
        private static readonly List<Behaviour> _enabledWork = new List<Behaviour>();

        private static int _cauldronWork, _resets;

        private float _next;

        public string Name => FeatureName;
        public void Init() { }
        /// <summary>
        /// Only the idle timers are cleared; the counters shown in Status keep running.
        /// </summary>
        public void Reset() { _idleSince.Clear(); }

        public string Status => "on=" + (Options.FixChemistWorkInProgress.Value ? 1 : 0) + " cauldronWork=" + _cauldronWork + " idleResets=" + _resets;

        /// <summary>Reports work in progress while the chemist's cauldron behaviour is active. Never clears a true result.</summary>
        internal static void Apply(Chemist chemist, ref bool result)
        {
            // Apply can only raise false to true, so a chemist the game already reports as busy is
            // left untouched.
            if (result)
            {
                return;
            }
            if (!Rel.Gate(FeatureName, Options.FixChemistWorkInProgress.Value))
            {
                return;
            }
            var cauldron = chemist.StartCauldronBehaviour;
            if (cauldron == null || !cauldron.Active)
            {
                return;
            }
            result = true;
            _cauldronWork++;
        }

        public void Tick(float dt)
        {
            if (Time.time < _next)
            {
                return;
            }
            // Throttles the scan to once per second; _next starts at zero, so the first call
            // always runs.
            _next = Time.time + 1.0f;

            if (!Rel.Gate(FeatureName, Options.FixChemistWorkInProgress.Value))
            {
                return;
            }

            Rel.EmployeesInto(_employees);
            for (var i = 0; i < _employees.Count; i++)
            {
                var emp = _employees[i];
                // Each chemist is checked in its own try, so one that throws does not stop the
                // others from being checked.
                try
                {
                    var chemist = emp.TryCast<Chemist>();
                    if (chemist != null)
                    {
                        CheckIdle(chemist, false);
                    }
                }
                catch (Exception e)
                {
                    Core.Caught("fix2: idle check " + Rel.Name(emp), e);
                }
            }
        }

        /// <summary>Every behaviour of the chemist that is switched on and that is one of his chores.</summary>
        private static List<Behaviour> EnabledWork(Chemist c)
        {
            var work = _enabledWork;
            work.Clear();
            // A null list is treated like an empty one, and the caller then sees no enabled work.
            var enabled = c.Behaviour.enabledBehaviours;
            if (enabled == null)
            {
                return work;
            }
            for (var i = 0; i < enabled.Count; i++)
            {
                var b = enabled[i];
                if (b != null && Rel.IsWork(b))
                {
                    work.Add(b);
                }
            }
            return work;
        }

        /// <summary>A chemist with work enabled and no behaviour running for longer than <c>ChemistIdleTimeout</c>,
        /// or at once when forced, has every enabled task disabled in one batch.</summary>
        private static void CheckIdle(Chemist c, bool force)
        {
            var key = c.GetInstanceID();
            if (c.Behaviour == null)
            {
                Rel.MsgOnce("fix2:nobeh:" + key, "[fix2-chemist-work] " + Rel.Name(c) + " has no behaviour component.");
                return;
            }

            var work = EnabledWork(c);
            // A running behaviour means he is not idle, and no enabled work means there is nothing
            // to reset; either case restarts the timer.
            if (c.Behaviour.activeBehaviour != null || work.Count == 0)
            {
                _idleSince.Remove(key);
                return;
            }

            // The first idle tick only starts the timer. For example, with a 30 s timeout and
            // idleness first seen at t=100, the reset happens on the first tick at t>=130, unless
            // forced.
            if (!_idleSince.TryGetValue(key, out float since))
            {
                _idleSince[key] = Time.time;
                since = Time.time;
            }

            float idle = Time.time - since;
            if (!force && idle < Options.ChemistIdleTimeout.Value)
            {
                return;
            }
            // When Rel.Enter refuses, the timer is kept, so a later tick tries again.
            if (!Rel.Enter("fix2.reset"))
            {
                return;
            }
            try
            {
                _idleSince.Remove(key);
                string what = "[Fix2] reset " + Rel.Name(c) + ": " + work.Count + " task(s) enabled but none running for " + idle.ToString("F1") + " s (" + string.Join(", ", work.ConvertAll(Rel.TypeName)) + ").";
                if (force)
                {
                    Core.Log?.Msg(what);
                }
                else
                {
                    Rel.Action("fix2.reset", what);
                }

                int count = work.Count;
                // The loop works on a fixed array copy rather than on the shared _enabledWork
                // list.
                var tasks = new Behaviour[count];
                work.CopyTo(tasks);
                Fix3LockLeak.BeginBatch();
                try
                {
                    for (var i = 0; i < count; i++)
                    {
                        tasks[i].Disable_Networked(null);
                    }
                }
                finally
                {
                    // Runs in finally, so the batch is closed even when a disable throws.
                    Fix3LockLeak.EndBatch(c, "idle reset of " + count + " task(s)");
                }

                // Only reached when every disable returned; an exception skips the count and
                // surfaces in Tick's catch.
                _resets++;
            }
            finally
            {
                Rel.Leave("fix2.reset");
            }
        }
    }

    // Counts a running cauldron task as work in progress for the chemist.
    [HarmonyPatch(typeof(Chemist), nameof(Chemist.IsAnyWorkInProgress))]
    [SourceNotice("ActuallyWorkingEmployees by Sample Modder, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Awe_Fix2_IsAnyWorkInProgress_Patch
    {
        /// <summary>
        /// Harmony may call Prepare with a null original, which is accepted; otherwise
        /// NativeMethods.AllowPatch decides whether this target is patched.
        /// </summary>
        private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);

        /// <summary>
        /// __result is taken by ref so the postfix can raise what the original returned.
        /// </summary>
        private static void Postfix(Chemist __instance, ref bool __result)
        {
            if (!Rel.Enter("fix2.isanywork"))
            {
                return;
            }
            try
            {
                Fix2ChemistWork.Apply(__instance, ref __result);
            }
            catch (Exception e)
            {
                Core.Failed("fix2: IsAnyWorkInProgress postfix", e);
            }
            finally
            {
                Rel.Leave("fix2.isanywork");
            }
        }
    }
}
