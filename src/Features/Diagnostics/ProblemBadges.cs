using System.Collections.Generic;
using ActuallyWorkingEmployees.Features.Reliability;
using WelteNia;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Diagnostics;

/// <summary>
/// One data row per employee for the Status panel: a missing bed or
/// locker, or the game's own reason when the employee was idle for at
/// least five ticks. Info-level reasons do not count as a problem.
/// </summary>
/// <remarks>One badge per employee: does this person need a human or not? Most severe first.</remarks>
[SourceNotice]
internal static class ProblemBadges
{
    internal sealed class Badge
    {
        internal string Name;
        internal string Role;
        internal string Text;
        internal Sev Severity;
        internal bool HasProblem;
    }

    /// <summary>
    /// Returns an empty list, not null, when the manager or its list is missing. The sort orders
    /// rows by descending numeric Sev value with List.Sort, which is unstable, so rows of equal
    /// severity need not keep the employee list's order.
    /// </summary>
    internal static List<Badge> Build()
    {
        var result = new List<Badge>();

        var manager = NetworkSingleton<EmployeeManager>.Instance;
        if (manager == null)
        {
            Reliability.Rel.MsgOnce("badges:nomgr", "[Badges] EmployeeManager does not exist yet.");
            return result;
        }

        var employees = manager.AllEmployees;
        if (employees == null)
        {
            Reliability.Rel.MsgOnce("badges:nolist", "[Badges] EmployeeManager.AllEmployees is null.");
            return result;
        }

        for (int i = 0; i < employees.Count; i++)
        {
            Employee e = employees[i];
            if (e == null || e.Fired)
            {
                continue;
            }

            string full = WelteNia.Compat.GameCompat.NpcFullName(e);
            Badge b = new()
            {
                Name = string.IsNullOrEmpty(full) ? "?" : full,
                Role = WorkIssueInfo.RoleOf(e),
                Text = "Working.",
                Severity = Sev.Info
            };

            // A missing home is checked first and wins over any idle reason.
            if (e.GetHome() == null)
            {
                b.HasProblem = true;
                b.Severity = Sev.Problem;
                b.Text = "No bed or locker assigned.";
            }
            else if (e.TicksSinceLastWork >= WorkIssueInfo.IdleTicks
                && WorkIssueInfo.TryFirstIssue(e, out string r, out _))
            {
                // An employee below the idle threshold is shown as working even when it reports an
                // issue, which avoids badges flickering during brief pauses.
                // Only idle employees with a non-empty first issue get the game's text. An
                // info-level reason replaces "Working." but leaves HasProblem false.
                b.Severity = WorkIssueInfo.Classify(r);
                b.HasProblem = b.Severity != Sev.Info;
                b.Text = r;
            }

            result.Add(b);
        }

        // Problems first, then warnings, then the rest.
        result.Sort((x, y) => ((int)y.Severity).CompareTo((int)x.Severity));
        return result;
    }
}
