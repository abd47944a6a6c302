/*
 * Builds the feature list once by reflection and then passes tick and reset calls to it. Discover
 * finds the concrete types in the assembly that implement IFeature, then creates and initializes
 * them in FullName order, keeping only those that get through both steps. TickAll and ResetAll
 * walk that list in the same order, and an exception from one feature is logged without stopping
 * the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ActuallyWorkingEmployees.Features
{
    /// <summary>
    /// Finds every IFeature type in this assembly, creates it and drives
    /// its ticks and resets.
    /// </summary>
    [WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class FeatureHost
    {
        private static readonly List<IFeature> _all = new List<IFeature>();

        internal static IReadOnlyList<IFeature> All => _all;

        internal static void Discover()
        {
            Type[] types;
            try { types = typeof(FeatureHost).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                Core.Caught("features: GetTypes", ex);
                // If some types fail to load, the ones that did load are still searched; the
                // failed slots come back as null and are dropped.
                types = ex.Types.Where(t => t != null).ToArray()!;
            }
            foreach (Type t in types
                .Where(t => !t.IsAbstract && !t.IsInterface && typeof(IFeature).IsAssignableFrom(t))
                .OrderBy(t => t.FullName))
            {
                IFeature f;
                // The true argument lets a type with a non-public parameterless constructor be
                // created.
                try { f = (IFeature)Activator.CreateInstance(t, true)!; }
                catch (Exception ex) { Core.Failed("features: create " + t.Name, ex); continue; }
                // A feature whose Init throws is never added, so it gets no ticks or resets.
                try { f.Init(); _all.Add(f); if (Core.Verbose) Core.Log?.Msg("[Features] " + f.Name + " ready."); }
                catch (Exception ex) { Core.Failed("features: init " + t.Name, ex); }
            }
            Core.Log?.Msg("[Features] " + _all.Count + " active: "
                + string.Join(", ", _all.Select(f => f.Name)));
        }

        internal static void TickAll(float dt)
        {
            // Ticks are skipped outside a world; ResetAll has no such check.
            if (!Core.InWorld) return;
            for (int i = 0; i < _all.Count; i++)
            {
                IFeature f = _all[i];
                try { f.Tick(dt); }
                catch (Exception ex) { Core.Failed("features: tick " + f.Name, ex); }
            }
        }

        internal static void ResetAll()
        {
            foreach (IFeature f in _all)
            {
                try { f.Reset(); }
                catch (Exception ex) { Core.Failed("features: reset " + f.Name, ex); }
            }
        }
    }
}
