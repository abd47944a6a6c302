/*
 * Applies the packager settings to the packager prefab and to every packager, and each frame
 * drives both the move-item timer and each packager's packaging speed multiplier. Sync follows the
 * chemist path: wage and fee onto the prefab, then walk speed, money and station limit per
 * packager, each step in its own try. PerFrame reads the work-speed value once and passes it with
 * the Specs table to DriveAll, then rewrites the multiplier per packager. Packing and brick
 * pressing are timed through that multiplier instead of the Specs table, so their readouts come
 * from what DrivePackaging records.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Packager. Reuses the shared walk/wage/slot/work-speed helpers; the packager's bespoke parts
/// are its packaging speed multiplier and "Move Inventory Item" stint.
/// </summary>
internal sealed class PackagerBalance : BalanceFeature
{
    /// <summary>
    /// Vanilla seconds per pack at the packaging station.
    /// </summary>
    private const float PackagingVanillaSeconds = 5f;

    /// <summary>
    /// Vanilla seconds per brick press cycle.
    /// </summary>
    private const float BrickPressVanillaSeconds = 15f;

    public override string Name => "bal-packager";

    protected override IEnumerable<Option> Watched => new Option[]
    {
        Options.PackagerWalkSpeed, Options.PackagerDailyWage, Options.PackagerSigningFee,
        Options.PackagerMaxStations, Options.PackagerWorkSpeed,
        Options.PackagerPackagingSpeed, Options.PackagerPackagingStationTime,
        Options.PackagerBrickPressTime, Options.PackagerMoveItemTime,
    };

    /// <summary>
    /// The station timers this mod drives, with the vanilla figure each one replaces.
    /// Packing and pressing are driven through the packaging speed multiplier in
    /// <see cref="DrivePackaging"/> instead.
    /// </summary>
    private static readonly Dictionary<Act, ActSpec> Specs = new Dictionary<Act, ActSpec>
    {
        { Act.MoveItem, new ActSpec(Options.PackagerMoveItemTime, 0.5f) },
    };

    protected override void OnInit()
    {
        Eff.Add(Options.PackagerWalkSpeed, () => CommonEmployee.LiveWalk(First()));
        Eff.Add(Options.PackagerDailyWage, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.PackagerPrefab, false));
        Eff.Add(Options.PackagerSigningFee, () => CommonEmployee.LiveMoney(First(), NetworkSingleton<EmployeeManager>.Instance?.PackagerPrefab, true));
        Eff.Add(Options.PackagerMaxStations, () =>
            First() == null || First().configuration == null || First().configuration.Stations == null ? "no packager" : First().configuration.Stations.MaxItems.ToString());
        Eff.Add(Options.PackagerWorkSpeed, () => First() != null ? Eff.F(WorkSpeed.AppliedFactor(First())) : "no packager");
        // Shows the multiplier currently on the first packager, which includes any duration
        // scaling applied while it is packing or pressing.
        Eff.Add(Options.PackagerPackagingSpeed, () =>
            First() != null ? "multiplier " + Eff.F(First().PackagingSpeedMultiplier) : "no packager");
        Eff.Add(Options.PackagerPackagingStationTime, () => WorkSpeed.LiveSeconds(Options.PackagerPackagingStationTime.Key));
        Eff.Add(Options.PackagerBrickPressTime, () => WorkSpeed.LiveSeconds(Options.PackagerBrickPressTime.Key));
        foreach (var spec in Specs.Values)
        {
            var option = spec.Option;
            Eff.Add(option, () => WorkSpeed.LiveSeconds(option.Key));
        }
    }

    private static Packager First()
    {
        return Roster.Packagers.Count > 0 ? Roster.Packagers[0] : null;
    }

    protected override void Sync()
    {
        var prefab = NetworkSingleton<EmployeeManager>.Instance != null ? NetworkSingleton<EmployeeManager>.Instance.PackagerPrefab : null;
        // A prefab failure is logged and does not stop the per-packager loop below.
        try { CommonEmployee.Prefab(prefab, "packager", Options.PackagerDailyWage, Options.PackagerSigningFee); }
        catch (Exception ex) { Core.Failed("bal-packager: prefab", ex); }

        var list = Roster.Packagers;
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            try { SyncOne(e, prefab); }
            catch (Exception ex) { Core.Failed("bal-packager: employee " + e.name, ex); }
        }
    }

    private static void SyncOne(Packager e, Employee prefab)
    {
        CommonEmployee.Walk(e, Options.PackagerWalkSpeed);
        CommonEmployee.Money(e, prefab, Options.PackagerDailyWage, Options.PackagerSigningFee);
        // Walk and money are already applied; only the station limit is skipped while the
        // configuration is missing, and the warning is throttled under one key shared by all
        // packagers.
        if (e.configuration == null || e.configuration.Stations == null)
        {
            Throttle.Warn("bal-packager: config", "Packager " + e.name + " has no configuration yet.", 30f);
            return;
        }
        CommonEmployee.SetMax(e.configuration.Stations, e, VSlot.Max, Options.PackagerMaxStations);
    }

    /// <summary>
    /// Drives the station timers, then each packager's packaging speed multiplier.
    /// </summary>
    protected override void PerFrame()
    {
        // Read once so that DriveAll and every DrivePackaging call this frame use the same
        // work-speed value.
        var workSpeed = Options.PackagerWorkSpeed.Value;
        DriveAll(Roster.Packagers, workSpeed, Specs);

        var list = Roster.Packagers;
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            // Each packager's multiplier is set in its own try, so one failure does not stop the
            // others.
            try { DrivePackaging(e, workSpeed); }
            catch (Exception ex) { Core.Failed("bal-packager: packaging speed " + e.name, ex); }
        }
    }

    /// <summary>
    /// Sets this packager's packaging speed multiplier: the vanilla multiplier times
    /// <see cref="Options.PackagerPackagingSpeed"/>, further scaled while packing or pressing
    /// when <see cref="Options.PackagerPackagingStationTime"/> or
    /// <see cref="Options.PackagerBrickPressTime"/> is active, so the action takes that many
    /// seconds instead of the vanilla wait. The multiplier is written only when it changes.
    /// </summary>
    private static void DrivePackaging(Packager e, float workSpeed)
    {
        // The live value goes to Vanilla.Of to obtain the vanilla multiplier, and it is also what
        // the final comparison checks against.
        var live = e.PackagingSpeedMultiplier;
        var desired = Vanilla.Of(e, VSlot.PackagingSpeed, live) * Options.PackagerPackagingSpeed.Value;

        // Behaviour may be null, in which case null is passed as the active behaviour; the
        // duration branches below apply only when the resulting act is Packaging or BrickPress.
        var act = ActionKinds.Of(e.Behaviour != null ? e.Behaviour.activeBehaviour : null);
        var packagingSpeed = Options.PackagerPackagingSpeed.Value;

        /*
         * A duration setting divides out the action's vanilla wait and multiplies in its own.
         */
        if (act == Act.Packaging && Vanilla.Active(Options.PackagerPackagingStationTime))
        {
            // Example: vanilla multiplier 1, packaging speed 2 and station time 2.5 give desired =
            // 1 × 2 × (5 / 2.5) = 4; a setting of 10 gives 1 × 2 × 0.5 = 1.
            desired *= PackagingVanillaSeconds / Options.PackagerPackagingStationTime.Value;
            // Records the configured seconds and the combined factor workSpeed × packaging speed
            // under this option's key, the same key the LiveSeconds readout for this option uses.
            WorkSpeed.Note(Options.PackagerPackagingStationTime.Key,
                Options.PackagerPackagingStationTime.Value, workSpeed * packagingSpeed);
        }
        else if (act == Act.BrickPress && Vanilla.Active(Options.PackagerBrickPressTime))
        {
            desired *= BrickPressVanillaSeconds / Options.PackagerBrickPressTime.Value;
            WorkSpeed.Note(Options.PackagerBrickPressTime.Key,
                Options.PackagerBrickPressTime.Value, workSpeed * packagingSpeed);
        }

        // The tolerance keeps float rounding from causing a write every frame; only a real change
        // is written back.
        if (Math.Abs(live - desired) > 0.0001f)
        {
            e.PackagingSpeedMultiplier = desired;
        }
    }

    protected override string Details()
    {
        return "packagers=" + Roster.Packagers.Count;
    }
}
