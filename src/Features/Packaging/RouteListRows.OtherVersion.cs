using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.UI.Management;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;

namespace ActuallyWorkingEmployees.Features.Packaging;

/// <summary>
/// Gives a route panel enough rows for the largest route count among its fields.
///
/// Missing rows are copies of the last existing row: hidden, placed right after the row before them, and
/// given a fresh delete event. On a panel that has already started, the delete listener is wired here.
/// </summary>
internal static class RouteListRows
{
    internal static int Added { get; private set; }

    // Panels that have already started; rows added to them get their delete listener here.
    private static readonly HashSet<int> _started = new();

    /// <summary>
    /// Instance IDs stay in the set until Reset.
    /// </summary>
    internal static void MarkStarted(RouteListFieldUI ui) => _started.Add(ui.GetInstanceID());

    /// <summary>The largest MaxRoutes of the panel's fields, zero when there are none.</summary>
    internal static int MaxOf(RouteListFieldUI ui)
    {
        var fields = ui.Fields;
        if (fields is null) return 0;
        int max = 0;
        for (int i = 0; i < fields.Count; i++) if (fields[i] is not null && fields[i].MaxRoutes > max) max = fields[i].MaxRoutes;
        return max;
    }

    /// <summary>
    /// Makes sure there are at least <paramref name="maxRoutes"/> rows. Returns true only when rows were added;
    /// false when there are enough already or there is no row to copy.
    /// </summary>
    internal static bool Ensure(RouteListFieldUI ui, int maxRoutes)
    {
        var rows = ui.RouteEntries;
        // With no row there is nothing to clone, so the panel stays as it is.
        if (rows is null || rows.Length == 0) { Core.WarnOnce("route-rows:none:" + ui.GetInstanceID(), $"[route-rows] {ui.name} has no route rows to copy."); return false; }
        int had = rows.Length;
        // Never shrinks; extra rows beyond maxRoutes are kept.
        if (maxRoutes <= had) return false;

        var last = rows[had - 1];
        if (last == null) { Core.WarnOnce("route-rows:gone:" + ui.GetInstanceID(), $"[route-rows] the last route row of {ui.name} is gone."); return false; }
        var row = last.transform;
        var parent = row.parent;

        bool wireDelete = _started.Contains(ui.GetInstanceID());
        // A new array of exactly maxRoutes is assigned, since the old one cannot grow.
        var grown = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RouteEntryUI>(maxRoutes);
        for (int i = 0; i < had; i++) grown[i] = rows[i];
        for (int i = had; i < maxRoutes; i++)
        {
            // worldPositionStays false keeps the row's layout values relative to the parent
            // instead of its world placement.
            var copy = UnityEngine.Object.Instantiate(last.gameObject, parent, worldPositionStays: false);
            copy.name = last.gameObject.name + " " + (i + 1).ToString();
            // Placed after the previous row, which is a copy from the loop's last step after the
            // first one, so rows stay in order.
            copy.transform.SetSiblingIndex(grown[i - 1].transform.GetSiblingIndex() + 1);
            copy.SetActive(false);

            var ui2 = copy.GetComponent<RouteEntryUI>();
            // A fresh event so the copy does not share listeners with the row it was cloned from.
            ui2.onDeleteClicked = new UnityEvent();
            if (wireDelete)
            {
                // Local copy so each listener deletes its own row.
                var captured = ui2;
                ui2.onDeleteClicked.AddListener((UnityAction)new Action(() => ui.EntryDeleteClicked(captured)));
            }
            grown[i] = ui2;
        }

        ui.RouteEntries = grown;
        Added += maxRoutes - had;
        // Panels not yet started get their delete listeners from their own Start over the new
        // array.
        Core.Log?.Msg($"[route-rows] {ui.name}: route rows {had} -> {maxRoutes}" + (wireDelete ? " (delete wired here)." : " (delete wired by Start)."));
        return true;
    }

    internal static void Reset() => _started.Clear();
}
