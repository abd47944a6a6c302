/*
 * Finds every concrete IFeature type in this assembly by reflection, then creates and initializes
 * each one in full-name order. Features that initialize are kept in one shared list, which TickAll
 * and ResetAll then walk. Each call is wrapped, so one feature's exception is reported and the
 * others still run. Discover must run first, because the other two only see features it added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActuallyWorkingEmployees.Features;

internal static class FeatureHost
{
    private static readonly List<IFeature> _all = new();
    internal static IReadOnlyList<IFeature> All => _all;

    /// Every concrete IFeature is created here, so a new feature is one new class.
    internal static void Discover()
    {
        Type[] types;
        try
        {
            types = typeof(FeatureHost).Assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException e)
        {
            Core.Caught("features: GetTypes", e);
            // When some types fail to load, the exception still carries the ones that loaded, with
            // nulls in place of the rest. The nulls are dropped so discovery goes on with a
            // partial set.
            types = e.Types.Where(t => t != null).ToArray()!;
        }

        foreach (var type in types
                     .Where(t => !t.IsAbstract && !t.IsInterface && typeof(IFeature).IsAssignableFrom(t))
                     .OrderBy(t => t.FullName))
        {
            IFeature f;
            try
            {
                // nonPublic: true lets a feature keep a non-public parameterless constructor.
                f = (IFeature)Activator.CreateInstance(type, nonPublic: true)!;
            }
            catch (Exception e)
            {
                Core.Failed("features: create " + type.Name, e);
                continue;
            }
            try
            {
                f.Init();
                // A feature is added only after Init returns, so one whose Init throws is never
                // ticked or reset.
                _all.Add(f);
                if (Core.Verbose) Core.Log?.Msg("[Features] " + f.Name + " ready.");
            }
            catch (Exception e)
            {
                Core.Failed("features: init " + type.Name, e);
            }
        }
        Core.Log?.Msg("[Features] " + _all.Count + " active: " +
                      string.Join(", ", _all.Select(f => f.Name)));
    }

    internal static void TickAll(float dt)
    {
        if (!Core.InWorld) return; // menu and loading: nothing to do
        for (int i = 0; i < _all.Count; i++)
        {
            var f = _all[i];
            try { f.Tick(dt); }
            catch (Exception e) { Core.Failed("features: tick " + f.Name, e); }
        }
    }

    internal static void ResetAll()
    {
        foreach (var f in _all)
            try { f.Reset(); }
            catch (Exception e) { Core.Failed("features: reset " + f.Name, e); }
    }
}
