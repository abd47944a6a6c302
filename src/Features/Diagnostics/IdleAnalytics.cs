/*
 * Keeps per-employee idle statistics by sampling the employee manager's list once every configured
 * interval. Tick adds frame time to an accumulator. Once that reaches AnalyticsIntervalSeconds, it
 * zeroes the accumulator and runs Sample. Sample counts each unfired employee, and for those past
 * the idle tick threshold it tallies the first reported work issue. Stats and the totals are
 * static, so they outlive any one feature instance until Reset or Clear empties them, along with
 * the accumulator and the cap warning flag.
 */
using System.Collections.Generic;
using System.Globalization;
using ActuallyWorkingEmployees.Features.Reliability;
using WelteNia;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Diagnostics;

/// <summary>
/// Samples every employee at a fixed interval and remembers why each one was idle:
/// <see cref="Il2CppScheduleOne.Employees.Employee.WorkIssues"/> only describes right now.
/// </summary>
[SourceNotice]
internal sealed class IdleAnalytics : IFeature
{
    internal const string FeatureName = "idle-analytics";

    /// Keys are employee instance ids: a long session on a big save must not grow this without bound.
    private const int MaxTracked = 256;

    /// <summary>
    /// Once an employee has this many distinct reasons, every new reason is counted under
    /// OtherReasons, so one employee's map holds at most nine keys.
    /// </summary>
    private const int MaxReasonsPerEmployee = 8;
    private const string NoReason = "No reason given.";
    private const string OtherReasons = "Other reasons.";

    /// <summary>
    /// Keyed by Unity instance id; this class removes entries only in Clear, so a fired employee
    /// keeps its last counts.
    /// </summary>
    internal static readonly Dictionary<int, Stat> Stats = new();
    internal static int TotalSamples;
    internal static int TotalIdle;

    private static float _acc;
    private static bool _capWarned;

    public string Name => FeatureName;

    public string Status => "on=" + (Config.Options.EnableAnalytics.Value ? 1 : 0)
        + " interval=" + Config.Options.AnalyticsIntervalSeconds.Value.ToString("0.#", CultureInfo.InvariantCulture)
        + " tracked=" + Stats.Count
        + " samples=" + TotalSamples
        + " idle=" + TotalIdle;

    public void Init() { }

    public void Reset() => Clear();

    internal static void Clear()
    {
        Stats.Clear();
        TotalSamples = TotalIdle = 0;
        _acc = 0f;
        _capWarned = false;
    }

    public void Tick(float dt)
    {
        // While disabled, the accumulator keeps its earlier value, so time spent disabled is not
        // counted toward the next sample.
        if (!Enabled())
        {
            return;
        }

        // Leftover time is dropped rather than carried over: with a 5 s interval and 0.4 s ticks,
        // the sample fires at 5.2 s and the next wait starts from zero.
        _acc += dt;
        if (_acc < Config.Options.AnalyticsIntervalSeconds.Value)
        {
            return;
        }

        _acc = 0f;
        Sample();
    }

    private static bool Enabled()
    {
        return Rel.Gate(FeatureName, Config.Options.EnableAnalytics.Value);
    }

    internal sealed class Stat
    {
        internal int Samples;
        internal int IdleSamples;
        internal string Name = "?";
        internal string Role = "Employee";
        internal readonly Dictionary<string, int> Reasons = new();
    }

    private static void Sample()
    {
        var mgr = NetworkSingleton<EmployeeManager>.Instance;
        if (mgr == null)
        {
            Rel.MsgOnce("analytics:nomgr", "[idle-analytics] EmployeeManager does not exist yet.");
            return;
        }

        var all = mgr.AllEmployees;
        if (all == null)
        {
            Rel.MsgOnce("analytics:nolist", "[idle-analytics] EmployeeManager.AllEmployees is null.");
            return;
        }

        for (var i = 0; i < all.Count; i++)
        {
            var e = all[i];
            if (e == null || e.Fired)
            {
                continue;
            }

            var id = e.GetInstanceID();
            Stat stat;
            if (!Stats.TryGetValue(id, out stat))
            {
                // When the cap is reached, employees already tracked keep being sampled; only ids
                // not seen before are skipped.
                if (Stats.Count >= MaxTracked)
                {
                    // Full: stop adding, say so once.
                    if (!_capWarned)
                    {
                        _capWarned = true;
                        Core.Log?.Warning("[Analytics] tracking " + MaxTracked + " employees, no more are added.");
                    }

                    continue;
                }

                // Name and role are captured when the employee is first seen and are not refreshed
                // later.
                stat = new Stat { Name = e.FullName ?? "?", Role = WorkIssueInfo.RoleOf(e) };
                Stats[id] = stat;
                Core.Log?.Msg("[Analytics] tracking " + stat.Name + " (" + stat.Role + ").");
            }

            // Every live employee counts toward Samples whether idle or not, so IdleSamples /
            // Samples is the idle share.
            stat.Samples++;
            TotalSamples++;
            // Fewer than WorkIssueInfo.IdleTicks ticks since the last work counts as working for
            // this sample.
            if (e.TicksSinceLastWork < WorkIssueInfo.IdleTicks)
            {
                continue;
            }

            stat.IdleSamples++;
            TotalIdle++;
            string reason;
            // An idle employee who reports no issue is still tallied, under NoReason.
            var reasonText = WorkIssueInfo.TryFirstIssue(e, out reason, out _) ? reason : NoReason;
            if (!stat.Reasons.ContainsKey(reasonText) && stat.Reasons.Count >= MaxReasonsPerEmployee)
            {
                reasonText = OtherReasons;
            }

            int before;
            // For a new key TryGetValue leaves before at 0, so the first occurrence stores 1.
            stat.Reasons.TryGetValue(reasonText, out before);
            stat.Reasons[reasonText] = before + 1;
        }
    }
}
