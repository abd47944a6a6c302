/*
 * answers the app's named calls with one-line JSON strings. Handlers maps each call name to a
 * handler, and Run wraps whichever handler is picked, so a throw or a null result comes back as an
 * {ok:false,msg} reply made by Fail. BuildState produces the full page state: every group with its
 * described options, plus role flags, the co-op notice and the hints from DiagCalls. The calls
 * that change settings reply with the updated option (set, reset) or the rebuilt full state plus a
 * changed count (resetAll, preset).
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ActuallyWorkingEmployees.Networking;
using ActuallyWorkingEmployees.Config;

namespace ActuallyWorkingEmployees.Host {
    // the calls the app makes. every one answers with a json string
    // and is fenced, a bad request should cost the app its answer, not the mod.
    [WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/WelteNia-Mods/ScheduleOne-ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Calls {
        /// <summary>
        /// returned when a client asks to change an option it cannot edit, and by Preset when a
        /// client-only player is refused.
        /// </summary>
        internal const string HostMsg = "Set by the host.";

        // one way to answer: parse the request, run the handler, turn anything thrown into an error line.
        internal static string Run(string name, string arg, System.Func<JObject, JObject> handler) {
            try {
                // an empty or whitespace argument becomes an empty object, so calls that ignore
                // their input can be sent with nothing; malformed JSON throws here and ends in the
                // catch.
                JObject p = string.IsNullOrWhiteSpace(arg) ? new JObject() : JObject.Parse(arg);
                // a handler that returns null gets the generic failure instead of a
                // NullReferenceException at ToString.
                JObject result = handler(p) ?? Fail("Something went wrong.");
                return result.ToString(Newtonsoft.Json.Formatting.None);
            } catch (System.Exception e) {
                // the failure is reported twice, once through Core.Failed under the call name and
                // once as a log error with the raw argument, while the app only gets the generic
                // message, never the exception text.
                Core.Failed("app: call " + name, e);
                Core.Log?.Error("[App] " + name + "(" + arg + ") failed: " + e.Message);
                return Fail("Something went wrong.").ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// the text goes through Loc.Text, so callers pass the untranslated message; Fail("Unknown
        /// setting.") becomes {"ok":false,"msg":&lt;translated text&gt;}.
        /// </summary>
        internal static JObject Fail(string msg) {
            return new JObject { ["ok"] = false, ["msg"] = Loc.Text(msg) };
        }

        /// <summary>
        /// the comparer is ordinal, so call names are case sensitive and "resetall" finds no
        /// handler.
        /// </summary>
        internal static readonly Dictionary<string, System.Func<JObject, JObject>> Handlers =
            new Dictionary<string, System.Func<JObject, JObject>>(System.StringComparer.Ordinal)
        {
            ["list"] = _ => BuildState(),
            ["ui"] = _ => new JObject { ["ok"] = true, ["strings"] = Loc.PageStrings() },
            ["role"] = _ => Role(),
            ["set"] = Set,
            ["reset"] = Reset,
            ["resetAll"] = _ => ResetAll(),
            ["preset"] = Preset,
            ["diag"] = DiagCalls.Diag,
            ["doctorRun"] = DiagCalls.DoctorRun,
            ["analyticsReset"] = DiagCalls.AnalyticsReset
        };

        /// <summary>
        /// works in two passes: first one entry per name in Options.Groups, in that order, each
        /// holding an options array that is also indexed by name; then each option is appended to
        /// its group's array, which is already inside the groups list. A group with no options
        /// still appears with an empty array.
        /// </summary>
        internal static JObject BuildState() {
            var groups = new JArray();
            var byName = new Dictionary<string, JArray>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string name in Options.Groups) {
                var options = new JArray();
                byName[name] = options;
                groups.Add(new JObject { ["name"] = name, ["label"] = Loc.Text(name), ["options"] = options });
            }

            foreach (Option o in Options.All) {
                // this option is never given a row of its own.
                if (o == Options.AllowOutOfRange) continue;
                JArray options;
                // the lookup ignores case, so an option in group "stations" lands in "Stations".
                if (!byName.TryGetValue(o.Group, out options)) {
                    // an option whose group the app does not list: point it out
                    Core.WarnOnce("app: group " + o.Group, "option " + o.Key + " is in a group the app does not list, skipped.");
                    continue;
                }
                options.Add(Describe(o));
            }

            // the list reply is the role reply with groups, notice and hints added to it.
            JObject j = Role();
            j["groups"] = groups;
            j["notice"] = DiagCalls.Notice();
            j["hints"] = DiagCalls.Hints();
            return j;
        }

        /// <summary>
        /// also served on its own by the "role" call; locked is true when this player is
        /// client-only.
        /// </summary>
        private static JObject Role() {
            return new JObject {
                ["ok"] = true,
                ["role"] = Net.RoleText(),
                ["locked"] = Net.IsClientOnly,
                ["vanilla"] = Options.VanillaForced,
                ["unlimited"] = Options.Unlimited
            };
        }

        private static JObject Describe(Option o) {
            // the host's value wins once one has arrived, and outside is checked against that same
            // value.
            string value = o.HostValueText ?? o.ValueText;

            // the text is DisplayText when a host value exists or the option is editable; a client
            // still waiting for the host gets its local value described instead.
            string shown = o.HostValueText != null || o.Editable ? o.DisplayText : o.Describe(o.ValueText);

            var j = new JObject {
                ["key"] = o.Key,
                ["label"] = Loc.Text(o.Label),
                ["help"] = Loc.Text(o.Help),
                ["kind"] = o.Kind.ToString().ToLowerInvariant(),
                ["value"] = value,
                ["text"] = Loc.Text(shown),
                ["def"] = o.DefaultText,
                ["defText"] = Loc.Text(o.Describe(o.DefaultText)),
                ["isDefault"] = o.IsDefault,
                ["editable"] = o.Editable,
                ["waiting"] = !o.Editable && o.HostValueText == null,   // client, host not heard yet
                ["hostOnly"] = o.HostOnly,
                ["balance"] = o.Balance,
                ["outside"] = o.IsOutside(value)
            };

            // only these three kinds get range or choice fields. Float bounds are rounded to three
            // places, so a step of 0.1f, which is 0.100000001490116 as a double, is sent as 0.1.
            switch (o) {
                case IntOption i:
                    j["min"] = i.Min; j["max"] = i.Max; j["step"] = i.Step; j["sentinel"] = i.VanillaSentinel;
                    break;
                case FloatOption f:
                    j["min"] = System.Math.Round(f.Min, 3); j["max"] = System.Math.Round(f.Max, 3);
                    j["step"] = System.Math.Round(f.Step, 3); j["sentinel"] = f.VanillaSentinel;
                    break;
                case ChoiceOption c:
                    j["choices"] = new JArray(c.Choices);
                    // the labels follow the same order as choices, so index i of one matches index
                    // i of the other.
                    j["choiceLabels"] = new JArray(System.Array.ConvertAll<string, string>(c.Choices, Loc.Text));
                    break;
            }
            return j;
        }

        /// <summary>
        /// checks run in order (unknown key, not editable, then TrySet), and each refusal logs a
        /// warning. A missing value is passed to TrySet as "". Success returns only this option's
        /// description, not the whole state.
        /// </summary>
        private static JObject Set(JObject p) {
            Option o = Options.Find((string)p["key"]);
            if (o == null) {
                Core.Log?.Warning("[App] set: no option '" + (string)p["key"] + "'.");
                return Fail("Unknown setting.");
            }
            if (!o.Editable) {
                Core.Log?.Warning("[App] set " + o.Key + " refused: the host controls it.");
                return Fail(HostMsg);
            }
            string raw = (string)p["value"] ?? "";
            string why;
            if (!o.TrySet(raw, out why)) {
                Core.Log?.Warning("[App] set " + o.Key + " = '" + raw + "' rejected: " + why);
                return Fail(why);
            }
            Core.Log?.Msg("[App] " + o.Key + " = " + o.ValueText + ".");
            return new JObject { ["ok"] = true, ["option"] = Describe(o) };
        }

        /// <summary>
        /// uses the same key and editable checks as Set but needs no value.
        /// </summary>
        private static JObject Reset(JObject p) {
            Option o = Options.Find((string)p["key"]);
            if (o == null) {
                Core.Log?.Warning("[App] reset: no option '" + (string)p["key"] + "'.");
                return Fail("Unknown setting.");
            }
            if (!o.Editable) {
                Core.Log?.Warning("[App] reset " + o.Key + " refused: the host controls it.");
                return Fail(HostMsg);
            }
            o.ResetToDefault();
            Core.Log?.Msg("[App] " + o.Key + " reset to " + o.ValueText + ".");
            return new JObject { ["ok"] = true, ["option"] = Describe(o) };
        }

        private static JObject ResetAll() {
            // the count comes back from Options.ResetAllToDefault and is added to the full rebuilt
            // state.
            int changed = Options.ResetAllToDefault();
            Core.Log?.Msg("[App] reset all (" + Net.RoleText() + "): " + changed + " setting(s) back to default.");
            JObject j = BuildState();
            j["changed"] = changed;
            return j;
        }

        private static JObject Preset(JObject p) {
            string name = (string)p["name"];
            Presets.Result result = Presets.Apply(name);

            // a refusal reads HostMsg only for a client-only player; anyone else gets the generic
            // message.
            if (result.Refused != null) {
                Core.Log?.Warning("[App] preset " + name + " refused: " + result.Refused);
                return Fail(Net.IsClientOnly ? HostMsg : "Something went wrong.");
            }

            // errors return the generic failure, and no log line is written for them here.
            if (result.Errors.Count > 0)
                return Fail("Something went wrong.");

            Core.Log?.Msg("[App] preset " + name + " (" + Net.RoleText() + "): " + result.Changed + " of " + result.Total + " setting(s) changed.");
            JObject j = BuildState();
            j["changed"] = result.Changed;
            return j;
        }
    }
}
