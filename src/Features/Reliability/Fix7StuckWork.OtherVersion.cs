using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Diagnostics;
using WelteNia;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Tools;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;

namespace ActuallyWorkingEmployees.Features.Reliability;

/// <summary>
/// Watches employees who still reference a work task but have stopped heading
/// anywhere, and restarts them by releasing their work tasks.
/// </summary>
[SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal sealed partial class Fix7StuckWork : IFeature
{
    internal const string FeatureName = "fix7-stuck-work";

    private static readonly Dictionary<int, Watch> _watch    = new();
    private static readonly List<Employee>         _employees = new();
    private static readonly List<Behaviour>        _buffer    = new();

    private static int _checks;
    private static int _restarts;
    private static int _failed;

    private float _next;

    public string Name => FeatureName;

    public string Status => "on=" + (Options.FixStuckWork.Value ? 1 : 0) +
                            " checks=" + _checks + " restarts=" + _restarts + " failed=" + _failed;

    public void Init() { }
    public void Reset() => _watch.Clear();

    public void Tick(float dt)
    {
        // Runs at most once per second of game time, whatever the frame rate.
        if (Time.time < _next) return;
        _next = Time.time + 1f;

        // The standstill watch runs on the host even with the restart switched off:
        // StillSeconds reads it.
        if (!Rel.Gate(FeatureName, true)) return;

        // Read once per tick, so every employee in this pass sees the same switch state.
        var enabled = Options.FixStuckWork.Value;
        if (!enabled)
            Rel.MsgOnce("fix7-stuck-work:off", "[fix7-stuck-work] restart switched off by its option; the standstill watch keeps running for the whip.");

        // Refills the kept list in place; with no manager or no list it comes back empty and the
        // loop does nothing.
        Rel.EmployeesInto(_employees);
        for (var i = 0; i < _employees.Count; i++)
        {
            var emp = _employees[i];
            // One failing employee is logged and skipped, so the rest of the pass still runs.
            try       { Check(emp, enabled); }
            catch (Exception ex) { Core.Caught("fix7: check " + Rel.Name(emp), ex); }
        }
    }

    /// <summary>
    /// How long the task this employee is watched on has been standing still;
    /// 0 when there is no watched task.
    /// </summary>
    internal static float StillSeconds(Employee emp)
    {
        // A watch entry with a zero task pointer counts as no watched task and reports 0.
        if (emp == null || !_watch.TryGetValue(emp.GetInstanceID(), out var w) || w.Task == IntPtr.Zero)
            return 0f;
        return Time.time - w.Since;
    }

    /// <summary>
    /// The standstill allowed before a restart: the configured seconds, longer
    /// for harvesting, and stretched when the employee works slower than normal.
    /// </summary>
    private static float Allowed(Employee emp, Behaviour active)
    {
        var allowed = Options.StuckWorkSeconds.Value;

        // Harvesting takes its time per unit, so it gets a floor derived from the
        // configured harvest time per unit.
        if (Rel.TypeName(active).StartsWith("Harvest", StringComparison.Ordinal))
        {
            var perUnit = Math.Max(Options.BotanistHarvestTimePerUnit.Value,
                                   Options.BotanistMushroomHarvestTimePerUnit.Value);
            // A zero or negative per-unit time would drop the floor to 30 s, so it is treated as 1
            // s, giving a 60 s floor.
            if (perUnit <= 0f) perUnit = 1f;
            // Example: 2 s per unit gives a floor of 2 * 30 + 30 = 90 s; a larger configured value
            // still wins.
            allowed = Math.Max(allowed, perUnit * 30f + 30f);
        }

        // A work speed below one stretches the allowance, clamped at 0.1.
        var speed = emp.WorkSpeedController;
        // A speed of 0 or 1 and above leaves the allowance alone. A speed of 0.5 doubles it, and
        // 0.05 is clamped to 0.1, so the allowance is multiplied by ten.
        if (speed != null && speed.Value > 0f && speed.Value < 1f)
            allowed /= Math.Max(speed.Value, 0.1f);
        return allowed;
    }

    /// <summary>
    /// A fingerprint of the item quantities in the employee's inventory and, where
    /// the behaviour works on a station, in that station's slots.
    /// </summary>
    private static long Fingerprint(Employee emp, Behaviour active)
    {
        var print = SlotSum(emp.Inventory?.ItemSlots);
        var station = StationSlots(active);
        if (station != null)
            print = print * 1000003L + SlotSum(station) + 1L;
        return print;
    }

    private static long SlotSum(Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
    {
        if (slots == null) return 0L;
        var sum = 0L;
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            // Null slots are skipped entirely. The sum depends on slot order, so the same
            // quantities in other slots give another print.
            if (slot != null) sum = sum * 31L + slot.Quantity;
        }
        return sum;
    }

    /// <summary>
    /// The slots of the station the behaviour works on, or null for any other
    /// behaviour.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<ItemSlot> StationSlots(Behaviour b)
    {
        // The first matching cast wins; a behaviour matching none of these has no station part in
        // its print.
        var packaging = b.TryCast<PackagingStationBehaviour>();
        if (packaging != null) return packaging.Station?.ItemSlots;

        var press = b.TryCast<BrickPressBehaviour>();
        if (press != null) return press.Press?.ItemSlots;

        var cauldron = b.TryCast<StartCauldronBehaviour>();
        if (cauldron != null) return cauldron.Station?.ItemSlots;

        var chem = b.TryCast<StartChemistryStationBehaviour>();
        if (chem != null) return chem.targetStation?.ItemSlots;

        var lab = b.TryCast<StartLabOvenBehaviour>();
        if (lab != null) return lab.targetOven?.ItemSlots;

        var labDone = b.TryCast<FinishLabOvenBehaviour>();
        if (labDone != null) return labDone.targetOven?.ItemSlots;

        var mixing = b.TryCast<StartMixingStationBehaviour>();
        if (mixing != null) return mixing.targetStation?.ItemSlots;

        var dry = b.TryCast<StartDryingRackBehaviour>();
        if (dry != null) return dry.Rack?.ItemSlots;

        var undry = b.TryCast<StopDryingRackBehaviour>();
        if (undry != null) return undry.Rack?.ItemSlots;

        return null;
    }

    internal static bool Restart(Employee emp, string why, bool quiet)
    {
        if (emp == null || emp.Behaviour == null)
        {
            Core.Log?.Warning("[Fix7] restart refused: no employee or no behaviour component.");
            return false;
        }
        // The key is per thread, so a restart started from inside a restart is refused and counts
        // neither as a restart nor as a failure.
        if (!Rel.Enter("fix7.restart"))
        {
            Core.Log?.Warning("[Fix7] restart of " + Rel.Name(emp) + " skipped: a restart is already running.");
            return false;
        }
        try
        {
            // _buffer is shared by all calls; the Enter guard above keeps a nested call from
            // clearing it midway.
            _buffer.Clear();

            // The active behaviour and the enabled ones that are work tasks, each once.
            var claimed = emp.Behaviour.activeBehaviour;
            if (claimed != null && Rel.IsWork(claimed)) _buffer.Add(claimed);
            var enabledBehaviours = emp.Behaviour.enabledBehaviours;
            for (var i = 0; enabledBehaviours != null && i < enabledBehaviours.Count; i++)
            {
                var b = enabledBehaviours[i];
                // Compared by Pointer because two interop wrappers of one native behaviour are
                // different managed references.
                if (b != null && Rel.IsWork(b) && !_buffer.Exists(x => x.Pointer == b.Pointer)) _buffer.Add(b);
            }

            var destination = emp.Movement != null ? emp.Movement.CurrentDestination : Vector3.zero;
            // -1 marks "no destination" for the message below.
            var dist = emp.Movement != null && emp.Movement._hasDestination
                       ? Vector3.Distance(emp.transform.position, destination) : -1f;
            var message = "[Fix7] restarted " + Rel.Name(emp) + " (" + WorkIssueInfo.RoleOf(emp) + "): " + why +
                          (dist >= 0 ? ", " + dist.ToString("F1") + " m from its destination" : ", no destination") +
                          "; released " + _buffer.Count + " task(s)" +
                          (_buffer.Count > 0
                              ? " (" + string.Join(", ", _buffer.ConvertAll<string>(Rel.TypeName)) + ")"
                              : "") + ".";
            if (quiet) Core.Log?.Msg(message);
            else       Core.Log?.Warning(message);

            // Movement is stopped before the tasks are released.
            emp.Movement?.Stop();

            // The releases are batched through Fix3LockLeak.
            var n = _buffer.Count;
            // The loop runs over a copy taken before the calls, so a change to _buffer during
            // Disable_Networked cannot alter which tasks get released.
            var tasks = _buffer.ToArray();
            Fix3LockLeak.BeginBatch();
            try
            {
                for (var i = 0; i < n; i++) tasks[i].Disable_Networked(null);
            }
            finally
            {
                // In finally so the batch is always closed, even when a release throws. That
                // exception then reaches the catch below and counts as failed.
                Fix3LockLeak.EndBatch(emp, "stuck-work restart of " + n + " task(s)");
            }
            // Counted only after every release returned without throwing.
            _restarts++;
            return true;
        }
        catch (Exception ex)
        {
            _failed++;
            Core.Failed("fix7: restart " + Rel.Name(emp), ex);
            return false;
        }
        finally { Rel.Leave("fix7.restart"); }
    }

    private sealed class Watch
    {
        // A pointer, not a reference to the behaviour.
        internal IntPtr Task;
        /// <summary>
        /// The world position and inventory print stored with the watch, for comparison on later
        /// checks.
        /// </summary>
        internal Vector3 Spot;
        internal float   Since;
        internal long    Print;
        internal int     Strikes;

        /// <summary>Time.time of the last restart this task had.</summary>
        internal float LastRestart = -1000000f;
    }
}

[SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Rel
{
    internal const float FarFromTarget = 1.5f;

    // One set per thread of the hooks currently running.
    [ThreadStatic]
    private static HashSet<string> _inside;

    internal static void MsgOnce(string key, string msg)
    {
        if (!_said.Add(key)) return;
        Core.Log?.Msg(msg);
    }

    /// <summary>
    /// The host runs a feature whose option is on; otherwise it passes through,
    /// saying once why.
    /// </summary>
    internal static bool Gate(string feature, bool optionOn)
    {
        // Passes only on the server with the option on; every other case returns false after its
        // one-time message.
        if (optionOn && Networking.Net.IsServer) return true;
        GateKeys k;
        if (!_gateKeys.TryGetValue(feature, out k))
        {
            // One allocation per feature for the rest of the session, instead
            // of two interpolated strings every second per feature.
            k = new GateKeys {
                OffKey = feature + ":off", OffMsg = "[" + feature + "] switched off by its option.",
                ClientKey = feature + ":client", ClientMsg = "[" + feature + "] not the host, vanilla behaviour on this client."
            };
            _gateKeys[feature] = k;
        }
        // The off message takes precedence, so a client with the option off is told it is off, not
        // that it is a client.
        if (!optionOn) MsgOnce(k.OffKey, k.OffMsg);
        else MsgOnce(k.ClientKey, k.ClientMsg);
        return false;
    }

    /// <summary>
    /// Counts by key, and the announcement on the first occurrence and one
    /// line in twenty after it, gated by "Log Fix Actions", which only gates
    /// the announcement, never the count.
    /// </summary>
    internal static int Action(string key, string msg)
    {
        _counts.TryGetValue(key, out var count);
        count++;
        _counts[key] = count;
        // With logging on, occurrences 1, 20, 40, 60 and so on are written; the count rises either
        // way.
        if (Options.LogFixActions.Value && (count == 1 || count % 20 == 0))
        {
            if (count == 1) Core.Log?.Msg(msg);
            else            Core.Log?.Msg(msg + " (occurrence " + count + ")");
        }
        return count;
    }

    /// <summary>On save change, so action counters tied to this save restart.</summary>
    internal static void ResetActionCounts()
    {
        _counts.Clear();
    }

    /// <summary>On save change: forgets the once-only messages and the action counts.</summary>
    internal static void ResetOnceKeys()
    {
        _said.Clear();
        // Also clears the action counts, so calling ResetActionCounts as well is not needed.
        _counts.Clear();
    }

    /// <summary>True when the body should run; false on a nested entry.</summary>
    internal static bool Enter(string key)
    {
        // A [ThreadStatic] field initializer would run on one thread only, so each thread creates
        // its set lazily here.
        if (_inside == null) _inside = new HashSet<string>();
        if (_inside.Add(key)) return true;
        Core.WarnOnce("reentry:" + key, "hook '" + key + "' was entered again while it was still running; the nested call is passed through unchanged.");
        return false;
    }

    internal static void Leave(string key)
    {
        // Null-tolerant for a thread that never entered.
        _inside?.Remove(key);
    }

    /// <summary>All employees the EmployeeManager knows, without the null ones.</summary>
    internal static List<Employee> Employees()
    {
        var all = new List<Employee>();
        EmployeesInto(all);
        return all;
    }

    /// <summary>Same read, refilling a list the caller keeps across ticks.</summary>
    internal static void EmployeesInto(List<Employee> into)
    {
        into.Clear();
        var mgr = NetworkSingleton<EmployeeManager>.Instance;
        if (mgr == null) { MsgOnce("rel:nomgr", "[Reliability] EmployeeManager does not exist yet, no employees to look at."); return; }
        var list = mgr.AllEmployees;
        if (list == null) { MsgOnce("rel:nolist", "[Reliability] EmployeeManager.AllEmployees is null."); return; }
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            if (e != null) into.Add(e);
        }
    }

    /// <summary>
    /// The work behaviours, as the class names the game registers them under.
    /// </summary>
    private static readonly HashSet<string> WorkBehaviours = new()
    {
        "MoveItemBehaviour", "PackagingStationBehaviour", "BrickPressBehaviour",
        "StartCauldronBehaviour", "StartChemistryStationBehaviour", "StartLabOvenBehaviour",
        "FinishLabOvenBehaviour", "StartMixingStationBehaviour", "StartDryingRackBehaviour",
        "StopDryingRackBehaviour", "UseSpawnStationBehaviour", "PickUpTrashBehaviour",
        "BagTrashCanBehaviour", "DisposeTrashBagBehaviour", "EmptyTrashGrabberBehaviour",
        "AddSoilToGrowContainerBehaviour", "ApplyAdditiveToGrowContainerBehaviour",
        "ApplySpawnToMushroomBedBehaviour", "HarvestMushroomBedBehaviour", "HarvestPotBehaviour",
        "MistMushroomBedBehaviour", "SowSeedInPotBehaviour", "WaterPotBehaviour"
    };

    private static readonly HashSet<string>    _said    = new();
    private static readonly Dictionary<string, int> _counts = new();
    private static readonly Dictionary<string, GateKeys> _gateKeys = new();

    /// <summary>Class names, cached by class pointer.</summary>
    private static readonly Dictionary<IntPtr, string> _typeNames = new();

    private sealed class GateKeys
    {
        internal string OffKey, OffMsg, ClientKey, ClientMsg;
    }

    internal static string TypeName(Il2CppObjectBase obj)
    {
        if (obj == null) return "null";
        try
        {
            var klass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(obj.Pointer);
            // Keyed by class pointer, so each class name is read from IL2CPP only once.
            if (_typeNames.TryGetValue(klass, out var cached)) return cached;
            var il2cppName = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_name(klass);
            var name = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(il2cppName) ?? "?";
            _typeNames[klass] = name;
            return name;
        }
        catch (Exception ex) { Core.Caught("reliability: read the class name of a behaviour", ex); return "?"; }
    }

    internal static bool IsWork(Behaviour b)
    {
        // Exact class-name match: a subclass registered under another name is not a work task.
        return b != null && WorkBehaviours.Contains(TypeName(b));
    }

    /// <summary>
    /// The nearest point on the NavMesh within five metres, any area.
    /// </summary>
    internal static bool TryOnNavMesh(Vector3 p, out Vector3 snapped)
    {
        // Searches only within 5 m; when nothing is found, the input point is handed back
        // unchanged along with false.
        if (NavMesh.SamplePosition(p, out var hit, 5f, NavMesh.AllAreas))
        {
            snapped = hit.position;
            return true;
        }
        snapped = p;
        return false;
    }

    /// <summary>
    /// An IL2CPP object reference does not end up null when what it points at
    /// is destroyed; a Unity object is gone once Unity's own null check says so.
    /// </summary>
    internal static bool IsGone(Il2CppObjectBase o)
    {
        if (o == null || o.Pointer == IntPtr.Zero) return true;
        var u = o.TryCast<UnityEngine.Object>();
        // `is null` catches a failed cast, meaning not a Unity object, and such an object is
        // treated as still there.
        if (u is null) return false;
        // This == uses Unity's overloaded equality, which also reports destroyed objects as null.
        return u == null;
    }

    internal static string Name(NPC npc) => npc != null ? npc.FullName : "?";
}
