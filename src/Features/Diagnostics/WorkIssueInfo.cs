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

namespace ActuallyWorkingEmployees.Features.Diagnostics;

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

        // Reason not recorded: text heuristics.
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

/// <summary>
/// Analytics: counts per employee for this session, how many samples there
/// were and how many of them came back idle, plus the reasons the game gave
/// then. Sampling runs on the configured interval while the feature is
/// enabled.
/// </summary>
internal sealed class IdleAnalytics : IFeature
{
    /// <summary>
    /// Key passed to the reliability gate and reported as the feature's Name.
    /// </summary>
    internal const string FeatureName = "idle-analytics";

    /// <summary>
    /// Employees beyond 256 distinct instance ids are not tracked until Clear.
    /// </summary>
    private const int MaxTracked = 256;
    /// <summary>
    /// Distinct reasons kept per employee. A new reason past eight is counted under OtherReasons,
    /// which becomes a ninth key, so a stat holds at most nine.
    /// </summary>
    private const int MaxReasonsPerEmployee = 8;
    private const string NoReason = "No reason given.";
    private const string OtherReasons = "Other reasons.";

    internal sealed class Stat
    {
        internal int Samples;
        internal int IdleSamples;
        internal string Name = "?";
        internal string Role = "Employee";
        internal readonly Dictionary<string, int> Reasons = new();
    }

    /// <summary>
    /// Keyed by the employee's instance id; entries for fired employees stay but stop being
    /// sampled.
    /// </summary>
    internal static readonly Dictionary<int, Stat> Stats = new();
    internal static int TotalSamples;
    internal static int TotalIdle;

    /// <summary>
    /// Seconds gathered since the last sample.
    /// </summary>
    private static float _acc;
    /// <summary>
    /// Limits the cap warning to one per Clear.
    /// </summary>
    private static bool _capWarned;

    public string Name => FeatureName;
    public void Init() { }
    public void Reset() => Clear();

    public string Status =>
        "on=" + (Config.Options.EnableAnalytics.Value ? 1 : 0)
        + " interval=" + Config.Options.AnalyticsIntervalSeconds.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
        + " tracked=" + Stats.Count
        + " samples=" + TotalSamples
        + " idle=" + TotalIdle;

    internal static void Clear()
    {
        Stats.Clear();
        TotalSamples = TotalIdle = 0;
        _acc = 0f;
        _capWarned = false;
    }

    public void Tick(float dt)
    {
        // While disabled the accumulator does not grow, so no backlog builds up.
        if (!Enabled())
        {
            return;
        }

        _acc += dt;
        if (_acc < Config.Options.AnalyticsIntervalSeconds.Value)
        {
            return;
        }

        // Resetting to zero drops the overshoot. Example: with a 5 s interval and 0.3 s frames,
        // samples come every 5.1 s rather than on a fixed 5 s grid.
        _acc = 0f;
        Sample();
    }

    private static bool Enabled()
    {
        return Reliability.Rel.Gate(FeatureName, Config.Options.EnableAnalytics.Value);
    }

    private static void Sample()
    {
        var manager = NetworkSingleton<EmployeeManager>.Instance;
        if (manager == null)
        {
            Reliability.Rel.MsgOnce("analytics:nomgr", "[idle-analytics] EmployeeManager does not exist yet.");
            return;
        }

        var employees = manager.AllEmployees;
        if (employees == null)
        {
            Reliability.Rel.MsgOnce("analytics:nolist", "[idle-analytics] EmployeeManager.AllEmployees is null.");
            return;
        }

        for (int i = 0; i < employees.Count; i++)
        {
            Employee e = employees[i];
            if (e == null || e.Fired)
            {
                continue;
            }

            int id = e.GetInstanceID();
            if (!Stats.TryGetValue(id, out Stat st))
            {
                // At the cap, unseen employees are skipped while those already tracked keep being
                // sampled.
                if (Stats.Count >= MaxTracked)
                {
                    if (!_capWarned)
                    {
                        _capWarned = true;
                        Core.Log?.Warning("[Analytics] tracking " + MaxTracked + " employees, no more are added.");
                    }

                    continue;
                }

                string full = WelteNia.Compat.GameCompat.NpcFullName(e);
                // Name and role are taken once, at first sight, and not updated later.
                st = new Stat
                {
                    Name = string.IsNullOrEmpty(full) ? "?" : full,
                    Role = WorkIssueInfo.RoleOf(e)
                };

                Stats[id] = st;
                Core.Log?.Msg("[Analytics] tracking "
                    + st.Name
                    + " (" + st.Role + ").");
            }

            st.Samples++;
            TotalSamples++;

            // Every sample counts toward Samples; only idle ones count toward IdleSamples and add
            // a reason.
            if (e.TicksSinceLastWork >= WorkIssueInfo.IdleTicks)
            {
                st.IdleSamples++;
                TotalIdle++;

                string reason = WorkIssueInfo.TryFirstIssue(e, out string r, out _)
                    ? r
                    : NoReason;
                if (!st.Reasons.ContainsKey(reason) && st.Reasons.Count >= MaxReasonsPerEmployee)
                {
                    reason = OtherReasons;
                }

                // TryGetValue leaves c at 0 for a new key, so the first occurrence stores 1.
                st.Reasons.TryGetValue(reason, out int c);
                st.Reasons[reason] = c + 1;
            }
        }
    }
}

/// <summary>
/// One data row per employee for the Status panel: a missing bed or
/// locker, or the game's own reason when the employee was idle for at
/// least five ticks. Info-level reasons do not count as a problem.
/// </summary>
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
