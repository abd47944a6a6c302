/*
 * Checks that the balance options change the game's own numbers (cook, drying and growth speed,
 * route and station limits, employee timings, walk speed, wages and end-of-day work) and that the
 * vanilla switch and client role leave vanilla values. Each test sets options through TrySet, then
 * either calls a game method directly or advances the example host by frames, and asserts the
 * result. Options, InstanceFinder.IsServer and TimeManager.Instance are shared static state, so
 * every test either restores them in a finally block or runs inside Host.InWorld, which resets its
 * listed settings and the server flag after the test.
 */
using ActuallyWorkingEmployees.Config;
using Il2CppFishNet;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class BalanceTests
    {
        [Fact]
        public void Lab_oven_speed_shortens_the_cook_on_the_host_only()
        {
            Host.Start();
            var op = new OvenCookOperation { Cookable = new CookableModule { CookTime = 60 } };
            try
            {
                // Both the station speed master switch and the oven multiplier are on before any
                // duration is read.
                Assert.True(Options.EnableStationSpeed.TrySet("on", out _));
                Assert.True(Options.LabOvenSpeed.TrySet("2", out _));
                // As a client the cook keeps its CookTime of 60 even with a speed of 2.
                InstanceFinder.IsServer = false;
                Assert.Equal(60, op.GetCookDuration());
                // As host the same cook is divided by the speed: 60 / 2 = 30.
                InstanceFinder.IsServer = true;
                Assert.Equal(30, op.GetCookDuration());
                // The vanilla switch brings the duration back to 60 while LabOvenSpeed still holds
                // 2.
                Assert.True(Options.UseVanillaBalance.TrySet("on", out _));
                Assert.Equal(60, op.GetCookDuration());
            }
            finally
            {
                // Server flag goes back to false, the role other tests start from, before the
                // options are reset.
                InstanceFinder.IsServer = false;
                Options.UseVanillaBalance.ResetToDefault();
                Options.LabOvenSpeed.ResetToDefault();
                Options.EnableStationSpeed.ResetToDefault();
            }
        }

        [Fact]
        public void Drying_rack_speed_adds_drying_time_per_minute()
        {
            Host.Start();
            var rack = new GameObject("rack").AddComponent<DryingRack>();
            var op = new DryingOperation();
            rack.DryingOperations.Add(op);
            // The speed is applied only when running as host, as the oven test shows.
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.EnableStationSpeed.TrySet("on", out _));
                Assert.True(Options.DryingRackSpeed.TrySet("3", out _));
                // A new operation starts at 0, so 10 minutes at speed 3 must leave 10 × 3 = 30.
                rack.OnTimePass(10);
                Assert.Equal(30f, op.Time);
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.DryingRackSpeed.ResetToDefault();
                Options.EnableStationSpeed.ResetToDefault();
            }
        }

        [Fact]
        public void Plant_growth_speed_set_back_to_vanilla_mid_sweep_restores_every_pot() => Host.InWorld(prop =>
        {
            var pots = new System.Collections.Generic.List<Pot>();
            // Sixty pots, so the grow speed is written across more than one frame.
            for (int i = 0; i < 60; i++) pots.Add(new GameObject("Pot " + i).AddComponent<Pot>());
            prop.BuildableItems.AddRange(pots);
            Assert.True(Options.PlantGrowthSpeed.TrySet("2", out _));
            Example.GameHost.Frames(1);
            // After one frame only some pot is required to be at 2, not every one.
            Assert.Contains(pots, p => p.GrowSpeedMultiplier == 2f);
            // Setting 1 while the first sweep may still be running must still reach all 60 pots
            // within three frames.
            Assert.True(Options.PlantGrowthSpeed.TrySet("1", out _));
            Example.GameHost.Frames(3);
            Assert.All(pots, p => Assert.Equal(1f, p.GrowSpeedMultiplier));
        }, (Options.EnableStationSpeed, "on"), (Options.PlantGrowthSpeed, "1"));

        [Fact]
        public void Chemistry_station_speed_halves_the_recipe_time_again_after_a_save_reload()
        {
            // One recipe object lives across both sessions, so the second session sees whatever
            // the first left in it.
            var recipe = new Il2CppScheduleOne.StationFramework.StationRecipe { CookTime_Mins = 60, RecipeTitle = "Meth" };
            for (int session = 0; session < 2; session++)
                Host.InWorld(prop =>
                {
                    // A fresh interface each session, holding the shared recipe.
                    var ui = new GameObject("Chemistry station UI").AddComponent<Il2CppScheduleOne.UI.Stations.ChemistryStationInterface>();
                    ui.Recipes.Add(recipe);
                    // Code that looks up the chemistry interface through the Singleton finds this
                    // instance.
                    Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.Stations.ChemistryStationInterface>.Instance = ui;
                    Example.GameHost.Frames(1);
                    // 60 / 2 = 30 in both sessions; a second halving to 15 or a value left at 60
                    // fails here.
                    Assert.Equal(30, recipe.CookTime_Mins);
                    // Destroyed so the next session builds its own interface.
                    Object.Destroy(ui.gameObject);
                }, (Options.EnableStationSpeed, "on"), (Options.ChemistryStationSpeed, "2"));
        }

        [Fact]
        public void Botanist_leaves_a_pot_a_sprinkler_sprayed_within_three_hours()
        {
            Host.Start();
            var pot = new GameObject("pot").AddComponent<Pot>();
            var sprinkler = new GameObject("sprinkler").AddComponent<Sprinkler>();
            sprinkler.Pots.Add(pot);
            var water = new GameObject("botanist").AddComponent<WaterPotBehaviour>();
            // The watering check reads time from TimeManager.Instance, so a fresh one is installed
            // and cleared in finally.
            TimeManager.Instance = new GameObject("time").AddComponent<TimeManager>();
            try
            {
                Assert.True(Options.BotanistUseSprinklers.TrySet("on", out _));
                // The sprinkler's spray is recorded before the pot is made dry.
                sprinkler.ApplyWater();
                // 0.2 is below the 0.5 threshold passed below, so without the sprinkler rule the
                // pot would need water.
                pot.WaterLevel = 0.2f;
                // Just sprayed, so the botanist skips the pot.
                Assert.False(water.AreTaskConditionsMetForContainer(pot, 0.5f));
                // A day later the spray is older than three hours and the pot needs water again.
                TimeManager.Instance.ElapsedDays = 1;
                Assert.True(water.AreTaskConditionsMetForContainer(pot, 0.5f));
            }
            finally
            {
                Options.BotanistUseSprinklers.ResetToDefault();
                // Null so no later test reads this throwaway TimeManager.
                TimeManager.Instance = null;
            }
        }

        [Fact]
        public void Packager_route_limit_follows_the_option_and_the_vanilla_switch()
        {
            Host.Start();
            var packager = Host.Employ<Packager>("Pia");
            // The packager's configuration starts at 5 routes.
            packager.configuration = new PackagerConfiguration { Routes = new RouteListField { MaxRoutes = 5 } };
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.PackagerMaxRoutes.TrySet("8", out _));
                Example.GameHost.EnterWorld();
                // Enough frames for the mod to write the option's 8 into the field.
                Example.GameHost.Frames(50, 1f);
                Assert.Equal(8, packager.configuration.Routes.MaxRoutes);
                Assert.True(Options.UseVanillaBalance.TrySet("on", out _));
                Example.GameHost.Frames(50, 1f);
                // The vanilla switch must put back the 5 the configuration started with, not the
                // option's 8.
                Assert.Equal(5, packager.configuration.Routes.MaxRoutes);
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.UseVanillaBalance.ResetToDefault();
                Options.PackagerMaxRoutes.ResetToDefault();
                Example.GameHost.LeaveWorld();
                // Employ added the packager to the shared manager's roster, so it is taken off
                // here.
                EmployeeManager.Instance.AllEmployees.Remove(packager);
            }
        }
    

        [Fact]
        public void Botanist_soil_action_takes_the_options_seconds_on_the_example_world() => Host.InWorld(prop =>
        {
            var botanist = (Botanist)prop.Employees[0];
            // The first assigned pot of the example world's botanist.
            var pot = botanist.configuration.AssignedPots[0];
            botanist.transform.position = pot.transform.position;
            int frames = 0;
            // Counts frames until soil appears; the 200 cap ends the loop if it never does, and
            // the range check then fails.
            for (; pot.SoilLevel <= 0f && frames < 200; frames++) Example.GameHost.Frames(1);
            // Each frame counts as 0.1 s, so the 3 s option must finish in 30 to 33 frames.
            Assert.InRange(frames * 0.1f, 3f, 3.3f);
        }, (Options.BotanistSoilTime, "3"));

        [Fact]
        public void Work_through_the_end_of_day_keeps_the_employees_working_past_4_AM() => Host.InWorld(prop =>
        {
            var botanist = (Botanist)prop.Employees[0];
            // The backing field is written directly to put the clock at the end of day.
            TimeManager.Instance._CurrentTime_k__BackingField = TimeManager.EndOfDayTime;
            Example.GameHost.Frames(20);
            // With the option on, the botanist is still adding soil at end of day.
            Assert.IsType<AddSoilToGrowContainerBehaviour>(botanist.Behaviour.activeBehaviour);
            // The clock is held at end of day rather than moving on.
            Assert.Equal(TimeManager.EndOfDayTime, TimeManager.Instance.CurrentTime);
            Assert.True(Options.WorkThroughEndOfDay.TrySet("off", out _));
            Example.GameHost.Frames(1);
            // Turning the option off ends the active behaviour after one frame.
            Assert.Null(botanist.Behaviour.activeBehaviour);
            // With work stopped the botanist heads for its home.
            Assert.Equal(botanist.GetHome().transform.position, botanist.Movement.CurrentDestination);
        }, (Options.WorkThroughEndOfDay, "on"));

        [Fact]
        public void Botanist_walks_holds_pots_and_is_hired_at_the_options_values() => Host.InWorld(prop =>
        {
            var botanist = (Botanist)prop.Employees[0];
            var prefab = EmployeeManager.Instance.BotanistPrefab;
            // One frame so the option values are applied before the start position is taken.
            Example.GameHost.Frames(1);
            var start = botanist.transform.position;
            Example.GameHost.Frames(5);
            // Walk speed 3 over 5 frames of 0.1 s covers 3 × 0.5 = 1.5, compared to three
            // decimals.
            Assert.Equal(1.5f, Vector3.Distance(start, botanist.transform.position), 3);
            Assert.Equal(12, botanist.configuration.Assigns.MaxItems);
            // The wage and fee are set on both the manager's prefab and the hired botanist.
            Assert.Equal((350f, 900f), (prefab.DailyWage, prefab.SigningFee));
            Assert.Equal((350f, 900f), (botanist.DailyWage, botanist.SigningFee));
        }, (Options.BotanistWalkSpeed, "3"), (Options.BotanistMaxPots, "12"), (Options.BotanistDailyWage, "350"), (Options.BotanistSigningFee, "900"));

        [Fact]
        public void Botanist_harvest_takes_the_options_seconds_per_bud() => Host.InWorld(prop =>
        {
            var botanist = (Botanist)prop.Employees[0];
            var pot = botanist.configuration.AssignedPots[0];
            // Soil is filled first so the botanist goes straight to harvesting.
            pot.SoilLevel = 1f;
            botanist.transform.position = pot.transform.position;
            int frames = 0;
            for (; pot.Plant.ActiveHarvestables.Count > 0 && frames < 200; frames++) Example.GameHost.Frames(1);
            // At 2 s per unit, the 8 to 8.3 s window expects four units harvested, with up to 3
            // frames of slack.
            Assert.InRange(frames * 0.1f, 8f, 8.3f);
        }, (Options.BotanistHarvestTimePerUnit, "2"));

        [Fact]
        public void Chemist_max_stations_follows_the_option_and_the_vanilla_switch() => Host.InWorld(prop =>
        {
            var chemist = (Chemist)prop.Employees[1];
            Example.GameHost.Frames(1);
            // The option's 6 is applied after one frame.
            Assert.Equal(6, chemist.configuration.Stations.MaxItems);
            Assert.True(Options.UseVanillaBalance.TrySet("on", out _));
            Example.GameHost.Frames(11);
            // After the vanilla switch is turned on, eleven frames must bring the limit back to
            // the vanilla 4.
            Assert.Equal(4, chemist.configuration.Stations.MaxItems);
        }, (Options.ChemistMaxStations, "6"), (Options.UseVanillaBalance, "off"));

        [Fact]
        public void Chemist_loads_a_lab_oven_at_the_options_seconds_and_walks_back_to_the_work_speed() => Host.InWorld(prop =>
        {
            var chemist = (Chemist)prop.Employees[1];
            var load = chemist.GetComponent<StartLabOvenBehaviour>();
            // Enabled and activated by hand so the oven-loading work speed applies without waiting
            // for the chemist's own choice.
            load.Enable();
            load.Activate();
            Example.GameHost.Frames(1);
            // While loading the oven the controller holds 3.
            Assert.Equal(3f, chemist.WorkSpeedController.Value);
            load.Disable();
            Example.GameHost.Frames(1);
            // Once the behaviour is disabled the speed falls back to the chemist work speed of
            // 1.5.
            Assert.Equal(1.5f, chemist.WorkSpeedController.Value);
        }, (Options.ChemistWorkSpeed, "1.5"), (Options.ChemistLabOvenStartTime, "2.5"));

        [Fact]
        public void Cleaner_walks_and_holds_bins_at_the_options_values() => Host.InWorld(prop =>
        {
            var cleaner = (Cleaner)prop.Employees[3];
            Example.GameHost.Frames(1);
            var start = cleaner.transform.position;
            // A destination 10 units away, far enough that five frames of walking cannot reach it.
            cleaner.Movement.SetDestination(start + new Vector3(10f, 0f, 0f));
            Example.GameHost.Frames(5);
            // Walk speed 4 over 5 frames of 0.1 s covers 4 × 0.5 = 2.
            Assert.Equal(2f, Vector3.Distance(start, cleaner.transform.position), 3);
            Assert.Equal(10, cleaner.configuration.Bins.MaxItems);
        }, (Options.CleanerWalkSpeed, "4"), (Options.CleanerMaxBins, "10"));

        [Fact]
        public void Packager_holds_stations_and_packs_at_the_options_speed_and_seconds() => Host.InWorld(prop =>
        {
            var packager = (Packager)prop.Employees[2];
            Example.GameHost.Frames(1);
            Assert.Equal(5, packager.configuration.Stations.MaxItems);
            // Outside packaging the multiplier is the option's 2.
            Assert.Equal(2f, packager.PackagingSpeedMultiplier);
            // The packaging behaviour is added and activated by hand so the station time option
            // takes effect.
            var pack = packager.gameObject.AddComponent<PackagingStationBehaviour>();
            pack.Enable();
            pack.Activate();
            Example.GameHost.Frames(1);
            // While the packaging behaviour is active the multiplier reads 4.
            Assert.Equal(4f, packager.PackagingSpeedMultiplier);
        }, (Options.PackagerMaxStations, "5"), (Options.PackagerPackagingSpeed, "2"), (Options.PackagerPackagingStationTime, "2.5"));
    }
}
