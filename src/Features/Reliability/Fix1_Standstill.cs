using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Compat;
using HarmonyLib;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Other;
using Il2CppScheduleOne.NPCs.Responses;
using UnityEngine;
using UnityEngine.AI;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;

namespace ActuallyWorkingEmployees.Features.Reliability;

/// <summary>A tasked employee that is not carrying out their job and is not where their destination is.</summary>
internal sealed class Fix1Standstill : IFeature
{
    internal const string FeatureName = "fix1-standstill";

    /// <summary>
    /// Per-employee record of one standstill: where they were last seen, since when, how many warps
    /// were tried, and whether the walk was stopped or the employee given up on. Moving away from
    /// Spot clears it all.
    /// </summary>
    private sealed class Still { internal Vector3 Spot; internal float Since; internal int Tries; internal bool Stopped, GaveUp; }

    /// <summary>
    /// Keyed by Unity instance ID; entries are dropped whenever the employee is not on a working
    /// walk, so the dictionary holds only employees being watched.
    /// </summary>
    private static readonly Dictionary<int, Still> _still = new();
    /// <summary>
    /// Instance ID to partial walks in a row; removed on success, on warp, or when there is nothing
    /// left to walk to.
    /// </summary>
    private static readonly Dictionary<int, int> _partial = new();
    /// <summary>
    /// Reused buffer refilled each tick, so the check loop allocates no list.
    /// </summary>
    private static readonly List<Employee> _employees = new();

    private static int _checks, _warps, _gaveUp, _partialWarps, _partialsCounted, _refused, _stops;

    // How far above or below the destination the walkable floor found for a warp may lie.
    private const float WarpMaxRise = 1.0f;
    // Radii, in metres, searched around the destination for walkable floor.
    private static readonly float[] WarpSearch = { 0.5f, 1f, 2f, 3f, 4f, 5f };

    private float _next;

    public string Name => FeatureName;

    public void Init()
    {
    }

    public void Reset()
    {
        // Clearing both maps restarts every timer and count, so nobody is warped on state left
        // from before the reset.
        _still.Clear();
        _partial.Clear();
        Rel.ResetActionCounts();
    }

    public string Status => "on=" + (Options.FixStandstill.Value ? 1 : 0) + (Options.FixPartialWalkLoop.Value ? 1 : 0) +
                            " checks=" + _checks + " warps=" + _warps + " gaveup=" + _gaveUp + " partial=" + _partialsCounted +
                            " partialwarps=" + _partialWarps + " refused=" + _refused + " stops=" + _stops;

    public void Tick(float dt)
    {
        if (Time.time < _next) return;
        // Runs at most twice a second; StandstillSeconds is only checked to within about 0.5 s.
        _next = Time.time + 0.5f;

        if (!Rel.Gate(FeatureName, Options.FixStandstill.Value)) return;

        Rel.EmployeesInto(_employees);
        for (int i = 0; i < _employees.Count; i++)
        {
            Employee e = _employees[i];
            // One employee throwing is logged and skipped so the rest are still checked.
            try { Check(e); }
            catch (Exception ex) { Core.Caught("fix1: check " + Rel.Name(e), ex); }
        }
    }

