/*
 * Checks the packager's routes in the example world: the route list UI and its scrolling, route
 * choice under the priority modes, carrying a load to the lab oven, a missing access point
 * reported as a work issue, and batches held until their timeout. Stock fills a route's source
 * output with a stack of Mix, and WithRouteList fills the packager's route field to a count and
 * opens its list UI with an eight-route maximum.
 */
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class PackagingTests
    {
        /// <summary>
        /// The first Packager among the property's employees.
        /// </summary>
        static Packager PackagerOf(Il2CppScheduleOne.Property.Property prop) => (Packager)prop.Employees.Find(e => e is Packager);

        /// <summary>Puts units of Mix into the route's source output.</summary>
        static void Stock(AdvancedTransitRoute route, int quantity)
            => route.Source.OutputSlots[0].ItemInstance = new ItemInstance { Definition = new ItemDefinition { Name = "Mix" }, Quantity = quantity };

        /// <summary>In the example's world with up to eight routes: the packager's field filled to the count, then its route list opened as the player opens it.</summary>
        static void WithRouteList(int routes, System.Action<RouteListField, Il2CppScheduleOne.UI.Management.RouteListFieldUI> test) => Host.InWorld(prop =>
        {
            var packager = PackagerOf(prop);
            var field = packager.configuration.Routes;
            Example.GameHost.Frames(1); // the mod writes the route max from its setting
            while (field.Routes.Count < routes) field.Routes.Add(new AdvancedTransitRoute(null, null));
            // Opened only after the field is filled, so the UI shows every route.
            test(field, Example.GameHost.OpenRouteList(packager));
        }, (Options.PackagerMaxRoutes, "8"));

        [Fact]
        public void Route_list_grows_to_the_field_max_and_deletes_from_a_new_row() => WithRouteList(7, (field, ui) =>
        {
            // Seven routes still produce 8 rows, one per allowed route.
            Assert.Equal(8, ui.RouteEntries.Length);
            Assert.Same(field.Routes[6], ui.RouteEntries[6].AssignedRoute);
            // Deleting from the row that holds the seventh route leaves 6.
            ui.RouteEntries[6].onDeleteClicked.Invoke();
            Assert.Equal(6, field.Routes.Count);
        });

        [Fact]
        public void Route_list_past_five_rows_scrolls_and_a_new_route_scrolls_to_the_end() => WithRouteList(6, (field, ui) =>
        {
            var scroll = Features.Packaging.RouteListScroll.Of(ui);
            // With six routes the list starts at the top, where 1 is the top of a ScrollRect.
            Assert.Equal(1f, scroll.verticalNormalizedPosition);
            field.Routes.Add(new AdvancedTransitRoute(null, null));
            ui.Refresh(field.Routes);
            // After a seventh route and a refresh it scrolls to the bottom, 0.
            Assert.Equal(0f, scroll.verticalNormalizedPosition);
        });

        [Fact]
        public void Packager_takes_its_route_from_the_mixing_station_to_the_lab_oven()
        {
            Host.InWorld(prop =>
            {
                var packager = PackagerOf(prop);
                // The second route, from the mixing station to the lab oven.
                var route = packager.configuration.Routes.Routes[1];
                Stock(route, 3);
                // With only this route stocked, it is the one chosen, with all 3 units.
                Assert.Same(route, packager.GetTransitRouteReady(out var item));
                Assert.Equal(3, item.Quantity);
            }, (Options.RoutePriorityMode, "Fullest"));
        }

        [Fact]
        public void Packager_carries_the_mix_to_the_lab_oven_by_itself()
        {
            Host.InWorld(prop =>
            {
                var route = PackagerOf(prop).configuration.Routes.Routes[1];
                Stock(route, 3);
                // 300 frames give the packager time to walk and carry the load.
                Example.GameHost.Frames(300);
                Assert.Equal(0, route.Source.OutputSlots[0].Quantity);
                // The 3 units land in some input slot of the lab oven.
                Assert.Equal(3, route.Destination.InputSlots.Find(s => s.Quantity > 0)?.Quantity);
            });
        }

        [Fact]
        public void Packager_takes_the_route_with_the_nearest_source_first()
        {
            Host.InWorld(prop =>
            {
                var packager = PackagerOf(prop);
                var routes = packager.configuration.Routes.Routes;
                // Every route is stocked equally, so only the priority mode decides.
                foreach (var route in routes) Stock(route, 2);
                // Standing at the second route's source makes it the nearest.
                packager.transform.position = routes[1].Source.AccessPoints[0].position;
                Assert.Same(routes[1], packager.GetTransitRouteReady(out _));
                Assert.True(Options.RoutePriorityMode.TrySet("Vanilla", out _));
                // Under Vanilla the first route wins instead.
                Assert.Same(routes[0], packager.GetTransitRouteReady(out _));
            }, (Options.RoutePriorityMode, "NearestFirst"));
        }

        [Fact]
        public void Packager_says_it_cannot_walk_to_a_destination_without_access_point()
        {
            Host.InWorld(prop =>
            {
                var packager = PackagerOf(prop);
                var route = packager.configuration.Routes.Routes[1];
                Stock(route, 3);
                // An empty access point array leaves the destination with no place to walk to.
                route.Destination.AccessPoints = new Transform[0];
                Example.GameHost.Frames(10);
                // With route diagnostics on, the reason names the destination.
                Assert.Contains(packager.WorkIssues, r => r.Reason == "I can't find a way to walk to Lab oven.");
            }, (Options.RouteDiagnostics, "on"));
        }

        [Fact]
        public void Packager_holds_a_small_load_until_the_batch_timeout()
        {
            Host.InWorld(prop =>
            {
                var route = PackagerOf(prop).configuration.Routes.Routes[1];
                Stock(route, 3);
                // 40 frames at 0.1 s stay below the 5 s timeout, so the small load of 3 is held.
                Example.GameHost.Frames(40);
                Assert.Equal(3, route.Source.OutputSlots[0].Quantity);
                Example.GameHost.Frames(300);
                // After the timeout passes the whole load reaches the lab oven.
                Assert.Equal(3, route.Destination.InputSlots.Find(s => s.Quantity > 0)?.Quantity);
            }, (Options.BatchHandling, "on"), (Options.BatchTimeoutSeconds, "5"));
        }
    }
}
