using ActuallyWorkingEmployees.Config;
using Il2CppFishNet;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;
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

        [Fact]
        public void Employees_pass_through_each_other_and_turning_it_off_restores_them()
        {
            Host.Start();
            var emp = Host.Employ<Cleaner>("Cleo");
            emp.Movement = emp.gameObject.AddComponent<NPCMovement>();
            var cap = emp.Movement._capsuleCollider = emp.gameObject.AddComponent<CapsuleCollider>();
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.DisableEmployeeCollision.TrySet("on", out _));
                Example.GameHost.EnterWorld();
                Example.GameHost.Frames(50, 1f);
                Assert.True(cap.isTrigger);
                Assert.True(Options.DisableEmployeeCollision.TrySet("off", out _));
                Example.GameHost.Frames(50, 1f);
                Assert.False(cap.isTrigger);
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.DisableEmployeeCollision.ResetToDefault();
                Example.GameHost.LeaveWorld();
                EmployeeManager.Instance.AllEmployees.Remove(emp);
            }
        }
    }
}
