/*
 * Applies the chemist settings to the chemist prefab and to every chemist on the roster, drives
 * the chemists' station timers each frame, and registers a panel readout for each setting. Sync
 * first writes wage and fee to the prefab, then walk speed, money and station limit to each
 * chemist. Each step runs in its own try, so one bad employee or prefab leaves the rest applied.
 * PerFrame hands the Specs table and the current work-speed value to the shared DriveAll helper.
 * Panel readouts always follow the first chemist on the roster, or report that none is present.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Chemist. Reuses the shared walk/wage/slot/work-speed helpers; the chemist's bespoke part
/// is its station timers.
/// </summary>
[global::WelteNia.SourceNoticeAttribute("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ScheduleOne-ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class ChemistBalance : BalanceFeature
{
    public override string Name => "bal-chemist";

    protected override IEnumerable<Option> Watched => new Option[]
    {
        Options.ChemistWalkSpeed, Options.ChemistDailyWage, Options.ChemistSigningFee,
        Options.ChemistMaxStations, Options.ChemistWorkSpeed,
        Options.ChemistLabOvenStartTime, Options.ChemistLabOvenFinishTime,
        Options.ChemistChemistryStationTime, Options.ChemistMixingStationTime,
        Options.ChemistCauldronTime,
    };

    /// <summary>
    /// The station timers this mod drives, with the vanilla figure each one replaces.
    /// </summary>
    private static readonly Dictionary<Act, ActSpec> Specs = new Dictionary<Act, ActSpec>
    {
        { Act.LabOvenStart,      new ActSpec(Options.ChemistLabOvenStartTime, 5f) },
        { Act.LabOvenFinish,     new ActSpec(Options.ChemistLabOvenFinishTime, 10f) },
        { Act.Chemistry,         new ActSpec(Options.ChemistChemistryStationTime, 20f) },
        { Act.Mixing,            new ActSpec(Options.ChemistMixingStationTime, 1f) },
        { Act.Cauldron,          new ActSpec(Options.ChemistCauldronTime, 15f) },
    };

    protected override void OnInit()
    {
        // Readout lambdas run when the panel asks for them, so each one looks up the first chemist
        // again rather than keeping a reference taken at init.
        Eff.Add(Options.ChemistWalkSpeed, () => CommonEmployee.LiveWalk(First()));
        Eff.Add(Options.ChemistDailyWage, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.ChemistPrefab, false));
        Eff.Add(Options.ChemistSigningFee, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.ChemistPrefab, true));
        Eff.Add(Options.ChemistMaxStations, () =>
            First() == null || First().configuration == null || First().configuration.Stations == null ? "no chemist" : First().configuration.Stations.MaxItems.ToString());
        Eff.Add(Options.ChemistWorkSpeed, () => First() != null ? Eff.F(WorkSpeed.AppliedFactor(First())) : "no chemist");
        foreach (var spec in Specs.Values)
        {
            // Copying the option into a per-iteration local lets each lambda capture only its own
            // option, so each timer readout reports its own key.
            var option = spec.Option;
            Eff.Add(option, () => WorkSpeed.LiveSeconds(option.Key));
        }
    }

    private static Chemist First()
    {
        return Roster.Chemists.Count > 0 ? Roster.Chemists[0] : null;
    }

    protected override void Sync()
    {
        var prefab = NetworkSingleton<EmployeeManager>.Instance != null ? NetworkSingleton<EmployeeManager>.Instance.ChemistPrefab : null;
        // The prefab update has its own try so that a failure there still lets the per-employee
        // loop run; prefab is null when there is no EmployeeManager instance.
        try { CommonEmployee.Prefab(prefab, "chemist", Options.ChemistDailyWage, Options.ChemistSigningFee); }
        catch (Exception ex) { Core.Failed("bal-chemist: prefab", ex); }

        var list = Roster.Chemists;
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            try { SyncOne(e, prefab); }
            catch (Exception ex) { Core.Failed("bal-chemist: employee " + e.name, ex); }
        }
    }

    private static void SyncOne(Chemist e, Employee prefab)
    {
        CommonEmployee.Walk(e, Options.ChemistWalkSpeed);
        CommonEmployee.Money(e, prefab, Options.ChemistDailyWage, Options.ChemistSigningFee);
        // Walk and money are applied before this check, so a chemist without a configuration still
        // gets them; only the station limit is skipped while the configuration is missing.
        if (e.configuration == null || e.configuration.Stations == null)
        {
            Throttle.Warn("bal-chemist: config", "Chemist " + e.name + " has no configuration yet.", 30f);
            return;
        }
        CommonEmployee.SetMax(e.configuration.Stations, e, VSlot.Max, Options.ChemistMaxStations);
    }

    /// <summary>
    /// Drives each chemist's station timers, scaled by the chemist work-speed setting.
    /// </summary>
    protected override void PerFrame()
    {
        DriveAll(Roster.Chemists, Options.ChemistWorkSpeed.Value, Specs);
    }

    protected override string Details()
    {
        return "chemists=" + Roster.Chemists.Count;
    }
}
