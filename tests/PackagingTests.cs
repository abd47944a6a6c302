using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.UI.Management;
using UnityEngine;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class PackagingTests
    {
        [Fact]
        public void Route_list_grows_to_the_field_max_and_deletes_from_a_new_row()
        {
            Host.Start();
            var ui = new GameObject("routes").AddComponent<RouteListFieldUI>();
            var rows = new RouteEntryUI[5];
            for (int i = 0; i < 5; i++)
            {
                var go = new GameObject("row");
                go.transform.SetParent(ui.transform, false);
                rows[i] = go.AddComponent<RouteEntryUI>();
            }
            ui.RouteEntries = rows;
            var field = new RouteListField { MaxRoutes = 8 };
            for (int i = 0; i < 7; i++) field.Routes.Add(new AdvancedTransitRoute(null, null));
            ui.Fields.Add(field);

            ui.Start();

            Assert.Equal(8, ui.RouteEntries.Length);
            Assert.Same(field.Routes[6], ui.RouteEntries[6].AssignedRoute);
            ui.RouteEntries[6].onDeleteClicked.Invoke();
            Assert.Equal(6, field.Routes.Count);
        }
    }
}
