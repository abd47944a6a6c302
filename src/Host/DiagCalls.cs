/*
 * builds the diagnostics reply, with badges, setup doctor findings and idle analytics each in its
 * own object, and also gives BuildState its lock notice and hints. The three diagnostic calls all
 * end in Build: diag only reads, doctorRun first runs SetupDoctor and fails with its reason, and
 * analyticsReset clears the analytics, but only on the server. Every section reports its enabled
 * flag to any player, while items are filled only when Net.IsServer is true.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using MelonLoader;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using ActuallyWorkingEmployees.Features.Diagnostics;

namespace ActuallyWorkingEmployees.Host {
    // the calls tied to diagnostics: diag (reads, runs nothing), doctorRun and analyticsReset.
    [WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/WelteNia-Mods/ScheduleOne-ActuallyWorkingEmployees, not decompiled code.")]
    internal static class DiagCalls {
        // the one line a client player sees when the host has locked settings
        internal const string LockNotice = "Some settings are set by the host.";

        // a reloaded table or station keeps the speed it was made with
        internal const string StationHint = "Saved mixes and stations that already run keep their old time.";

        // the snapshot stays small, the panel only shows the worst cases
        private const int MaxAnalyticsRows = 30;
        /// <summary>
        /// each row keeps at most three reasons, taking those with the highest counts.
        /// </summary>
        private const int MaxReasonsPerRow = 3;

        /// <summary>
        /// the result holds a "Stations" key only when the warning option is on and some station
        /// option differs from its default; otherwise it is an empty object.
        /// </summary>
        internal static JObject Hints() {
            JObject h = new JObject();
            if (Options.ShowStationSpeedWarning.Value && StationSpeedChanged())
                h["Stations"] = Loc.Text(StationHint);
            return h;
        }

        internal static string Notice() {
            // the notice is empty unless this player is client-only and the lock notice option is
            // on.
            if (!Net.IsClientOnly || !Options.ShowCoopLockNotice.Value)
                return "";
            return Loc.Text(LockNotice);
        }

        /// <summary>
        /// only options marked Balance count, so changing a non-balance station option raises no
        /// hint.
        /// </summary>
        private static bool StationSpeedChanged() {
            foreach (Option o in Options.InGroup("Stations"))
                if (o.Balance && !o.IsDefault)
                    return true;
            return false;
        }

        internal static JObject Diag(JObject _) {
            return Build();
        }

        internal static JObject DoctorRun(JObject _) {
            string reason;
            // a failed run replies with the doctor's reason through Calls.Fail; a successful run
            // replies with the full build plus ran=true.
            if (!SetupDoctor.Run(out reason))
                return Calls.Fail(reason);

            JObject j = Build();
            j["ran"] = true;
            return j;
        }

        internal static JObject AnalyticsReset(JObject _) {
            // the check uses IsServer, so a client gets "Host only." and the stats stay as they
            // are.
            if (!Net.IsServer) {
                Core.Log?.Warning("[App] analytics reset refused: host only.");
                return Calls.Fail("Host only.");
            }
            IdleAnalytics.Clear();
            Core.Log?.Msg("[App] analytics cleared.");
            return Build();
        }

        internal static JObject Build() {
            // host is read once so that all three sections agree on it.
            bool host = Net.IsServer;
            return new JObject {
                ["ok"] = true,
                ["host"] = host,
                ["badges"] = BadgesJson(host),
                ["doctor"] = DoctorJson(host),
                ["analytics"] = AnalyticsJson(host)
            };
        }

        private static JObject BadgesJson(bool host) {
            bool enabled = Options.ShowProblemBadges.Value;
            JArray items = new JArray();
            int problems = 0;

            // a badge with no problem is sent with sev "ok", and problems counts only badges that
            // have one; on a client, or with badges disabled, items stay empty and problems is 0.
            if (host && enabled) {
                foreach (var b in ProblemBadges.Build()) {
                    if (b.HasProblem) problems++;
                    items.Add(new JObject {
                        ["name"] = b.Name,
                        ["role"] = Loc.Text(b.Role),
                        ["sev"] = b.HasProblem ? Finding.SevText(b.Severity) : "ok",
                        ["text"] = Loc.Text(b.Text)
                    });
                }
            }

            return new JObject {
                ["enabled"] = enabled,
                ["problems"] = problems,
                ["items"] = items
            };
        }

        private static JObject DoctorJson(bool host) {
            JArray items = new JArray();
            bool ran = host && SetupDoctor.HasRun;

            if (ran) {
                // the loop stops at Shown, not Total, so items can hold fewer findings than total
                // reports, and Findings needs at least Shown entries.
                for (int i = 0; i < SetupDoctor.Shown; i++) {
                    var f = SetupDoctor.Findings[i];
                    items.Add(new JObject {
                        ["sev"] = Finding.SevText(f.Severity),
                        ["cat"] = Loc.Text(f.Category),
                        ["subject"] = f.Subject,
                        ["msg"] = Loc.Text(f.Message),
                        ["fix"] = Loc.Text(f.Fix),
                        ["count"] = f.Count
                    });
                }
            }

            // ageSec is the whole seconds since the run, truncated: with RanAt 100.4 and a current
            // time of 165.9 it is 65.
            return new JObject {
                ["enabled"] = Options.EnableSetupDoctor.Value,
                ["ran"] = ran,
                ["total"] = ran ? SetupDoctor.Total : 0,
                ["shown"] = ran ? SetupDoctor.Shown : 0,
                ["summary"] = ran ? Loc.Text(SetupDoctor.Summary()) : "",
                ["ageSec"] = ran ? (int)(UnityEngine.Time.realtimeSinceStartup - SetupDoctor.RanAt) : 0,
                ["findings"] = items
            };
        }

        private static JObject AnalyticsJson(bool host) {
            JArray items = new JArray();

            if (host && Options.EnableAnalytics.Value) {
                // rows are sorted by idle share, with zero-sample stats counted as 0, and only the
                // first 30 are kept.
                var ordered = IdleAnalytics.Stats.Values
                    .OrderByDescending(s => s.Samples == 0 ? 0 : (double)s.IdleSamples / s.Samples)
                    .Take(MaxAnalyticsRows);

                foreach (var stat in ordered) {
                    JArray reasons = new JArray();
                    foreach (var r in stat.Reasons.OrderByDescending(r => r.Value).Take(MaxReasonsPerRow))
                        reasons.Add(new JObject { ["text"] = Loc.Text(r.Key), ["count"] = r.Value });

                    items.Add(new JObject {
                        ["name"] = stat.Name,
                        ["role"] = Loc.Text(stat.Role),
                        ["samples"] = stat.Samples,
                        ["idle"] = stat.IdleSamples,
                        ["idlePct"] = stat.Samples == 0 ? 0 : (int)Math.Round(100.0 * stat.IdleSamples / stat.Samples),
                        ["reasons"] = reasons
                    });
                }
            }

            // the interval is rounded to one decimal, and the total sample count is read on every
            // player, host or not.
            return new JObject {
                ["enabled"] = Options.EnableAnalytics.Value,
                ["interval"] = Math.Round(Options.AnalyticsIntervalSeconds.Value, 1),
                ["samples"] = IdleAnalytics.TotalSamples,
                ["items"] = items
            };
        }
    }
}
