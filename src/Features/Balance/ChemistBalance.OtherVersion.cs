/*
 * Applies the chemist options to the chemist prefab and to each hired chemist, and drives five
 * timed station actions every frame. It follows the same three-part pattern as the other balance
 * features: live text registered in OnInit, prefab and roster rewritten in Sync, and action times
 * handed to DriveAll in PerFrame. Here the live text for the timing options is generated from
 * Specs itself, so the table is the single list of the chemist's timed actions. Sync keeps each
 * step in its own try, so one broken chemist or a failed prefab step does not stop the others.
 */
using System.Collections.Generic;
using CfgChem = ActuallyWorkingEmployees.Config.Options;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Chemist balance: walking speed, wage, signing fee, station count and work speed, plus the
/// lab oven, chemistry station, mixing station and cauldron times driven each frame.
/// </summary>
[global::WelteNia.SourceNoticeAttribute("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ScheduleOne-ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class ChemistBalance : BalanceFeature
{
    public override string Name => "bal-chemist";

    /// <summary>
    /// Each chemist station action with its option and the number given to ActSpec. Both DriveAll
    /// and the live-text loop in OnInit read this table.
    /// </summary>
    private static readonly Dictionary<Act, ActSpec> Specs = new Dictionary<Act, ActSpec>
    {
        { Act.LabOvenStart, new ActSpec(CfgChem.ChemistLabOvenStartTime, 5f) },
        { Act.LabOvenFinish, new ActSpec(CfgChem.ChemistLabOvenFinishTime, 10f) },
        { Act.Chemistry, new ActSpec(CfgChem.ChemistChemistryStationTime, 20f) },
        { Act.Mixing, new ActSpec(CfgChem.ChemistMixingStationTime, 1f) },
        { Act.Cauldron, new ActSpec(CfgChem.ChemistCauldronTime, 15f) },
    };

    /// <summary>
    /// Covers the five options applied in Sync plus every timing option used in Specs.
    /// </summary>
    protected override IEnumerable<Config.Option> Watched => new Config.Option[]
    {
        CfgChem.ChemistWalkSpeed, CfgChem.ChemistDailyWage, CfgChem.ChemistSigningFee,
        CfgChem.ChemistMaxStations, CfgChem.ChemistWorkSpeed,
        CfgChem.ChemistLabOvenStartTime, CfgChem.ChemistLabOvenFinishTime,
        CfgChem.ChemistChemistryStationTime, CfgChem.ChemistMixingStationTime, CfgChem.ChemistCauldronTime,
    };

    protected override void OnInit()
    {
        Eff.Add(CfgChem.ChemistWalkSpeed, () =>
            CommonEmployee.LiveWalk(First()));
        Eff.Add(CfgChem.ChemistDailyWage, () =>
            CommonEmployee.LiveMoney(First(), Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance?.ChemistPrefab, false));
        Eff.Add(CfgChem.ChemistSigningFee, () =>
            CommonEmployee.LiveMoney(First(), Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance?.ChemistPrefab, true));
        // The cap is read back from the first chemist's Stations list. It shows "no chemist" until
        // a chemist with a built configuration exists.
        Eff.Add(CfgChem.ChemistMaxStations, () =>
            First() != null && First().configuration != null && First().configuration.Stations != null
                ? First().configuration.Stations.MaxItems.ToString()
                : "no chemist");
        Eff.Add(CfgChem.ChemistWorkSpeed, () => First() != null
            ? Eff.F(WorkSpeed.AppliedFactor(First()))
            : "no chemist");
        // Registers one live line per entry in Specs, showing WorkSpeed.LiveSeconds for that
        // option's key.
        foreach (ActSpec s in Specs.Values)
        {
            // Copied into a local of the option type so that each lambda keeps its own option and
            // key.
            Config.FloatOption o = s.Option;
            Eff.Add(o, () => WorkSpeed.LiveSeconds(o.Key));
        }
    }

    // The first chemist on the roster stands for all of them in the live view.
    private static Il2CppScheduleOne.Employees.Chemist First()
    {
        return Roster.Chemists.Count > 0 ? Roster.Chemists[0] : null;
    }

    protected override void Sync()
    {
        var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
        // Null when the manager is missing. CommonEmployee.Prefab receives it as it is.
        Il2CppScheduleOne.Employees.Chemist prefab = mgr != null ? mgr.ChemistPrefab : null;
        try
        {
            // This has a separate try so that a prefab failure still lets the roster loop run.
            CommonEmployee.Prefab(prefab, "chemist", CfgChem.ChemistDailyWage, CfgChem.ChemistSigningFee);
        }
        catch (System.Exception e) { Core.Failed(Name + ": prefab", e); }

        List<Il2CppScheduleOne.Employees.Chemist> list = Roster.Chemists;
        for (int i = 0; i < list.Count; i++)
        {
            Il2CppScheduleOne.Employees.Chemist c = list[i];
            // One chemist that throws is logged by name, and the rest are still synced.
            try
            {
                SyncOne(c, prefab);
            }
            catch (System.Exception e)
            {
                Core.Failed(Name + ": employee " + c.name, e);
            }
        }
    }

    private static void SyncOne(Il2CppScheduleOne.Employees.Chemist e, Il2CppScheduleOne.Employees.Employee prefab)
    {
        CommonEmployee.Walk(e, CfgChem.ChemistWalkSpeed);
        // Walk and pay do not need the configuration, so they are applied even when the check
        // below returns early.
        CommonEmployee.Money(e, prefab, CfgChem.ChemistDailyWage, CfgChem.ChemistSigningFee);
        if (e.configuration == null || e.configuration.Stations == null)
        {
            // Every chemist shares this throttle key. The station cap is set on a later Sync once
            // Stations exists.
            Throttle.Warn("bal-chemist: config", "Chemist " + e.name + " has no configuration yet.", 30f);
            return;
        }
        CommonEmployee.SetMax(e.configuration.Stations, e, VSlot.Max, CfgChem.ChemistMaxStations);
    }

    protected override void PerFrame()
    {
        // The work speed is read fresh each frame, so a changed option is picked up on the next
        // frame.
        DriveAll(Roster.Chemists, CfgChem.ChemistWorkSpeed.Value, Specs);
    }

    protected override string Details()
    {
        return "chemists=" + Roster.Chemists.Count;
    }
}
