using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using ActuallyWorkingEmployees.Compat;
using System;
using System.Collections.Generic;
using UnityEngine;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;
namespace ActuallyWorkingEmployees.Features.Reliability;

internal sealed class Fix3LockLeak : IFeature
{
    internal const string FeatureName = "fix3-lock-leak";
    internal const string SleepName = "fix3-sleep-release";

    private static int _stationLocks, _slotLocks, _sweeps, _sleepReleases;
    // Station locks and slot locks belong to whoever currently holds them. A
    // behaviour can be disabled while the employee has another task running
    // that still works with the same station or pot. Such an employee stays in
    // the list and its locks are released once that other task is off, so a
    // lock gets taken away only from someone who really has nothing left on it.
    private static int _deferred;
    private static readonly List<Employee> _pending = new();
    // 1 Hz poll while there is deferred release work pending.
    private float _nextPending;

    public string Name => FeatureName;

    public void Init() { }
    public void Reset() => _pending.Clear();
    public string Status =>
        "on=" + (Config.Options.FixLockLeak.Value ? 1 : 0) + (Config.Options.SleepSafeRelease.Value ? 1 : 0) +
        " sweeps=" + _sweeps + " stationLocks=" + _stationLocks + " slotLocks=" + _slotLocks +
        " sleepReleases=" + _sleepReleases + " deferred=" + _deferred + " pending=" + _pending.Count;

    public void Tick(float dt)
    {
        // Without pending work this returns at once, so the per-frame cost is a single count
        // check.
        if (_pending.Count == 0 || Time.time < _nextPending) return;
        // The next poll is set before the release runs. An exception inside it still waits a full
        // second before the next try.
        _nextPending = Time.time + 1.0f;
        try { ReleasePending(); }
        catch (Exception e) { Core.Failed("fix3: release deferred employees", e); }
    }

