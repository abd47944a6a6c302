/*
 * Wraps a route panel's row container in a masked, vertically scrolling viewport once the panel
 * holds more than five rows, and scrolls to the bottom when the route count grows. Ensure builds
 * the viewport once. It sizes it from the container's layout padding and spacing, the row height
 * and the Add button, then trims it with RoomBelow to the first mask above. Of finds that viewport
 * again by walking up from the first row and checking its name, which is also what makes Ensure
 * return early on a second call. AfterRefresh keeps the last route count per panel in a static
 * table that Reset empties.
 */
using System.Collections.Generic;
using WelteNia;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.UI.Management;

namespace ActuallyWorkingEmployees.Features.Packaging;

/// <summary>
/// Lets the route list grow past the panel's fixed room. The vanilla
/// clipboard holds five rows; extra rows stretch the panel off the card.
/// The row container moves into a masked viewport and scrolls instead.
/// Only a container with more than the vanilla rows counts: vanilla keeps
/// the plain rows.
/// </summary>
[SourceNotice]
internal static class RouteListScroll
{
    /// <summary>
    /// Of recognizes a built viewport only by this exact name on the row container's parent.
    /// </summary>
    internal const string ViewportName = "AWE Route Viewport";

    /// <summary>
    /// Serves both as the threshold for scrolling (more than five rows) and as the number of rows
    /// the computed viewport height is meant to show.
    /// </summary>
    private const int VanillaRows = 5;

    // Instance id to last route count, to tell growth from a mid-list removal.
    private static readonly Dictionary<int, int> _lastCount = new();

    /// <summary>The scroll behind this panel, or null when it has none.</summary>
    internal static ScrollRect Of(RouteListFieldUI ui)
    {
        // Path checked: first row, then its parent (the row container), then that parent's parent.
        // Only a parent named ViewportName counts, so a panel without rows or without a viewport
        // yields null.
        RouteEntryUI first = ui.RouteEntries != null && ui.RouteEntries.Length > 0
            ? ui.RouteEntries[0]
            : null;
        Transform contents = first != null ? first.transform.parent : null;
        Transform viewport = contents != null ? contents.parent : null;
        if (viewport == null || viewport.name != ViewportName)
        {
            return null;
        }

        return viewport.GetComponent<ScrollRect>();
    }

    /// <summary>
    /// Moves the row container into a masked, scrolling viewport once the
    /// panel has more than the vanilla rows. Idempotent: a panel that
    /// already has the viewport is left alone.
    /// </summary>
    internal static void Ensure(RouteListFieldUI ui)
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<RouteEntryUI> entries = ui.RouteEntries;
        // Returns for a null array or at most five rows, so panels with the vanilla count keep
        // their plain layout.
        if (entries == null || entries.Length <= VanillaRows || entries[0] == null)
        {
            return;
        }

        // Both the Start and Refresh postfixes call this, so an already wrapped panel must be left
        // as it is.
        if (Of(ui) != null)
        {
            return;
        }

        RectTransform contents = entries[0].transform.parent != null
            ? entries[0].transform.parent.GetComponent<RectTransform>()
            : null;
        if (contents == null)
        {
            Core.WarnOnce("route-scroll:contents:" + ui.GetInstanceID(),
                "[route-scroll] " + ui.name + ": the route rows have no RectTransform parent.");
            return;
        }

        RectTransform panel = ui.GetComponent<RectTransform>();
        // The viewport takes the container's place at the panel level, so the container must be a
        // direct child of the panel; otherwise nothing is moved.
        if (contents.parent != ui.transform || panel == null)
        {
            Core.WarnOnce("route-scroll:layout:" + ui.GetInstanceID(),
                "[route-scroll] " + ui.name + ": the row container " + contents.name
                + " is not a direct child of the panel; rows stay unscrolled.");
            return;
        }

        // The container's stacking does the real work: rows in a vertical
        // layout group against a content-size fitter, top anchored. Read its
        // padding and spacing, and one row's height (rows are uniform), to
        // decide where the viewport ends.
        VerticalLayoutGroup group = contents.GetComponent<VerticalLayoutGroup>();
        float spacing = group != null ? group.spacing : 0f;
        float padding = group != null ? group.padding.top + group.padding.bottom : 0f;
        float rowHeight = entries[0].GetComponent<RectTransform>().rect.height;

        RectTransform addButton = ui.AddButton != null ? ui.AddButton.GetComponent<RectTransform>() : null;
        // Climbs from the Add button until it reaches the direct child of the row container, so
        // addHeight is that whole child's height. If the button is not under the container, the
        // climb ends at null and a row's height is used instead.
        for (; addButton != null && addButton.parent != contents; addButton = addButton.parent != null
            ? addButton.parent.GetComponent<RectTransform>() : null) { }

        float addHeight = addButton != null ? addButton.rect.height : rowHeight;
        // Room for the five vanilla rows plus Add Route; further rows scroll.
        float viewportHeight = padding + VanillaRows * rowHeight + addHeight + VanillaRows * spacing;

        GameObject viewportObject = new(ViewportName);
        RectTransform viewport = viewportObject.AddComponent<RectTransform>();
        viewport.SetParent(ui.transform, false);
        // Taking the container's sibling index keeps the viewport at the container's place in the
        // panel's drawing and layout order.
        viewport.SetSiblingIndex(contents.GetSiblingIndex());
        viewport.anchorMin = contents.anchorMin;
        viewport.anchorMax = contents.anchorMax;
        // A top pivot makes height changes, including the trim below, extend or shrink the
        // viewport downward from its top edge.
        viewport.pivot = new Vector2(0.5f, 1f);
        viewport.anchoredPosition = contents.anchoredPosition;
        viewport.sizeDelta = new Vector2(contents.sizeDelta.x, viewportHeight);

