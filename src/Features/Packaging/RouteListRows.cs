/*
 * Widens a route list field UI's RouteEntries array when a field allows more routes than there are
 * rows. MaxOf finds the largest MaxRoutes among the UI's fields, and Ensure grows the array to
 * that size by cloning the last row. Each clone goes right after the previous row in the
 * hierarchy, starts inactive and gets a fresh delete event. Only UIs registered through
 * MarkStarted get that event wired to EntryDeleteClicked here; for others, the log says Start
 * wires it.
 */
using System.Collections.Generic;
using WelteNia;
using WelteNia.Compat;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Management;
using UnityEngine;
using UnityEngine.Events;
using Action = System.Action;
using Object = UnityEngine.Object;
using Il2CppScheduleOne.UI.Management;

namespace ActuallyWorkingEmployees.Features.Packaging
{
    [SourceNotice]
    internal static class RouteListRows
    {
        /// <summary>
        /// Running total of rows cloned across all UIs; Reset does not clear it.
        /// </summary>
        internal static int Added { get; private set; }
        // UIs marked started; rows added to them get their delete handler wired here.
        private static readonly HashSet<int> _started = new HashSet<int>();

        internal static void MarkStarted(RouteListFieldUI ui)
        {
            // Keyed on the UI's instance ID, which Ensure checks when wiring delete handlers.
            _started.Add(ui.GetInstanceID());
        }

        /// <summary>
        /// Returns 0 when there are no fields, which makes Ensure do nothing.
        /// </summary>
        internal static int MaxOf(RouteListFieldUI ui)
        {
            Il2CppSystem.Collections.Generic.List<RouteListField> fields = ui.Fields;
            if (fields == null)
            {
                return 0;
            }
            int max = 0;
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i] != null && fields[i].MaxRoutes > max)
                {
                    max = fields[i].MaxRoutes;
                }
            }
            return max;
        }

        // True when the array was widened.
        internal static bool Ensure(RouteListFieldUI ui, int maxRoutes)
        {
            Il2CppReferenceArray<RouteEntryUI> rows = ui.RouteEntries;
            if (rows == null || rows.Length == 0)
            {
                Core.WarnOnce("route-rows:none:" + ui.GetInstanceID(), "[route-rows] " + ui.name + " has no route rows to copy.");
                return false;
            }
            int had = rows.Length;
            // Rows are never removed; the array only grows.
            if (maxRoutes <= had)
            {
                return false;
            }

            // The last existing row is the template: with 5 rows and a max of 8, row 5 is cloned
            // three times as rows 6 to 8.
            RouteEntryUI template = rows[had - 1];
            if (template == null)
            {
                Core.WarnOnce("route-rows:gone:" + ui.GetInstanceID(), "[route-rows] the last route row of " + ui.name + " is gone.");
                return false;
            }
            Transform parent = template.transform.parent;
            bool started = _started.Contains(ui.GetInstanceID());

            // A new array of the full size replaces the old one; existing rows keep their slots.
            Il2CppReferenceArray<RouteEntryUI> grown = new Il2CppReferenceArray<RouteEntryUI>(maxRoutes);
            for (int i = 0; i < had; i++)
            {
                grown[i] = rows[i];
            }
            for (int i = had; i < maxRoutes; i++)
            {
                GameObject copy = Object.Instantiate(template.gameObject, parent, false);
                copy.name = template.gameObject.name + " " + (i + 1);
                // Placed right after the row before it, so the rows keep their order in the
                // layout.
                copy.transform.SetSiblingIndex(grown[i - 1].transform.GetSiblingIndex() + 1);
                copy.SetActive(false);
                RouteEntryUI row = copy.GetComponent<RouteEntryUI>();
                // Gives the copy its own delete event so it does not keep the template's handlers.
                ResetDeleteHandler(row, ui, started);
                grown[i] = row;
            }
            ui.RouteEntries = grown;
            Added += maxRoutes - had;
            Core.Log?.Msg("[route-rows] " + ui.name + ": route rows " + had + " -> " + maxRoutes + (started ? " (delete wired here)." : " (delete wired by Start)."));
            return true;
        }

        /// <summary>
        /// If the UnityEvent is replaced but the UI is not started, the copy's delete event is left
        /// with no listener. The C# event path is only taken for started UIs.
        /// </summary>
        private static void ResetDeleteHandler(RouteEntryUI row, RouteListFieldUI ui, bool started)
        {
            // The delete button is wired either through an onDeleteClicked UnityEvent or through a C# event named
            // OnDeleteClicked. Cover both.
            if (GameCompat.TryGet(row, out UnityEvent ev, "onDeleteClicked"))
            {
                var fresh = new UnityEvent();
                if (!GameCompat.Set(row, fresh, "onDeleteClicked"))
                {
                    Core.Log?.Error("[route-rows] " + row.name + ": could not reset the delete event, the copied row keeps the template's handlers.");
                }
                else if (started)
                {
                    fresh.AddListener((UnityAction)(Action)(() => ui.EntryDeleteClicked(row)));
                }
                return;
            }
            if (!started)
            {
                return;
            }
            // Without the C# event a copied row's delete button does nothing.
            if (GameCompat.FindMethod(row.GetType(), new[] { "add_OnDeleteClicked" }) == null)
            {
                Core.Log?.Error("[route-rows] " + row.name + ": no delete event on RouteEntryUI (neither onDeleteClicked nor OnDeleteClicked), the copied row's delete button does nothing.");
                return;
            }
            // The lambda captures one specific row, so each copy's delete button names its own
            // row.
            GameCompat.Call(row, new[] { "add_OnDeleteClicked" }, (Il2CppSystem.Action)(Action)(() => ui.EntryDeleteClicked(row)));
        }

        // Forgets which UIs were marked started.
        internal static void Reset()
        {
            // Does not reset Added or undo rows that were already cloned.
            _started.Clear();
        }
    }
}
