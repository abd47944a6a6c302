/*
 * Harmony patches on the UpdateBehaviour of four employee roles let those employees keep working
 * at the 4 AM stop. The prefix calls Begin, which moves the TimeManager's current time from
 * exactly 400 to 359 only when the option is on and the gate and employee checks pass, then
 * returns that TimeManager as Harmony state. The finalizer hands the state to End, which puts 400
 * back only if the clock still reads 359, and otherwise counts a miss and warns once. Static
 * counters and the set of kept employee names feed Status, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;

namespace ActuallyWorkingEmployees.Features.Balance
{
    // Work through 4 AM. With the option on, the clock reads 359 (3:59 AM) instead of 400 while the
    // UpdateBehaviour of a Botanist, Chemist, Cleaner or Packager runs; the finalizer puts 400 back.
    // Restricted to these four declared methods so other roles are untouched.
    internal sealed class WorkThroughEndOfDay: IFeature
    {
        internal const string FeatureName = "work-through-4am";

        /// <summary>
        /// Clock values in the game's hour-minute form: 400 for 4:00 AM and 359 for 3:59 AM.
        /// </summary>
        private const int EndOfDay = 400;
        private const int JustBefore = 359;

        /// <summary>
        /// The last day number logged by Note, so the keep-working message appears once per day; -1
        /// lets day 0 log.
        /// </summary>
        private static int _loggedDay = -1;
        private static int _swaps;
        private static int _restoreMisses;
        /// <summary>
        /// Names of employees kept working since the last Reset; Status shows how many.
        /// </summary>
        private static readonly HashSet<string> _kept = new HashSet<string>();

        public string Name
        {
            get { return FeatureName; }
        }

        public void Init()
        {
        }

        public void Reset()
        {
            _swaps = 0;
            _restoreMisses = 0;
            _loggedDay = -1;
            _kept.Clear();
        }

        public void Tick(float dt)
        {
        }

        public string Status
        {
            get
            {
                return "on=" + (Options.WorkThroughEndOfDay.Value ? 1 : 0)
                    + " swaps=" + _swaps
                    + " kept=" + _kept.Count
                    + (_restoreMisses > 0 ? " restoreMisses=" + _restoreMisses : "");
            }
        }

        /// <summary>
        /// Returns the TimeManager whose reading was moved and must be handed to <see cref="End"/>, or null.
        /// </summary>
        internal static TimeManager Begin(Employee emp)
        {
            if (!Options.WorkThroughEndOfDay.Value)
                return null;

            TimeManager tm = NetworkSingleton<TimeManager>.Instance;
            if (tm == null)
            {
                Rel.MsgOnce("work-through-4am:notm", "[work-through-4am] no TimeManager yet, employees follow the vanilla 4 AM stop.");
                return null;
            }
            // Only the exact value 400 is moved, so at any other time the update sees the real
            // clock.
            if (tm._CurrentTime_k__BackingField != EndOfDay)
                return null;
            // Checked before the employee, so a closed gate returns null whatever the employee.
            if (!Rel.Gate(FeatureName, true))
                return null;
            // A missing or fired employee gets the vanilla stop.
            if (emp == null || emp.Fired)
                return null;

            // The backing field is written directly; the returned TimeManager is what End must be
            // given.
            tm._CurrentTime_k__BackingField = JustBefore;
            _swaps++;
            Note(emp, tm);
            return tm;
        }

        internal static void End(TimeManager tm)
        {
            if (tm == null)
                return;
            // Put back only when the value is still the one Begin wrote, so a clock moved during
            // the update is never pushed back.
            if (tm._CurrentTime_k__BackingField == JustBefore)
            {
                tm._CurrentTime_k__BackingField = EndOfDay;
                return;
            }
            _restoreMisses++;
            Core.WarnOnce("work-through-4am:moved",
                "[work-through-4am] the clock moved to " + tm._CurrentTime_k__BackingField + " during an employee update and is left there.");
        }

        private static void Note(Employee emp, TimeManager tm)
        {
            string who = Rel.Name(emp);
            _kept.Add(who);
            int day = tm.ElapsedDays;
            // Repeated calls on the same day only add names; the log line appears on the first
            // call of each new day.
            if (day == _loggedDay)
                return;
            _loggedDay = day;
            Core.Log?.Msg("[work-through-4am] 4 AM on day " + day + ": employees keep working (first: " + who + ").");
        }
    }

    [HarmonyPatch]
    internal static class Awe_WorkThroughEndOfDay_UpdateBehaviour_Patch
    {
        private static readonly Type[] _roles = new Type[]
        {
            typeof(Botanist),
            typeof(Chemist),
            typeof(Cleaner),
            typeof(Packager)
        };

        // Every read of the clock sees 359 for as long as the method is on the stack.
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            List<System.Reflection.MethodBase> list = new List<System.Reflection.MethodBase>();
            for (int i = 0; i < _roles.Length; i++)
            {
                Type role = _roles[i];
                // DeclaredMethod looks only at methods the role declares itself with no
                // parameters; a role without its own UpdateBehaviour is warned about and left
                // unpatched.
                System.Reflection.MethodBase update = AccessTools.DeclaredMethod(role, "UpdateBehaviour", Type.EmptyTypes);
                if (update == null)
                    MelonLogger.Warning("[Actually Working Employees] " + role.Name + ".UpdateBehaviour not found, " + role.Name + "s stop at 4 AM even with \"Work through 4 AM\" on.");
                else
                    list.Add(update);
            }
            // The gathered methods go through Compat.NativeMethods.OnePerAddress, and its result
            // is what Harmony patches.
            return Compat.NativeMethods.OnePerAddress("UpdateBehaviour", list);
        }

        private static void Prefix(Employee __instance, out TimeManager __state)
        {
            // Set before the call so a throwing Begin still leaves null, and End then does
            // nothing.
            __state = null;
            try { __state = WorkThroughEndOfDay.Begin(__instance); }
            catch (Exception ex) { Core.Failed("work-through-4am: UpdateBehaviour prefix", ex); }
        }

        private static Exception Finalizer(Exception __exception, TimeManager __state)
        {
            try { WorkThroughEndOfDay.End(__state); }
            catch (Exception ex) { Core.Failed("work-through-4am: UpdateBehaviour finalizer", ex); }
            // Returning the original exception unchanged keeps the update's own failure behaviour,
            // while the clock is restored whether or not it threw.
            return __exception;
        }
    }
}
