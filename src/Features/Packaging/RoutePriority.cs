using System;
using System.Collections.Generic;
using System.Reflection;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using MelonLoader;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Packaging;

internal sealed class PackagerRoutes : IFeature
{
    internal const string FeatureName = "packager-routes";

    /// <summary>
    /// Per-packer state kept between route picks: the held routes, the numbers for the waiting line and
    /// the last route diagnosis.
    /// </summary>
    private sealed class PackerState
    {
        /// <summary>
        /// Quantity of the held route's ready item at the last pick that held a route; only shown
        /// while WaitFrame is the current frame.
        /// </summary>
        internal int Pending;
        /// <summary>
        /// Threshold that load was waiting for; zero means the hold is for a full stack.
        /// </summary>
        internal int Need;

        // Counts the route picks; a wait that the latest pick did not see is dropped.
        internal int Pass;

        // Key for the one-time warning about a missing route list.
        internal string RoutesNoneKey;

        // Why it is taken off a delivery, set in the packager's own postfix (null when it has a job).
        internal string DiagReason;
        internal string DiagFix;

        // The batch hold of each route (Pointer -> since when, and the pick that saw it last).
        internal readonly Dictionary<long, Wait> Waits = new();

        // The frame on which the last pick held a route instead of taking a load.
        internal int WaitFrame = -1;

        /// <summary>
        /// Starts far in the past so the first diagnosis is never throttled by
        /// RouteWarnIntervalSeconds.
        /// </summary>
        internal float LastDiag = -1000f;
    }

    private sealed class Wait
    {
        internal float Start;
        internal int Pass;
    }

    /// <summary>
    /// Why a route was allowed to leave. None means it is held; Pass means batching was off for
    /// this pick and no wait is touched.
    /// </summary>
    private enum Release
    {
        None, Pass, FullStack, Capacity, EndOfDay, Threshold, Timeout
    }

    /// <summary>
    /// Keyed by Unity instance ID, so entries outlive a destroyed packer until Reset clears them.
    /// </summary>
    private static readonly Dictionary<int, PackerState> _states = new();
    /// <summary>
    /// Scratch list shared by all packers, so waits are not removed while the dictionary is being
    /// enumerated.
    /// </summary>
    private static readonly List<long> _goneKeys = new();
    private static int _picked, _vetoed, _released, _timeouts, _reordered, _diagnosed;

    public string Name => FeatureName;

    public void Init() { }
    public void Tick(float dt) { }

    public void Reset()
    {
        _states.Clear(); _diagnosed = _reordered = _timeouts = _released = _vetoed = _picked = 0;
    }

    public string Status =>
        $"batch={(Options.BatchHandling.Value ? 1 : 0)} threshold={Options.BatchThreshold.Value} mode={Options.RoutePriorityMode.Value} diag={(Options.RouteDiagnostics.Value ? 1 : 0)} picked={_picked} vetoed={_vetoed} released={_released} timeouts={_timeouts} reordered={_reordered} diagnosed={_diagnosed}";

    private static float Now => Time.realtimeSinceStartup;

    private static PackerState StateOf(Packager p)
    {
        int id = p.GetInstanceID();
        if (!_states.TryGetValue(id, out var s)) _states[id] = s = new PackerState();
        return s;
    }

    /// <summary>
    /// Batching with a threshold of 1 or less and no full-stack rule would release every load at
    /// once, so it counts as off.
    /// </summary>
    private static bool BatchActive =>
        Options.BatchHandling.Value && (Options.BatchFullStackOnly.Value || Options.BatchThreshold.Value > 1);