    /// <summary>The one walk that is really standing still: its behaviour is off, the walk is running, and the employee is not where the walk is going.</summary>
    private static void Check(Employee emp)
    {
        int id = emp.GetInstanceID();
        if (emp.Behaviour == null)
        {
            Rel.MsgOnce("fix1:nobeh:" + id, "[fix1-standstill] " + Rel.Name(emp) + " has no behaviour component.");
            return;
        }

        if (emp.Movement == null)
        {
            Rel.MsgOnce("fix1:nomove:" + id, "[fix1-standstill] " + Rel.Name(emp) + " has no movement component.");
            return;
        }

        Behaviour b = emp.Behaviour.activeBehaviour;
        // Leaving a work behaviour drops the record, so a later walk starts its timer afresh.
        if (b == null || !b.Active || !Rel.IsWork(b))
        {
            _still.Remove(id);
            return;
        }

        // A walk that has arrived is not standing still.
        bool walking = emp.Movement.IsMoving;
        Vector3 dest = emp.Movement.CurrentDestination;
        Vector3 at = emp.transform.position;
        float dist = Vector3.Distance(at, dest);
        // The zero vector counts as no destination. Within 1.5 m counts as arrived, so a walk that
        // ends close by is not treated as stuck.
        bool headingTo = emp.Movement._hasDestination && dest != Vector3.zero && dist > 1.5f;

        if (!walking && !headingTo)
        {
            _still.Remove(id);
            return;
        }

        _checks++;

        if (!_still.TryGetValue(id, out Still s))
        {
            // The first sighting only records the spot; the timer starts here and nothing acts
            // until a later tick.
            _still[id] = new Still { Spot = at, Since = Time.time };
            return;
        }

        // Movement beyond StandstillRadius is progress: the record starts over, including tries
        // and the gave-up flag.
        if (Vector3.Distance(at, s.Spot) > Options.StandstillRadius.Value)
        {
            s.Spot = at;
            s.Since = Time.time;
            s.Tries = 0;
            s.Stopped = s.GaveUp = false;
            return;
        }

        // Once given up, the employee is left alone until it moves off the spot or leaves work.
        if (s.GaveUp || Time.time - s.Since < Options.StandstillSeconds.Value) return;

        string secs = Options.StandstillSeconds.Value.ToString("F0");
        // First step is a stop only. The spot and timer are reset so a warp comes no sooner than
        // another full StandstillSeconds later.
        if (walking && !s.Stopped)
        {
            s.Stopped = true;
            emp.Movement.Stop();
            _stops++;
            Rel.Action("fix1.stop", "[Fix1] stopped the walk of " + Rel.Name(emp) + " (" + Rel.TypeName(b) + "): no progress for " + secs +
                                    "s, " + dist.ToString("F1") + " m from its destination.");
            s.Spot = emp.transform.position;
            s.Since = Time.time;
            return;
        }

        // With StandstillAttempts at 2, the order is stop, warp, warp, give up, each step a full
        // timeout apart.
        if (!headingTo || s.Tries >= Options.StandstillAttempts.Value)
        {
            s.GaveUp = true;
            _gaveUp++;
            Core.Log?.Warning("[Fix1] gave up on " + Rel.Name(emp) + " (" + Rel.TypeName(b) + "): still " + dist.ToString("F1") + " m from its destination after " +
                              (s.Stopped ? "a stopped walk and " : "") + s.Tries + " warp(s)" +
                              (headingTo ? "; the target is probably off the walkable floor." : "; no live destination far enough away to warp to."));
            return;
        }

        s.Tries++;
        Warp(emp, dest, "standstill " + secs + "s, try " + s.Tries, false);
        // The timer restarts from where the warp left the employee, so a refused warp still spends
        // a try.
        s.Spot = emp.transform.position;
        s.Since = Time.time;
    }

    /// <summary>Where an employee may stand for a destination: the nearest spot of the walkable floor within
    /// reach of it; refuses when that floor lies on another level or none is found.</summary>
    internal static bool TryWarpTarget(Employee emp, Vector3 dest, out Vector3 target, out string refusal)
    {
        target = dest;
        NavMeshAgent a = emp.GetComponentInChildren<NavMeshAgent>(true);
        if (a == null)
        {
            refusal = "it has no NavMesh agent";
            return false;
        }

        // Radii are tried smallest first, so the closest floor wins. The first hit decides: a hit
        // off by more than WarpMaxRise refuses at once, with no wider search.
        foreach (float radius in WarpSearch)
        {
            // Samples only the mesh built for this agent's type, so the target is floor this agent
            // can walk.
            var filter = new NavMeshQueryFilter { agentTypeID = a.agentTypeID, areaMask = NavMesh.AllAreas };
            if (!NavMesh.SamplePosition(dest, out NavMeshHit hit, radius, filter)) continue;
            float rise = hit.position.y - dest.y;
            if (Mathf.Abs(rise) > WarpMaxRise)
            {
                refusal = "the nearest walkable floor lies " + rise.ToString("F1") + " m " + (rise > 0 ? "above" : "below") + " it, on another floor";
                return false;
            }
            target = hit.position;
            refusal = null;
            return true;
        }

        // Names the widest radius, 5 m with the current table.
        refusal = "no NavMesh within " + WarpSearch[WarpSearch.Length - 1] + " m of it";
        return false;
    }

