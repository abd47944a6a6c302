using ActuallyWorkingEmployees.Config;
using Il2CppFishNet;
using Il2CppScheduleOne.Employees;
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
            InstanceFinder.IsServer = true;
            try
            {
                Assert.True(Options.FixPartialWalkLoop.TrySet("on", out _));
                for (int i = 0; i < 10; i++) walk.WalkCallback(NPCMovement.WalkResult.Success);
                Assert.Equal(Vector3.zero, emp.transform.position);
                for (int i = 0; i < Options.PathFailuresBeforeWarp.Value; i++) walk.WalkCallback(NPCMovement.WalkResult.Partial);
                Assert.Equal(dest, emp.transform.position);
            }
            finally
            {
                InstanceFinder.IsServer = false;
                Options.FixPartialWalkLoop.ResetToDefault();
            }
        }
    }
}
