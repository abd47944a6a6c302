/*
 * Sorts the employee manager's current employees into four per-role lists (botanist, chemist,
 * packager, cleaner) that the balance hooks read, rebuilding them at most every half second of
 * unscaled time. Refresh empties all four lists before it checks the manager, so a missing manager
 * or employee list leaves them empty rather than stale. Clear empties the lists and zeroes the
 * timer so the next Refresh rebuilds at once.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Balance;

// The employees the balance hooks read from.
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Roster
{
    /// <summary>
    /// Unscaled time before which Refresh returns early; zero lets the first call rebuild.
    /// </summary>
    private static float _next;

    internal static readonly List<Botanist> Botanists = new();
    internal static readonly List<Chemist> Chemists = new();
    internal static readonly List<Packager> Packagers = new();
    internal static readonly List<Cleaner> Cleaners = new();

    // Rebuilt at most every half second.
    internal static void Refresh()
    {
        float now = UnityEngine.Time.unscaledTime;
        // Example: a rebuild at 10.0 sets the next rebuild to 10.5, so a call at 10.3 returns with
        // the lists untouched.
        if (now < _next)
            return;
        _next = now + .5f;

        // Cleared before the manager checks, so a failed lookup below leaves every list empty.
        Botanists.Clear();
        Chemists.Clear();
        Packagers.Clear();
        Cleaners.Clear();

        var manager = NetworkSingleton<EmployeeManager>.Instance;
        if (manager == null)
        {
            Throttle.Warn("balance: roster", "EmployeeManager does not exist yet; no employees are balanced.");
            return;
        }

        var all = manager.AllEmployees;
        if (all == null)
        {
            Throttle.Warn("balance: roster list", "EmployeeManager.AllEmployees is null; no employees are balanced.");
            return;
        }

        for (var i = 0; i < all.Count; i++)
        {
            var e = all[i];
            if (e == null)
                continue;

            // Casts are tried in a fixed order and the first match wins, so each employee lands in
            // at most one list.
            var bot = e.TryCast<Botanist>();
            if (bot != null)
            {
                Botanists.Add(bot);
                continue;
            }
            var chem = e.TryCast<Chemist>();
            if (chem != null)
            {
                Chemists.Add(chem);
                continue;
            }
            var pack = e.TryCast<Packager>();
            if (pack != null)
            {
                Packagers.Add(pack);
                continue;
            }
            var clean = e.TryCast<Cleaner>();
            if (clean != null)
            {
                Cleaners.Add(clean);
                continue;
            }

            // All unmatched employees share one throttle key, so with the 30 second default only
            // one such name is logged per interval.
            Throttle.Warn("balance: roster type",
                "Employee " + e.name + " is none of botanist, chemist, packager or cleaner.");
        }
    }

    internal static void Clear()
    {
        Botanists.Clear();
        Chemists.Clear();
        Packagers.Clear();
        Cleaners.Clear();
        _next = 0f;
    }
}