    // Every placed BuildableItem in the world, across all properties and
    // businesses.
    private static List<BuildableItem> PlacedItems()
    {
        var items = new List<BuildableItem>();
        // Deduplicates by native pointer. An item listed under more than one property is scanned
        // once, so its locks are counted and released only once.
        var seen = new HashSet<IntPtr>();
        void From(Il2CppSystem.Collections.Generic.List<BuildableItem> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                BuildableItem it = list[i];
                if (it != null && seen.Add(it.Pointer)) items.Add(it);
            }
        }
        Il2CppSystem.Collections.Generic.List<Property> props = Property.Properties;
        if (props != null) for (int i = 0; i < props.Count; i++) From(props[i]?.BuildableItems);
        Il2CppSystem.Collections.Generic.List<Business> biz = Business.Businesses;
        // A business is a Property and lists its BuildableItems too. Its items feed the same seen
        // set as the properties above.
        if (biz != null) for (int i = 0; i < biz.Count; i++) From(biz[i]?.BuildableItems);
        return items;
    }

    // Every usable placed station whose locks are released.
    private static bool IsStation(BuildableItem item) =>
        item.TryCast<LabOven>() != null || item.TryCast<ChemistryStation>() != null ||
        item.TryCast<MixingStation>() != null || item.TryCast<Cauldron>() != null ||
        item.TryCast<PackagingStation>() != null || item.TryCast<BrickPress>() != null ||
        item.TryCast<DryingRack>() != null || item.TryCast<Pot>() != null ||
        item.TryCast<MushroomBed>() != null;

    // Removes every lock the given employee still holds. Returns how many
    // station locks were found. "countOnly" changes nothing.
    internal static int ReleaseFor(NPC npc, List<BuildableItem> items, bool countOnly, out int slotLocks)
    {
        slotLocks = 0;
        int stationLocks = 0;
        // Every lock is keyed on the employee's NetworkObject. Without it nothing can be matched,
        // so the whole scan is skipped and zero is reported.
        NetworkObject owner = npc.NetworkObject;
        if (owner == null)
        {
            Rel.MsgOnce("fix3:nonetobj:" + npc.GetInstanceID(), "[fix3-lock-leak] " + Rel.Name(npc) + " has no NetworkObject, nothing to release.");
            return 0;
        }
        foreach (BuildableItem b in items)
        {
            if (!IsStation(b)) continue;
            IUsable usable = b.TryCast<IUsable>();
            NetworkObject user = usable?.NPCUserObject;
            // Holders are compared by native pointer, not by reference. Two wrappers around the
            // same network object still match.
            if (user != null && user.Pointer == owner.Pointer)
            {
                stationLocks++;
                if (!countOnly) usable.SetNPCUser(null);
            }
            ITransitEntity transit = b.TryCast<ITransitEntity>();
            if (transit != null)
            {
                // InputSlots and OutputSlots can share slots on a station, so a
                // slot listed on both sides is counted once.
                Il2CppSystem.Collections.Generic.List<ItemSlot> ins = transit.InputSlots;
                bool holds = false;
                // Input locks are only counted here. They are removed together on the line that
                // calls RemoveSlotLocks.
                if (ins != null) for (int i = 0; i < ins.Count; i++) if (OwnedBy(ins[i], owner)) { slotLocks++; holds = true; }
                Il2CppSystem.Collections.Generic.List<ItemSlot> outs = transit.OutputSlots;
                if (outs != null) for (int i = 0; i < outs.Count; i++)
                {
                    ItemSlot s = outs[i];
                    // An output slot that is also an input slot is left here, because
                    // RemoveSlotLocks below already covers it. Only output-only slots are unlocked
                    // one at a time.
                    if (OwnedBy(s, owner) && !ContainsSlot(ins, s)) { slotLocks++; if (!countOnly) s.RemoveLock(false); }
                }
                // One RemoveSlotLocks call per station, and only when an input slot was held,
                // clears every input lock of this owner.
                if (holds && !countOnly) transit.RemoveSlotLocks(owner);
            }
        }
        return stationLocks;
    }

    private static bool OwnedBy(ItemSlot slot, NetworkObject owner)
    {
        ItemSlotLock l = slot?.ActiveLock;
        return l != null && l.LockOwner != null && l.LockOwner.Pointer == owner.Pointer;
    }
    private static bool ContainsSlot(Il2CppSystem.Collections.Generic.List<ItemSlot> list, ItemSlot slot)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && list[i].Pointer == slot.Pointer) return true;
        return false;
    }

    // BeginBatch/EndBatch wrap the Disable calls of a full deactivation of an
    // employee; while a batch runs, the per-behaviour release is skipped.
    internal static bool Batching { get; private set; }

    internal static void BeginBatch() => Batching = true;

    internal static void EndBatch(Employee emp, string why)
    {
        // The flag is cleared before the gate check. A disabled feature can never leave Batching
        // stuck at true.
        Batching = false;
        if (!Rel.Gate(FeatureName, Config.Options.FixLockLeak.Value)) return;
        // Passing null as the ended behaviour checks every behaviour. After a batch, any task
        // still running makes the whole release wait.
        if (OtherBehaviourHoldsLocks(emp, null)) { Defer(emp, null); return; }
        ReleaseEmployee(emp, why);
    }

    // Whether the employee still runs a work task other than the one that ended (null: any),
    // which may still work with the same station or pot.
    internal static bool OtherBehaviourHoldsLocks(Employee emp, Behaviour ended)
    {
        if (emp.Behaviour == null) return false;
        if (Runs(emp.Behaviour.activeBehaviour, ended)) return true;
        Il2CppSystem.Collections.Generic.List<Behaviour> enabled = emp.Behaviour.enabledBehaviours;
        if (enabled != null) for (int i = 0; i < enabled.Count; i++) if (Runs(enabled[i], ended)) return true;
        return false;
    }

    private static bool Runs(Behaviour b, Behaviour ended) =>
        b != null && (ended == null || b.Pointer != ended.Pointer) && b.Active && Rel.IsWork(b);

    internal static void Defer(Employee emp, Behaviour ended)
    {
        _deferred++;
        // An employee is queued at most once. The counter still goes up on every call, so deferred
        // counts events, not employees.
        for (int i = 0; i < _pending.Count; i++) if (_pending[i].Pointer == emp.Pointer) return;
        _pending.Add(emp);
        Rel.Action("fix3.defer", "[Fix3] " + Rel.Name(emp) + " keeps its locks: " +
            (ended == null ? "a batch of disabled tasks" : Rel.TypeName(ended) + " was disabled") +
            " while another task of the employee is running; they are freed when it is idle.");
    }

    private static void ReleasePending()
    {
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            Employee emp = _pending[i];
            // A destroyed employee is dropped rather than kept. Otherwise it would be polled every
            // second forever.
            if (Rel.IsGone(emp)) { _pending.RemoveAt(i); Core.Log?.Warning("[Fix3] a deferred employee no longer exists, its release is dropped."); continue; }
            // Still busy: the employee stays queued and is checked again on the next one-second
            // poll.
            if (OtherBehaviourHoldsLocks(emp, null)) continue;
            _pending.RemoveAt(i);
            ReleaseEmployee(emp, "task finished after a disabled task left locks");
        }
    }

    // Releases the station locks and slot locks of one employee on all placed
    // stations and slots of the world.
    internal static void ReleaseEmployee(NPC npc, string why)
    {
        // The placed items are gathered again on every call. A station built or removed since the
        // last sweep is still seen.
        List<BuildableItem> items = PlacedItems();
        int stations = ReleaseFor(npc, items, false, out int slots);
        _sweeps++;
        // A sweep that found nothing still counts as a sweep but logs no action.
        if (stations == 0 && slots == 0) return;
        _stationLocks += stations; _slotLocks += slots;
        Rel.Action("fix3.release", "[Fix3] released " + stations + " station lock(s) and " + slots + " slot lock(s) of " + Rel.Name(npc) + " (" + why + ").");
    }

    // Releases the locks of every employee at once.
    internal static void ReleaseAll(string why)
    {
        // The item list is built once and shared by all employees. N employees cost one world scan
        // plus N passes over it.
        List<BuildableItem> items = PlacedItems();
        int allStations = 0, allSlots = 0;
        foreach (Employee emp in Rel.Employees())
        {
            allStations += ReleaseFor(emp, items, false, out int slots);
            allSlots += slots;
        }
        _sweeps++;
        // The sleep counter goes up on every call, whether or not any lock was found.
        _stationLocks += allStations; _slotLocks += allSlots; _sleepReleases++;
        Core.Log?.Msg("[Fix3] released " + allStations + " station lock(s) and " + allSlots + " slot lock(s) of all employees (" + why + ").");
    }
}

