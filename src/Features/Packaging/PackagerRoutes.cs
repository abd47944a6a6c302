/*
 * Replaces the packager's route pick on the server when batch handling or a non-Vanilla priority
 * mode is on. A Harmony prefix on Packager.GetTransitRouteReady calls Select, which walks the
 * route list and skips routes that can't be walked or carried. Select then asks Decide whether
 * each remaining route may leave now, scores the ones that may and returns the best. The matching
 * postfix runs Diagnose on whatever result came out. Per-packager state holds a wait timer per
 * route, a pass counter used to drop waits whose route lost its load, and the last held-back
 * quantity. Rewrite reads that same state to put a wait or route reason into an idle packager's
 * bubble.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using WelteNia;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Packaging
{
    /// <summary>
    /// Route wait-batching and route choice, server side.
    ///
    /// Two opt-in behaviours live here:
    ///
    ///   Batch handling
    ///     A route is only taken once a full stack of its item is ready, the destination's input capacity is
    ///     reached, the workday is ending, the batch threshold is met, or a timeout has passed.
    ///
    ///   Route priorities
    ///     Picks among the takeable routes by mode (Fullest / Emptiest / NearestFirst) instead of the first one.
    ///
    /// When neither is on, the game's own route choice runs unchanged.
    /// </summary>
    [SourceNotice]
    internal sealed class PackagerRoutes : IFeature
    {
        // ------------------------------------------------------------------ feature --------
        public string Name => FeatureName;

        internal const string FeatureName = "packager-routes";

        public void Init() { }

        public void Tick(float dt) { }

        /// <summary>
        /// Forgets every packager's waits and diagnosis state and zeroes the counters that Status
        /// reports; the route list panels' records go with them, as their ids do not outlive the
        /// world.
        /// </summary>
        public void Reset()
        {
            _states.Clear();
            _picked = _vetoed = _released = _timeouts = _reordered = _diagnosed = 0;
            RouteListRows.Reset();
            RouteListScroll.Reset();
        }

        /// <summary>
        /// One line of settings and counters, e.g. "batch=1 threshold=5 mode=Fullest diag=0
        /// picked=3 vetoed=7 ...".
        /// </summary>
        public string Status =>
            "batch=" + (Config.Options.BatchHandling.Value ? 1 : 0) +
            " threshold=" + Config.Options.BatchThreshold.Value +
            " mode=" + Config.Options.RoutePriorityMode.Value +
            " diag=" + (Config.Options.RouteDiagnostics.Value ? 1 : 0) +
            " picked=" + _picked + " vetoed=" + _vetoed + " released=" + _released +
            " timeouts=" + _timeouts + " reordered=" + _reordered + " diagnosed=" + _diagnosed;

        // ------------------------------------------------------------------ state ----------

        private sealed class Wait
        {
            /// <summary>
            /// Realtime second at which the route was first held back; Decide measures the timeout
            /// from here, not from the latest hold.
            /// </summary>
            internal float Start;
            internal int Pass;
        }

        private sealed class PackerState
        {
            // Live waits, keyed on the route object's pointer. Pass marks which selection pass last saw the wait's
            // route with a ready item; anything older is dropped.
            internal readonly Dictionary<long, Wait> Waits = new Dictionary<long, Wait>();
            /// <summary>
            /// Frame of the last Select call that held a route back and took nothing; Diagnose and
            /// Rewrite only trust Pending and Need on that same frame.
            /// </summary>
            internal int WaitFrame = -1;
            /// <summary>
            /// Ready quantity of the last held-back route, and the threshold it needed (0 when a
            /// full stack is wanted).
            /// </summary>
            internal int Pending;
            internal int Need;
            /// <summary>
            /// Incremented once per Select call that reaches the route loop; waits stamped with an
            /// older value are dropped.
            /// </summary>
            internal int Pass;
            /// <summary>
            /// Starts far in the past so the first diagnosis is not held back by the interval.
            /// </summary>
            internal float LastDiag = -1000f;
            // Key of the one-shot "no route list" warning, built once per packager.
            internal string RoutesNoneKey;
            // Why nothing is ready, for the packager's bubble.
            internal string DiagReason;
            internal string DiagFix;
        }

        /// <summary>
        /// Keyed on the packager's Unity instance ID; entries are created by StateOf and only
        /// removed by Reset.
        /// </summary>
        private static readonly Dictionary<int, PackerState> _states = new Dictionary<int, PackerState>();
        // Scratch for dropping gone waits in one pass; reused so a picking pass allocates nothing.
        private static readonly List<long> _goneKeys = new List<long>();

        // Server-side counters for Diag only.
        private static int _picked, _vetoed, _released, _timeouts, _reordered, _diagnosed;

        /// <summary>
        /// What let a route go. Anything other than None or Pass makes Select call Departure to
        /// clear the route's wait.
        /// </summary>
        private enum Release
        {
            // Not ready to go, keep waiting.
            None,
            // Batching off: the route is taken without a wait.
            Pass,
            // A full stack of the item is ready.
            FullStack,
            // What is ready fills the destination's input capacity.
            Capacity,
            // Workday is ending.
            EndOfDay,
            /// <summary>
            /// The ready quantity reached the batch threshold; never returned in full-stack-only
            /// mode.
            /// </summary>
            Threshold,
            /// <summary>
            /// The route has been held back for at least the configured timeout.
            /// </summary>
            Timeout,
        }

        /// <summary>
        /// Unscaled realtime, so waits keep counting whatever the game's time scale is.
        /// </summary>
        private static float Now => Time.realtimeSinceStartup;

        private static PackerState StateOf(Packager p)
        {
            int id = p.GetInstanceID();
            if (!_states.TryGetValue(id, out PackerState st))
            {
                _states[id] = st = new PackerState();
            }
            return st;
        }

        /// <summary>
        /// With full-stack-only off and a threshold of 1 or less, batching counts as off and Select
        /// never holds a route.
        /// </summary>
        private static bool BatchActive => Config.Options.BatchHandling.Value &&
            (Config.Options.BatchFullStackOnly.Value || Config.Options.BatchThreshold.Value > 1);

        // ------------------------------------------------------------------ selection ------

        // The packer's route pick. Returns true when the prefix owns the result; false leaves the game's picker.
        internal static bool Select(Packager p, ref ItemInstance item, ref AdvancedTransitRoute result)
        {
            bool batching = BatchActive;
            string mode = Config.Options.RoutePriorityMode.Value;
            // Any mode other than "Vanilla" turns on scoring; Score returns 0 for an unknown mode,
            // which keeps the earliest candidate.
            bool reorder = mode != "Vanilla";
            if (!batching && !reorder)
            {
                return false;
            }
            // Clients always use the game's picker; waits and counters exist only on the server.
            if (!Net.IsServer)
            {
                return false;
            }
            Il2CppSystem.Collections.Generic.List<AdvancedTransitRoute> routes = p.configuration?.Routes?.Routes;
            if (routes == null)
            {
                // A packager with no route list has nothing to pick; say why instead of failing in silence.
                PackerState nst = StateOf(p);
                // The key is built once per packager and reused on every later call.
                nst.RoutesNoneKey ??= "routes:none:" + p.GetInstanceID();
                Core.WarnOnce(nst.RoutesNoneKey, Rel.Name(p) + " has no route list; the game's route choice runs.");
                return false;
            }
            PackerState st = StateOf(p);
            // Bumped before the loop so every wait whose route still shows a ready item gets the
            // new number, and DropGoneWaits can find the rest.
            st.Pass++;
            float now = Now;

            AdvancedTransitRoute best = null;
            ItemInstance bestItem = null;
            Release bestRel = Release.None;
            float bestScore = 0f;
            // Vanilla ordering of the first candidate; a reordered pick that differs is a reorder worth counting.
            int firstIdx = -1, bestIdx = -1;

            // Details of the held-back route; with several held routes, the last one in list order
            // is the one reported.
            bool hadWait = false;
            int waitQty = 0, waitNeed = 0;

            for (int i = 0; i < routes.Count; i++)
            {
                AdvancedTransitRoute r = routes[i];
                if (r == null) continue;
                ItemInstance it = r.GetItemReadyToMove();
                if (it == null) continue;

                // Stamped before the reachability check, so a wait survives while its route is
                // briefly unwalkable.
                if (st.Waits.Count > 0 && st.Waits.TryGetValue(r.Pointer.ToInt64(), out Wait wait))
                {
                    wait.Pass = st.Pass;
                }

                // Ready in the chain but not actually walkable or no room to carry; leave it to the game and to Diag.
                if (!p.Movement.CanGetTo(r.Source, 1f) || !p.Movement.CanGetTo(r.Destination, 1f) ||
                    p.Inventory.GetCapacityForItem(it) <= 0) continue;

                // Set before the batch check, so it can point at a candidate that is then held
                // back.
                bool firstCandidate = firstIdx < 0;
                if (firstCandidate) firstIdx = i;

                Release rel = Release.Pass;
                if (batching)
                {
                    // commit=true lets Decide start a timer for a route it holds for the first
                    // time.
                    rel = Decide(r, it, st, now, true, out int need);
                    if (rel == Release.None)
                    {
                        // Not releasable yet: withhold this route for now.
                        hadWait = true;
                        waitQty = it.Quantity;
                        waitNeed = need;
                        // Counts every hold in every call, so one route waiting many passes is
                        // counted many times.
                        _vetoed++;
                        continue;
                    }
                }

                // Without reordering every score is 0 and only the first released candidate is
                // kept.
                float score = reorder ? Score(p, r, it, mode) : 0f;
                // Only replace on a strict improvement; on ties the earliest candidate keeps.
                if (best == null || score > bestScore)
                {
                    best = r;
                    bestItem = it;
                    bestRel = rel;
                    bestScore = score;
                    bestIdx = i;
                }
            }

            // Runs after the loop, once each route that still has a ready item has been stamped
            // with this pass.
            DropGoneWaits(p, st);

            if (best != null)
            {
                _picked++;
                if (reorder && bestIdx != firstIdx)
                {
                    _reordered++;
                }
                // Pass means batching was off, so there is no wait to clear.
                if (bestRel != Release.Pass)
                {
                    Departure(p, best, bestItem, bestRel, st);
                }
                item = bestItem;
                result = best;
                return true;
            }

            // Select still owns the result when nothing is found, so the game's picker is skipped
            // and the packager gets no route.
            item = null;
            result = null;
            // Nothing to take. When a route was held back, remember it for this frame so Diagnose stays quiet
            // and Rewrite can explain the wait.
            if (hadWait)
            {
                st.WaitFrame = Time.frameCount;
                st.Pending = waitQty;
                st.Need = waitNeed;
            }
            return true;
        }

        /// <summary>
        /// Checks in order: full stack, destination capacity, end of day, threshold, then timeout.
        /// Example with threshold 10, stack limit 20, capacity 8 and 6 ready: no check passes, so a
        /// wait starts. Once 8 are ready, Capacity releases the route.
        /// </summary>
        private static Release Decide(AdvancedTransitRoute route, ItemInstance it, PackerState st, float now, bool commit, out int need)
        {
            int pending = it.Quantity;
            // need is 0 in full-stack-only mode, which Rewrite shows as waiting for a full stack.
            need = Config.Options.BatchFullStackOnly.Value ? 0 : Config.Options.BatchThreshold.Value;

            int stack = it.StackLimit;
            if (stack > 0 && pending >= stack) return Release.FullStack;

            int cap = route.Destination.GetInputCapacityForItem(it, null, true);
            if (cap > 0 && pending >= cap) return Release.Capacity;

            // Without a TimeManager instance the end-of-day release cannot happen.
            var tm = NetworkSingleton<TimeManager>.Instance;
            if (tm != null && tm.IsEndOfDay) return Release.EndOfDay;

            if (!Config.Options.BatchFullStackOnly.Value && pending >= need) return Release.Threshold;

            // Same native-pointer key that Select stamps and Departure removes.
            long key = route.Pointer.ToInt64();
            st.Waits.TryGetValue(key, out Wait wait);
            if (wait == null)
            {
                // Without commit no timer starts and the route is simply held.
                if (!commit) return Release.None;
                wait = new Wait { Start = now, Pass = st.Pass };
                st.Waits[key] = wait;
                if (Config.Options.LogBatchActivity.Value)
                {
                    Core.Log?.Msg("[Batch] " + route.Source.Name + " -> " + route.Destination.Name + ": " +
                        pending + " " + it.Name + " ready, waiting for " + (need > 0 ? need.ToString() : "a full stack") +
                        " (timeout " + (int)Config.Options.BatchTimeoutSeconds.Value + " s).");
                }
            }
            // A new wait with a timeout of 0 or less is released at once, since now - Start is 0.
            if (now - wait.Start >= Config.Options.BatchTimeoutSeconds.Value) return Release.Timeout;

            return Release.None;
        }

        // A route can stop having a ready item or leave the list, so waits not seen this pass are dropped.
        private static void DropGoneWaits(Packager p, PackerState st)
        {
            if (st.Waits.Count == 0)
            {
                return;
            }
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            _goneKeys.Clear();
            foreach (KeyValuePair<long, Wait> kv in st.Waits)
            {
                if (kv.Value.Pass != st.Pass)
                {
                    _goneKeys.Add(kv.Key);
                }
            }
            foreach (long key in _goneKeys)
            {
                st.Waits.Remove(key);
                if (Config.Options.LogBatchActivity.Value)
                {
                    Core.Log?.Msg("[Batch] " + Rel.Name(p) + ": wait on a route dropped, it has no load any more.");
                }
            }
            // Left empty so the shared scratch holds no keys between calls.
            _goneKeys.Clear();
        }

        /// <summary>
        /// A route released on first sight, e.g. already a full stack, never had a wait, so nothing
        /// is removed or counted.
        /// </summary>
        private static void Departure(Packager p, AdvancedTransitRoute route, ItemInstance it, Release rel, PackerState st)
        {
            long key = route.Pointer.ToInt64();
            if (!st.Waits.TryGetValue(key, out Wait w)) return;

            st.Waits.Remove(key);
            _released++;
            if (rel == Release.Timeout) _timeouts++;

            if (Config.Options.LogBatchActivity.Value)
            {
                Core.Log?.Msg("[Batch] " + Rel.Name(p) + " leaves with " + it.Quantity + " x " + it.Name + " after " +
                    (int)(Now - w.Start) + " s (" + rel + ").");
            }
        }

        /// <summary>
        /// Higher is better in every mode. Fullest favours the most ready items, Emptiest the most
        /// input room at the destination, and NearestFirst the nearest source through a negated
        /// distance.
        /// </summary>
        private static float Score(Packager p, AdvancedTransitRoute route, ItemInstance it, string mode)
        {
            switch (mode)
            {
                case "Fullest":
                    return it.Quantity;
                case "Emptiest":
                    return route.Destination.GetInputCapacityForItem(it, null, true);
                case "NearestFirst":
                    // Distance to the source's first access point.
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> accessPoints = route.Source.AccessPoints;
                    // A source without an access point scores lowest and loses to any route with a
                    // measured distance.
                    if (accessPoints == null || accessPoints.Count == 0 || accessPoints[0] == null) return float.MinValue;
                    // Squared distance, negated: sources 3 m and 4 m away score -9 and -16, so the
                    // 3 m route wins.
                    return -(accessPoints[0].position - p.transform.position).sqrMagnitude;
            }
            return 0f;
        }

        // ------------------------------------------------------------------ diagnostics ----

        // One-line reason for a packager that got no route although it has not worked for a while.
        internal static void Diagnose(Packager p, AdvancedTransitRoute result)
        {
            // Runs from the postfix after either picker has chosen.
            if (!Config.Options.RouteDiagnostics.Value || !Net.IsServer)
            {
                return;
            }
            PackerState st = StateOf(p);
            // A found route or a deliberate batch hold this frame is not a problem, so any old
            // reason is cleared.
            if (result != null || st.WaitFrame == Time.frameCount)
            {
                st.DiagReason = null;
                return;
            }
            // A packager that worked very recently is not stuck.
            if (p.TicksSinceLastWork < 2) return;
            float now = Now;
            // LastDiag is set before the search, so a search that finds nothing also waits a full
            // interval before the next one.
            if (now - st.LastDiag < Config.Options.RouteWarnIntervalSeconds.Value) return;
            st.LastDiag = now;

            if (!FindRouteProblem(p, out string reason, out string fix, out string log))
            {
                st.DiagReason = null;
                return;
            }
            st.DiagReason = reason;
            st.DiagFix = fix;
            _diagnosed++;
            Core.Log?.Warning("[Routes] " + Rel.Name(p) + ": " + log);
        }

        // Reachability, then inventory space, per route with a ready item; the first found wins.
        private static bool FindRouteProblem(Packager p, out string reason, out string fix, out string log)
        {
            // Outputs start empty so callers never get null.
            reason = fix = log = "";
            Il2CppSystem.Collections.Generic.List<AdvancedTransitRoute> routes = p.configuration?.Routes?.Routes;
            if (routes == null || routes.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < routes.Count; i++)
            {
                AdvancedTransitRoute route = routes[i];
                if (route == null) continue;
                ItemInstance it = route.GetItemReadyToMove();
                if (it == null) continue;

                bool reachSource = route.Source != null && p.Movement.CanGetTo(route.Source, 1f);
                bool reachDest = route.Destination != null && p.Movement.CanGetTo(route.Destination, 1f);
                if (!reachSource || !reachDest)
                {
                    // When both ends are unreachable, the source is the one reported.
                    string which = reachSource ? "destination" : "source";
                    string name = (reachSource ? route.Destination : route.Source)?.Name ?? "that location";
                    reason = "I can't find a way to walk to " + name + ".";
                    fix = "The route's " + which + " may be on another property or blocked.";
                    log = "route " + which + " '" + name + "' is unreachable; the route is skipped until a path exists.";
                    return true;
                }
                // Mirrors Select's carry check, so a route Select skipped for lack of room is
                // explained here.
                if (p.Inventory.GetCapacityForItem(it) <= 0)
                {
                    reason = "My hands are full.";
                    fix = "Check that the destination has space.";
                    log = "no room in the inventory for " + it.Name + " from '" + route.Source.Name + "'.";
                    return true;
                }
            }
            return false;
        }

        // Packaging bubble: swaps in the wait or route reason, or returns false so other jobs keep their own text.
        internal static bool Rewrite(Employee emp, ref string reason, ref string fix)
        {
            // Only packagers that Select or Diagnose has seen have state; other employees keep
            // their own text.
            Packager p = emp.TryCast<Packager>();
            if (p == null || !_states.TryGetValue(p.GetInstanceID(), out PackerState st))
            {
                return false;
            }
            // The wait text only applies on the frame of the hold; e.g. Pending 6 and Need 10
            // reads "(6/10)".
            if (st.WaitFrame == Time.frameCount && Config.Options.ShowBatchWaitingReason.Value)
            {
                reason = st.Need > 0
                    ? "I'm waiting for a full load (" + st.Pending + "/" + st.Need + ")."
                    : "I'm waiting for a full stack (got " + st.Pending + ").";
                fix = "Lower the batch threshold in the Actually Working Employees settings for smaller, more frequent trips.";
                return true;
            }
            if (st.DiagReason != null && Config.Options.RouteDiagnostics.Value)
            {
                reason = st.DiagReason;
                fix = st.DiagFix ?? "";
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Prefix and postfix around the game's route pick. Prepare lets the patch through when called
    /// without a method, and otherwise asks NativeMethods.AllowPatch.
    /// </summary>
    [HarmonyPatch(typeof(Packager), "GetTransitRouteReady")]
    [SourceNotice]
    internal static class Awe_Routes_GetTransitRouteReady_Patch
    {
        private static bool Prepare(MethodBase original)
        {
            return original == null || NativeMethods.AllowPatch(original);
        }

        /// <summary>
        /// Select returning true means it has set item and __result, so the prefix returns false
        /// and the game's method is skipped. On an exception the game's method runs.
        /// </summary>
        private static bool Prefix(Packager __instance, ref ItemInstance item, ref AdvancedTransitRoute __result)
        {
            // If Rel.Enter refuses, the game's picker runs untouched.
            if (!Rel.Enter("routes-select")) return true;
            try
            {
                return !PackagerRoutes.Select(__instance, ref item, ref __result);
            }
            catch (Exception ex)
            {
                Core.Failed("routes: GetTransitRouteReady prefix", ex);
                return true;
            }
            finally { Rel.Leave("routes-select"); }
        }

        /// <summary>
        /// Runs after whichever picker produced __result.
        /// </summary>
        private static void Postfix(Packager __instance, AdvancedTransitRoute __result)
        {
            try
            {
                PackagerRoutes.Diagnose(__instance, __result);
            }
            catch (Exception ex) { Core.Failed("routes: GetTransitRouteReady postfix", ex); }
        }
    }
}
