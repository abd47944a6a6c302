/*
 * Builds a fresh list of status badges, one per unfired employee. Each badge starts as Working at
 * Info severity. A missing home turns it into a Problem. Otherwise, an employee past the idle
 * threshold who reports a work issue gets that issue's text and the severity that
 * WorkIssueInfo.Classify gives it. A missing manager or employee list yields an empty list after a
 * one-time message.
 */
using System.Collections.Generic;
using ActuallyWorkingEmployees.Features.Reliability;
using WelteNia;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Diagnostics;

/// <summary>
/// One badge per employee: does this person need a human or not? Most severe first.
/// </summary>
[SourceNotice]
internal static class ProblemBadges
{
    internal sealed class Badge
    {
        internal string Name;
        internal string Role;
        internal string Text;
        internal Sev Severity;
        /// <summary>
        /// True for a missing home or an idle reason classified above Info.
        /// </summary>
        internal bool HasProblem;
    }

    internal static List<Badge> Build()
    {
        var result = new List<Badge>();
        var mgr = NetworkSingleton<EmployeeManager>.Instance;
        if (mgr == null)
        {
            Rel.MsgOnce("badges:nomgr", "[Badges] EmployeeManager does not exist yet.");
            return result;
        }

        var all = mgr.AllEmployees;
        if (all == null)
        {
            Rel.MsgOnce("badges:nolist", "[Badges] EmployeeManager.AllEmployees is null.");
            return result;
        }

        for (var i = 0; i < all.Count; i++)
        {
            var e = all[i];
            if (e == null || e.Fired)
            {
                continue;
            }

            var b = new Badge
            {
                Name = e.FullName ?? "?",
                Role = WorkIssueInfo.RoleOf(e),
                Text = "Working.",
                Severity = Sev.Info,
            };

            if (e.GetHome() == null)
            {
                b.HasProblem = true;
                b.Severity = Sev.Problem;
                b.Text = "No bed or locker assigned.";
            }
            else
            {
                string text;
                // An idle employee with no reported issue keeps the default Working text and Info
                // severity.
                if (e.TicksSinceLastWork >= WorkIssueInfo.IdleTicks && WorkIssueInfo.TryFirstIssue(e, out text, out _))
                {
                    b.Severity = WorkIssueInfo.Classify(text);
                    // A benign diagnosis ("nothing for me to do") is the same as working: no alarm.
                    b.HasProblem = b.Severity != Sev.Info;
                    b.Text = text;
                }
            }

            result.Add(b);
        }

        // Orders by descending numeric Sev value; List.Sort is not stable, so badges of equal
        // severity may not keep the manager's order.
        result.Sort((x, y) => ((int)y.Severity).CompareTo((int)x.Severity));
        return result;
    }
}
