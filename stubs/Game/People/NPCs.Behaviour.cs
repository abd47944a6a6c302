// Stand-in for the game's NPC behaviours (Il2CppScheduleOne.NPCs.Behaviour).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class Behaviour : MonoBehaviour
    {
        public bool Active;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Disable() { if (Active) Deactivate(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Deactivate() { Active = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void WalkCallback(NPCMovement.WalkResult result) { }
    }
    public class MoveItemBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Disable() => base.Disable();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Deactivate() => base.Deactivate();
    }
    public class GrowContainerBehaviour : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetActionDuration() => 5f;

        /// <summary>The action coroutine: waits the action's duration once, then ends.</summary>
        public sealed class PerformActionCoroutine : Il2CppSystem.Object
        {
            public int __1__state { get; set; }
            public Il2CppSystem.Object __2__current { get; set; }
            public GrowContainerBehaviour __4__this { get; set; }
            public float _waitTime_5__2 { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0)
                {
                    __1__state = 1;
                    _waitTime_5__2 = __4__this.GetActionDuration();
                    __2__current = new WaitForSeconds(_waitTime_5__2);
                    return true;
                }
                __1__state = -1;
                __2__current = null;
                return false;
            }
        }
    }
    public class AddSoilToGrowContainerBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 10f;
    }
    public class ApplyAdditiveToGrowContainerBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 5f;
    }
    public class ApplySpawnToMushroomBedBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 5f;
    }
    public class SowSeedInPotBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 5f;
    }
    public class WaterPotBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 4f;
    }
    public class HarvestPotBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnActionSuccess() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 1f;
    }
    public class HarvestMushroomBedBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 1f;
    }
    public class PickUpTrashBehaviour : Behaviour
    {
        /// <summary>The action coroutine: yields its wait once, then ends.</summary>
        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObPiObObUnique : Il2CppSystem.Object
        {
            public int __1__state;
            public Il2CppSystem.Object __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0) { __1__state = 1; __2__current = new WaitForSeconds(0.9f); return true; }
                __1__state = -1; __2__current = null; return false;
            }
        }
    }
    public class BagTrashCanBehaviour : Behaviour
    {
        /// <summary>The action coroutine: yields its wait once, then ends.</summary>
        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObBaObObUnique : Il2CppSystem.Object
        {
            public int __1__state;
            public Il2CppSystem.Object __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0) { __1__state = 1; __2__current = new WaitForSeconds(3f); return true; }
                __1__state = -1; __2__current = null; return false;
            }
        }
    }
    public class DisposeTrashBagBehaviour : Behaviour
    {
        /// <summary>The action coroutine: yields its wait once, then ends.</summary>
        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb0 : Il2CppSystem.Object
        {
            public int __1__state;
            public Il2CppSystem.Object __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0) { __1__state = 1; __2__current = new WaitForSeconds(1.2f); return true; }
                __1__state = -1; __2__current = null; return false;
            }
        }
        /// <summary>The action coroutine: yields its wait once, then ends.</summary>
        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb1 : Il2CppSystem.Object
        {
            public int __1__state;
            public Il2CppSystem.Object __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0) { __1__state = 1; __2__current = new WaitForSeconds(1.2f); return true; }
                __1__state = -1; __2__current = null; return false;
            }
        }
    }
    public class EmptyTrashGrabberBehaviour : Behaviour
    {
        /// <summary>The action coroutine: yields its wait once, then ends.</summary>
        public sealed class ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObEmObObUnique : Il2CppSystem.Object
        {
            public int __1__state;
            public Il2CppSystem.Object __2__current;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0) { __1__state = 1; __2__current = new WaitForSeconds(1f); return true; }
                __1__state = -1; __2__current = null; return false;
            }
        }
    }
}
