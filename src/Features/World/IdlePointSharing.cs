using System;
using HarmonyLib;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.World
{
    /// <summary>
    /// Make every employee of one business find an idle point.
    ///
    /// <see cref="Property.EmployeeIdlePoints"/> can hold fewer points than the property has
    /// employees. When it does, the array is extended by cycling the existing points -
    /// employee N uses IdlePoints[N % Length] - for the duration of
    /// <see cref="Employee.AssignProperty"/>, and the property's own array is put back
    /// afterwards.
    ///
    /// If the assignment still throws an <see cref="IndexOutOfRangeException"/>, the
    /// employee's idle point and spawn point are set from the property directly.
    /// </summary>
    internal sealed class IdlePointSharing : IFeature
    {
        internal const string FeatureName = "idle-points";

        /// <summary>
        /// Counters shown only in Status; Reset sets them back to zero.
        /// </summary>
        private static int _shared, _unchanged, _kept, _recovered;

        public string Name => FeatureName;
        public void Init() { }
        public void Tick(float dt) { }

        public void Reset()
        {
            _shared = _unchanged = _kept = _recovered = 0;
        }

        public string Status => "on=" + (Options.ShareIdlePoints.Value ? 1 : 0) + " role="
                                + Networking.Net.RoleText() + " shared=" + _shared
                                + " unchanged=" + _unchanged + " kept=" + _kept
                                + " recovered=" + _recovered;

        /// <summary>
        /// The property's original idle points and the pointer of the extended array that
        /// replaced them.
        /// </summary>
        internal sealed class Swap
        {
            internal Il2CppReferenceArray<Transform> Original;
            internal IntPtr Extended;
        }

        /// <param name="prop">The business the employee is assigned to.</param>
        /// <returns>Restore-on-Finalizer state, or null for "leave it alone".</returns>
        internal static Swap Extend(Property prop)
        {
            // Null return means the Finalizer has no array to put back.
            if (prop == null)
            {
                Core.WarnOnce("idle:noprop",
                    "idle: AssignProperty ran without a property; the game's assignment runs unchanged.");
                return null;
            }

            // A guest skips both the option check and the role check. It extends whenever the
            // property is short, so its own run of AssignProperty does not throw for the extra
            // employee.
            var clientOnly = Networking.Net.IsClientOnly;
            if (!clientOnly)
            {
                if (!Options.ShareIdlePoints.Value)
                {
                    Core.WarnOnce("idle:off", "idle: sharing is off; the game's assignment runs unchanged.");
                    return null;
                }

                if (!Networking.Net.IsServer)
                {
                    Core.WarnOnce("idle:offline", "idle: neither host nor guest; the game's assignment runs unchanged.");
                    return null;
                }
            }

            var points = prop.EmployeeIdlePoints;
            var employees = prop.Employees;
            if (points == null || employees == null)
            {
                Core.WarnOnce("idle:null:" + prop.GetInstanceID(),
                    prop.name + " has no idle point or employee list; the game's assignment runs unchanged.");
                return null;
            }

            // AssignProperty runs before the assigned employee is added to `employees`, so
            // the one being assigned is the last of count+1.
            var needed = employees.Count + 1;
            // Example: 3 points and 2 listed employees gives needed = 3, so nothing is changed.
            // With 4 listed employees, needed = 5 and the array is extended.
            if (points.Length >= needed)
            {
                _unchanged++;
                return null;
            }

            // With no points the cycle below has nothing to repeat, and i % 0 would throw.
            if (points.Length == 0)
            {
                Core.WarnOnce("idle:zero:" + prop.GetInstanceID(),
                    prop.name + " has no idle points at all; nothing to share.");
                return null;
            }

            // Example: points A, B and needed = 5 give A, B, A, B, A. Existing entries keep their
            // positions, so earlier employees see the same point as before.
            var extended = new Il2CppReferenceArray<Transform>(needed);
            for (var i = 0; i < needed; i++)
            {
                extended[i] = points[i % points.Length];
            }

            // From here until the Finalizer restores Original, the property holds the extended
            // array.
            prop.EmployeeIdlePoints = extended;
            _shared++;
            Core.WarnOnce("idle:share:" + prop.GetInstanceID(),
                prop.name + ": " + needed + " employees share " + points.Length + " idle point(s)"
                + (clientOnly ? " (guest side)." : "."));

            // A guest without AWE has no prefix of its own and still has one idle point per
            // slot. Its game code throws out of AssignProperty for the extra employee.
            if (!clientOnly && Networking.Net.RemoteClients() > 0)
            {
                Core.WarnOnce("idle:vanilla-guest:" + prop.GetInstanceID(),
                    prop.name + ": " + needed + " employees but " + points.Length + " idle point(s) "
                    + "while guests are connected; a guest without AWE gets an IndexOutOfRange for "
                    + "the extra employee.");
            }

            // A non-null Swap is what makes the Finalizer restore the property.
            return new Swap { Original = points, Extended = extended.Pointer };
        }

        /// <summary>
        /// Finish an assignment that threw an IndexOutOfRange: the employee's idle point is
        /// taken from its place in the property's list, cycled over the property's points,
        /// and its spawn point from the property.
        /// </summary>
        /// <returns>The exception to pass on, or null when the assignment was finished.</returns>
        internal static Exception AfterThrow(Employee emp, Property prop, Exception ex)
        {
            // Only an IL2CPP exception whose message names IndexOutOfRangeException is handled.
            // Every other exception is returned untouched.
            if (ex.GetType().Name != "Il2CppException"
                || ex.Message.IndexOf("IndexOutOfRangeException", StringComparison.Ordinal) < 0)
            {
                return ex;
            }

            if (emp == null || prop == null)
            {
                Core.WarnOnce("idle:throw:null",
                    "idle: AssignProperty threw an IndexOutOfRange without an employee or property; "
                    + "passed on.");
                return ex;
            }
            // Same gate as Extend: a guest always tries to finish, and the host only when sharing
            // is on.
            if (!Networking.Net.IsClientOnly && !Options.ShareIdlePoints.Value)
            {
                Core.WarnOnce("idle:throw:off",
                    "idle: AssignProperty threw an IndexOutOfRange and sharing is off; passed on.");
                return ex;
            }

            var points = prop.EmployeeIdlePoints;
            var employees = prop.Employees;
            // The position in the property's list picks the point. EmployeeIndex only appears in
            // the log text.
            var index = employees != null ? employees.IndexOf(emp) : -1;
            var label = prop.name + " (index " + emp.EmployeeIndex + ", in the list at " + index
                        + ", " + (points?.Length ?? 0) + " idle point(s), "
                        + (employees != null ? employees.Count : 0) + " employee(s), capacity "
                        + prop.EmployeeCapacity + ")";

            // Not in the game's list, no idle behaviour or no idle points: nothing to finish
            // with, and the original exception goes on.
            if (points == null || points.Length == 0 || index < 0 || emp.WaitOutside == null)
            {
                Core.Log?.Error("[idle] " + emp.FullName + ": assignment to " + label
                                + " threw an IndexOutOfRange and cannot be finished: "
                                + (index < 0 ? "the employee is not in the property's list."
                                             : emp.WaitOutside == null
                                                 ? "the employee has no idle behaviour."
                                                 : "the property has no idle points."));
                return ex;
            }

            // This is the same cycle as Extend. Example: list position 4 with 3 points gives point
            // 1.
            emp.WaitOutside.IdlePoint = points[index % points.Length];
            emp.cachedNPCSpawnPoint = prop.NPCSpawnPoint;
            _recovered++;
            Core.WarnOnce("idle:throw:" + prop.GetInstanceID(),
                "idle: " + emp.FullName + ": assignment to " + label
                + " threw an IndexOutOfRange; another mod changed the property during the call. "
                + "The idle point and spawn point are set from the property's points.");
            // Null tells the Finalizer to swallow the exception.
            return null;
        }

        /// <summary>
        /// Puts the property's own idle points back after the assignment. When something else
        /// replaced the extended array during the call, that array is kept and counted.
        /// </summary>
        internal static void Restore(Property prop, Swap swap)
        {
            var current = prop.EmployeeIdlePoints;
            if (current != null && current.Pointer == swap.Extended)
            {
                prop.EmployeeIdlePoints = swap.Original;
                return;
            }

            _kept++;
            Core.WarnOnce("idle:kept:" + prop.GetInstanceID(),
                prop.name + ": the idle points were replaced during the assignment; that array is kept.");
        }
    }

    /// <summary>
    /// Harmony patch for <see cref="Employee.AssignProperty"/>.
    /// </summary>
    [HarmonyPatch(typeof(Employee), nameof(Employee.AssignProperty))]
    internal static class Awe_IdlePoints_AssignProperty_Patch
    {
        // The borrowed array must come back on every path out of the game's method,
        // including when it throws, so the restore is in the Finalizer.
        private static bool Prepare(System.Reflection.MethodBase original)
            => original == null || NativeMethods.AllowPatch(original);

        /// <summary>
        /// Runs after the other prefixes, so the property is extended as they left it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Property prop, out IdlePointSharing.Swap __state)
        {
            // Set before the try so that a throwing Extend leaves null and nothing is restored.
            __state = null;
            try
            {
                __state = IdlePointSharing.Extend(prop);
            }
            catch (Exception e)
            {
                // Logged rather than rethrown, so the game's method still runs.
                Core.Failed("idle: AssignProperty prefix", e);
            }
        }

        /// <summary>
        /// A non-null return is the exception that is passed on, a null return swallows it.
        /// </summary>
        private static Exception Finalizer(Employee __instance, Property prop,
                                           IdlePointSharing.Swap __state, Exception __exception)
        {
            // This runs before the restore. AfterThrow therefore reads the extended array when one
            // was installed.
            if (__exception != null)
            {
                try
                {
                    __exception = IdlePointSharing.AfterThrow(__instance, prop, __exception);
                }
                catch (Exception e)
                {
                    // If finishing fails, __exception still holds the game's exception and it is
                    // passed on.
                    Core.Failed("idle: finish a failed assignment", e);
                }
            }

            // Nothing was borrowed, so there is nothing to put back.
            if (__state == null || prop == null)
            {
                return __exception;
            }

            try
            {
                // Reached whether or not the game's method threw.
                IdlePointSharing.Restore(prop, __state);
            }
            catch (Exception e)
            {
                Core.Failed("idle: restore the idle points", e);
            }

            return __exception;
        }
    }
}