    /// <summary>
    /// The packager's route choice, and on the host the watch for batching. Returns false when the original
    /// method has to run: neither batching nor ranking is on, this is not the server, or the packer has no
    /// route list at all.
    /// </summary>
    internal static bool Select(Packager p, ref ItemInstance item, ref AdvancedTransitRoute result)
    {
        bool batch = BatchActive;
        string mode = Options.RoutePriorityMode.Value;
        // Any mode other than the exact string "Vanilla" ranks; an unknown mode scores every route
        // 0 and keeps the game's order.
        bool rank = mode != "Vanilla";
        if (!batch && !rank) return false;
        // Clients always run the game's own method; waits and diagnoses live only on the host.
        if (!Net.IsServer) return false;
        var list = p.configuration?.Routes?.Routes;
        if (list is null)
        {
            // No route list at all: the original method has to run and return what it returns.
            // Warn once per packer.
            var st0 = StateOf(p);
            st0.RoutesNoneKey ??= "routes:none:" + p.GetInstanceID();
            Core.WarnOnce(st0.RoutesNoneKey, $"{Rel.Name(p)} has no route list; the game's route choice runs.");
            return false;
        }

        var st = StateOf(p);
        // Bumped before the loop so every wait touched in this pick carries the new pass and
        // survives DropGoneWaits.
        st.Pass++;
        float now = Now;
        AdvancedTransitRoute chosen = null;
        ItemInstance chosenItem = null;
        Release rule = Release.None;
        float best = 0f;
        // The first candidate the game itself would have taken, so that taking a better-ranked one can
        // be counted.
        int firstIndex = -1, chosenIndex = -1;
        bool held = false;
        int heldPending = 0, heldNeed = 0;

        for (int i = 0; i < list.Count; i++)
        {
            var route = list[i];
            if (route is null) continue;
            var it = route.GetItemReadyToMove();
            if (it is null) continue;
            // Marks a wait as still seen even when the route then fails the reach or capacity
            // checks, so its timer keeps running.
            if (st.Waits.Count > 0 && st.Waits.TryGetValue(route.Pointer.ToInt64(), out var live)) live.Pass = st.Pass;

            // The packer's own candidate checks.
            if (!p.Movement.CanGetTo(route.Source, 1f) || !p.Movement.CanGetTo(route.Destination, 1f) ||
                p.Inventory.GetCapacityForItem(it) <= 0) continue;
            // Taken before batching, so a held first route still counts as the game's pick and a
            // later winner is counted as reordered.
            if (firstIndex < 0) firstIndex = i;

            // Batching: a route whose load is still too small is held, and the choice moves down the list.
            var rel = Release.Pass;
            if (batch)
            {
                // Commit is true here, so a first hold starts the route's timer.
                rel = Decide(route, it, st, now, true, out int need);
                if (rel == Release.None)
                {
                    held = true;
                    heldPending = it.Quantity;
                    heldNeed = need;
                    _vetoed++;
                    continue;
                }
            }
            // Vanilla keeps the game's order: the first candidate that is not held wins.
            float score = rank ? Score(p, route, it, mode) : 0f;
            // Strict greater-than keeps the earlier route on a tie; with ranking off every score
            // is 0, so the first unheld route wins.
            if (chosen is null || score > best) { chosen = route; chosenItem = it; rule = rel; best = score; chosenIndex = i; }
        }

        // Runs after the loop so a wait is dropped only when the whole pick failed to see its
        // route with a ready item.
        DropGoneWaits(p, st);

        if (chosen is not null)
        {
            _picked++;
            if (rank && chosenIndex != firstIndex) _reordered++;
            // Pass releases never had a wait; every other rule may end one that Departure removes
            // and counts.
            if (rule != Release.Pass) Departure(p, chosen, chosenItem, rule, st);
            item = chosenItem; result = chosen; return true;
        }
        // Returning true with null skips the original, so a held route leaves the packer idle
        // instead of letting the game take the small load.
        item = null; result = null;
        if (held)
        {
            // Every ready route is held: remember the load for the status line.
            st.WaitFrame = Time.frameCount;
            st.Pending = heldPending;
            st.Need = heldNeed;
        }
        return true;
    }

