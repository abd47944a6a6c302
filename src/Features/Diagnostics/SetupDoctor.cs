/*
 * Runs a read-only audit of every owned property on the host and turns what it finds into
 * severity-ranked findings. Run checks its preconditions, then for each property checks employee
 * count against capacity, audits each employee's home, role assignments and idle reason, audits
 * stations against the station IDs the employees' configurations referenced, and audits packager
 * routes, optionally path-testing them with one employee. Raw findings are folded into counted
 * duplicates, sorted by severity and kept in static fields that Status, Summary and the log read.
 * AuditStations depends on the ID set the employee pass fills and AuditRoute on the routes it
 * collects, so the order inside AuditProperty matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
using UnityEngine.AI;

namespace ActuallyWorkingEmployees.Features.Diagnostics;

// Audits the employee and transit route configuration of the local save and reports
// what keeps employees and routes from doing their work. It explains, it does not
// change anything.
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class SetupDoctor : IFeature
{
    internal const string FeatureName = "setup-doctor";

    // Reachability tests each source-destination pair once. Capped per audit because
    // a pathfind can be expensive. The remainder is reported as untested.
    private const int MaxReachabilityRoutes = 150;

    /// <summary>
    /// Results of the latest completed Run, read by Status and Summary; they change only when a Run
    /// gets past every refusal.
    /// </summary>
    internal static bool HasRun;
    internal static System.Collections.Generic.List<Finding> Findings = new();
    internal static int Total;
    internal static int Shown;
    internal static int Properties;
    internal static int Employees;
    internal static int Routes;
    internal static int ReachTested;
    internal static int ElapsedMs;
    internal static bool ReachabilityOn;
    internal static float RanAt;

    /// <summary>
    /// Count of completed runs for Status; Reset does not zero it.
    /// </summary>
    private static int _runs;

    public string Name => FeatureName;
    public void Init() { }
    public void Tick(float dt) { }
    /// <summary>
    /// Leaves the run count, RanAt and ReachabilityOn as they were; a new list is created, so a
    /// reader holding the old one keeps its contents.
    /// </summary>
    public void Reset()
    {
        HasRun = false;
        Findings = new System.Collections.Generic.List<Finding>();
        Total = Shown = Properties = Employees = Routes = ReachTested = ElapsedMs = 0;
    }

    /// <summary>
    /// Shows "-" for findings until a run has completed.
    /// </summary>
    public string Status =>
        "on=" + (Options.EnableSetupDoctor.Value ? 1 : 0) +
        " runs=" + _runs +
        " findings=" + (HasRun ? Total.ToString() : "-");

    // Run entrypoint: refuses without writing anything, host only, loaded world only.
    internal static bool Run(out string refusal)
    {
        // Stays null on success; each refusal returns before any result field is written, except
        // ReachabilityOn.
        refusal = null;
        if (!Options.EnableSetupDoctor.Value)
        {
            refusal = "The Setup Doctor is off.";
            Core.Log?.Warning("[Doctor] refused: diagnostics.enablesetupdoctor is off.");
            return false;
        }
        if (!Net.IsServer)
        {
            refusal = "Host only.";
            Core.Log?.Warning("[Doctor] refused: only the host can audit the setup.");
            return false;
        }
        if (!Core.InWorld)
        {
            refusal = "No save is loaded.";
            Core.Log?.Warning("[Doctor] refused: no save is loaded.");
            return false;
        }

        var sw = Stopwatch.StartNew();
        var raw = new System.Collections.Generic.List<Finding>();
        var props = 0;
        var emps = 0;
        var routes = 0;
        var tested = 0;
        // Set before the property list check, so a refusal there still leaves this updated.
        ReachabilityOn = Options.DoctorCheckReachability.Value;

        var list = Il2CppScheduleOne.Property.Property.OwnedProperties;
        if (list == null)
        {
            refusal = "The game has no property list yet.";
            Core.Log?.Warning("[Doctor] refused: Property.OwnedProperties is null.");
            return false;
        }

        // Null properties are skipped and not counted; a throw inside one property is logged and
        // the remaining properties are still audited, keeping the findings it added before the
        // throw.
        for (var i = 0; i < list.Count; i++)
        {
            var prop = list[i];
            if (prop == null)
                continue;
            props++;
            try
            {
                AuditProperty(prop, raw, ref emps, ref routes, ref tested);
            }
            catch (Exception ex)
            {
                Core.Failed("doctor: audit property " + PropName(prop), ex);
            }
        }

        // Folded first, so Total counts distinct findings; example: five identical raw findings
        // become one, giving Total 1.
        Findings = Fold(raw);
        Total = Findings.Count;
        // Caps only what the log prints; example: 40 findings with a limit of 25 logs 25 and notes
        // 15 more.
        Shown = Math.Min(Total, Options.DoctorMaxFindings.Value);
        Properties = props;
        Employees = emps;
        Routes = routes;
        ReachTested = tested;
        ElapsedMs = (int)sw.ElapsedMilliseconds;
        RanAt = Time.realtimeSinceStartup;
        HasRun = true;
        _runs++;
        Log();
        return true;
    }

    private static void AuditProperty(Il2CppScheduleOne.Property.Property prop, System.Collections.Generic.List<Finding> f,
        ref int emps, ref int routes, ref int tested)
    {
        var where = PropName(prop);
        var employees = prop.Employees;
        // A null employee list counts as zero, so the employee loop does nothing.
        var count = employees?.Count ?? 0;
        var cap = prop.EmployeeCapacity;
        // A capacity of zero or less disables this check.
        if (cap > 0 && count > cap)
        {
            Add(f, Sev.Warning, "Capacity", where,
                count + " employees on a property rated for " + cap + ".",
                Options.ShareIdlePoints.Value
                    ? "Extra employees share idle spots."
                    : "Extra employees get no idle spot (ShareIdlePoints is off).");
        }

        // Instance IDs of every station any employee's configuration lists, filled by
        // AuditEmployee and read by AuditStations; managed gathers packager routes for AuditRoute.
        var assigned = new HashSet<int>();
        var managed = new System.Collections.Generic.List<AdvancedTransitRoute>();
        Employee handler = null;

        for (var i = 0; i < count; i++)
        {
            var e = employees[i];
            // Fired employees are neither audited nor counted.
            if (e == null || e.Fired)
                continue;
            emps++;
            try
            {
                AuditEmployee(e, where, f, assigned, managed);
            }
            catch (Exception ex)
            {
                Core.Failed("doctor: audit employee " + EmpName(e), ex);
            }

            // The first employee with MoveItemBehaviour standing on the NavMesh does the path
            // tests for every route on this property, even if that employee's audit threw.
            if (handler == null && IsOnMesh(e))
                handler = e;
        }

        // Runs after the employee loop so the assigned set is complete.
        AuditStations(prop, where, f, assigned);

        for (var i = 0; i < managed.Count; i++)
        {
            // Counted even when AuditRoute returns early or throws.
            routes++;
            try
            {
                AuditRoute(managed[i], where, handler, f, ref tested);
            }
            catch (Exception ex)
            {
                Core.Failed("doctor: audit route", ex);
            }
        }
    }

    private static void AuditEmployee(Employee e, string where, System.Collections.Generic.List<Finding> f,
        HashSet<int> assigned, System.Collections.Generic.List<AdvancedTransitRoute> routes)
    {
        var name = EmpName(e);

        // A missing home is reported here; the idle check at the end drops the matching locker
        // issue so it is not reported twice.
        if (e.GetHome() == null)
        {
            Add(f, Sev.Problem, "Employee", name,
                "No bed or locker assigned.",
                "Assign a locker with the management clipboard.");
        }

        // All four casts run, but the if-else chain uses only the first that is not null.
        var botanist = e.TryCast<Botanist>();
        var chemist = e.TryCast<Chemist>();
        var packager = e.TryCast<Packager>();
        var cleaner = e.TryCast<Cleaner>();

        if (botanist != null)
        {
            var cfg = botanist.configuration;
            if (cfg == null)
            {
                // Warned once per employee; the early return also skips the idle check below.
                Core.WarnOnce("doctor:nocfg:" + e.GetInstanceID(), name + " has no configuration, skipped.");
                return;
            }
            // Ids records each listed station in the assigned set and counts the non-null entries;
            // a total of zero raises the finding.
            var total = Ids(assigned, cfg.AssignedPots) + Ids(assigned, cfg.AssignedRacks)
                + Ids(assigned, cfg.AssignedBeds) + Ids(assigned, cfg.AssignedSpawnStations);
            if (total == 0)
            {
                Add(f, Sev.Problem, "Employee", name,
                    "No pots, racks or beds assigned.",
                    "Assign stations with the management clipboard.");
            }
        }
        else if (chemist != null)
        {
            var cfg = chemist.configuration;
            if (cfg == null)
            {
                Core.WarnOnce("doctor:nocfg:" + e.GetInstanceID(), name + " has no configuration, skipped.");
                return;
            }
            var total = Ids(assigned, cfg.ChemStations) + Ids(assigned, cfg.LabOvens)
                + Ids(assigned, cfg.Cauldrons) + Ids(assigned, cfg.MixStations);
            if (total == 0)
            {
                Add(f, Sev.Problem, "Employee", name,
                    "No stations assigned.",
                    "Assign stations with the management clipboard.");
            }
        }
        else if (packager != null)
        {
            var cfg = packager.configuration;
            if (cfg == null)
            {
                Core.WarnOnce("doctor:nocfg:" + e.GetInstanceID(), name + " has no configuration, skipped.");
                return;
            }
            var stations = Ids(assigned, cfg.AssignedStations) + Ids(assigned, cfg.AssignedBrickPresses);
            // A null route holder or route list counts as zero, so the indexing below runs only
            // when both exist.
            var managedCount = cfg.Routes?.Routes?.Count ?? 0;
            for (var i = 0; i < managedCount; i++)
            {
                var route = cfg.Routes.Routes[i];
                if (route != null)
                    routes.Add(route);
            }
            // Flagged only when both are missing; a packager with routes and no stations passes.
            if (stations == 0 && managedCount == 0)
            {
                Add(f, Sev.Problem, "Employee", name,
                    "No stations or routes assigned.",
                    "Assign stations or add routes with the management clipboard.");
            }
        }
        else if (cleaner != null)
        {
            // Bin entries are not added to the assigned set.
            var bins = cleaner.configuration?.binItems;
            if (bins == null)
            {
                Core.WarnOnce("doctor:nobins:" + e.GetInstanceID(), name + " has no bin list, skipped.");
                return;
            }
            if (bins.Count == 0)
            {
                Add(f, Sev.Problem, "Employee", name,
                    "No trash cans assigned.",
                    "Assign trash cans with the management clipboard.");
            }
        }

        // Only employees idle for at least WorkIssueInfo.IdleTicks are checked, and only their
        // first issue; Classify picks the severity, and a null fix becomes empty so Log can read
        // its length.
        if (e.TicksSinceLastWork >= WorkIssueInfo.IdleTicks && WorkIssueInfo.TryFirstIssue(e, out var reason, out var fix))
        {
            if (WorkIssueInfo.IsLockerIssue(reason))
                return; // reported as Employee: No bed or locker assigned.
            Add(f, WorkIssueInfo.Classify(reason), "Employee", name, reason, fix ?? "");
        }
    }

    private static void AuditStations(Il2CppScheduleOne.Property.Property prop, string where,
        System.Collections.Generic.List<Finding> f, HashSet<int> assigned)
    {
        var configurables = prop.Configurables;
        if (configurables == null)
            return;
        for (var i = 0; i < configurables.Count; i++)
        {
            var c = configurables[i];
            if (c == null)
                continue;
            // Types outside the ten that StationName knows are skipped.
            var kind = StationName(c.ConfigurableType);
            if (kind == null)
                continue;
            var build = c.TryCast<BuildableItem>();
            if (build == null)
                continue;
            // Matches only when an employee's configuration listed the same object, whose ID Ids
            // recorded.
            var isAssigned = assigned.Contains(build.GetInstanceID());
            var pot = c.TryCast<Pot>();
            // Decides whether an unassigned pot is a warning or merely info.
            var hasPlant = pot != null && pot.Plant != null;

            if (!isAssigned)
            {
                if (hasPlant)
                {
                    Add(f, Sev.Warning, "Station", where,
                        "A pot with a plant is not assigned to a botanist.",
                        "Assign the pot to a botanist.");
                }
                else
                {
                    // The subject is the property, so several unassigned stations of one kind
                    // there fold into one finding with a count.
                    Add(f, Sev.Info, "Station", where, "A " + kind + " is not assigned to any employee.", "");
                }
            }

            // Checked whether or not the pot is assigned.
            if (hasPlant)
            {
                var cfg = pot.Configuration?.TryCast<PotConfiguration>();
                // Reported only when a destination field exists but nothing is selected in it.
                if (cfg != null && cfg.Destination != null && cfg.Destination.SelectedObject == null)
                {
                    Add(f, Sev.Warning, "Station", where,
                        "A pot with a plant has no harvest destination.",
                        "Set a destination for the pot.");
                }
            }
        }
    }

    private static void AuditRoute(AdvancedTransitRoute route, string where, Employee handler,
        System.Collections.Generic.List<Finding> f, ref int tested)
    {
        if (route == null)
            return;
        // Returns before the source and destination are named.
        if (!route.AreEntitiesNonNull())
        {
            Add(f, Sev.Problem, "Route", where,
                "A route has no source or no destination.",
                "Something on the route was sold or removed. Create the route again.");
            return;
        }
        var s = EntityName(route.Source);
        var d = EntityName(route.Destination);
        // Used as the subject, so repeated identical routes fold together.
        var label = s + " -> " + d;

        // Stops here, so no path test is spent on a destination that takes nothing.
        if (!route.Destination.IsAcceptingItems)
        {
            Add(f, Sev.Warning, "Route", label,
                "The destination is not accepting items.",
                "It may be switched off or busy. Check it with the management clipboard.");
            return;
        }

        // With reachability off, the tested count never rises.
        if (!ReachabilityOn)
            return;

        if (handler == null)
        {
            Core.WarnOnce("doctor:nohandler:" + where, "no employee on the NavMesh at " + where + ", routes there were not path-tested.");
            return;
        }
        // The tested count spans every property in one run; past 150, the remaining routes are
        // skipped under a single warning.
        if (tested >= MaxReachabilityRoutes)
        {
            Core.WarnOnce("doctor:reachcap", "path-test limit of " + MaxReachabilityRoutes + " routes reached, the rest were not tested.");
            return;
        }

        var move = handler.MoveItemBehaviour;
        if (move == null)
        {
            Core.WarnOnce("doctor:nomove:" + handler.GetInstanceID(), EmpName(handler) + " has no MoveItemBehaviour, routes were not path-tested.");
            return;
        }

        // Incremented before the path calls, so a test that throws still counts.
        tested++;
        var canSource = move.CanGetToSource(route);
        var canDestination = move.CanGetToDestination(route);
        // Names the source whenever it is unreachable; example: both false gives "No walkable path
        // to the source".
        if (!canSource || !canDestination)
        {
            Add(f, Sev.Problem, "Route", label,
                "No walkable path to the " + (canSource ? "destination" : "source") + ".",
                "Furniture or a missing connection blocks it. Handlers skip routes they cannot walk.");
        }
    }

    private static bool IsOnMesh(Employee e)
    {
        // Employees without MoveItemBehaviour cannot be the handler, because AuditRoute path-tests
        // through that behaviour.
        if (e.MoveItemBehaviour == null)
            return false;
        var agent = e.GetComponent<NavMeshAgent>();
        return agent != null && agent.isOnNavMesh;
    }

    private static string StationName(EConfigurableType t)
    {
        switch (t)
        {
            case EConfigurableType.Pot: return "pot";
            case EConfigurableType.PackagingStation: return "packaging station";
            case EConfigurableType.LabOven: return "lab oven";
            case EConfigurableType.ChemistryStation: return "chemistry station";
            case EConfigurableType.Cauldron: return "cauldron";
            case EConfigurableType.BrickPress: return "brick press";
            case EConfigurableType.MixingStation: return "mixing station";
            case EConfigurableType.DryingRack: return "drying rack";
            case EConfigurableType.MushroomSpawnStation: return "spawn station";
            case EConfigurableType.MushroomBed: return "mushroom bed";
            default: return null;
        }
    }

    /// <summary>
    /// Adds each non-null entry's instance ID to the set and returns how many non-null entries it
    /// saw.
    /// </summary>
    private static int Ids<T>(HashSet<int> set, Il2CppSystem.Collections.Generic.List<T> list) where T : UnityEngine.Object
    {
        if (list == null)
            return 0;
        var n = 0;
        for (var i = 0; i < list.Count; i++)
        {
            var o = list[i];
            if (o == null)
                continue;
            set.Add(o.GetInstanceID());
            n++;
        }
        return n;
    }

    private static void Add(System.Collections.Generic.List<Finding> f, Sev sev, string cat, string subject, string msg, string fix)
    {
        f.Add(new Finding { Severity = sev, Category = cat, Subject = subject, Message = msg, Fix = fix });
    }

    // Identical findings collapse into one with a count.
    private static System.Collections.Generic.List<Finding> Fold(System.Collections.Generic.List<Finding> raw)
    {
        // The key leaves out the fix, so findings that differ only in their fix fold together and
        // the first one's fix is kept.
        var seen = new Dictionary<string, Finding>();
        var order = new System.Collections.Generic.List<Finding>();
        foreach (var x in raw)
        {
            var key = ((int)x.Severity) + "|" + x.Category + "|" + x.Subject + "|" + x.Message;
            if (seen.TryGetValue(key, out var existing))
            {
                existing.Count++;
                continue;
            }
            seen[key] = x;
            order.Add(x);
        }
        // OrderByDescending is stable, so within one severity the first-seen order stays; higher
        // severity values come first.
        return order.OrderByDescending(x => (int)x.Severity).ToList();
    }

    private static void Log()
    {
        Core.Log?.Msg("[Doctor] " + Summary());
        // Shown never exceeds Findings.Count, so the index stays in range.
        for (var i = 0; i < Shown; i++)
        {
            var x = Findings[i];
            var text = "[Doctor] " + Finding.SevText(x.Severity) + " " + x.Category + " (" + x.Subject + "): "
                + (x.Count > 1 ? x.Count + "x " : "") + x.Message
                + (x.Fix.Length > 0 ? " Fix: " + x.Fix : "");
            // Info findings go to the normal log; every other severity is logged as a warning.
            if (x.Severity == Sev.Info)
                Core.Log?.Msg(text);
            else
                Core.Log?.Warning(text);
        }
        if (Total > Shown)
            Core.Log?.Msg("[Doctor] " + (Total - Shown) + " more not shown (limit " + Shown + ").");
    }

    internal static string Summary() =>
        Total + " finding(s), " + Shown + " shown, " + Properties + " propert(ies), " + Employees +
        " employee(s), " + Routes + " route(s), " + ReachTested + " path-tested, " + ElapsedMs + " ms";

    /// <summary>
    /// Gives "?" for a null object or a null name.
    /// </summary>
    private static string PropName(Il2CppScheduleOne.Property.Property p) => p != null ? p.PropertyName ?? "?" : "?";
    private static string EmpName(Employee e) => e != null ? e.FullName ?? "?" : "?";
    private static string EntityName(ITransitEntity t) => t?.Name ?? "?";
}
