/*
 * Builds the JSON for the diagnostics part of the page: problem badges, setup-doctor findings and
 * idle analytics. It also builds the hints and lock notice that Calls.BuildState adds to its
 * state. Each section of Build is filled only on the server and only while its option is on, so a
 * joiner gets empty lists while the enabled flags still show the option values. DoctorRun and
 * AnalyticsReset first change state, by running the doctor or clearing analytics, and then answer
 * with a fresh Build.
 */
using System;
using System.Linq;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Diagnostics;
using ActuallyWorkingEmployees.Networking;
using Newtonsoft.Json.Linq;

namespace ActuallyWorkingEmployees.Host;

/// Badges, the setup doctor and idle analytics.
internal static class DiagCalls
{
    internal const string LockNotice = "Some settings are set by the host.";
    internal const string StationHint = "Saved mixes and stations that already run keep their old time.";
    private const int MaxAnalyticsRows = 30;
    private const int MaxReasonsPerRow = 3;

    internal static JObject Hints()
    {
        var h = new JObject();
        // The "Stations" hint appears only when the warning option is on and some balance option
        // in the Stations group is off its default.
        if (Options.ShowStationSpeedWarning.Value && StationSpeedChanged())
            h["Stations"] = StationHint;
        return h;
    }

    /// <summary>
    /// The notice is empty unless this side is client-only and the lock notice option is on.
    /// </summary>
    internal static string Notice() => !Net.IsClientOnly || !Options.ShowCoopLockNotice.Value
        ? ""
        : LockNotice;

    private static bool StationSpeedChanged()
    {
        foreach (var o in Options.InGroup("Stations"))
            if (o.Balance && !o.IsDefault) return true;
        return false;
    }

    internal static JObject Diag(JObject a) => Build();

    internal static JObject DoctorRun(JObject a)
    {
        // If the doctor fails, its error text becomes the reply message and no diagnostics are
        // returned.
        if (!SetupDoctor.Run(out var err))
            return Calls.Fail(err);
        var doctor = Build();
        doctor["ran"] = true;
        return doctor;
    }

    internal static JObject AnalyticsReset(JObject a)
    {
        // Only the server may clear. A joiner gets "Host only." and the data is left as it was.
        if (!Net.IsServer)
        {
            Core.Log?.Warning("[App] analytics reset refused: host only.");
            return Calls.Fail("Host only.");
        }
        IdleAnalytics.Clear();
        Core.Log?.Msg("[App] analytics cleared.");
        return Build();
    }

    internal static JObject Build()
    {
        var host = Net.IsServer;
        return new JObject
        {
            ["ok"] = true,
            ["host"] = host,
            ["badges"] = BadgesJson(host),
            ["doctor"] = DoctorJson(host),
            ["analytics"] = AnalyticsJson(host),
        };
    }

    private static JObject BadgesJson(bool host)
    {
        var enabled = Options.ShowProblemBadges.Value;
        var items = new JArray();
        var problems = 0;
        // A joiner, or disabled badges, give zero problems and no items.
        if (host && enabled)
            foreach (var b in ProblemBadges.Build())
            {
                if (b.HasProblem) problems++;
                // A badge without a problem is shown as "ok", whatever its Severity holds.
                items.Add(new JObject
                {
                    ["name"] = b.Name,
                    ["role"] = b.Role,
                    ["sev"] = b.HasProblem ? Finding.SevText(b.Severity) : "ok",
                    ["text"] = b.Text,
                });
            }
        return new JObject { ["enabled"] = enabled, ["problems"] = problems, ["items"] = items };
    }

    private static JObject DoctorJson(bool host)
    {
        var list = new JArray();
        // Only the first Shown findings are listed, while total counts all of them, so the page
        // can tell how many were cut off.
        var has = host && SetupDoctor.HasRun;
        if (has)
            for (int i = 0; i < SetupDoctor.Shown; i++)
            {
                var f = SetupDoctor.Findings[i];
                list.Add(new JObject
                {
                    ["sev"] = Finding.SevText(f.Severity),
                    ["cat"] = f.Category,
                    ["subject"] = f.Subject,
                    ["msg"] = f.Message,
                    ["fix"] = f.Fix,
                    ["count"] = f.Count,
                });
            }
        // ageSec is whole seconds since the run, truncated: RanAt 100.0 and a current time of
        // 165.7 give 65.
        return new JObject
        {
            ["enabled"] = Options.EnableSetupDoctor.Value,
            ["ran"] = has,
            ["total"] = has ? SetupDoctor.Total : 0,
            ["shown"] = has ? SetupDoctor.Shown : 0,
            ["summary"] = has ? SetupDoctor.Summary() : "",
            ["ageSec"] = has ? (int)(UnityEngine.Time.realtimeSinceStartup - SetupDoctor.RanAt) : 0,
            ["findings"] = list,
        };
    }

    private static JObject AnalyticsJson(bool host)
    {
        // Rows are ranked by idle share, with zero samples counted as 0.0 instead of dividing, and
        // only the top 30 are kept. For example, 12 idle out of 40 samples gives a share of 0.3
        // and an idlePct of 30.
        var items = new JArray();
        if (host && Options.EnableAnalytics.Value)
            foreach (var s in IdleAnalytics.Stats.Values
                        .OrderByDescending(s => s.Samples == 0 ? 0.0 : (double)s.IdleSamples / s.Samples)
                        .Take(MaxAnalyticsRows))
            {
                var reasons = new JArray();
                // Each row keeps at most three reasons, most frequent first.
                foreach (var r in s.Reasons.OrderByDescending(r => r.Value).Take(MaxReasonsPerRow))
                    reasons.Add(new JObject { ["text"] = r.Key, ["count"] = r.Value });
                items.Add(new JObject
                {
                    ["name"] = s.Name,
                    ["role"] = s.Role,
                    ["samples"] = s.Samples,
                    ["idle"] = s.IdleSamples,
                    ["idlePct"] = s.Samples == 0 ? 0 : (int)System.Math.Round(100.0 * s.IdleSamples / s.Samples),
                    ["reasons"] = reasons,
                });
            }
        // The interval is rounded to one decimal, and it and the total sample count are sent even
        // when analytics is off or on a joiner.
        return new JObject
        {
            ["enabled"] = Options.EnableAnalytics.Value,
            ["interval"] = System.Math.Round(Options.AnalyticsIntervalSeconds.Value, 1),
            ["samples"] = IdleAnalytics.TotalSamples,
            ["items"] = items,
        };
    }
}
