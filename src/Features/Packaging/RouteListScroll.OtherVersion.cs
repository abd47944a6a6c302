/*
 * Wraps a route list panel's row container in a clipped, scrollable viewport when the panel has
 * more than VanillaRows entries, and patches the panel's Start and Refresh to keep it that way.
 * Ensure reparents the container under a new GameObject named ViewportName, which Of later
 * recognises by walking up from the first row. The prefixes call RouteListRows.Ensure with
 * RouteListRows.MaxOf's count before the game's method runs. The postfixes build the viewport and,
 * through AfterRefresh, scroll to the bottom when the route count grows. _lastCount holds
 * per-panel counts until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using WelteNia;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.UI.Management;
using UnityEngine;
using UnityEngine.UI;

namespace ActuallyWorkingEmployees.Features.Packaging;

[SourceNotice]
internal static class RouteListScroll
{
    internal const string ViewportName = "AWE Route Viewport";
    private const int VanillaRows = 5;
    /// <summary>
    /// Route count seen at each panel's last refresh, keyed by instance id.
    /// </summary>
    private static readonly Dictionary<int, int> _lastCount = new();

    internal static ScrollRect Of(RouteListFieldUI ui)
    {
        // A ScrollRect is returned only when the first row's grandparent carries the ViewportName
        // name; the check is by name alone.
        var entry = ui.RouteEntries != null && ui.RouteEntries.Length > 0 ? ui.RouteEntries[0] : null;
        var container = entry != null ? entry.transform.parent : null;
        var viewport = container != null ? container.parent : null;
        if (viewport == null || viewport.name != ViewportName)
        {
            return null;
        }

        return viewport.GetComponent<ScrollRect>();
    }

    internal static void Ensure(RouteListFieldUI ui)
    {
        var entries = ui.RouteEntries;
        // Panels with VanillaRows or fewer rows are left alone, and the Of check below makes
        // repeated calls from Start and every Refresh do nothing once the viewport exists.
        if (entries == null || entries.Length <= VanillaRows || entries[0] == null)
        {
            return;
        }

        if (Of(ui) != null)
        {
            return;
        }

        var container = entries[0].transform.parent != null
            ? entries[0].transform.parent.GetComponent<RectTransform>()
            : null;
        if (container == null)
        {
            Core.WarnOnce(
                "route-scroll:contents:" + ui.GetInstanceID(),
                "[route-scroll] " + ui.name + ": the route rows have no RectTransform parent.");
            return;
        }

        var panel = ui.GetComponent<RectTransform>();
        // The viewport is inserted under the panel at the container's sibling index, which only
        // reproduces the layout when the container sat directly under the panel.
        if (container.parent != ui.transform || panel == null)
        {
            Core.WarnOnce(
                "route-scroll:layout:" + ui.GetInstanceID(),
                "[route-scroll] " + ui.name + ": the row container " + container.name
                + " is not a direct child of the panel; rows stay unscrolled.");
            return;
        }

        var layout = container.GetComponent<VerticalLayoutGroup>();
        var spacing = layout != null ? layout.spacing : 0f;
        var padding = layout != null ? layout.padding.top + layout.padding.bottom : 0f;
        var rowHeight = entries[0].GetComponent<RectTransform>().rect.height;

        var footer = ui.AddButton != null ? ui.AddButton.GetComponent<RectTransform>() : null;
        // Climbs from the add button to its ancestor directly under the row container and treats
        // that as the footer row; with none found, the footer is taken as one row tall.
        while (footer != null && footer.parent != container)
            footer = footer.parent != null ? footer.parent.GetComponent<RectTransform>() : null;
        var footerHeight = footer != null ? footer.rect.height : rowHeight;

        // Room for five rows, the footer and spacing: with row 40, footer 30, spacing 4 and
        // padding 10, this is 10 + 200 + 30 + 20 = 260 px.
        var viewportHeight = padding + VanillaRows * rowHeight + footerHeight + VanillaRows * spacing;

        var viewportGo = new GameObject(ViewportName);
        var view = viewportGo.AddComponent<RectTransform>();
        view.SetParent(ui.transform, false);
        // Sit where the container sat so the panel keeps its "Available Routes" header.
        view.SetSiblingIndex(container.GetSiblingIndex());
        view.anchorMin = container.anchorMin;
        view.anchorMax = container.anchorMax;
        // A top pivot at the container's old position keeps the top edge fixed, so any change of
        // height moves only the bottom edge.
        view.pivot = new Vector2(0.5f, 1f);
        view.anchoredPosition = container.anchoredPosition;
        view.sizeDelta = new Vector2(container.sizeDelta.x, viewportHeight);

        // The clipboard model masks its paper with a Mask above the panel. A window clips at the real panel
        // edge; a viewport must end inside the page or the footer lives in dead space below the paper.
        var roomBelow = RoomBelow(view);
        // The mask-limited height is taken only when it shows more than two rows and is shorter
        // than planned: with 260 planned and row 40, room of 180 shrinks it, while room of 60 or
        // 300 keeps 260.
        if (roomBelow > rowHeight * 2f && roomBelow < viewportHeight)
        {
            Core.Log?.Msg("[route-scroll] " + ui.name + ": viewport " + viewportHeight.ToString("0")
                + " px ends below the clipboard mask; using the visible " + roomBelow.ToString("0") + " px.");
            viewportHeight = roomBelow;
            view.sizeDelta = new Vector2(view.sizeDelta.x, viewportHeight);
        }
        else if (roomBelow < 0f)
        {
            Core.Log?.Msg("[route-scroll] " + ui.name + ": no mask above the panel; viewport keeps "
                + viewportHeight.ToString("0") + " px.");
        }

        // RectMask2D clips the rows scrolled outside the viewport.
        viewportGo.AddComponent<RectMask2D>();

        // A fully transparent Image gives the viewport a raycast target, so wheel and drag input
        // over empty space still reaches the ScrollRect.
        var hit = viewportGo.AddComponent<Image>();
        hit.color = new Color(0f, 0f, 0f, 0f);

        // Reparented without keeping world position, then stretched across the viewport's top edge
        // with its width set by the anchors.
        container.SetParent(view, false);
        container.anchorMin = new Vector2(0f, 1f);
        container.anchorMax = new Vector2(1f, 1f);
        container.pivot = new Vector2(0.5f, 1f);
        container.anchoredPosition = Vector2.zero;
        container.sizeDelta = new Vector2(0f, container.sizeDelta.y);

        // The viewport fixes the visible height, so the content has to be free to grow past it.
        var fitter = container.GetComponent<ContentSizeFitter>();
        if (fitter == null)
        {
            fitter = container.gameObject.AddComponent<ContentSizeFitter>();
        }

        // PreferredSize lets the layout group's preferred height set the content height, which the
        // ScrollRect compares against the viewport height.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var scroll = viewportGo.AddComponent<ScrollRect>();
        scroll.viewport = view;
        scroll.content = container;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        // Each wheel step moves half a row; 20 is used when the row height is not positive.
        scroll.scrollSensitivity = rowHeight > 0f ? rowHeight * 0.5f : 20f;

        // Rebuilding first gives the content its final height, so position 1 lands on the first
        // row.
        LayoutRebuilder.ForceRebuildLayoutImmediate(container);
        scroll.verticalNormalizedPosition = 1f;

        Core.Log?.Msg("[route-scroll] " + ui.name + ": " + entries.Length + " rows scroll in a "
            + viewportHeight.ToString("0") + " px viewport (row " + rowHeight.ToString("0")
            + " px, add " + footerHeight.ToString("0") + " px).");
    }

    /// How far the viewport's top edge sits above the bottom of the nearest clipping mask above the panel,
    /// minus a small bleed. -1 when nothing clips above the panel.
    private static float RoomBelow(RectTransform view)
    {
        // Starts at the panel, which is the viewport's parent, and climbs to the first ancestor
        // with a Mask or RectMask2D.
        var probe = view.parent;
        while (probe != null && probe.GetComponent<Mask>() == null && probe.GetComponent<RectMask2D>() == null)
            probe = probe.parent;
        var mask = probe != null ? probe.GetComponent<RectTransform>() : null;
        if (mask == null)
        {
            return -1f;
        }

        const float bleed = 4f;
        var maskCorners = new Il2CppStructArray<Vector3>(4);
        var viewCorners = new Il2CppStructArray<Vector3>(4);
        mask.GetWorldCorners(maskCorners);
        view.GetWorldCorners(viewCorners);
        // Both points are in the viewport's local space: world corner 1 is the view's top-left and
        // corner 0 the mask's bottom-left, so the difference is the drop from the viewport's top
        // to the mask's bottom, less the 4 px bleed.
        var topY = view.InverseTransformPoint(viewCorners[1]).y;
        var maskY = view.InverseTransformPoint(maskCorners[0]).y;
        return topY - maskY - bleed;
    }

    internal static void AfterRefresh(RouteListFieldUI ui, int count)
    {
        var id = ui.GetInstanceID();
        // The first refresh of a panel only records a baseline, so opening it does not jump; a
        // later refresh going from 6 to 7 routes counts as growth.
        var grew = _lastCount.TryGetValue(id, out var before) && count > before;
        _lastCount[id] = count;
        if (!grew)
        {
            return;
        }

        var scroll = Of(ui);
        if (scroll == null)
        {
            return;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
        // Position 0 shows the bottom of the content, where the newest rows and the footer are.
        scroll.verticalNormalizedPosition = 0f;
    }

    internal static void Reset()
    {
        _lastCount.Clear();
    }
}

[HarmonyPatch(typeof(RouteListFieldUI), nameof(RouteListFieldUI.Start))]
[SourceNotice]
internal static class Awe_RouteListFieldUI_Start_Patch
{
    private static bool Prepare(MethodBase original)
    {
        // Harmony first calls Prepare with a null original for the class as a whole, then once per
        // target method, where AllowPatch decides.
        return original == null || Compat.NativeMethods.AllowPatch(original);
    }

    /// <summary>
    /// __state tells the postfix whether RouteListRows.Ensure asked for a redraw; it stays false
    /// for an unbound start or after an exception.
    /// </summary>
    private static void Prefix(RouteListFieldUI __instance, out bool __state)
    {
        __state = false;
        try
        {
            var needed = RouteListRows.MaxOf(__instance);
            if (needed <= 0)
            {
                // A sign or machine hose is not assigned from this code path; its first Refresh is.
                Core.Log?.Msg("[route-rows] " + __instance.name + " starts unbound; rows are checked on its next refresh.");
                return;
            }

            __state = RouteListRows.Ensure(__instance, needed);
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the game's own Start still runs.
            Core.Failed("route-rows: Start prefix", ex);
        }
    }

    private static void Postfix(RouteListFieldUI __instance, bool __state)
    {
        try
        {
            RouteListRows.MarkStarted(__instance);
            // Redraws with the first field's routes; an error here falls to the handler below.
            if (__state)
            {
                // The pool was empty when Start ran (sign/vehicle/hose assigned later): draw now.
                __instance.Refresh(__instance.Fields[0].Routes);
            }

            // Runs after Start so the rows exist to be counted and measured.
            RouteListScroll.Ensure(__instance);
        }
        catch (Exception ex)
        {
            Core.Failed("route-rows: Start postfix", ex);
        }
    }
}

[HarmonyPatch(typeof(RouteListFieldUI), nameof(RouteListFieldUI.Refresh))]
[SourceNotice]
internal static class Awe_RouteListFieldUI_Refresh_Patch
{
    private static bool Prepare(MethodBase original)
    {
        return original == null || Compat.NativeMethods.AllowPatch(original);
    }

    private static void Prefix(RouteListFieldUI __instance)
    {
        try
        {
            // Uses the same row count as the Start prefix, so a panel bound after Start gets its
            // rows before the game's Refresh draws them.
            var needed = RouteListRows.MaxOf(__instance);
            if (needed > 0)
            {
                RouteListRows.Ensure(__instance, needed);
            }
        }
        catch (Exception ex)
        {
            Core.Failed("route-rows: Refresh prefix", ex);
        }
    }

    private static void Postfix(RouteListFieldUI __instance)
    {
        try
        {
            // Ensure runs on every refresh, since a panel bound after Start may only now have more
            // than VanillaRows rows.
            RouteListScroll.Ensure(__instance);
            var fields = __instance.Fields;
            if (fields != null && fields.Count > 0 && fields[0] != null)
            {
                RouteListScroll.AfterRefresh(__instance, fields[0].Routes.Count);
            }
        }
        catch (Exception ex)
        {
            Core.Failed("route-scroll: Refresh postfix", ex);
        }
    }
}
