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
            prop.EmployeeIdlePoints = new[] { point };
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.ShareIdlePoints.TrySet("on", out _));
                Hire(prop);
                var second = Hire(prop);
                Assert.Same(point, second.WaitOutside.IdlePoint);
                Assert.Equal(1, prop.EmployeeIdlePoints.Length);
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.ShareIdlePoints.ResetToDefault();
            }
        }

        /// <summary>On the host: the option turned on applies within the frames, and turned off puts it back.</summary>
        static void OnThenOff(BoolOption option, System.Func<bool> applied, int frames)
        {
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(option.TrySet("on", out _));
                Example.GameHost.EnterWorld();
                Example.GameHost.Frames(frames, 1f);
                Assert.True(applied());
                Assert.True(option.TrySet("off", out _));
                Example.GameHost.Frames(frames, 1f);
                Assert.False(applied());
            }
            finally
            {
                InstanceFinder.IsServer = false;
                option.ResetToDefault();
                Example.GameHost.LeaveWorld();
            }
        }

        [Fact]
        public void Employees_pass_through_each_other_and_turning_it_off_restores_them()
        {
            Host.Start();
            var emp = Host.Employ<Cleaner>("Cleo");
            emp.Movement = emp.gameObject.AddComponent<NPCMovement>();
            var cap = emp.Movement._capsuleCollider = emp.gameObject.AddComponent<CapsuleCollider>();
            try { OnThenOff(Options.DisableEmployeeCollision, () => cap.isTrigger, 50); }
            finally { EmployeeManager.Instance.AllEmployees.Remove(emp); }
        }

        [Fact]
        public void Furniture_obstacles_are_switched_off_and_turning_it_off_restores_them()
        {
            Host.Start();
            var prop = new GameObject("shed").AddComponent<Property>();
            var pot = new GameObject("pot").AddComponent<Pot>();
            var obstacle = pot.gameObject.AddComponent<NavMeshObstacle>();
            prop.BuildableItems.Add(pot);
            Property.Properties.Add(prop);
            try { OnThenOff(Options.DisableFurnitureCollision, () => !obstacle.enabled, 10); }
            finally { Property.Properties.Remove(prop); }
        }

        [Fact]
        public void A_guest_passes_through_employees_while_the_host_says_so()
        {
            Host.Start();
            Example.GameHost.LoadPlayerAndStore();
            var emp = Host.Employ<Cleaner>("Cleo");
            var body = emp.gameObject.AddComponent<CapsuleCollider>();
            InstanceFinder.IsClient = true;
            try
            {
                Options.PlayersPassThroughEmployees.SetHostValue("1");
                Example.GameHost.EnterWorld();
                Example.GameHost.Frames(20, 0.1f);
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
                Example.GameHost.LeaveWorld();
                EmployeeManager.Instance.AllEmployees.Remove(emp);
                Object.Destroy(emp.gameObject);
            }
        }
    }
}
