/*
 * Applies the botanist options to the botanist prefab and to each hired botanist, and speeds up
 * their drying rack and spawn station actions each frame. OnInit pairs options with functions that
 * build their live effect text, and most of these read the first botanist on the roster through
 * First. Sync rewrites the prefab first and then every roster member. Each of those steps runs in
 * its own try, so one failure is logged and the rest still run. PerFrame hands the roster, the
 * current work speed and Specs to DriveAll, so the two timing options in Specs take effect through
 * that per-frame drive.
 */
using System.Collections.Generic;
using System.Linq;
using CfgBot = ActuallyWorkingEmployees.Config.Options;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Botanist balance: walking speed, wage, signing fee, pot count and work speed, plus the drying
/// rack and spawn station times driven each frame.
/// </summary>
[global::WelteNia.SourceNoticeAttribute("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ScheduleOne-ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class BotanistBalance : BalanceFeature
{
    /// <summary>
    /// Name also prefixes every failure that Sync logs, so a log line tells which feature and which
    /// step broke.
    /// </summary>
    public override string Name => "bal-botanist";

    /// <summary>
    /// Maps each timed botanist action to its option and a number handed to ActSpec. DriveAll reads
    /// this table every frame, so adding an entry here makes that action follow the work speed too.
    /// </summary>
    private static readonly Dictionary<Act, ActSpec> Specs = new Dictionary<Act, ActSpec>
    {
        { Act.DryingStart, new ActSpec(CfgBot.BotanistDryingRackTime, 1f) },
        { Act.SpawnStation, new ActSpec(CfgBot.BotanistSpawnStationTime, 6f) },
    };

    /// <summary>
    /// The five options applied in Sync plus the two timing options used in Specs.
    /// </summary>
    protected override IEnumerable<Config.Option> Watched => new Config.Option[]
    {
        CfgBot.BotanistWalkSpeed, CfgBot.BotanistDailyWage, CfgBot.BotanistSigningFee,
        CfgBot.BotanistMaxPots, CfgBot.BotanistWorkSpeed, CfgBot.BotanistDryingRackTime,
        CfgBot.BotanistSpawnStationTime,
    };

    protected override void OnInit()
    {
        Eff.Add(CfgBot.BotanistWalkSpeed, () =>
            CommonEmployee.LiveWalk(First()));
        Eff.Add(CfgBot.BotanistDailyWage, () =>
            CommonEmployee.LiveMoney(First(), Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance?.BotanistPrefab, false));
        Eff.Add(CfgBot.BotanistSigningFee, () =>
            CommonEmployee.LiveMoney(First(), Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance?.BotanistPrefab, true));
        // Reads the live cap back from the first botanist's Assigns. It shows "no botanist" when
        // the roster is empty or the configuration is not built yet, which is the same condition
        // under which SyncOne skips setting it.
        Eff.Add(CfgBot.BotanistMaxPots, () =>
            First() != null && First().configuration != null && First().configuration.Assigns != null
                ? First().configuration.Assigns.MaxItems.ToString()
                : "no botanist");
        Eff.Add(CfgBot.BotanistWorkSpeed, () => First() != null
            ? Eff.F(WorkSpeed.AppliedFactor(First()))
            : "no botanist");
        // Both timing lines read WorkSpeed.LiveSeconds by the option key, for the same two options
        // that Specs gives to DriveAll.
        Eff.Add(CfgBot.BotanistDryingRackTime, () =>
            WorkSpeed.LiveSeconds(CfgBot.BotanistDryingRackTime.Key));
        Eff.Add(CfgBot.BotanistSpawnStationTime, () =>
            WorkSpeed.LiveSeconds(CfgBot.BotanistSpawnStationTime.Key));
        // The remaining lines show what DurationPatches last saw for each pot and bed action. The
        // two water levels are looked up by a text key rather than by an option.
        Eff.Add(CfgBot.BotanistSoilTime, () =>
            DurationPatches.Seen(CfgBot.BotanistSoilTime));
        Eff.Add(CfgBot.BotanistWaterTime, () =>
            DurationPatches.Seen(CfgBot.BotanistWaterTime));
        Eff.Add(CfgBot.BotanistAdditiveTime, () =>
            DurationPatches.Seen(CfgBot.BotanistAdditiveTime));
        Eff.Add(CfgBot.BotanistSowTime, () =>
            DurationPatches.Seen(CfgBot.BotanistSowTime));
        Eff.Add(CfgBot.BotanistMushroomBedTime, () =>
            DurationPatches.Seen(CfgBot.BotanistMushroomBedTime));
        Eff.Add(CfgBot.BotanistCriticalWaterLevel, () =>
            DurationPatches.SeenThreshold("critical"));
        Eff.Add(CfgBot.BotanistWaterLevel, () =>
            DurationPatches.SeenThreshold("water"));
    }

    // The first botanist on the roster stands for all of them in the live view.
    private static Il2CppScheduleOne.Employees.Botanist First()
    {
        // An empty roster gives null. The pot and work speed lines check for that before use.
        return Roster.Botanists.Count > 0 ? Roster.Botanists[0] : null;
    }

    protected override void Sync()
    {
        var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
        // When the manager is not there yet, a null prefab is passed on to CommonEmployee.Prefab.
        Il2CppScheduleOne.Employees.Botanist prefab = mgr != null ? mgr.BotanistPrefab : null;
        try
        {
            // The prefab step has its own try, so a failure there is logged and the per-botanist
            // loop below still runs.
            CommonEmployee.Prefab(prefab, "botanist", CfgBot.BotanistDailyWage, CfgBot.BotanistSigningFee);
        }
        catch (System.Exception e) { Core.Failed(Name + ": prefab", e); }

        List<Il2CppScheduleOne.Employees.Botanist> list = Roster.Botanists;
        for (int i = 0; i < list.Count; i++)
        {
            Il2CppScheduleOne.Employees.Botanist b = list[i];
            // Each botanist is synced in its own try. A botanist that throws is logged by name and
            // the loop moves on to the next one.
            try
            {
                SyncOne(b, prefab);
            }
            catch (System.Exception e)
            {
                Core.Failed(Name + ": employee " + b.name, e);
            }
        }
    }

    private static void SyncOne(Il2CppScheduleOne.Employees.Botanist e, Il2CppScheduleOne.Employees.Employee prefab)
    {
        // Walk speed and pay are set before the configuration check, so a botanist whose
        // configuration is not built yet still gets them.
        CommonEmployee.Walk(e, CfgBot.BotanistWalkSpeed);
        CommonEmployee.Money(e, prefab, CfgBot.BotanistDailyWage, CfgBot.BotanistSigningFee);
        if (e.configuration == null || e.configuration.Assigns == null)
        {
            // The throttle key is the same for every botanist, so a single 30 s throttle covers
            // them all. The pot cap waits for a later Sync.
            Throttle.Warn("bal-botanist: config", "Botanist " + e.name + " has no configuration yet.", 30f);
            return;
        }
        CommonEmployee.SetMax(e.configuration.Assigns, e, VSlot.Max, CfgBot.BotanistMaxPots);
    }

    protected override void PerFrame()
    {
        DriveAll(Roster.Botanists, CfgBot.BotanistWorkSpeed.Value, Specs);
    }

    protected override string Details()
    {
        return "botanists=" + Roster.Botanists.Count;
    }
}
