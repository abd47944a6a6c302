/*
 * Static helpers shared by the reliability features. They provide string-keyed once-only and
 * throttled logging, a gate that passes only on the host with the option on, and a per-thread
 * re-entry guard for hooks. They also read the employee list from EmployeeManager, read native
 * class names with a cache per class pointer, and keep the set of class names that decides what
 * counts as work. The two reset methods clear the once-keys and action counts, but the cached gate
 * messages and class names are kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using WelteNia;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.UI;
using ActuallyWorkingEmployees.Features.Diagnostics;
using WelteNia.Compat;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;
using SCN = UnityEngine.SceneManagement;
using UEvent = UnityEngine.Events.UnityEvent;
using USceneManager = UnityEngine.SceneManagement.SceneManager;

namespace ActuallyWorkingEmployees.Features.Reliability;

// Shared infrastructure for the reliability fixes.
/// <summary>Names and thresholds shared between the reliability feature files.</summary>
[SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Rel {
    /// <summary>
    /// [ThreadStatic] gives each thread its own set, starting null, so Enter creates it on first
    /// use.
    /// </summary>
    [ThreadStatic] static HashSet<string> _inside;

    #region Diagnostic

    // Once per distinct key, until the keys are reset.
    /// <summary>One line per key, so a condition that held for an hour does not produce an hour of log.</summary>
    internal static void MsgOnce(string key, string msg) {
        // HashSet.Add returns false for a key already present, which suppresses the repeat.
        if (!_said.Add(key)) return;
        Core.Log?.Msg(msg);
    }

    // Each fix gates only itself. The fixes act only on the host; switched off by its option
    // and not being the host are logged as different states.
    internal static bool Gate(string feature, bool optionOn) {
        // The host with the option on passes without any log line.
        if (optionOn && Net.IsServer) return true;
        // The keys and messages for a feature are built once and cached.
        if (!_gateKeys.TryGetValue(feature, out var k))
            _gateKeys[feature] = k = new GateKeys {
                OffKey = $"{feature}:off", OffMsg = $"[{feature}] switched off by its option.",
                ClientKey = $"{feature}:client", ClientMsg = $"[{feature}] not the host, vanilla behaviour on this client.",
            };
        // Option off takes precedence, so a client with the option off logs only the off message.
        if (!optionOn) { MsgOnce(k.OffKey, k.OffMsg); return false; }
        MsgOnce(k.ClientKey, k.ClientMsg);
        return false;
    }

    // Every occurrence counted; log lines only for the first and every twentieth, and only
    // with fix action logging switched on.
    internal static int Action(string key, string msg) {
        // A missing key reads as 0. The count goes up before the option check, so occurrences are
        // still counted while logging is off. Example: occurrence 1 logs msg, 20 and 40 log it
        // with "(occurrence n)", and 21 logs nothing.
        _counts.TryGetValue(key, out var n);
        _counts[key] = ++n;
        if (!Options.LogFixActions.Value) return n;
        if (n == 1 || n % 20 == 0) Core.Log?.Msg(n == 1 ? msg : $"{msg} (occurrence {n})");
        return n;
    }

    /// <summary>
    /// Clears only the counts; the once-keys stay.
    /// </summary>
    internal static void ResetActionCounts() => _counts.Clear();

    // Clears the once-keys and the counters, so each condition is logged again.
    internal static void ResetOnceKeys() { _said.Clear(); _counts.Clear(); }

    // Harmony detours can overlap when another mod detours the same method after us or before
    // our original; a re-entrant call then enqueues/starts twice. The guard refuses the nested
    // call instead of duplicating side effects.
    internal static bool Enter(string key) {
        // The guard is held per key and per thread, so a different key, or the same key on another
        // thread, is not blocked. A caller must call Leave only after Enter returned true, or it
        // would free a key that an outer call still holds.
        _inside ??= new HashSet<string>();
        if (_inside.Add(key)) return true;
        Core.WarnOnce($"reentry:{key}", $"hook '{key}' was entered again while it was still running; the nested call is passed through unchanged.");
        return false;
    }

    /// <summary>Null-tolerant for a thread that never entered.</summary>
    internal static void Leave(string key) => _inside?.Remove(key);

    // Allocating wrapper around EmployeesInto.
    internal static List<Employee> Employees() {
        var res = new List<Employee>();
        EmployeesInto(res);
        return res;
    }

    /// <summary>Same read, refilling a list the caller keeps across ticks.</summary>
    internal static void EmployeesInto(List<Employee> into) {
        // Cleared first, so a missing manager or list leaves the caller with an empty list rather
        // than stale employees.
        into.Clear();
        var em = NetworkSingleton<EmployeeManager>.Instance;
        if (em == null) { MsgOnce("rel:nomgr", "[Reliability] EmployeeManager does not exist yet, no employees to look at."); return; }
        var all = em.AllEmployees;
        if (all == null) { MsgOnce("rel:nolist", "[Reliability] EmployeeManager.AllEmployees is null."); return; }
        for (var i = 0; i < all.Count; i++) {
            var e = all[i];
            // Null entries are skipped.
            if (e != null) into.Add(e);
        }
    }

    // Native read of the object's class name, cached per class pointer.
    internal static string TypeName(Il2CppObjectBase obj) {
        if (obj == null) return "null";
        try {
            var klass = IL2CPP.il2cpp_object_get_class(obj.Pointer);
            // The cache key is the native class pointer, so every object of a class reuses one
            // string.
            if (_typeNames.TryGetValue(klass, out var cached)) return cached;
            var p = IL2CPP.il2cpp_class_get_name(klass);
            // A null name pointer gives "?".
            var name = Marshal.PtrToStringAnsi(p) ?? "?";
            _typeNames[klass] = name;
            return name;
        } catch (Exception e) {
            // A failure is not cached, so the next call tries again.
            Core.Caught("reliability: read the class name of a behaviour", e);
            return "?";
        }
    }
    #endregion

    // -------- shared checks

    private static readonly HashSet<string> WorkBehaviours = new HashSet<string> {
        "MoveItemBehaviour", "PackagingStationBehaviour", "BrickPressBehaviour",
        "StartCauldronBehaviour", "StartChemistryStationBehaviour", "StartLabOvenBehaviour",
        "FinishLabOvenBehaviour", "StartMixingStationBehaviour", "StartDryingRackBehaviour",
        "StopDryingRackBehaviour", "UseSpawnStationBehaviour", "PickUpTrashBehaviour",
        "BagTrashCanBehaviour", "DisposeTrashBagBehaviour", "EmptyTrashGrabberBehaviour",
        "AddSoilToGrowContainerBehaviour", "ApplyAdditiveToGrowContainerBehaviour",
        "ApplySpawnToMushroomBedBehaviour", "HarvestMushroomBedBehaviour", "HarvestPotBehaviour",
        "MistMushroomBedBehaviour", "SowSeedInPotBehaviour", "WaterPotBehaviour",
    };

    /// <summary>
    /// Keys already logged by MsgOnce.
    /// </summary>
    static readonly HashSet<string> _said = new HashSet<string>();
    static readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

    sealed class GateKeys { internal string OffKey, OffMsg, ClientKey, ClientMsg; }
    /// <summary>
    /// Holds one GateKeys per feature name, filled by Gate.
    /// </summary>
    static readonly Dictionary<string, GateKeys> _gateKeys = new Dictionary<string, GateKeys>();

    static readonly Dictionary<IntPtr, string> _typeNames = new Dictionary<IntPtr, string>();
    /// <summary>
    /// Matches the exact class name against WorkBehaviours, so a subclass with its own name does
    /// not count as work.
    /// </summary>
    internal static bool IsWork(Behaviour b) => b != null && WorkBehaviours.Contains(TypeName(b));

    // One distance for "far from the target", shared by the fixes.
    internal const float FarFromTarget = 1.5f;

    internal static bool TryOnNavMesh(Vector3 p, out Vector3 snapped) {
        // Searches within 5 units over all NavMesh areas. On a miss the point comes back
        // unchanged, with false.
        if (NavMesh.SamplePosition(p, out var hit, 5f, NavMesh.AllAreas)) { snapped = hit.position; return true; }
        snapped = p;
        return false;
    }

    // "Has this object lost its native half". A wrapper whose Unity object is destroyed still
    // answers C# calls, so this goes through the Unity cast and Unity's null comparison.
    internal static bool IsGone(Il2CppObjectBase o) {
        // A null wrapper or a zero native pointer counts as gone.
        if (o == null || o.Pointer == IntPtr.Zero) return true;
        var u = o.TryCast<UnityEngine.Object>();
        // A non-Unity object fails the cast and counts as present. For a Unity object, Unity's ==
        // reports a destroyed object as null.
        return u is not null && u == null;
    }

    /// <summary>
    /// Null gives "?"; otherwise the full name comes from GameCompat.
    /// </summary>
    internal static string Name(NPC npc) => npc == null ? "?" : GameCompat.NpcFullName(npc);
}
