/*
 * Turns the game's per-employee work issues into severities and uses them in two places: a
 * periodic idle sampler and status rows built on demand. WorkIssueInfo classifies a reason text
 * first through a bounded text-to-issue-name table filled by Remember, and otherwise by English
 * text fragments. IdleAnalytics accumulates frame time and, on each interval, counts samples, idle
 * samples and idle reasons per employee in static tables that Clear empties. ProblemBadges.Build
 * reads the same employee list on each call. Both treat an employee as idle after IdleTicks ticks
 * without work.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppInterop.Runtime;
using WelteNia;

namespace ActuallyWorkingEmployees.Features.Diagnostics;

[SourceNotice]
internal sealed class Finding
{
    internal Sev Severity;

    /// <summary>
    /// Any Sev other than Problem or Warning is reported as info.
    /// </summary>
    internal static string SevText(Sev s)
    {
        return s == Sev.Problem ? "problem"
            : s == Sev.Warning ? "warning"
            : "info";
    }

    internal string Category = "";
    internal string Subject = "";
    internal string Message = "";
    internal string Fix = "";
    internal int Count = 1;
}

/// <summary>Shared diagnosis strings and classification of an idle employee.</summary>
[SourceNotice]
internal static class WorkIssueInfo
{
    /// <summary>Ticks without work before a reason counts as an idle cause.</summary>
    internal const int IdleTicks = 5;

    /// <summary>
    /// Caps the text-to-name table. Reaching the cap clears the whole table rather than evicting
    /// one entry, so texts recorded earlier fall back to the text heuristics until they are
    /// recorded again.
    /// </summary>
    private const int MaxRemembered = 256;

    // Issue name keyed by its text, so a localized text classifies too:
    // names never localize, only texts. The text heuristics stay as the
    // fallback for texts not recorded here.
    private static readonly System.Collections.Generic.Dictionary<string, string> _issueByText = new();

    // The table is cleared when full, so it does not grow with the playtime.
    internal static void Remember(string reason, string issueName)
    {
        if (string.IsNullOrEmpty(reason) || string.IsNullOrEmpty(issueName))
        {
            return;
        }

        // The check runs before the write, so even re-recording a known text at 256 entries clears
        // the table.
        if (_issueByText.Count >= MaxRemembered)
        {
            _issueByText.Clear();
        }

        // A later name for the same text replaces the earlier one.
        _issueByText[reason] = issueName;
    }

    /// <summary>
    /// The no-locker problem is matched by issue name, not by its text
    /// fragment ("locker"), so a localized instance resolves too.
    /// </summary>
    internal static bool IsLockerIssue(string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            return false;
        }

        // A recorded text decides alone: a text containing "locker" but recorded under another
        // name returns false.
        if (_issueByText.TryGetValue(reason, out string issueName))
        {
            return issueName == "NoLockerAssigned";
        }

        // Issue not recorded: match the english text.
        return reason.ToLowerInvariant().Contains("locker");
    }

    /// <summary>
    /// Classification by the issue name: never depends on the localized
    /// text, so it works for every supported language.
    /// </summary>
    private static Sev ClassifyIssue(string issueName)
    {
        // Names are compared exactly and case-sensitively; any name not listed, including one the
        // game adds later, is a warning.
        switch (issueName)
        {
            case "NothingToDo":
            case "NotPaid":
            case "ShiftEnded":
                return Sev.Info;

            case "NoLockerAssigned":
            case "NothingAssigned":
            case "NoStationsAssigned":
            case "NoStationsOrRoutesAssigned":
            case "NoTrashCansAssigned":
                return Sev.Problem;

            default:
                // Any other name stands out as a warning.
                return Sev.Warning;
        }
    }

    /// <summary>
    /// How worth a closer look a reason is. Still okay to idle through:
    /// nothing to do, not paid yet, waiting for a full load, destination
    /// full, shift over, a station still cooking or in use. Warning: a
    /// missing destination and anything unknown. Problem: nothing assigned
    /// or no locker.
    /// </summary>
    internal static Sev Classify(string reason)
    {
        // A null or empty reason counts as info.
        if (string.IsNullOrEmpty(reason))
        {
            return Sev.Info;
        }

        if (_issueByText.TryGetValue(reason, out string issueName))
        {
            return ClassifyIssue(issueName);
        }

        // Reason not recorded: text heuristics. Benign ones: the employee is waiting, not stuck,
        // never alert on these. "no destination" is checked before the broader patterns below, so
        // it stays a warning; "haven't been assigned" and "locker" need the player.
        string r = reason.ToLowerInvariant();
        // Checks run in order on the lowercased text, and the first match wins. Example: a text
        // containing both "nothing for me to do" and "locker" is info, while "locker" alone is a
        // problem.
        if (r.Contains("nothing for me to do"))
        {
            return Sev.Info;
        }

        if (r.Contains("haven't been paid"))
        {
            return Sev.Info;
        }

        if (r.Contains("waiting for a full load"))
        {
            return Sev.Info;
        }

        if (r.Contains("no destination"))
        {
            return Sev.Warning;
        }

        if (r.Contains("destination is full"))
        {
            return Sev.Info;
        }

        if (r.Contains("shift ends"))
        {
            return Sev.Info;
        }

        if (r.Contains("still cooking") || r.Contains("is in use"))
        {
            return Sev.Info;
        }

        if (r.Contains("haven't been assigned") || r.Contains("locker"))
        {
            return Sev.Problem;
        }

        return Sev.Warning;
    }

    /// <summary>
    /// Reason and fix of the first item in the game's work-issue list.
    /// False when the employee has none.
    /// </summary>
    internal static bool TryFirstIssue(Employee e, out string reason, out string fix)
    {
        // Both outs stay null whenever the method returns early.
        reason = null;
        fix = null;

        var issues = e.WorkIssues;
        if (issues == null || issues.Count == 0)
        {
            return false;
        }

        // Only the first issue is used; later ones in the list are ignored.
        Employee.NoWorkReason issue = issues[0];
        if (issue == null)
        {
            return false;
        }

        reason = issue.Reason;
        fix = issue.Fix;
        // An issue with an empty reason returns false even though reason and fix are already set.
        return !string.IsNullOrEmpty(reason);
    }

    /// <summary>
    /// Tests the casts in this order and returns the first that succeeds; an employee matching none
    /// is "Employee".
    /// </summary>
    internal static string RoleOf(Employee e)
    {
        if (e.TryCast<Botanist>() != null)
        {
            return "Botanist";
        }

        if (e.TryCast<Chemist>() != null)
        {
            return "Chemist";
        }

        if (e.TryCast<Packager>() != null)
        {
            return "Packager";
        }

        if (e.TryCast<Cleaner>() != null)
        {
            return "Cleaner";
        }

        return "Employee";
    }
}
