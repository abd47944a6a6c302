/*
 * Shared helpers for reading employee work issues: the idle tick threshold, a text-based severity
 * classifier, first-issue lookup and role naming. Classify tests phrases in a fixed order, so the
 * first match decides. Finding is a plain record of severity, category, subject, message, fix and
 * count; SevText maps a severity to a lowercase label.
 */
using WelteNia;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Diagnostics;

[SourceNotice]
internal static class WorkIssueInfo
{
    /// Ticks without work after which an employee counts as idle.
    internal const int IdleTicks = 5;

    /// <summary>
    /// A null or empty reason counts as Info, and any text matching none of the listed phrases
    /// falls through to Warning.
    /// </summary>
    internal static Sev Classify(string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            return Sev.Info;
        }

        // Matching is case-insensitive and substring-based, so a reason containing several phrases
        // takes the earliest check: "No destination, locker full" returns Warning before the
        // locker test is reached.
        var r = reason.ToLowerInvariant();

        // Benign: the employee is waiting, not stuck. Never alert on these.
        if (r.Contains("nothing for me to do")) return Sev.Info;
        if (r.Contains("haven't been paid")) return Sev.Info;
        if (r.Contains("waiting for a full load")) return Sev.Info;
        if (r.Contains("no destination")) return Sev.Warning;
        if (r.Contains("destination is full")) return Sev.Info;
        if (r.Contains("shift ends")) return Sev.Info;
        if (r.Contains("still cooking") || r.Contains("is in use")) return Sev.Info;

        // Needs the player: nothing assigned, or no locker.
        if (r.Contains("haven't been assigned") || r.Contains("locker")) return Sev.Problem;

        return Sev.Warning;
    }

    /// The first work issue this employee reports, or false when there is none.
    internal static bool TryFirstIssue(Employee e, out string reason, out string fix)
    {
        // Both outs are cleared first so every early return leaves them null; a first issue with
        // an empty reason returns false but still copies its fix.
        reason = null;
        fix = null;
        var issues = e.WorkIssues;
        if (issues == null || issues.Count == 0)
        {
            return false;
        }

        // Only the first issue is read; any later ones are ignored.
        var first = issues[0];
        if (first == null)
        {
            return false;
        }

        reason = first.Reason;
        fix = first.Fix;
        return !string.IsNullOrEmpty(reason);
    }

    internal static string RoleOf(Employee e)
    {
        // The first successful cast wins; an employee of none of these types is labelled Employee.
        if (e.TryCast<Botanist>() != null) return "Botanist";
        if (e.TryCast<Chemist>() != null) return "Chemist";
        if (e.TryCast<Packager>() != null) return "Packager";
        if (e.TryCast<Cleaner>() != null) return "Cleaner";
        return "Employee";
    }
}

[SourceNotice]
internal sealed class Finding
{
    internal Sev Severity;

    /// <summary>
    /// Any value other than Warning or Problem, Info included, yields "info".
    /// </summary>
    internal static string SevText(Sev s)
    {
        if (s == Sev.Warning)
        {
            return "warning";
        }

        if (s == Sev.Problem)
        {
            return "problem";
        }

        return "info";
    }

    internal string Category = "";
    internal string Subject = "";
    internal string Message = "";
    internal string Fix = "";
    internal int Count = 1;
}
