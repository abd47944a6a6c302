/*
 * Checks the setup doctor, the problem badges and the idle analytics against small hand-built
 * properties and the example world. OwnedPropertyInWorld enters the world and adds a property to
 * the owned list; WithDoctor runs a test as host with the doctor on and then removes the property
 * and leaves the world. Each test runs the doctor or advances frames, then looks for a finding,
 * badge or statistic by its message text.
 */
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Diagnostics;
using Il2CppFishNet;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;
using Xunit;
using Property = Il2CppScheduleOne.Property.Property;

namespace ActuallyWorkingEmployees.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>A property the player owns, with one idle point, in a loaded world.</summary>
        static Property OwnedPropertyInWorld(string name)
        {
            // Entered first so the property is created in a loaded world.
            Example.GameHost.EnterWorld();
            var prop = new GameObject(name).AddComponent<Property>();
            prop.EmployeeIdlePoints = new[] { new GameObject("idle").transform };
            // Added to the owned list so the doctor's scan sees it; WithDoctor takes it out again.
            Property.OwnedProperties.Add(prop);
            return prop;
        }

        /// <summary>Runs the doctor's test as the host with the doctor on, then takes the property and the world away.</summary>
        static void WithDoctor(Property prop, System.Action test)
        {
            // Server flag, doctor option, owned property and world are all undone in finally, even
            // when an assertion fails.
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.EnableSetupDoctor.TrySet("on", out _));
                test();
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.EnableSetupDoctor.ResetToDefault();
                Property.OwnedProperties.Remove(prop);
                Example.GameHost.LeaveWorld();
            }
        }

        [Fact]
        public void Doctor_finds_a_botanist_without_pots_and_not_once_one_is_assigned()
        {
            Host.Start();
            var prop = OwnedPropertyInWorld("Shed");
            var botanist = new GameObject("Bea").AddComponent<Botanist>();
            botanist.configuration = new BotanistConfiguration();
            botanist.AssignProperty(prop);
            WithDoctor(prop, () =>
            {
                Assert.True(SetupDoctor.Run(out _));
                // A botanist with an empty configuration gets a problem finding.
                Assert.Contains(SetupDoctor.Findings, f => f.Severity == Sev.Problem && f.Message == "No pots, racks or beds assigned.");
                var pot = new GameObject("pot").AddComponent<Pot>();
                // The pot is added to the property's buildables as well as to the botanist's pots.
                prop.BuildableItems.Add(pot);
                botanist.configuration.AssignedPots.Add(pot);
                Assert.True(SetupDoctor.Run(out _));
                // With a pot assigned the problem finding is gone.
                Assert.DoesNotContain(SetupDoctor.Findings, f => f.Severity == Sev.Problem && f.Message == "No pots, racks or beds assigned.");
            });
        }

        [Fact]
        public void Doctor_names_a_station_no_employee_uses_and_not_one_a_chemist_uses()
        {
            Host.InWorld(prop =>
            {
                Assert.True(SetupDoctor.Run(out _));
                // The example world's drying rack is unassigned and is reported.
                Assert.Contains(SetupDoctor.Findings, f => f.Message == "A drying rack is not assigned to any employee.");
                // Its lab oven is used by the chemist and is not reported.
                Assert.DoesNotContain(SetupDoctor.Findings, f => f.Message == "A lab oven is not assigned to any employee.");
            }, (Options.EnableSetupDoctor, "on"));
        }

        [Fact]
        public void Doctor_reports_the_work_issue_of_an_idle_employee_only()
        {
            Host.Start();
            var prop = OwnedPropertyInWorld("Loft");
            var chemist = new GameObject("Cal").AddComponent<Chemist>();
            chemist.configuration = new ChemistConfiguration();
            chemist.AssignProperty(prop);
            // A no-work reason with its fix text is submitted up front.
            chemist.SubmitNoWorkReason("No lab ovens need attention", "Assign a lab oven");
            WithDoctor(prop, () =>
            {
                Assert.True(SetupDoctor.Run(out _));
                // Before any idle ticks the reason is not reported.
                Assert.DoesNotContain(SetupDoctor.Findings, f => f.Message == "No lab ovens need attention");
                // Five ticks without work mark the chemist idle.
                chemist.TicksSinceLastWork = 5;
                Assert.True(SetupDoctor.Run(out _));
                // Now the reason is reported with its fix text.
                Assert.Contains(SetupDoctor.Findings, f => f.Message == "No lab ovens need attention" && f.Fix == "Assign a lab oven");
            });
        }

        [Fact]
        public void Badges_put_an_employee_without_a_bed_first_and_show_why_an_idle_one_waits()
        {
            Host.InWorld(prop =>
            {
                var cleaner = prop.Employees.Find(e => e is Cleaner);
                // Removing the home gives the cleaner its bed problem.
                cleaner.home = null;
                Example.GameHost.Frames(10);
                // Only badges whose name matches an employee of this property are kept.
                var badges = ProblemBadges.Build().FindAll(b => prop.Employees.Find(e => e.FullName == b.Name) != null);
                // The employee with a problem comes first, with HasProblem true.
                Assert.Equal((cleaner.FullName, "No bed or locker assigned.", true), (badges[0].Name, badges[0].Text, badges[0].HasProblem));
                // An idle employee's reason shows as a badge without a problem.
                Assert.Contains(badges, b => b.Text == "There's nothing for me to do right now." && !b.HasProblem);
            });
        }

        [Fact]
        public void Analytics_count_the_idle_chemist_and_its_reason_and_clear_when_the_world_is_left()
        {
            Host.InWorld(prop =>
            {
                var chemist = prop.Employees.Find(e => e is Chemist);
                // Set inside the test; InWorld puts it back to false.
                InstanceFinder.IsServer = true;
                Example.GameHost.Frames(100);
                // Stats are keyed by the chemist's instance ID.
                var stat = IdleAnalytics.Stats[chemist.GetInstanceID()];
                Assert.True(stat.IdleSamples > 0);
                // Every idle sample of the chemist was recorded with the same reason.
                Assert.Equal(stat.IdleSamples, stat.Reasons["A lab oven is missing ingredients."]);
            }, (Options.EnableAnalytics, "on"));
            // Leaving the world through InWorld's cleanup must empty the stats.
            Assert.Empty(IdleAnalytics.Stats);
        }
    }
}
