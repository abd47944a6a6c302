/*
 * Exercises the reliability fixes: warping employees stuck on partial walks, releasing locks at
 * sleep, reporting an oven in use, returning carried harvest at end of day, counting chemist work,
 * resetting idle or stuck tasks, expiring the reach cache, routing pot output, and warping a
 * botanist that stands still. Most tests run inside Host.InWorld, which hands them the example
 * property with its employees and buildables. A few tests build objects by hand after Host.Start.
 * Time advances through Example.GameHost.Frames, and the tests turn option seconds into frames by
 * multiplying by ten. Changed options and the server flag are restored in finally blocks or passed
 * to InWorld as option–value pairs.
 */
using ActuallyWorkingEmployees.Config;
using Il2CppFishNet;
using ActuallyWorkingEmployees.Features.Reliability;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class ReliabilityTests
    {
        [Fact]
        public void Employee_stuck_on_partial_walks_is_warped_and_a_successful_one_left_alone()
        {
            Host.Start();
            var emp = new GameObject("Ben").AddComponent<Packager>();
            emp.Movement = emp.gameObject.AddComponent<NPCMovement>();
            emp.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
            var walk = emp.gameObject.AddComponent<IdleBehaviour>();
            var dest = new Vector3(20f, 0f, 0f);
            emp.Movement.SetDestination(dest);
            // The fix is exercised as the server, and the flag is put back in finally so later
            // tests do not start as the server.
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.FixPartialWalkLoop.TrySet("on", out _));
                // Ten successful walks must leave the hand-built employee at the origin, so
                // successes do not count toward the warp.
                for (int i = 0; i < 10; i++) walk.WalkCallback(NPCMovement.WalkResult.Success);
                Assert.Equal(Vector3.zero, emp.transform.position);
                // Exactly PathFailuresBeforeWarp partial results, for example 3 if the option is
                // 3, must move the employee onto the destination set earlier.
                for (int i = 0; i < Options.PathFailuresBeforeWarp.Value; i++) walk.WalkCallback(NPCMovement.WalkResult.Partial);
                Assert.Equal(dest, emp.transform.position);
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.FixPartialWalkLoop.ResetToDefault();
            }
        }

        [Fact]
        public void Sleep_releases_the_station_lock_and_slot_lock_a_packager_left_on_an_oven()
        {
            Host.InWorld(prop =>
            {
                var packager = prop.Employees.Find(e => e is Packager);
                var oven = (LabOven)prop.BuildableItems.Find(b => b is LabOven);
                // The packager holds both the oven's user lock and its first slot's lock before
                // sleep starts.
                oven.Cast<IUsable>().SetNPCUser(packager.NetworkObject);
                oven.ItemSlots[0].ActiveLock = new ItemSlotLock { LockOwner = packager.NetworkObject };
                // The start-sleep logic is called directly, and afterwards neither lock may
                // remain.
                SleepController.Instance.RpcLogic___StartSleep_2166136261();
                Assert.False(oven.Cast<IUsable>().IsInUse);
                Assert.Null(oven.ItemSlots[0].ActiveLock);
            });
        }

        [Fact]
        public void Chemist_facing_an_oven_another_employee_uses_is_told_it_is_in_use()
        {
            Host.InWorld(prop =>
            {
                var chemist = (Chemist)prop.Employees.Find(e => e is Chemist);
                var packager = prop.Employees.Find(e => e is Packager);
                var oven = (LabOven)prop.BuildableItems.Find(b => b is LabOven);
                oven.Cast<IUsable>().SetNPCUser(packager.NetworkObject);
                // One frame lets the chemist record its newest work issue, which is read from the
                // end of WorkIssues.
                Example.GameHost.Frames(1);
                Assert.Equal("A lab oven is in use.", chemist.WorkIssues[chemist.WorkIssues.Count - 1].Reason);
            });
        }
            [Fact]
        public void Packager_still_carrying_the_harvest_at_4_AM_puts_it_back_into_the_pot()
        {
            Host.InWorld(prop =>
            {
                var packager = (Packager)prop.Employees.Find(e => e is Packager);
                var pot = packager.configuration.Routes.Routes[0].Source;
                // Waits up to 600 frames for the packager to pick up from its first route's source
                // pot; the assertion expects four units in hand.
                for (int i = 0; i < 600 && packager.MoveItemBehaviour.grabbedAmount == 0; i++) Example.GameHost.Frames(1);
                Assert.Equal(4, packager.Inventory.ItemSlots[0].Quantity);
                // Writing the backing field jumps the clock to end of day without syncing, and one
                // frame later the four units must be back in the pot's output slot.
                TimeManager.Instance._CurrentTime_k__BackingField = TimeManager.EndOfDayTime;
                Example.GameHost.Frames(1);
                Assert.Equal(0, packager.Inventory.ItemSlots[0].Quantity);
                Assert.Equal(4, pot.OutputSlots[0].Quantity);
            });
        }

        [Fact]
        public void Chemist_at_a_cauldron_counts_as_working_only_with_the_fix_on()
        {
            Host.InWorld(prop =>
            {
                var chemist = (Chemist)prop.Employees.Find(e => e is Chemist);
                chemist.StartCauldronBehaviour.Enable();
                chemist.StartCauldronBehaviour.Activate();
                Assert.True(chemist.IsAnyWorkInProgress());
                // Turning the option off mid-run flips the answer for the same active task, so the
                // option is checked on each call.
                Assert.True(Options.FixChemistWorkInProgress.TrySet("off", out _));
                Assert.False(chemist.IsAnyWorkInProgress());
            }, (Options.FixChemistWorkInProgress, "on"));
        }

        [Fact]
        public void Chemist_with_tasks_enabled_and_none_running_has_them_reset_after_the_idle_timeout()
        {
            Host.InWorld(prop =>
            {
                var chemist = (Chemist)prop.Employees.Find(e => e is Chemist);
                chemist.StartCauldronBehaviour.Enable();
                TimeManager.Instance._CurrentTime_k__BackingField = TimeManager.EndOfDayTime;
                Example.GameHost.Frames(20);
                Assert.Single(chemist.Behaviour.enabledBehaviours);
                // After the idle timeout plus a 20-frame margin, for example 120 frames for a
                // 10-second timeout, the enabled task list must be empty.
                Example.GameHost.Frames((int)(Options.ChemistIdleTimeout.Value * 10) + 20);
                Assert.Empty(chemist.Behaviour.enabledBehaviours);
            });
        }
    

        [Fact]
        public void Packager_told_an_oven_is_out_of_reach_sees_it_again_once_the_reach_cache_expires()
        {
            Host.InWorld(prop =>
            {
                var packager = prop.Employees.Find(e => e is Packager);
                var oven = prop.BuildableItems.Find(b => b is LabOven).Cast<ITransitEntity>();
                var accessPoints = oven.AccessPoints;
                // With no access points the oven is unreachable, and that answer is cached:
                // restoring the points still gives false until one frame past the cache lifetime.
                oven.AccessPoints = new Transform[0];
                Assert.False(packager.Movement.CanGetTo(oven, 1f));
                oven.AccessPoints = accessPoints;
                Assert.False(packager.Movement.CanGetTo(oven, 1f));
                Example.GameHost.Frames((int)(Options.ReachabilityCacheSeconds.Value * 10) + 1);
                Assert.True(packager.Movement.CanGetTo(oven, 1f));
            });
        }
    

        [Fact]
        public void Chemist_on_a_cauldron_task_without_progress_is_restarted_after_the_stuck_time()
        {
            Host.InWorld(prop =>
            {
                var chemist = (Chemist)prop.Employees.Find(e => e is Chemist);
                var cauldron = chemist.StartCauldronBehaviour;
                cauldron.Enable();
                cauldron.Activate();
                // The test stops 20 frames short of the stuck time and then runs 40 more, so the
                // restart must land in that window; a 30-second setting gives frames 280 to 320.
                Example.GameHost.Frames((int)(Options.StuckWorkSeconds.Value * 10) - 20);
                Assert.True(cauldron.Active);
                Example.GameHost.Frames(40);
                Assert.False(cauldron.Active);
                Assert.Empty(chemist.Behaviour.enabledBehaviours);
            });
        }

        [Fact]
        public void Botanist_harvest_goes_to_the_pot_output_and_is_carried_to_the_pot_destination()
        {
            Host.InWorld(prop =>
            {
                var botanist = (Botanist)prop.Employees.Find(e => e is Botanist);
                var pot = (Pot)prop.BuildableItems.Find(b => b is Pot);
                var rack = prop.BuildableItems.Find(b => b is DryingRack);
                // Pointing the pot's destination at the drying rack means all four units must end
                // in the rack's input, not in the pot's output or the botanist's hands.
                pot.Configuration.Cast<PotConfiguration>().Destination.SelectedObject = rack;
                Example.GameHost.Frames(300);
                Assert.True(Vector3.Distance(rack.transform.position, botanist.transform.position) <= 1f);
                Assert.Equal(0, botanist.Inventory.ItemSlots[0].Quantity);
                Assert.Equal(0, pot.Cast<ITransitEntity>().OutputSlots[0].Quantity);
                Assert.Equal(4, rack.Cast<ITransitEntity>().InputSlots[0].Quantity);
            });
        }

        [Fact]
        public void Botanist_standing_still_on_the_walk_to_its_pot_is_stopped_then_warped_there()
        {
            Host.InWorld(prop =>
            {
                var botanist = prop.Employees.Find(e => e is Botanist);
                var pot = prop.BuildableItems.Find(b => b is Pot);
                // At zero speed the botanist stays at the origin through the standstill time, and
                // within 30 further frames it must be within a metre of the pot.
                botanist.Movement.SpeedController.SetSpeedMultiplier(0f);
                Example.GameHost.Frames((int)(Options.StandstillSeconds.Value * 10));
                Assert.Equal(Vector3.zero, botanist.transform.position);
                Example.GameHost.Frames((int)(Options.StandstillSeconds.Value * 10) + 30);
                Assert.True(Vector3.Distance(pot.transform.position, botanist.transform.position) <= 1f);
            });
        }
    }
}
