// Stand-in for the game's NPCs (Il2CppScheduleOne.NPCs).
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour { }
    public class NPCMovement : MonoBehaviour
    {
        public enum WalkResult { Failed, Interrupted, Stopped, Partial, Success }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CanGetTo(Vector3 position, float proximityReq = 1f) => true;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CanGetTo(Il2CppScheduleOne.Management.ITransitEntity entity, float proximityReq = 1f) => entity != null;
    }
}
