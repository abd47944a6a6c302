/*
 * Sets each employee's work speed factor. The factor starts from the base speed and is scaled when
 * the active action has a time option set away from the game's seconds. The factor goes onto the
 * employee's WorkSpeedController as one Multiply entry under Label, with the last factor
 * remembered per instance ID. An unchanged factor is not written again, and a factor of 1 removes
 * the entry. Steps that were scaled are noted per option key so LiveSeconds can show the seconds
 * actually worked out. Clear drops both maps, so the next Drive writes again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Tools;

namespace ActuallyWorkingEmployees.Features.Balance
{
    internal static class WorkSpeed
    {
        /// <summary>
        /// The one stack entry this code owns is found and replaced by this label.
        /// </summary>
        internal const string Label = "AWE.balance";

        // The seconds each step works out at, keyed by the option, for display.
        private struct Reading { internal float Want, Base; }

        /// <summary>
        /// Instance ID to the factor last added for that employee; an employee without an entry has
        /// none on its stack from here.
        /// </summary>
        private static readonly Dictionary<int, float> _applied = new Dictionary<int, float>();
        private static readonly Dictionary<string, Reading> _live = new Dictionary<string, Reading>();

        // The configured seconds of a step divided through the worker's speed, as text.
        internal static string LiveSeconds(string optionKey)
        {
            Reading r;
            if (!_live.TryGetValue(optionKey, out r)) return "not seen yet";
            // Clamped so a zero base speed cannot divide by zero. Example: 4 s wanted at base 2
            // reads "2 s at work speed 2".
            float speed = Math.Max(r.Base, 0.0001f);
            return (r.Want / speed).ToString("0.###", CultureInfo.InvariantCulture)
                + " s at work speed " + r.Base.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static void Drive(Employee e, float baseSpeed, Dictionary<Act, ActSpec> specs)
        {
            Il2CppScheduleOne.NPCs.Behaviour.Behaviour beh = null;
            // No Behaviour component leaves beh null, which classifies as None, so the base speed
            // alone is applied.
            if (e.Behaviour != null) beh = e.Behaviour.activeBehaviour;

            Act act = ActionKinds.Of(beh);
            float factor = baseSpeed;
            ActSpec spec;
            if (act != Act.None && specs.TryGetValue(act, out spec))
            {
                float want = spec.Option.Value;
                // A zero or negative setting, or one equal to the game's seconds, leaves the base
                // speed and records nothing.
                if (Math.Abs(want - spec.VanillaSeconds) > 0.0001f && want > 0f)
                {
                    // Fewer seconds means a larger factor. Example: game 10 s, option 5 s, base
                    // 1.2 gives 1.2 × 2 = 2.4.
                    factor = baseSpeed * (spec.VanillaSeconds / want);
                    // Recorded with the speed the result was divided through, so it can be
                    // shown in seconds rather than as a bare number.
                    Note(spec.Option.Key, want, baseSpeed);
                }
            }
            Apply(e, factor);
        }

        private static void Apply(Employee e, float factor)
        {
            FloatStack st = e.WorkSpeedController;
            if (st == null)
            {
                Throttle.Warn("balance: work speed", "Employee " + e.name + " has no WorkSpeedController.", 30f);
                return;
            }

            int id = e.GetInstanceID();
            float prev;
            bool had = _applied.TryGetValue(id, out prev);

            // A factor of about 1 needs no entry: an existing one is removed, and none is added.
            if (Math.Abs(factor - 1f) < 0.0005f)
            {
                if (had) { st.Remove(Label); _applied.Remove(id); }
                return;
            }

            // Add replaces an existing entry with the same label, so reapplying leaves
            // exactly one entry.
            if (had && Math.Abs(prev - factor) < 0.0005f) return;

            st.Add(new FloatStack.StackEntry(Label, factor, FloatStack.EStackMode.Multiply, 100));
            _applied[id] = factor;
        }

        /// <summary>
        /// 1 when no entry has been applied, matching the no-effect factor.
        /// </summary>
        internal static float AppliedFactor(Employee e)
        {
            float f;
            return _applied.TryGetValue(e.GetInstanceID(), out f) ? f : 1f;
        }

        internal static void Note(string optionKey, float seconds, float baseSpeed)
        {
            Reading r; r.Want = seconds; r.Base = baseSpeed;
            _live[optionKey] = r;
        }

        internal static void Clear() { _applied.Clear(); _live.Clear(); }
    }
}
