using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WelteNia;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.StationFramework;
using Il2CppFishNet.Object;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Behaviour = Il2CppScheduleOne.NPCs.Behaviour.Behaviour;
namespace ActuallyWorkingEmployees.Features.Reliability
{
    /// <summary>Names and thresholds shared between the reliability feature files.</summary>
    [SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Rel
    {
        /// <summary>Further from its target than this while claiming to use it.</summary>
        internal const float FarFromTarget = 1.5f;

        /// <summary>One line per key, so a condition that held for an hour does not produce an hour of log.</summary>
        internal static void MsgOnce(string key, string msg)
        {
            // HashSet.Add returns false for a key already seen, which suppresses the repeat.
            if (!_said.Add(key)) return;
            Core.Log?.Msg(msg);
        }

        /// <summary>
        /// Whether a feature may act: its option is on and this is the server. Otherwise a message explains
        /// once per feature and reason.
        /// </summary>
        internal static bool Gate(string feature, bool optionOn)
        {
            // Acting requires both the option and the server role. A client always keeps the
            // vanilla behaviour.
            if (optionOn && Net.IsServer) return true;
            // The log keys and messages are built once per feature and handed back afterwards,
            // so a repeated call does not concatenate them again.
            if (!_gateKeys.TryGetValue(feature, out var bits))
            {
                bits = new GateKeys
                {
                    OffKey    = feature + ":off",
                    OffMsg    = "[" + feature + "] switched off by its option.",
                    ClientKey = feature + ":client",
                    ClientMsg = "[" + feature + "] not the host, vanilla behaviour on this client.",
                };
                _gateKeys[feature] = bits;
            }

            // The off message takes precedence, so a client with the option off logs only the off
            // line.
            if (!optionOn)
            {
                MsgOnce(bits.OffKey, bits.OffMsg);
                return false;
            }

            MsgOnce(bits.ClientKey, bits.ClientMsg);
            return false;
        }

        /// <summary>
        /// How many detours of a given kind have happened. A plain counter per key; the first one and every
        /// twentieth are logged, the rest only go into the count.
        /// </summary>
        internal static int Action(string key, string msg)
        {
            // A missing key yields 0, so the first call stores 1.
            _counts.TryGetValue(key, out int c);
            c++;
            _counts[key] = c;
            // Logged only when the option is on.
            if (Options.LogFixActions.Value && (c == 1 || c % 20 == 0))
            {
                Core.Log?.Msg(c == 1 ? msg : msg + " (occurrence " + c + ")");
            }
            return c;
        }

        internal static void ResetActionCounts()
        {
            _counts.Clear();
        }

        /// <summary>
        /// Clears the once-per-key message gate and the per-action counters, so keys already logged
        /// can be logged again.
        /// </summary>
        internal static void ResetOnceKeys()
        {
            _said.Clear();
            _counts.Clear();
        }

        // Hooks can re-enter themselves: a getter the game reads inside one of our
        // prefixes can run our prefix again on the same stack. Every inline
        // patch therefore guards its own body against a nested passage.
        [ThreadStatic] private static HashSet<string> _inside;

        /// <summary>True when this hook was not already running on this thread.</summary>
        internal static bool Enter(string key)
        {
            // The set is per thread, so a call on another thread is not mistaken for re-entry.
            _inside ??= new HashSet<string>();
            // A key already present means this hook is further up the same stack.
            if (_inside.Add(key)) return true;

            Core.WarnOnce("reentry:" + key, "hook '" + key + "' was entered again while it was still running; the nested call is passed through unchanged.");
            return false;
        }

        internal static void Leave(string key)
        {
            _inside?.Remove(key);
        }

        /// <summary>Every employee the manager reports, skipping any slot already destroyed.</summary>
        internal static List<Employee> Employees()
        {
            // Callers that run on every tick hand in their own list instead.
            var managed = new List<Employee>();
            EmployeesInto(managed);
            return managed;
        }

        internal static void EmployeesInto(List<Employee> into)
        {
            // Cleared first, so the caller gets an empty list when the manager or its list is
            // missing.
            into.Clear();
            var emg = EmployeeManager.Instance;
            if (emg == null)
            {
                MsgOnce("rel:nomgr", "[Reliability] EmployeeManager does not exist yet, no employees to look at.");
                return;
            }
            var all = emg.AllEmployees;
            if (all == null)
            {
                MsgOnce("rel:nolist", "[Reliability] EmployeeManager.AllEmployees is null.");
                return;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Employee e = all[i];
                // Null slots are skipped, so callers never see a null employee.
                if (e != null) into.Add(e);
            }
        }

        internal static string TypeName(Il2CppObjectBase obj)
        {
            if (obj == null) return "null";
            try
            {
                // Cached by native class pointer. Two classes with the same name still get
                // separate entries.
                IntPtr cls = IL2CPP.il2cpp_object_get_class(obj.Pointer);

                // The class name never changes, so it is read from native memory once per class
                // and handed back from the cache afterwards.
                if (_typeNames.TryGetValue(cls, out var name)) return name;

                name = (Marshal.PtrToStringAnsi(IL2CPP.il2cpp_class_get_name(cls)) ?? "?");
                _typeNames[cls] = name;
                return name;
            }
            catch (Exception exception)
            {
                Core.Caught("reliability: read the class name of a behaviour", exception);
                return "?";
            }
        }

        /// <summary>The behaviour classes that are actual work. Driving, generic movement and the meeting
        /// helpers are not.</summary>
        private static readonly HashSet<string> WorkBehaviours = new HashSet<string>
        {
            "MoveItemBehaviour", "PackagingStationBehaviour", "BrickPressBehaviour",
            "StartCauldronBehaviour", "StartChemistryStationBehaviour", "StartLabOvenBehaviour",
            "FinishLabOvenBehaviour", "StartMixingStationBehaviour", "StartDryingRackBehaviour",
            "StopDryingRackBehaviour", "UseSpawnStationBehaviour", "PickUpTrashBehaviour",
            "BagTrashCanBehaviour", "DisposeTrashBagBehaviour",
            "EmptyTrashGrabberBehaviour", "AddSoilToGrowContainerBehaviour",
            "ApplyAdditiveToGrowContainerBehaviour", "ApplySpawnToMushroomBedBehaviour",
            "HarvestMushroomBedBehaviour", "HarvestPotBehaviour", "MistMushroomBedBehaviour",
            "SowSeedInPotBehaviour", "WaterPotBehaviour",
        };

        internal static bool IsWork(Behaviour b)
        {
            // This matches by class name only, so a subclass with a different name does not count
            // as work.
            return b != null && WorkBehaviours.Contains(TypeName(b));
        }

        /// <summary>
        /// The nearest navmesh point within 5 m, or the point itself when there is none.
        /// </summary>
        internal static bool TryOnNavMesh(Vector3 p, out Vector3 snapped)
        {
            // The 5 m radius and all areas are fixed. The false result tells the caller that the
            // point was returned unchanged.
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, 5f, NavMesh.AllAreas))
            {
                snapped = hit.position;
                return true;
            }
            snapped = p;
            return false;
        }

        /// <summary>True once an object has been destroyed on the native side.</summary>
        internal static bool IsGone(Il2CppObjectBase o)
        {
            if (o == null || o.Pointer == IntPtr.Zero) return true;
            var unity = o.TryCast<Object>();
            // Unity's overloaded == reports a destroyed object as null even though the managed
            // wrapper still exists.
            return !ReferenceEquals(unity, null) && unity == (Object)null;
        }

        /// <summary>The employee's display name, safe even if the object is already gone.</summary>
        internal static string Name(NPC npc)
        {
            return npc != null ? npc.FullName : "?";
        }

        private static readonly HashSet<string> _said = new HashSet<string>();
        private static readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        private static readonly Dictionary<string, GateKeys> _gateKeys = new Dictionary<string, GateKeys>();
        private static readonly Dictionary<IntPtr, string> _typeNames = new Dictionary<IntPtr, string>();

        /// <summary>The four per-feature log keys, built once.</summary>
        private sealed class GateKeys
        {
            internal string OffKey;
            internal string OffMsg;
            internal string ClientKey;
            internal string ClientMsg;
        }
    }
}