    /// <summary>One tail decision. Commit only creates the wait; reading has no side effect.</summary>
    private static Release Decide(AdvancedTransitRoute route, ItemInstance it, PackerState st, float now, bool commit, out int need)
    {
        int qty = it.Quantity;
        // Need is 0 in full-stack mode, which also makes the threshold check below never release.
        need = Options.BatchFullStackOnly.Value ? 0 : Options.BatchThreshold.Value;
        int limit = it.StackLimit;
        // A stack limit of 0 or less is treated as no limit.
        if (limit > 0 && qty >= limit) return Release.FullStack;

        int room = route.Destination.GetInputCapacityForItem(it, null, true);
        // Example: 7 ready and the destination takes only 5, so waiting cannot grow the trip and
        // the route leaves now.
        if (room > 0 && qty >= room) return Release.Capacity;

        var tm = NetworkSingleton<TimeManager>.Instance;
        if (tm != null && tm.IsEndOfDay) return Release.EndOfDay;     // nothing is held past the end of the day

        if (!Options.BatchFullStackOnly.Value && qty >= need) return Release.Threshold;

        // Hold below the threshold until the timeout runs out, so a slow trickle still moves eventually.
        long key = route.Pointer.ToInt64();
        st.Waits.TryGetValue(key, out var w);
        if (w is null)
        {
            // With commit false a route with no wait reads as held without starting a timer.
            if (!commit) return Release.None;
            st.Waits[key] = w = new Wait { Start = now, Pass = st.Pass };
            if (Options.LogBatchActivity.Value)
                Core.Log?.Msg($"[Batch] {route.Source.Name} -> {route.Destination.Name}: {qty} {it.Name} ready, waiting for " + (need > 0 ? need.ToString() : "a full stack") + $" (timeout {(int)Options.BatchTimeoutSeconds.Value} s).");
        }
        // The timer starts at the first hold, not at the first item; e.g. 30 s timeout and a hold
        // begun at 100 s releases at 130 s.
        if (now - w.Start >= Options.BatchTimeoutSeconds.Value) return Release.Timeout;
        return Release.None;
    }

    private static void DropGoneWaits(Packager p, PackerState st)
    {
        if (st.Waits.Count == 0) return;
        _goneKeys.Clear();
        foreach (var kv in st.Waits) if (kv.Value.Pass != st.Pass) _goneKeys.Add(kv.Key);
        foreach (var key in _goneKeys)
        {
            st.Waits.Remove(key);
            if (Options.LogBatchActivity.Value)
                Core.Log?.Msg($"[Batch] {Rel.Name(p)}: wait on a route dropped, it has no load any more.");
        }
        _goneKeys.Clear();
    }

    private static void Departure(Packager p, AdvancedTransitRoute route, ItemInstance it, Release rel, PackerState st)
    {
        long key = route.Pointer.ToInt64();
        // Nothing to count when the route was released on its first look, before any wait existed.
        if (!st.Waits.TryGetValue(key, out var w)) return;
        st.Waits.Remove(key);
        _released++;
        if (rel == Release.Timeout) _timeouts++;
        if (Options.LogBatchActivity.Value)
            Core.Log?.Msg($"[Batch] {Rel.Name(p)} leaves with {it.Quantity} x {it.Name} after {(int)(Now - w.Start)} s ({rel}).");
    }

    /// <summary>
    /// The rank of a route in the given mode. Higher wins. Fullest takes the load, Emptiest the room at the
    /// destination, NearestFirst the straight-line distance from the packer to the source's first access point.
    /// </summary>
    private static float Score(Packager p, AdvancedTransitRoute route, ItemInstance it, string mode)
    {
        switch (mode)
        {
            case "Fullest": return it.Quantity;
            case "Emptiest": return route.Destination.GetInputCapacityForItem(it, null, true);
            case "NearestFirst":
                var points = route.Source.AccessPoints;
                // A source with no access point ranks below every reachable one but still wins
                // over nothing.
                if (points is null || points.Count == 0 || points[0] == null) return float.MinValue;
                // Negated squared distance: nearer is higher, and the square root is not needed
                // for the order.
                return -(points[0].position - p.transform.position).sqrMagnitude;
            default: return 0f;
        }
    }

    /// <summary>
    /// One structured line per packer when a pick passes without a load and a route has a problem
    /// the packer cannot get past, so the player gets a reason instead of silence.
    /// </summary>
    internal static void Diagnose(Packager p, AdvancedTransitRoute result)
    {
        if (!Options.RouteDiagnostics.Value) return;
        if (!Net.IsServer) return;
        var st = StateOf(p);
        // A pick that found work, or a hold made on this same frame, clears the reason instead of
        // reporting a problem.
        if (result is not null || st.WaitFrame == Time.frameCount) { st.DiagReason = null; return; }
        // Only once the packer has gone without work for a while.
        if (p.TicksSinceLastWork < 2) return;
        float now = Now;
        // One warning per packer per interval; the stored reason from the last diagnosis stays
        // shown in between.
        if (now - st.LastDiag < Options.RouteWarnIntervalSeconds.Value) return;
        st.LastDiag = now;
        // Reports only the first problem route in list order.
        if (!FindRouteProblem(p, out var reason, out var fix, out var log)) { st.DiagReason = null; return; }
        st.DiagReason = reason; st.DiagFix = fix;
        _diagnosed++;
        Core.Log?.Warning($"[Routes] {Rel.Name(p)}: {log}");
    }

