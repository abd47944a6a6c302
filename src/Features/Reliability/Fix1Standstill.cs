using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Compat;
using WelteNia;
using HarmonyLib;
using ActuallyWorkingEmployees.Infrastructure;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;

namespace ActuallyWorkingEmployees.Features.Reliability
{
    /// <summary>
    /// Brings an employee back when its work walk makes no progress: the walk is stopped first, and only when that
    /// does not move it either is it warped to its destination, a limited number of times. The warp target is the
    /// nearest walkable floor on the destination's own level. A walk that ends partially is counted and turned into
    /// a warp after too many in a row.
    /// </summary>
    [SourceNotice("ActuallyWorkingEmployees by Sample Modder, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class Fix1Standstill : IFeature
    {
        internal const string FeatureName = "fix1-standstill";

        /// <summary>
        /// The nearest walkable floor has to be this close vertically to the destination for a warp.
        /// </summary>
        private const float WarpMaxRise = 1f;

        /// <summary>
        /// Keyed by GetInstanceID. Entries are dropped when an employee leaves work or stops
        /// pathing, and on Reset.
        /// </summary>
        private static readonly Dictionary<int, Still> _still = new Dictionary<int, Still>();
        private static readonly Dictionary<int, int> _partial = new Dictionary<int, int>();
        private static readonly List<Employee> _employees = new List<Employee>();
        /// <summary>
        /// Radii ascend. TryWarpTarget stops at the first radius that finds any NavMesh, even when
        /// that hit is then refused for its height.
        /// </summary>
        private static readonly float[] WarpSearch = { 0.5f, 1.0f, 2.0f, 3.0f, 4.0f, 5.0f };

        private static int _checks, _warps, _gaveUp, _partialWarps, _partialsCounted, _refused, _stops;

        private float _next;

        public string Name => FeatureName;
        public void Init() { }

        public void Reset()
        {
            _still.Clear();
            _partial.Clear();
            Rel.ResetActionCounts();
            // Leaving the world also forgets the once-only messages, so the next save logs them again.
            Rel.ResetOnceKeys();
        }

        public string Status => "on=" + (Options.FixStandstill.Value ? 1 : 0) + (Options.FixPartialWalkLoop.Value ? 1 : 0)
            + " checks=" + _checks + " warps=" + _warps + " gaveup=" + _gaveUp + " partial=" + _partialsCounted
            + " partialwarps=" + _partialWarps + " refused=" + _refused + " stops=" + _stops;

        public void Tick(float dt)
        {
            // Checks run at most every 0.5 s, whatever dt is.
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.5f;

            if (!Rel.Gate(FeatureName, Options.FixStandstill.Value))
            {
                return;
            }

            Rel.EmployeesInto(_employees);
            for (var i = 0; i < _employees.Count; i++)
            {
                var emp = _employees[i];
                try
                {
                    Check(emp);
                }
                catch (Exception e)
                {
                    Core.Caught("fix1: check " + Rel.Name(emp), e);
                }
            }
        }

        /// <summary>The one walk that is really standing still: its behaviour is off, the walk is running, and the employee is not where the walk is going.</summary>
        private static void Check(Employee emp)
        {
            var key = emp.GetInstanceID();
            if (emp.Behaviour == null)
            {
                Rel.MsgOnce("fix1:nobeh:" + key, "[fix1-standstill] " + Rel.Name(emp) + " has no behaviour component.");
                return;
            }
            if (emp.Movement == null)
            {
                Rel.MsgOnce("fix1:nomove:" + key, "[fix1-standstill] " + Rel.Name(emp) + " has no movement component.");
                return;
            }

            var active = emp.Behaviour.activeBehaviour;
            // Any non-work or inactive behaviour drops the tracking, so a later work walk starts a
            // fresh timer.
            if (active == null || !active.Active || !Rel.IsWork(active))
            {
                _still.Remove(key);
                return;
            }

            bool moving = emp.Movement.IsMoving;
            var dest = emp.Movement.CurrentDestination;
            var pos = emp.transform.position;
            float dist = Vector3.Distance(pos, dest);

            // Only tracked while moving or while a live destination lies more than 1.5 m away.
            bool pathing = emp.Movement._hasDestination && dest != Vector3.zero && dist > Rel.FarFromTarget;
            if (!moving && !pathing)
            {
                _still.Remove(key);
                return;
            }
            _checks++;

            // The first sighting only records the spot and time. Nothing is done until a later
            // check.
            if (!_still.TryGetValue(key, out var s))
            {
                _still[key] = new Still { Spot = pos, Since = Time.time };
                return;
            }

            // Leaving the radius counts as progress and clears everything, including a give-up.
            if (Vector3.Distance(pos, s.Spot) > Options.StandstillRadius.Value)
            {
                s.Spot = pos;
                s.Since = Time.time;
                s.Tries = 0;
                s.Stopped = false;
                s.GaveUp = false;
                return;
            }

            // After a give-up nothing more happens until the employee leaves the radius or its
            // tracking is dropped.
            if (s.GaveUp || Time.time - s.Since < Options.StandstillSeconds.Value)
            {
                return;
            }

            // Stop the walk first; a warp follows only when the stop also brings no progress.
            string wait = Options.StandstillSeconds.Value.ToString("F0");
            // The stop happens at most once per stuck spell. The reset spot and time give the stop
            // a full StandstillSeconds before a warp is tried.
            if (moving && !s.Stopped)
            {
                s.Stopped = true;
                emp.Movement.Stop();
                _stops++;
                Rel.Action("fix1.stop", "[Fix1] stopped the walk of " + Rel.Name(emp) + " (" + Rel.TypeName(active) + "): no progress for " + wait + "s, " + dist.ToString("F1") + " m from its destination.");
                s.Spot = emp.transform.position;
                s.Since = Time.time;
                return;
            }
            // When not pathing, the employee is moving with no live distant destination, so there
            // is nothing to warp to.
            if (!pathing || s.Tries >= Options.StandstillAttempts.Value)
            {
                s.GaveUp = true;
                _gaveUp++;
                Core.Log?.Warning("[Fix1] gave up on " + Rel.Name(emp) + " (" + Rel.TypeName(active) + "): still " + dist.ToString("F1") + " m from its destination after "
                    + (s.Stopped ? "a stopped walk and " : "") + s.Tries + " warp(s)" + (pathing ? "; the target is probably off the walkable floor." : "; no live destination far enough away to warp to."));
                return;
            }

            // The try is counted before warping, so a refused warp still uses up an attempt.
            s.Tries++;
            Warp(emp, dest, "standstill " + wait + "s, try " + s.Tries, false);
            // Progress is measured again from wherever the employee now stands.
            s.Spot = emp.transform.position;
            s.Since = Time.time;
        }

        /// <summary>Where an employee may stand for a destination: the nearest spot of the walkable floor within
        /// reach of it; refuses when that floor lies on another level or none is found.</summary>
        internal static bool TryWarpTarget(Employee emp, Vector3 dest, out Vector3 target, out string refusal)
        {
            // target equals dest even on failure, so callers must check the return value.
            target = dest;

            var agent = emp.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true);
            if (agent == null)
            {
                refusal = "it has no NavMesh agent";
                return false;
            }

            foreach (var radius in WarpSearch)
            {
                var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = -1 };
                if (!UnityEngine.AI.NavMesh.SamplePosition(dest, out var hit, radius, filter))
                {
                    continue;
                }

                var rise = hit.position.y - dest.y;
                // Example: destination y = 3.0 and hit y = 0.2 give a rise of -2.8, so the warp is
                // refused as a floor below.
                if (Mathf.Abs(rise) <= WarpMaxRise)
                {
                    target = hit.position;
                    refusal = null;
                    return true;
                }

                refusal = "the nearest walkable floor lies " + rise.ToString("F1") + " m " + (rise > 0f ? "above" : "below") + " it, on another floor";
                return false;
            }

            refusal = "no NavMesh within " + WarpSearch[WarpSearch.Length - 1].ToString("F0") + " m of it";
            return false;
        }

        /// <summary>Snaps the employee to the walkable floor beside <paramref name="dest"/>. Logged through
        /// Rel.Action unless <paramref name="dev"/> is set.</summary>
        private static bool Warp(Employee emp, Vector3 dest, string why, bool dev)
        {
            if (!TryWarpTarget(emp, dest, out var target, out var refusal))
            {
                _refused++;
                Core.Log?.Warning("[Fix1] did not warp " + Rel.Name(emp) + " (" + why + ") to its destination " + dest + ": " + refusal + ".");
                return false;
            }

            var before = emp.transform.position;
            // The warp goes to the sampled floor point, but both logged distances are measured to
            // dest.
            emp.Movement.Warp(target);
            _warps++;
            var line = "[Fix1] warped " + Rel.Name(emp) + " to its destination (" + why + "), was " + Vector3.Distance(before, dest).ToString("F1") + " m away, now " + Vector3.Distance(emp.transform.position, dest).ToString("F1") + " m.";
            // Forced calls log a plain message instead of going through Rel.Action.
            if (dev)
            {
                Core.Log?.Msg(line);
            }
            else
            {
                Rel.Action("fix1.warp", line);
            }
            return true;
        }

        /// <summary>
        /// A behaviour's walk finished. A successful walk clears the count; a partial one that ended away from its
        /// destination is counted, raises the behaviour's pathing failures, and after enough of them (or when forced)
        /// warps the employee.
        /// </summary>
        internal static void OnWalkResult(Behaviour b, NPCMovement.WalkResult result, bool force)
        {
            if (!Rel.Gate("fix1-standstill:partial", Options.FixPartialWalkLoop.Value))
            {
                return;
            }

            var npc = b.Npc;
            if (npc == null)
            {
                Rel.MsgOnce("fix1:nonpc", "[fix1-standstill] a behaviour has no NPC, walk result ignored.");
                return;
            }

            var key = npc.GetInstanceID();
            if (result == NPCMovement.WalkResult.Success)
            {
                _partial.Remove(key);
                return;
            }
            // Results other than Success and Partial leave the count as it is.
            if (result != NPCMovement.WalkResult.Partial)
            {
                return;
            }

            // Only employees are handled.
            var emp = npc.TryCast<Employee>();
            if (emp == null)
            {
                return;
            }

            var dest = npc.Movement.CurrentDestination;
            float dist = Vector3.Distance(npc.transform.position, dest);
            // force skips the distance check. Otherwise a partial walk that ended near or without
            // a destination clears the count.
            if (!force && (dest == Vector3.zero || dist <= Rel.FarFromTarget))
            {
                _partial.Remove(key);
                return;
            }

            // A missing entry leaves n at 0, so the first partial walk counts as 1.
            _partial.TryGetValue(key, out int n);
            n++;
            _partialsCounted++;

            int budget = Options.PathFailuresBeforeWarp.Value;
            // Example: with a budget of 3, partials 1 and 2 are stored and the third warps. A
            // budget of 1 or less warps on the first one.
            if (n >= budget || force)
            {
                // The count is cleared before warping, so a refused warp starts the count again
                // from zero.
                _partial.Remove(key);
                if (Warp(emp, dest, "partial walk x" + n, force))
                {
                    _partialWarps++;
                }
                return;
            }

            _partial[key] = n;
            // This only raises the behaviour's failure count, and never above 4. A higher existing
            // value is left alone.
            int backoff = Math.Min(n, 4);
            if (b.consecutivePathingFailures < backoff)
            {
                b.consecutivePathingFailures = backoff;
            }
        }

        /// <summary>
        /// Per-employee record of one standstill: where they were last seen, since when, how many warps
        /// were tried, and whether the walk was stopped or the employee given up on. Moving away from
        /// Spot clears it all.
        /// </summary>
        private sealed class Still
        {
            internal Vector3 Spot;
            internal float Since;
            internal int Tries;
            internal bool Stopped;
            internal bool GaveUp;
        }
    }

    [HarmonyPatch(typeof(Behaviour), nameof(Behaviour.WalkCallback))]
    [SourceNotice("ActuallyWorkingEmployees by Sample Modder, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Awe_Fix1_WalkCallback_Patch
    {
        /// <summary>
        /// Harmony also calls Prepare once with a null original; returning true there keeps the
        /// patch class.
        /// </summary>
        private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);

        private static void Postfix(Behaviour __instance, NPCMovement.WalkResult result)
        {
            // Enter/Leave keep this postfix from running again inside itself, for example if a warp
            // leads to another walk callback.
            if (!Rel.Enter("fix1.walkcallback"))
            {
                return;
            }
            try
            {
                Fix1Standstill.OnWalkResult(__instance, result, false);
            }
            catch (Exception e)
            {
                Core.Failed("fix1: WalkCallback postfix", e);
            }
            finally
            {
                Rel.Leave("fix1.walkcallback");
            }
        }
    }
}
