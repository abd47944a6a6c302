/*
 * Tests world-level options: shared employee idle points, collision between employees, furniture
 * navmesh obstacles, and whether a guest player collides with employees. Hire builds a botanist by
 * hand with a wait-outside behaviour and assigns it to a property. OnThenOff checks the effect
 * after the given frames with the option on, then turns it off and checks the effect is undone
 * after the same number of frames. Options turned on for a test are passed to Host.InWorld as
 * pairs, and host values and flags set directly are cleared in finally.
 */
using ActuallyWorkingEmployees.Config;
using Il2CppFishNet;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Property = Il2CppScheduleOne.Property.Property;

namespace ActuallyWorkingEmployees.Tests
{
    public class WorldTests
    {
        static Botanist Hire(Property prop)
        {
            var b = new GameObject("botanist").AddComponent<Botanist>();
            // The idle point is later read from WaitOutside, so the behaviour is added before the
            // property is assigned.
            b.WaitOutside = b.gameObject.AddComponent<IdleBehaviour>();
            b.AssignProperty(prop);
            return b;
        }

        [Fact]
        public void Employees_share_the_idle_points_and_the_array_is_put_back()
        {
            Host.Start();
            var prop = new GameObject("barn").AddComponent<Property>();
            var point = new GameObject("idle").transform;
            // With only one idle point, the second hire can get a point only if points are shared.
            prop.EmployeeIdlePoints = new[] { point };
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.ShareIdlePoints.TrySet("on", out _));
                Hire(prop);
                var second = Hire(prop);
                // The second botanist gets that same transform, and the property's array still
                // holds exactly one entry afterwards.
                Assert.Same(point, second.WaitOutside.IdlePoint);
                Assert.Equal(1, prop.EmployeeIdlePoints.Length);
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.ShareIdlePoints.ResetToDefault();
            }
        }

        /// <summary>In the example's world: the option, on, applies within the frames, and turned off puts it back.</summary>
        static void OnThenOff(BoolOption option, System.Func<bool> applied, int frames)
        {
            Example.GameHost.Frames(frames, 1f);
            Assert.True(applied());
            Assert.True(option.TrySet("off", out _));
            Example.GameHost.Frames(frames, 1f);
            Assert.False(applied());
        }

        [Fact]
        public void Employees_pass_through_each_other_and_turning_it_off_restores_them() => Host.InWorld(prop =>
            OnThenOff(Options.DisableEmployeeCollision, () => prop.Employees.TrueForAll(e => e.Movement._capsuleCollider.isTrigger), 50),
            (Options.DisableEmployeeCollision, "on"));

        [Fact]
        public void Furniture_obstacles_are_switched_off_and_turning_it_off_restores_them() => Host.InWorld(prop =>
        {
            // The pot gets a NavMeshObstacle so there is an obstacle for the option to disable.
            var obstacle = prop.BuildableItems.Find(b => b is Pot).gameObject.AddComponent<NavMeshObstacle>();
            OnThenOff(Options.DisableFurnitureCollision, () => !obstacle.enabled, 10);
        }, (Options.DisableFurnitureCollision, "on"));

        [Fact]
        public void A_guest_passes_through_employees_while_the_host_says_so() => Host.InWorld(prop =>
        {
            var body = prop.Employees[0].Movement._capsuleCollider;
            var controller = PlayerMovement.Instance.Controller;
            InstanceFinder.IsServer = false;
            InstanceFinder.IsClient = true;
            try
            {
                Options.PlayersPassThroughEmployees.SetHostValue("1");
                // The controller is missing for 20 frames and then restored, so the ignore must
                // also reach a controller that appears later.
                PlayerMovement.Instance.Controller = null;
                Example.GameHost.Frames(20, 0.1f);
                PlayerMovement.Instance.Controller = controller;
                Example.GameHost.Frames(20, 0.1f);
                // While the host value is 1, both the player's capsule and the controller ignore
                // the employee's body; setting 0 restores collision for the capsule.
                Assert.True(Physics.GetIgnoreCollision(Player.Local.CapCol, body));
                Assert.True(Physics.GetIgnoreCollision(PlayerMovement.Instance.Controller, body));
                Options.PlayersPassThroughEmployees.SetHostValue("0");
                Example.GameHost.Frames(20, 0.1f);
                Assert.False(Physics.GetIgnoreCollision(Player.Local.CapCol, body));
            }
            finally
            {
                InstanceFinder.IsClient = false;
                Options.PlayersPassThroughEmployees.ClearHostValue();
            }
        });
    }
}