    private static bool FindRouteProblem(Packager p, out string reason, out string fix, out string log)
    {
        reason = fix = log = "";
        var list = p.configuration?.Routes?.Routes;
        if (list is null || list.Count == 0) return false;
        for (int i = 0; i < list.Count; i++)
        {
            var route = list[i];
            if (route is null) continue;
            // Only a route that already has an item to move.
            var it = route.GetItemReadyToMove();
            if (it is null) continue;

            bool srcOk = route.Source is not null && p.Movement.CanGetTo(route.Source, 1f);
            bool dstOk = route.Destination is not null && p.Movement.CanGetTo(route.Destination, 1f);
            if (!srcOk || !dstOk)
            {
                // When both ends fail the source is named.
                var bad = srcOk ? route.Destination : route.Source;
                string entity = bad?.Name ?? "that location";
                reason = $"I can't find a way to walk to {entity}.";
                fix = $"The route's {(srcOk ? "destination" : "source")} may be on another property or blocked.";
                log = $"route {(srcOk ? "destination" : "source")} '{entity}' is unreachable; the route is skipped until a path exists.";
                return true;
            }

            if (p.Inventory.GetCapacityForItem(it) <= 0)
            {
                reason = $"My hands are full.";
                fix = $"Check that the destination has space.";
                log = $"no room in the inventory for {it.Name} from '{route.Source.Name}'.";
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rewrites the packer's live status line while a route is held or being diagnosed. Reads no game state
    /// that the packer did not compute on the server.
    /// </summary>
    internal static bool Rewrite(Il2CppScheduleOne.Employees.Employee emp, ref string reason, ref string fix)
    {
        var p = emp.TryCast<Packager>();
        // Packers that Select or Diagnose never saw have no state and keep the game's own text.
        if (p == null || !_states.TryGetValue(p.GetInstanceID(), out var st)) return false;
        // The hold message wins over a diagnosis, and lasts only for the frame the hold was made
        // on.
        if (st.WaitFrame == Time.frameCount && Options.ShowBatchWaitingReason.Value)
        {
            reason = st.Need > 0 ? $"I'm waiting for a full load ({st.Pending}/{st.Need})." : $"I'm waiting for a full stack (got {st.Pending}).";
            fix = "Lower the batch threshold in the Actually Working Employees settings for smaller, more frequent trips.";
            return true;
        }
        if (st.DiagReason is not null && Options.RouteDiagnostics.Value)
        {
            reason = st.DiagReason;
            fix = st.DiagFix ?? "";
            return true;
        }
        return false;
    }
}

// The one hook that picks the packer's job.
[HarmonyPatch(typeof(Packager), nameof(Packager.GetTransitRouteReady))]
internal static class Awe_Routes_GetTransitRouteReady_Patch
{
    /// <summary>
    /// Null original means Harmony asks about the class as a whole; allow it and decide per method.
    /// </summary>
    private static bool Prepare(MethodBase original) => original is null || NativeMethods.AllowPatch(original);

    private static bool Prefix(Packager __instance, ref ItemInstance item, ref AdvancedTransitRoute __result)
    {
        if (!Rel.Enter("routes-select")) return true;       // a live re-entry: play the original method instead
        // Select returning true means it set the result, so the original is skipped.
        try { return !PackagerRoutes.Select(__instance, ref item, ref __result); }
        catch (Exception e) { Core.Failed("routes: GetTransitRouteReady prefix", e); return true; }
        finally { Rel.Leave("routes-select"); }
    }

    private static void Postfix(Packager __instance, AdvancedTransitRoute __result)
    {
        // Errors are caught and reported, like in the prefix.
        try { PackagerRoutes.Diagnose(__instance, __result); }
        catch (Exception e) { Core.Failed("routes: GetTransitRouteReady postfix", e); }
    }
}