    /// <summary>Snaps the employee to the walkable floor beside <paramref name="dest"/>. Logged through
    /// Rel.Action unless <paramref name="dev"/> is set.</summary>
    private static bool Warp(Employee emp, Vector3 dest, string why, bool dev)
    {
        if (!TryWarpTarget(emp, dest, out Vector3 target, out string refusal))
        {
            _refused++;
            Core.Log?.Warning("[Fix1] did not warp " + Rel.Name(emp) + " (" + why + ") to its destination " + dest + ": " + refusal + ".");
            return false;
        }

        Vector3 from = emp.transform.position;
        emp.Movement.Warp(target);
        _warps++;
        // The "now" distance is read after Warp, so it shows how near the floor snap actually
        // landed.
        string msg = "[Fix1] warped " + Rel.Name(emp) + " to its destination (" + why + "), was " + Vector3.Distance(from, dest).ToString("F1") +
                     " m away, now " + Vector3.Distance(emp.transform.position, dest).ToString("F1") + " m.";
        if (dev) Core.Log?.Msg(msg); else Rel.Action("fix1.warp", msg);
        return true;
    }

    /// <summary>Counts walks of an employee that end partway short of a live destination, backing the
    /// behaviour's pathing off a little more each time. After <c>PathFailuresBeforeWarp</c> of them in a row,
    /// or when forced, the employee is warped to the destination. A walk that arrives starts the count over.</summary>
    internal static void OnWalkResult(Behaviour b, NPCMovement.WalkResult result, bool force)
    {
        // Has its own gate key, so the partial-walk counting can be switched apart from the
        // standstill check.
        if (!Rel.Gate(FeatureName + ":partial", Options.FixPartialWalkLoop.Value)) return;

        NPC n = b.Npc;
        if (n == null)
        {
            Rel.MsgOnce("fix1:nonpc", "[fix1-standstill] a behaviour has no NPC, walk result ignored.");
            return;
        }

        int id = n.GetInstanceID();
        if (result == NPCMovement.WalkResult.Success)
        {
            _partial.Remove(id); // this walk arrived; the count starts over
            return;
        }

        if (result != NPCMovement.WalkResult.Partial) return;

        Employee emp = n.TryCast<Employee>();
        if (emp == null) return;

        Vector3 dest = n.Movement.CurrentDestination;
        float rest = Vector3.Distance(n.transform.position, dest);

        // A forced call warps even with no destination or when already near it.
        if (!force && (dest == Vector3.zero || rest <= 1.5f))
        {
            _partial.Remove(id); // no destination, or already there
            return;
        }

        _partial.TryGetValue(id, out int count);
        count++;
        _partialsCounted++;
        int limit = Options.PathFailuresBeforeWarp.Value;
        // With PathFailuresBeforeWarp at 3, partial walks one and two only raise the backoff; the
        // third warps and clears the count.
        if (count >= limit || force)
        {
            _partial.Remove(id);
            if (Warp(emp, dest, "partial walk x" + count, force)) _partialWarps++;
            return;
        }

        _partial[id] = count;
        // Backoff is capped at 4 and only raised, never lowered below what the behaviour already
        // counted.
        int backoff = Math.Min(count, 4);
        if (b.consecutivePathingFailures < backoff) b.consecutivePathingFailures = backoff;
    }
}

[HarmonyPatch(typeof(Behaviour), nameof(Behaviour.WalkCallback))]
internal static class Awe_Fix1_WalkCallback_Patch
{
    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);

    private static void Postfix(Behaviour __instance, NPCMovement.WalkResult result)
    {
        // Enter/Leave keep this postfix from running again inside itself, for example if a warp
        // leads to another walk callback.
        if (!Rel.Enter("fix1.walkcallback")) return;
            try { Fix1Standstill.OnWalkResult(__instance, result, false); }
        catch (Exception e) { Core.Failed("fix1: WalkCallback postfix", e); }
        finally { Rel.Leave("fix1.walkcallback"); }
    }
}
