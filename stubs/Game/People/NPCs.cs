// Stand-in for the game's NPCs (Il2CppScheduleOne.NPCs): the NPC with its movement, speed, inventory, behaviours and
// avatar. Movement walks in straight lines over the stand-in NavMesh, one step a frame at its speed.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string FullName { get; set; } = "";
        public System.Guid GUID = System.Guid.NewGuid();
        public NPCMovement Movement;
        public Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour Behaviour;
        public NPCInventory Inventory;
        public Il2CppFishNet.Object.NetworkObject NetworkObject;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
    }

    /// <summary>The walking speed: a default speed times a multiplier.</summary>
    public class NPCSpeedController : Il2CppSystem.Object
    {
        public float DefaultSpeed = 1.5f;
        public float SpeedMultiplier = 1f;

        public void SetDefaultSpeed(float speed) { DefaultSpeed = speed; }
        public void SetSpeedMultiplier(float multiplier) { SpeedMultiplier = multiplier; }

        /// <summary>The speed the NPC walks at now.</summary>
        public float MoveSpeed => DefaultSpeed * SpeedMultiplier;
    }

    public partial class NPCMovement : MonoBehaviour
    {
        public enum WalkResult { Failed, Interrupted, Stopped, Partial, Success }

        public NPCSpeedController SpeedController = new NPCSpeedController();
        public CapsuleCollider _capsuleCollider;
        public bool _obstacleAvoidanceEnabled = true;
        public bool _hasDestination;
        public Vector3 CurrentDestination { get; private set; }
        public bool IsMoving { get; private set; }

        public void SetObstacleAvoidanceEnabled(bool enabled) { _obstacleAvoidanceEnabled = enabled; }

        public void SetDestination(Vector3 pos)
        {
            CurrentDestination = pos;
            _hasDestination = true;
            IsMoving = true;
        }

        public void Stop()
        {
            _hasDestination = false;
            IsMoving = false;
        }

        /// <summary>One frame's walk: a step toward the destination at the move speed; reaching it ends the walk.</summary>
        public void Update()
        {
            if (!_hasDestination) return;
            var to = CurrentDestination - transform.position;
            float step = SpeedController.MoveSpeed * Time.deltaTime;
            if (to.magnitude <= step)
            {
                transform.position = CurrentDestination;
                Stop();
            }
            else transform.position = transform.position + to * (step / to.magnitude);
        }

        public void Warp(Vector3 position)
        {
            transform.position = position;
            IsMoving = false;
        }

        /// <summary>True when a complete path leads from here to within proximityReq of the position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanGetTo(Vector3 position, float proximityReq = 1f)
        {
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, position, NavMesh.AllAreas, path)) return false;
            if (path.status != NavMeshPathStatus.PathComplete || path.corners.Length == 0) return false;
            return Vector3.Distance(path.corners[path.corners.Length - 1], position) <= proximityReq;
        }
    }

    /// <summary>What the NPC carries, in slots.</summary>
    public partial class NPCInventory : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        /// <summary>Puts the item into slots holding the same item, then into empty ones; what does not fit is left out.</summary>
        public void InsertItem(ItemInstance item) => ItemSlot.Insert(ItemSlots, item);
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>The NPC's body; its animation plays reactions.</summary>
    public class Avatar : MonoBehaviour
    {
        public Il2CppScheduleOne.AvatarFramework.Animation.AvatarAnimation Animation;
    }
}