// ---------------------------------------------------------------------------
// Release points 1 and 2: Behaviour.Disable and Employee.Fire (cleanup).
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(Behaviour), nameof(Behaviour.Disable))]
internal static class Awe_Fix3_BehaviourDisable_Patch
{
    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);
    private static void Prefix(Behaviour __instance, out bool __state)
    {
        __state = false;
        // Active is read before the game's Disable changes it. If reading it fails, the state
        // stays false and the disable is treated as one of an inactive behaviour.
        try { __state = __instance.Active; }
        catch (Exception e) { Core.Caught("fix3: read Behaviour.Active before Disable", e); }
    }
    private static void Postfix(Behaviour __instance, bool __state)
    {
        // Only a disable of a behaviour that was not active is handled here.
        if (__state || Fix3LockLeak.Batching) return;
        // Guards against re-entry while the release runs.
        if (!Rel.Enter("fix3.disable")) return;
        try
        {
            if (!Rel.Gate(Fix3LockLeak.FeatureName, Config.Options.FixLockLeak.Value)) return;
            // Passing the disabled behaviour itself lets OtherBehaviourHoldsLocks leave it out
            // when looking for another running task.
            Employee emp = __instance.Npc?.TryCast<Employee>();
            if (emp == null) { Rel.MsgOnce("fix3:notemployee:" + Rel.TypeName(__instance), "[fix3-lock-leak] " + Rel.TypeName(__instance) + " belongs to an NPC that is no employee, no locks to release."); return; }
            if (Fix3LockLeak.OtherBehaviourHoldsLocks(emp, __instance)) { Fix3LockLeak.Defer(emp, __instance); return; }
            Fix3LockLeak.ReleaseEmployee(emp, "behaviour " + Rel.TypeName(__instance) + " disabled while not active");
        }
        catch (Exception e) { Core.Failed("fix3: Behaviour.Disable postfix", e); }
        finally { Rel.Leave("fix3.disable"); }
    }
}

[HarmonyPatch(typeof(Employee), nameof(Employee.Fire))]
internal static class Awe_Fix3_EmployeeFire_Patch
{
    // A fired employee gives up all of its locks.

    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);
    private static void Postfix(Employee __instance)
    {
        // Runs after the game's Fire cleanup. Locks the game left behind are released without any
        // deferral check.
        try { if (Rel.Gate(Fix3LockLeak.FeatureName, Config.Options.FixLockLeak.Value)) Fix3LockLeak.ReleaseEmployee(__instance, "fired"); }
        catch (Exception e) { Core.Failed("fix3: Employee.Fire postfix", e); }
    }
}

// ---------------------------------------------------------------------------
// Release point 3: sleep start and clock skip to wake-up time.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(SleepController), "RpcLogic___StartSleep_2166136261")]
internal static class Awe_Fix3_StartSleep_Patch
{
    // Releases the locks of all employees when sleep starts, only when sleep
    // was not in progress before the call.

    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);
    private static void Prefix(SleepController __instance, out bool __state)
    {
        __state = false;
        // The state is true only for a fresh start of sleep. A repeated start call while sleeping
        // releases nothing.
        try { __state = !__instance.IsSleepInProgress; }
        catch (Exception e) { Core.Caught("fix3: read IsSleepInProgress before StartSleep", e); }
    }
    private static void Postfix(bool __state)
    {
        try
        {
            // The state also stays false if the read above failed, so a failure releases nothing.
            if (!__state) return; // sleep was already in progress
            if (!Rel.Gate(Fix3LockLeak.SleepName, Config.Options.SleepSafeRelease.Value)) return;
            Fix3LockLeak.ReleaseAll("sleep starts");
        }
        catch (Exception e) { Core.Failed("fix3: StartSleep postfix", e); }
    }
}

[HarmonyPatch(typeof(TimeManager), nameof(TimeManager.SkipToTimeAndSync), new Type[] { typeof(int) })]
internal static class Awe_Fix3_SkipToTime_Patch
{
    // The clock jump to wake-up time releases the locks of all employees again.

    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);
    private static void Postfix()
    {
        try
        {
            if (!Rel.Gate(Fix3LockLeak.SleepName, Config.Options.SleepSafeRelease.Value)) return;
            SleepController sleep = NetworkSingleton<SleepController>.Instance;
            if (sleep == null) { Rel.MsgOnce("fix3:nosleepctl", "[fix3-sleep-release] SleepController does not exist, wake release skipped."); return; }
            // No sleep in progress, so the clock jump is not a wake-up one.
            if (!sleep.IsSleepInProgress) return;
            Fix3LockLeak.ReleaseAll("clock skipped after sleep");
        }
        catch (Exception e) { Core.Failed("fix3: SkipToTimeAndSync postfix", e); }
    }
}
