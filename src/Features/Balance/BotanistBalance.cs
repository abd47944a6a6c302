/*
 * Applies the botanist options to the game. Sync first sets the botanist prefab's wage and fee,
 * then each hired botanist's walk speed, money and max assigned pots. PerFrame drives the
 * botanists' timed actions through DriveAll at the work speed, using the drying and spawn-station
 * specs. OnInit registers preview lambdas that read the live values back, mostly from the first
 * rostered botanist. A failure on the prefab or on one botanist is reported through Core.Failed
 * and does not stop the rest.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class BotanistBalance : BalanceFeature
{
    public override string Name => "bal-botanist";

    // The timed actions the work speed drives, each with its time option.
    private static readonly Dictionary<Act, ActSpec> Specs = new()
    {
        { Act.DryingStart, new ActSpec(Config.Options.BotanistDryingRackTime, 1f) },
        { Act.SpawnStation, new ActSpec(Config.Options.BotanistSpawnStationTime, 6f) },
    };

    /// <summary>
    /// Lists the walk, money, max pots, work speed, drying and spawn time options, but not the
    /// soil, water, additive, sow, mushroom bed or water level options that OnInit also previews.
    /// </summary>
    protected override IEnumerable<Config.Option> Watched =>
    [
        Config.Options.BotanistWalkSpeed, Config.Options.BotanistDailyWage, Config.Options.BotanistSigningFee,
        Config.Options.BotanistMaxPots, Config.Options.BotanistWorkSpeed,
        Config.Options.BotanistDryingRackTime, Config.Options.BotanistSpawnStationTime
    ];

    // The preview's per-employee numbers.
    protected override void OnInit()
    {
        Eff.Add(Config.Options.BotanistWalkSpeed, () => CommonEmployee.LiveWalk(First()));
        Eff.Add(Config.Options.BotanistDailyWage, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.BotanistPrefab, false));
        Eff.Add(Config.Options.BotanistSigningFee, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.BotanistPrefab, true));
        // Each First() call reads the roster again; a botanist whose configuration or Assigns is
        // null also yields the text "no botanist".
        Eff.Add(Config.Options.BotanistMaxPots, () => First() != null && First().configuration != null && First().configuration.Assigns != null ? First().configuration.Assigns.MaxItems.ToString() : "no botanist");
        Eff.Add(Config.Options.BotanistWorkSpeed, () => First() != null ? Eff.F(WorkSpeed.AppliedFactor(First())) : "no botanist");
        Eff.Add(Config.Options.BotanistDryingRackTime, () => WorkSpeed.LiveSeconds(Config.Options.BotanistDryingRackTime.Key));
        Eff.Add(Config.Options.BotanistSpawnStationTime, () => WorkSpeed.LiveSeconds(Config.Options.BotanistSpawnStationTime.Key));
        Eff.Add(Config.Options.BotanistSoilTime, () => DurationPatches.Seen(Config.Options.BotanistSoilTime));
        Eff.Add(Config.Options.BotanistWaterTime, () => DurationPatches.Seen(Config.Options.BotanistWaterTime));
        Eff.Add(Config.Options.BotanistAdditiveTime, () => DurationPatches.Seen(Config.Options.BotanistAdditiveTime));
        Eff.Add(Config.Options.BotanistSowTime, () => DurationPatches.Seen(Config.Options.BotanistSowTime));
        Eff.Add(Config.Options.BotanistMushroomBedTime, () => DurationPatches.Seen(Config.Options.BotanistMushroomBedTime));
        Eff.Add(Config.Options.BotanistCriticalWaterLevel, () => DurationPatches.SeenThreshold("critical"));
        Eff.Add(Config.Options.BotanistWaterLevel, () => DurationPatches.SeenThreshold("water"));
    }

    /// <summary>
    /// The first rostered botanist stands for all of them in the preview; null when the roster is
    /// empty.
    /// </summary>
    private static Botanist First() => Roster.Botanists.Count > 0 ? Roster.Botanists[0] : null;

    protected override void Sync()
    {
        var em = NetworkSingleton<EmployeeManager>.Instance;
        var prefab = em != null ? em.BotanistPrefab : null;

        // Future hires first: the prefab is what the game spawns new botanists from.
        try
        {
            // prefab is null here when the EmployeeManager singleton is missing;
            // CommonEmployee.Prefab receives it as is.
            CommonEmployee.Prefab(prefab, "botanist", Config.Options.BotanistDailyWage, Config.Options.BotanistSigningFee);
        }
        catch (Exception ex)
        {
            Core.Failed(Name + ": prefab", ex);
        }

        foreach (var e in Roster.Botanists)
        {
            try
            {
                SyncOne(e, prefab);
            }
            catch (Exception ex)
            {
                // Each botanist has its own try, so one failing employee does not stop the rest of
                // the roster.
                Core.Failed($"{Name}: employee {e.name}", ex);
            }
        }
    }

    private static void SyncOne(Botanist e, Employee prefab)
    {
        CommonEmployee.Walk(e, Config.Options.BotanistWalkSpeed);
        CommonEmployee.Money(e, prefab, Config.Options.BotanistDailyWage, Config.Options.BotanistSigningFee);
        // A botanist without configuration or Assigns still gets walk speed and money; only the
        // pot limit is skipped, with a warning throttled under its key and 30.
        if (e.configuration == null || e.configuration.Assigns == null)
        {
            Throttle.Warn("bal-botanist: config", $"Botanist {e.name} has no configuration yet.", 30);
            return;
        }

        CommonEmployee.SetMax(e.configuration.Assigns, e, VSlot.Max, Config.Options.BotanistMaxPots);
    }

    // Drives the botanists' timed actions at the work speed.
    protected override void PerFrame() => DriveAll(Roster.Botanists, Config.Options.BotanistWorkSpeed.Value, Specs);

    /// <summary>
    /// Reports the roster count, for example "botanists=3".
    /// </summary>
    protected override string Details() => $"botanists={Roster.Botanists.Count}";
}
