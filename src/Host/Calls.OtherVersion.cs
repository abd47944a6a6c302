/*
 * Maps call names from the page to handlers that take a JSON request object and return a JSON
 * reply. Run parses the argument and turns a null result or any exception into an ok:false reply
 * with a message, then serializes compactly. BuildState assembles every listed option, grouped in
 * Options.Groups order, plus role, notice and hints. Set and Reset reply with the changed option's
 * row, while ResetAll and Preset reply with a fresh full state. Describe builds each row and
 * reports the host's value when one has arrived.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Diagnostics;
using ActuallyWorkingEmployees.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ActuallyWorkingEmployees.Host;

internal static class Calls
{
    /// <summary>
    /// Call names are matched ordinally and case-sensitively, so "resetall" finds nothing. Handlers
    /// that ignore their request are still given it.
    /// </summary>
    internal static readonly Dictionary<string, Func<JObject, JObject>> Handlers =
        new(StringComparer.Ordinal)
        {
            ["list"] = _ => BuildState(),
            ["role"] = _ => Role(),
            ["set"] = Set,
            ["reset"] = Reset,
            ["resetAll"] = _ => ResetAll(),
            ["preset"] = Preset,
            ["diag"] = DiagCalls.Diag,
            ["doctorRun"] = DiagCalls.DoctorRun,
            ["analyticsReset"] = DiagCalls.AnalyticsReset,
        };

    internal const string HostMsg = "Set by the host.";

    internal static string Run(string name, string arg, Func<JObject, JObject> handler)
    {
        try
        {
            // An empty or blank argument becomes an empty object. Malformed JSON throws, falls to
            // the catch and gives the generic failure reply.
            var request = string.IsNullOrWhiteSpace(arg) ? new JObject() : JObject.Parse(arg);
            return (handler(request) ?? Fail("Something went wrong.")).ToString(Formatting.None);
        }
        catch (Exception e)
        {
            Core.Failed("app: call " + name, e);
            // The raw argument text is written to the log unchanged, next to the exception
            // message.
            Core.Log?.Error("[App] " + name + "(" + arg + ") failed: " + e.Message);
            return Fail("Something went wrong.").ToString(Formatting.None);
        }
    }

    internal static JObject Fail(string msg) => new()
    {
        ["ok"] = false,
        ["msg"] = msg,
    };

    internal static JObject BuildState()
    {
        var groups = new JArray();
        // Group names are matched case-insensitively, so an option whose Group differs from a
        // listed group only in case still lands in that group.
        var items = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in Options.Groups)
        {
            var arr = new JArray();
            items[g] = arr;
            groups.Add(new JObject { ["name"] = g, ["options"] = arr });
        }
        // AllowOutOfRange is never sent as a row; its state reaches the page only through the role
        // fields, as "unlimited".
        foreach (var o in Options.All)
            if (o != Options.AllowOutOfRange)
            {
                // An option whose group is not listed is left out, and a warning is logged once
                // per group name.
                if (items.TryGetValue(o.Group, out var arr))
                    arr.Add(Describe(o));
                else
                    Core.WarnOnce("app: group " + o.Group,
                        "option " + o.Key + " is in a group the app does not list, skipped.");
            }

        var state = Role();
        state["groups"] = groups;
        state["notice"] = DiagCalls.Notice();
        state["hints"] = DiagCalls.Hints();
        return state;
    }

    private static JObject Role() => new()
    {
        ["ok"] = true,
        ["role"] = Net.RoleText(),
        ["locked"] = Net.IsClientOnly,
        ["vanilla"] = Options.VanillaForced,
        ["unlimited"] = Options.Unlimited,
    };

    private static JObject Describe(Option o)
    {
        // A value received from the host wins over the local one: local "5" and host "8" give
        // value "8".
        var value = o.HostValueText ?? o.ValueText;
        // For an option that is locked but has no host value yet, the text describes the local
        // value instead of DisplayText.
        var text = o.HostValueText != null || o.Editable ? o.DisplayText : o.Describe(o.ValueText);
        // waiting is true exactly in that locked, no-host-value case, so the page can tell it
        // apart from a host-set value.
        var row = new JObject
        {
            ["key"] = o.Key,
            ["label"] = o.Label,
            ["help"] = o.Help,
            ["kind"] = o.Kind.ToString().ToLowerInvariant(),
            ["value"] = value,
            ["text"] = text,
            ["def"] = o.DefaultText,
            ["defText"] = o.Describe(o.DefaultText),
            ["isDefault"] = o.IsDefault,
            ["editable"] = o.Editable,
            ["waiting"] = !o.Editable && o.HostValueText == null,
            ["hostOnly"] = o.HostOnly,
            ["balance"] = o.Balance,
            ["outside"] = o.IsOutside(value),
        };
        switch (o)
        {
            case IntOption n:
                row["min"] = n.Min;
                row["max"] = n.Max;
                row["step"] = n.Step;
                row["sentinel"] = n.VanillaSentinel;
                break;
            case FloatOption f:
                // Float bounds and step are rounded to three decimals, so 0.12345 becomes 0.123,
                // while the sentinel is sent as-is.
                row["min"] = Math.Round(f.Min, 3);
                row["max"] = Math.Round(f.Max, 3);
                row["step"] = Math.Round(f.Step, 3);
                row["sentinel"] = f.VanillaSentinel;
                break;
            case ChoiceOption c:
                row["choices"] = new JArray(c.Choices);
                break;
        }
        return row;
    }

    private static JObject Set(JObject a)
    {
        var o = Options.Find((string)a["key"]);
        if (o == null)
        {
            Core.Log?.Warning("[App] set: no option '" + (string)a["key"] + "'.");
            return Fail("Unknown setting.");
        }
        if (!o.Editable)
        {
            Core.Log?.Warning("[App] set " + o.Key + " refused: the host controls it.");
            return Fail(HostMsg);
        }
        // A missing value becomes an empty string, which TrySet then accepts or rejects like any
        // other text.
        var raw = (string)a["value"] ?? "";
        // On rejection, TrySet's error text goes back to the page as the message.
        if (!o.TrySet(raw, out var err))
        {
            Core.Log?.Warning("[App] set " + o.Key + " = '" + raw + "' rejected: " + err);
            return Fail(err);
        }
        Core.Log?.Msg("[App] " + o.Key + " = " + o.ValueText + ".");
        return new JObject { ["ok"] = true, ["option"] = Describe(o) };
    }

    private static JObject Reset(JObject a)
    {
        var o = Options.Find((string)a["key"]);
        if (o == null)
        {
            Core.Log?.Warning("[App] reset: no option '" + (string)a["key"] + "'.");
            return Fail("Unknown setting.");
        }
        if (!o.Editable)
        {
            Core.Log?.Warning("[App] reset " + o.Key + " refused: the host controls it.");
            return Fail(HostMsg);
        }
        o.ResetToDefault();
        Core.Log?.Msg("[App] " + o.Key + " reset to " + o.ValueText + ".");
        return new JObject { ["ok"] = true, ["option"] = Describe(o) };
    }

    private static JObject ResetAll()
    {
        // n is whatever Options.ResetAllToDefault returns; it is logged and added to the full
        // state as "changed".
        var n = Options.ResetAllToDefault();
        Core.Log?.Msg("[App] reset all (" + Net.RoleText() + "): " + n +
                      " setting(s) back to default.");
        var state = BuildState();
        state["changed"] = n;
        return state;
    }

    private static JObject Preset(JObject a)
    {
        var name = (string)a["name"];
        var result = Presets.Apply(name);
        // The refusal reason goes only to the log. A client-only joiner sees the host message, and
        // anyone else sees the generic text.
        if (result.Refused != null)
        {
            Core.Log?.Warning("[App] preset " + name + " refused: " + result.Refused);
            return Fail(Net.IsClientOnly ? HostMsg : "Something went wrong.");
        }
        // Any errors give the generic failure and no state, whatever Changed holds.
        if (result.Errors.Count > 0)
            return Fail("Something went wrong.");
        Core.Log?.Msg("[App] preset " + name + " (" + Net.RoleText() + "): " + result.Changed +
                      " of " + result.Total + " setting(s) changed.");
        var state = BuildState();
        state["changed"] = result.Changed;
        return state;
    }
}