        // Cut the viewport to the visible room: it can run past what the
        // clipboard mask shows. Stop at the first mask above, a few pixels
        // shy.
        float room = RoomBelow(viewport);
        // The trim applies only when the visible room is more than two rows and less than the
        // computed height. With room 180 against 210 the viewport becomes 180 px; a room of -1 (no
        // mask) or of two rows or less keeps 210.
        if (room > rowHeight * 2f && room < viewportHeight)
        {
            Core.Log?.Msg("[route-scroll] " + ui.name + ": viewport " + viewportHeight.ToString("0")
                + " px ends below the clipboard mask; using the visible " + room.ToString("0") + " px.");
            viewportHeight = room;
            viewport.sizeDelta = new Vector2(viewport.sizeDelta.x, viewportHeight);
        }
        else if (room < 0f)
        {
            Core.Log?.Msg("[route-scroll] " + ui.name + ": no mask above the panel; viewport keeps "
                + viewportHeight.ToString("0") + " px.");
        }

        viewportObject.AddComponent<RectMask2D>();
        // The transparent Image gives the viewport a raycast target, so wheel and drag input over
        // gaps between rows reaches the ScrollRect.
        viewportObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

        // Passing false keeps the container's local values, which are then reset: top-stretched in
        // the viewport, zero width delta so it matches the viewport's width, height left to the
        // fitter.
        contents.SetParent(viewport, false);
        contents.anchorMin = new Vector2(0f, 1f);
        contents.anchorMax = new Vector2(1f, 1f);
        contents.pivot = new Vector2(0.5f, 1f);
        contents.anchoredPosition = Vector2.zero;
        contents.sizeDelta = new Vector2(0f, contents.sizeDelta.y);

        ContentSizeFitter fitter = contents.GetComponent<ContentSizeFitter>();
        if (fitter == null)
        {
            fitter = contents.gameObject.AddComponent<ContentSizeFitter>();
        }

        // Preferred-size fitting makes the container's height follow its rows, which gives the
        // ScrollRect content taller than the viewport to scroll through.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = viewportObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = contents;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        // Each wheel step moves half a row; 20 is used when the row height is zero or negative.
        scroll.scrollSensitivity = rowHeight > 0f ? rowHeight * 0.5f : 20f;

        // The rebuild gives the container its final height before the position is set; a position
        // of 1 is the top of the list.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contents);
        scroll.verticalNormalizedPosition = 1f;

        Core.Log?.Msg("[route-scroll] " + ui.name + ": " + entries.Length + " rows scroll in a "
            + viewportHeight.ToString("0") + " px viewport (row " + rowHeight.ToString("0")
            + " px, add " + addHeight.ToString("0") + " px).");
    }

    /// <summary>
    /// Usable height under the scroll viewport's top before the bottom of
    /// the first mask above it, less four pixels so rows are not cut exactly
    /// on the edge. Negative when no mask is found: the computed height then
    /// stands.
    /// </summary>
    private static float RoomBelow(RectTransform view)
    {
        Transform ancestor = view.parent;
        for (; ancestor != null; ancestor = ancestor.parent)
        {
            if (ancestor.GetComponent<Mask>() != null || ancestor.GetComponent<RectMask2D>() != null)
            {
                break;
            }
        }

        RectTransform mask = ancestor != null ? ancestor.GetComponent<RectTransform>() : null;
        if (mask == null)
        {
            return -1f;
        }

        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> maskCorners = new(4);
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> viewCorners = new(4);
        mask.GetWorldCorners(maskCorners);
        view.GetWorldCorners(viewCorners);
        // Corners: 0 bottom-left, 1 top-left, taken into the viewport's local
        // frame. Distance from the viewport top (corner 1) to the mask bottom.
        float maskBottom = view.InverseTransformPoint(maskCorners[0]).y;
        float viewTop = view.InverseTransformPoint(viewCorners[1]).y;
        // Example: a viewport top at 0 and a mask bottom at -184, both in viewport space, give
        // 180.
        return viewTop - maskBottom - 4f;
    }

    /// <summary>
    /// When the route count grew since the last refresh, scroll to the end
    /// so the new row is on screen; otherwise the position stays.
    /// </summary>
    internal static void AfterRefresh(RouteListFieldUI ui, int count)
    {
        int id = ui.GetInstanceID();
        // The first refresh of a panel only records its count. Example: going from 6 to 7 routes
        // scrolls; going from 7 to 6 keeps the position.
        bool grew = _lastCount.TryGetValue(id, out int before) && count > before;
        _lastCount[id] = count;
        if (!grew)
        {
            return;
        }

        ScrollRect scroll = Of(ui);
        if (scroll == null)
        {
            return;
        }

        // Rebuilding first includes the new row in the content height, so position 0 (the bottom)
        // actually shows it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
        scroll.verticalNormalizedPosition = 0f;
    }

    /// <summary>
    /// Empties the per-panel counts, so the next refresh of each panel is treated as its first.
    /// </summary>
    internal static void Reset()
    {
        _lastCount.Clear();
    }
}
