using System.Collections.Generic;
using System.Globalization;
using ActuallyWorkingEmployees.Features.Reliability;
using WelteNia;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Diagnostics;

/// <summary>
/// Analytics: counts per employee for this session, how many samples there
/// were and how many of them came back idle, plus the reasons the game gave
/// then. Sampling runs on the configured interval while the feature is
/// enabled.
/// </summary>
/// <remarks>
/// Samples every employee at a fixed interval and remembers why each one was idle:
/// <see cref="Il2CppScheduleOne.Employees.Employee.WorkIssues"/> only describes right now.
/// </remarks>
[SourceNotice]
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
                    // Full: stop adding, say so once.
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
