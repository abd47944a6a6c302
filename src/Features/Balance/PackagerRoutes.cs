/*
 * Sets the route limit on every packager's route list from the max-routes setting and reports the
 * first packager's current limit in the panel. Vanilla.Want decides the target from the current
 * limit and from whether the setting is active, and a write happens only when the target differs.
 * Each write is logged and counted in _written, which OnReset clears and Details reports.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Packager route limit per employee: writes <c>Routes.MaxRoutes</c> from the packager
/// max-routes setting.
/// </summary>
internal sealed class PackagerRoutes : BalanceFeature
{
    private int _written;

    public override string Name => "fix7-packager-routes";

    protected override IEnumerable<Option> Watched => new Option[] { Options.PackagerMaxRoutes };

    protected override void OnInit()
    {
        Eff.Add(Options.PackagerMaxRoutes, () =>
            Roster.Packagers.Count <= 0 || Roster.Packagers[0].configuration == null || Roster.Packagers[0].configuration.Routes == null
                ? "no packager"
                : Roster.Packagers[0].configuration.Routes.MaxRoutes.ToString());
    }

    protected override void Sync()
    {
        var list = Roster.Packagers;
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            // A failure for one packager is logged under the feature name and the loop continues.
            try { SyncOne(e); }
            catch (Exception ex) { Core.Failed(Name + ": routes " + e.name, ex); }
        }
    }

    private void SyncOne(Packager e)
    {
        var configuration = e.configuration;
        // A packager without a configuration or route list is skipped with a throttled warning,
        // and nothing is counted for it.
        if (configuration == null || configuration.Routes == null)
        {
            Throttle.Warn("fix7: config", "Packager " + e.name + " has no route list yet.", 30f);
            return;
        }

        var have = configuration.Routes.MaxRoutes;
        var want = Vanilla.Want(e, VSlot.Routes, have, Vanilla.Active(Options.PackagerMaxRoutes),
            Options.PackagerMaxRoutes.Value);
        if (have != want)
        {
            configuration.Routes.MaxRoutes = want;
            _written++;
            Core.Log?.Msg("[fix7-packager-routes] " + e.name + ": route limit " + have + " -> " + want + ".");
        }

        /*
         * Over the limit the routes stay; only new ones cannot be added.
         */
        var routes = configuration.Routes.Routes;
        // A missing route list counts as zero routes, so it never triggers the over-limit notice.
        var count = routes != null ? routes.Count : 0;
        if (count > want)
        {
            // Throttled per employee name, so each packager over the limit gets its own notice.
            Throttle.Info("fix7: over limit " + e.name,
                e.name + " has " + count + " routes and the limit is " + want +
                ": the routes stay, no new route can be added.", 300f);
        }
    }

    protected override void OnReset()
    {
        _written = 0;
    }

    protected override string Details()
    {
        return "packagers=" + Roster.Packagers.Count + " writes=" + _written;
    }
}
