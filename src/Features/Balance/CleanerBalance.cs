/*
 * Applies the cleaner settings to the cleaner prefab and to every cleaner: wage and fee go on the
 * prefab, then walk speed, money and bin limit go on each cleaner. Each step runs in its own try
 * so that failures stay isolated. Unlike the chemist and packager classes, this class has no
 * per-frame work and no timer table. Its work-speed and wait readouts come from CleanerWaits, one
 * kind per option, with Any used for the overall work speed. The walk, money and bin-limit
 * readouts follow the first cleaner on the roster.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Cleaner. Reuses the shared walk/wage/slot helpers; the panel shows the cleaner's trash
/// pickup / bag / dispose / grabber-empty waits as seen.
/// </summary>
internal sealed class CleanerBalance : BalanceFeature
{
    public override string Name => "bal-cleaner";

    protected override IEnumerable<Option> Watched => new Option[]
    {
        Options.CleanerWalkSpeed, Options.CleanerDailyWage, Options.CleanerSigningFee,
        Options.CleanerMaxBins, Options.CleanerWorkSpeed,
        Options.CleanerTrashPickupTime, Options.CleanerBagTime, Options.CleanerDisposeTime,
        Options.CleanerEmptyGrabberTime,
    };

    protected override void OnInit()
    {
        Eff.Add(Options.CleanerWalkSpeed, () => CommonEmployee.LiveWalk(First()));
        Eff.Add(Options.CleanerDailyWage, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.CleanerPrefab, false));
        Eff.Add(Options.CleanerSigningFee, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.CleanerPrefab, true));
        // The limit lives on the Bins list rather than Stations; the readout reports it for the
        // first cleaner or says none exists.
        Eff.Add(Options.CleanerMaxBins, () =>
            First() == null || First().configuration == null || First().configuration.Bins == null ? "no cleaner" : First().configuration.Bins.MaxItems.ToString());
        Eff.Add(Options.CleanerWorkSpeed, () => CleanerWaits.Seen(CleanerWaits.Kind.Any));
        Eff.Add(Options.CleanerTrashPickupTime, () => CleanerWaits.Seen(CleanerWaits.Kind.Pickup));
        Eff.Add(Options.CleanerBagTime, () => CleanerWaits.Seen(CleanerWaits.Kind.Bag));
        Eff.Add(Options.CleanerDisposeTime, () => CleanerWaits.Seen(CleanerWaits.Kind.Dispose));
        Eff.Add(Options.CleanerEmptyGrabberTime, () => CleanerWaits.Seen(CleanerWaits.Kind.Grabber));
    }

    private static Cleaner First()
    {
        return Roster.Cleaners.Count > 0 ? Roster.Cleaners[0] : null;
    }

    protected override void Sync()
    {
        // Null when EmployeeManager has no instance; the prefab update below is wrapped so that a
        // failure still lets the cleaners be synced.
        var prefab = NetworkSingleton<EmployeeManager>.Instance != null ? NetworkSingleton<EmployeeManager>.Instance.CleanerPrefab : null;
        try { CommonEmployee.Prefab(prefab, "cleaner", Options.CleanerDailyWage, Options.CleanerSigningFee); }
        catch (Exception ex) { Core.Failed("bal-cleaner: prefab", ex); }

        var list = Roster.Cleaners;
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            // A failing cleaner is logged by name and the loop moves on to the next one.
            try { SyncOne(e, prefab); }
            catch (Exception ex) { Core.Failed("bal-cleaner: employee " + e.name, ex); }
        }
    }

    private static void SyncOne(Cleaner e, Employee prefab)
    {
        CommonEmployee.Walk(e, Options.CleanerWalkSpeed);
        CommonEmployee.Money(e, prefab, Options.CleanerDailyWage, Options.CleanerSigningFee);
        // Missing Bins skips only the bin limit; walk speed and money were already applied above.
        if (e.configuration == null || e.configuration.Bins == null)
        {
            Throttle.Warn("bal-cleaner: config", "Cleaner " + e.name + " has no configuration yet.", 30f);
            return;
        }
        CommonEmployee.SetMax(e.configuration.Bins, e, VSlot.Max, Options.CleanerMaxBins);
    }

    protected override string Details()
    {
        return "cleaners=" + Roster.Cleaners.Count;
    }
}
