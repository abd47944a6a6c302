/*
 * Runs once a second on the host and asks Check about each employee in turn. It keeps one Watch
 * per employee, keyed by Unity instance ID, and StillSeconds reads that Watch to report how long
 * the current task has lasted. Allowed turns the configured stuck limit into a per-task limit
 * using known step durations, harvest timing and work speed. Restart releases every enabled work
 * behaviour of one employee inside a Fix3LockLeak batch, under a re-entry guard, and counts
 * successes and failures for Status. Fingerprint and SlotSum fold the item quantities of the
 * inventory and the task's station into one number that changes when items move.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Balance;
using ActuallyWorkingEmployees.Features.Diagnostics;
using WelteNia;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;
using UEvent = UnityEngine.Events.UnityEvent;

namespace ActuallyWorkingEmployees.Features.Reliability;

// Watches every employee's current work task and restarts the ones that have been stuck on it
// for longer than the task can plausibly take.
/// <summary>
/// Watches employees who still reference a work task but have stopped heading
/// anywhere, and restarts them by releasing their work tasks.
/// </summary>
[SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class Fix7StuckWork : IFeature {
    /// <summary>
    /// Used as the gate key, as the once-message key prefix and as the log prefix.
    /// </summary>
    internal const string FeatureName = "fix7-stuck-work";

    /// <summary>
    /// Keyed by Employee.GetInstanceID(). Reset empties it, but the counters are kept.
    /// </summary>
    private static readonly Dictionary<int, Watch> _watch = new Dictionary<int, Watch>();
    // Task, Spot, Print: what the NPC had, where it was, what its station held, since when.
    private static int _checks;
    /// <summary>
    /// Counts Restart calls that disabled their tasks without throwing; _failed counts the ones
    /// that threw.
    /// </summary>
    private static int _restarts;
    private static int _failed;

    private sealed class Watch {
        // A pointer, not a reference to the behaviour.
        internal nint Task;
        internal Vector3 Spot;
        internal float Since;
        internal long Print;
        /// <summary>
        /// Starts far in the past, so the time since the last restart is already huge for an
        /// employee that was never restarted.
        /// </summary>
        internal float LastRestart = -1000000f;
        internal int Strikes;
    }

    /// <summary>
    /// Instance field holding the Time.time at which Tick next does work.
    /// </summary>
    private float _next;
    // Restart collects the tasks to release first and disables them after the loop, inside
    // the lock-leak batch.
    private static readonly List<Employee> _employees = new List<Employee>();
    /// <summary>
    /// Scratch list shared by Restart calls; Rel.Enter keeps a second Restart from starting on the
    /// same thread while it is in use.
    /// </summary>
    private static readonly List<Behaviour> _buffer = new List<Behaviour>();

    public string Name => FeatureName;
    public void Init() { }
    public void Reset() => _watch.Clear();

    public string Status =>
        $"on={(Options.FixStuckWork.Value ? 1 : 0)} checks={_checks} restarts={_restarts} failed={_failed}";

    public void Tick(float dt) {
        if (Time.time < _next) return;
        // Set before the gate, so a closed gate or a client is also looked at only once a second.
        _next = Time.time + 1f;
        // optionOn is passed as true, so this stops only on a client; the FixStuckWork option is
        // read separately below.
        if (!Rel.Gate(FeatureName, true)) return;
        // A switched off restart is not a feature switched off: the standstill watch keeps
        // running, only the restart is skipped.
        var restart = Options.FixStuckWork.Value;
        if (!restart)
            Rel.MsgOnce($"{FeatureName}:off",
                $"[{FeatureName}] restart switched off by its option; the standstill watch keeps running for the whip.");

        // Refills the reused list with the non-null employees. With no EmployeeManager the list
        // stays empty and the loop does nothing.
        Rel.EmployeesInto(_employees);
        for (var i = 0; i < _employees.Count; i++) {
            var emp = _employees[i];
            // Each employee is checked inside its own try, so one failing check does not stop the
            // rest.
            try { Check(emp, restart); }
            catch (Exception e) { Core.Caught($"fix7: check {Rel.Name(emp)}", e); }
        }
    }

    /// <summary>
    /// One look at one employee. A work task seen for the first time, or a different one, starts a
    /// fresh watch. Moving off the spot or any item changing hands counts as progress and restarts
    /// the clock. A task without progress for longer than Allowed is restarted, when restart is on,
    /// at most once per allowed span; Strikes counts the restarts since the last progress.
    /// </summary>
    private static void Check(Employee emp, bool restart) {
        var key = emp.GetInstanceID();
        if (emp.Behaviour == null) {
            Rel.MsgOnce($"fix7:nobeh:{key}", $"[{FeatureName}] {Rel.Name(emp)} has no behaviour component.");
            return;
        }
        var active = emp.Behaviour.activeBehaviour;
        // No running work task: nothing to watch, and StillSeconds reads 0.
        if (active == null || !active.Active || !Rel.IsWork(active)) { _watch.Remove(key); return; }
        _checks++;
        var spot = emp.transform.position;
        var print = Fingerprint(emp, active);
        if (!_watch.TryGetValue(key, out var w) || w.Task != active.Pointer) {
            // A new task is watched from now; the time of the last restart carries over.
            _watch[key] = new Watch { Task = active.Pointer, Spot = spot, Since = Time.time, Print = print, LastRestart = w?.LastRestart ?? -1000000f };
            return;
        }
        if (Vector3.Distance(spot, w.Spot) > Rel.FarFromTarget || print != w.Print) {
            w.Spot = spot; w.Print = print; w.Since = Time.time; w.Strikes = 0;
            return;
        }
        if (!restart) return;
        var still = Time.time - w.Since;
        var allowed = Allowed(emp, active);
        // A restart gives the task a full allowed span again before the next one.
        if (still < allowed || Time.time - w.LastRestart < allowed) return;
        w.LastRestart = Time.time;
        w.Strikes++;
        Restart(emp, $"{Rel.TypeName(active)} {still:F0} s without progress (allowed {allowed:F0} s, strike {w.Strikes})", false);
    }

    // How long the NPC has been in its current task. 0 when there is no task.
    /// <summary>
    /// How long the task this employee is watched on has been standing still;
    /// 0 when there is no watched task.
    /// </summary>
    internal static float StillSeconds(Employee emp) =>
        emp == null || !_watch.TryGetValue(emp.GetInstanceID(), out var w) || w.Task == IntPtr.Zero
            ? 0f
            : Time.time - w.Since;

    /// <example>
    /// Example with StuckWorkSeconds at 60: a brick press by a packager at multiplier 0.5 wants 30
    /// s, which gives max(60, 30 × 1.5 + 30) = 75. A work speed of 0.5 then doubles that to 150.
    /// </example>
    /// <summary>
    /// The standstill allowed before a restart: the configured seconds, longer
    /// for harvesting, and stretched when the employee works slower than normal.
    /// </summary>
    private static float Allowed(Employee emp, Behaviour active) {
        var limit = Options.StuckWorkSeconds.Value;
        // A step that knows how long it wants gets one and a half times that plus half a minute.
        var wanted = ActionSeconds(emp, active);
        if (wanted > 0f) limit = Math.Max(limit, wanted * 1.5f + 30f);
        // A harvest takes a configured time per unit, so the limit follows that.
        if (Rel.TypeName(active).StartsWith("Harvest", StringComparison.Ordinal)) {
            // A harvest time of 0 would give no useful limit, so it counts as one second.
            var perUnit = Math.Max(Options.BotanistHarvestTimePerUnit.Value,
                Options.BotanistMushroomHarvestTimePerUnit.Value);
            if (perUnit <= 0f) perUnit = 1f;
            // Example: a larger per-unit time of 2 s gives 2 × 30 + 30 = 90 s. The larger of the
            // two per-unit options is used whether the harvest is from a pot or a mushroom bed.
            limit = Math.Max(limit, perUnit * 30f + 30f);
        }
        // A work speed below 1 stretches the limit; no controller or a speed of 0 leaves it.
        var speed = emp.WorkSpeedController;
        // The 0.1 floor caps the stretch at ten times.
        if (speed != null && speed.Value is > 0f and < 1f) limit /= Math.Max(speed.Value, 0.1f); // slower, so allowed longer
        return limit;
    }

    // How long the game's own step takes, where it is known: grow container actions from the
    // balance patch, packing and brick pressing from the packager's speed. 0 for anything else.
    private static float ActionSeconds(Employee emp, Behaviour active) {
        // Grow container steps take their time from the balance patch and skip the packaging
        // checks.
        var grow = active.TryCast<GrowContainerBehaviour>();
        if (grow != null) return Awe_GrowAction_Duration_Patch.WantedSeconds(grow);
        var packing = active.TryCast<PackagingStationBehaviour>() != null;
        // Tested only when the step is not packaging, so at most one of the two flags is true.
        var pressing = !packing && active.TryCast<BrickPressBehaviour>() != null;
        if (!packing && !pressing) return 0f;
        // An employee that is not a Packager uses speed 1.
        var packager = emp.TryCast<Packager>();
        var speed = packager != null ? packager.PackagingSpeedMultiplier : 1f;
        // A zero or negative multiplier would divide by zero or give a negative time, so it counts
        // as 1.
        if (speed <= 0f) speed = 1f;
        // Example: packing at multiplier 2 gives 2.5 s, and pressing at 0.5 gives 30 s.
        return (packing ? 5f : 15f) / speed;
    }

    /// <summary>
    /// Returns true once the tasks have been disabled. Returns false when there is no employee or
    /// Behaviour component, when a restart is already running on this thread, or when something
    /// throws. quiet only turns the log line from a warning into a plain message.
    /// </summary>
    internal static bool Restart(Employee emp, string why, bool quiet) {
        if (emp == null || emp.Behaviour == null) { Core.Log?.Warning("[Fix7] restart refused: no employee or no behaviour component."); return false; }
        // The matching Leave sits in the finally below, so it runs only for a call that entered.
        if (!Rel.Enter("fix7.restart")) {
            Core.Log?.Warning($"[Fix7] restart of {Rel.Name(emp)} skipped: a restart is already running.");
            return false;
        }
        try {
            // Release every running work Behaviour, not just activeBehaviour: there can be more
            // than one enabled for an employee.
            _buffer.Clear();
            var active = emp.Behaviour.activeBehaviour;
            // activeBehaviour goes first, then each enabled work behaviour not yet listed. Entries
            // are matched by native pointer so the same task is not disabled twice.
            if (active != null && Rel.IsWork(active)) _buffer.Add(active);
            var list = emp.Behaviour.enabledBehaviours;
            for (var i = 0; list != null && i < list.Count; i++) {
                var b = list[i];
                if (b != null && Rel.IsWork(b) && !_buffer.Exists(x => x.Pointer == b.Pointer)) _buffer.Add(b);
            }
            var destination = emp.Movement != null ? emp.Movement.CurrentDestination : Vector3.zero;
            // -1 marks "no destination" for the message below.
            var distance = emp.Movement != null && emp.Movement._hasDestination
                ? Vector3.Distance(emp.transform.position, destination) : -1f;
            var message = $"[Fix7] restarted {Rel.Name(emp)} ({WorkIssueInfo.RoleOf(emp)}): {why}" +
                          (distance >= 0 ? $", {distance:F1} m from its destination" : ", no destination") +
                          $"; released {_buffer.Count} task(s)" +
                          (_buffer.Count > 0 ? $" ({string.Join(", ", _buffer.ConvertAll(Rel.TypeName))})" : "") + ".";
            if (quiet) Core.Log?.Msg(message);
            else Core.Log?.Warning(message);

            emp.Movement?.Stop();

            var count = _buffer.Count;
            // The loop runs over an array copy and a count taken here, so anything that changes
            // _buffer during the disables does not change which tasks are released.
            var tasks = _buffer.ToArray();
            Fix3LockLeak.BeginBatch();
            try {
                for (var i = 0; i < count; i++) tasks[i].Disable_Networked(null);
            } finally {
                // Sits in finally so the batch is closed even when a disable throws.
                Fix3LockLeak.EndBatch(emp, $"stuck-work restart of {count} task(s)");
            }
            _restarts++;
            return true;
        } catch (Exception e) {
            _failed++;
            Core.Failed($"fix7: restart {Rel.Name(emp)}", e);
            return false;
        } finally {
            // Runs on every path after a successful Enter, the failure path included.
            Rel.Leave("fix7.restart");
        }
    }

    // By cast, not by name.
    /// <summary>
    /// The slots of the station the behaviour works on, or null for any other
    /// behaviour.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<ItemSlot> StationSlots(Behaviour b) {
        var pack = b.TryCast<PackagingStationBehaviour>();
        if (pack != null) return pack.Station?.ItemSlots;
        var press = b.TryCast<BrickPressBehaviour>();
        if (press != null) return press.Press?.ItemSlots;
        var cauldron = b.TryCast<StartCauldronBehaviour>();
        if (cauldron != null) return cauldron.Station?.ItemSlots;
        var chem = b.TryCast<StartChemistryStationBehaviour>();
        if (chem != null) return chem.targetStation?.ItemSlots;
        var oven = b.TryCast<StartLabOvenBehaviour>();
        if (oven != null) return oven.targetOven?.ItemSlots;
        var fin = b.TryCast<FinishLabOvenBehaviour>();
        if (fin != null) return fin.targetOven?.ItemSlots;
        var mix = b.TryCast<StartMixingStationBehaviour>();
        if (mix != null) return mix.targetStation?.ItemSlots;
        var dryIn = b.TryCast<StartDryingRackBehaviour>();
        if (dryIn != null) return dryIn.Rack?.ItemSlots;
        var dryOut = b.TryCast<StopDryingRackBehaviour>();
        if (dryOut != null) return dryOut.Rack?.ItemSlots;
        return null;
    }

    // What changes between two checks of a working task when work gets done: an item changed
    // hands in the NPC's inventory or in its station's slots.
    private static long Fingerprint(Employee emp, Behaviour active) {
        // Example: with no station the result is just the inventory sum. With a station whose
        // slots are all empty it is h × 1000003 + 0 + 1, so the +1 keeps "empty station" apart
        // from "no station". Long arithmetic wraps silently on overflow.
        long h = SlotSum(emp.Inventory?.ItemSlots);
        var slots = StationSlots(active);
        if (slots != null) h = h * 1000003L + SlotSum(slots) + 1L;
        return h;
    }

    /// <summary>
    /// Builds a polynomial hash with base 31 over the slot quantities and skips null slots; a null
    /// or empty list gives 0. Example: quantities 2, 0, 5 give (2 × 31 + 0) × 31 + 5 = 1927. Only
    /// quantities count, so items that swap places at equal quantity leave the sum unchanged.
    /// </summary>
    private static long SlotSum(Il2CppSystem.Collections.Generic.List<ItemSlot> slots) {
        if (slots == null) return 0L;
        long h = 0;
        for (var i = 0; i < slots.Count; i++) {
            var s = slots[i];
            if (s != null) h = h * 31L + s.Quantity;
        }
        return h;
    }
}
