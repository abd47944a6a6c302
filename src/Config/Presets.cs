/*
 * Applies a named set of option values in one step. Apply finds the set case-insensitively and
 * resolves each key through Options.Find. If any option is not editable, it refuses the whole set
 * before anything is changed. Otherwise it sets each value through TrySet and reports the errors,
 * the number of options checked, and how many ended with different text.
 */
using System;
using System.Collections.Generic;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>Named sets of option values the phone app applies in one step ("fast").</summary>
    internal static class Presets
    {
        internal sealed class Result
        {
            /// <summary>Why nothing was applied (unknown preset, or an option this player may not change); null when applied.</summary>
            internal string Refused;
            internal readonly List<string> Errors = new List<string>();
            internal int Changed;
            internal int Total;
        }

        static readonly Dictionary<string, Dictionary<string, string>> _presets =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["fast"] = new Dictionary<string, string>
            {
                ["botanist.workspeed"] = "2",
                ["chemist.workspeed"] = "2",
                ["packager.workspeed"] = "2",
                ["cleaner.workspeed"] = "2",
            },
        };

        internal static Result Apply(string name)
        {
            var result = new Result();
            if (name == null || !_presets.TryGetValue(name, out var values))
            {
                result.Refused = "unknown preset '" + name + "'";
                return result;
            }
            var options = new List<KeyValuePair<Option, string>>();
            foreach (var kv in values)
            {
                var o = Options.Find(kv.Key);
                if (o == null) { result.Errors.Add(kv.Key + ": unknown setting"); continue; }
                // Every option is checked before any is set, so a refusal leaves all values
                // untouched. An unknown key, by contrast, is only recorded as an error and left
                // out of Total.
                if (!o.Editable) { result.Refused = o.Key + " is set by the host"; return result; }
                options.Add(new KeyValuePair<Option, string>(o, kv.Value));
            }
            result.Total = options.Count;
            foreach (var kv in options)
            {
                string before = kv.Key.ValueText;
                if (!kv.Key.TrySet(kv.Value, out string error)) { result.Errors.Add(error); continue; }
                // Changed compares the text before and after the set. A preset value equal to the
                // current one, say a workspeed already at 2, counts toward Total but not toward
                // Changed.
                if (kv.Key.ValueText != before) result.Changed++;
            }
            return result;
        }
    }
}
