// Stand-in for the game's NPC behaviours (Il2CppScheduleOne.NPCs.Behaviour): enabling, activating and ending tasks,
// walk results, and the tasks at pots, stations, racks and routes with the station each one works at. An enabled task
// starts when none is active. The active task runs each frame: it walks to its place, then works there; a pot action
// waits its time, then succeeds and ends; a carry holds its item in the NPC's inventory.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>The NPC's behaviours: the one running now and the ones enabled to run.</summary>
    public class NPCBehaviour : MonoBehaviour
    {
        public Behaviour activeBehaviour;
        public Il2CppSystem.Collections.Generic.List<Behaviour> enabledBehaviours = new Il2CppSystem.Collections.Generic.List<Behaviour>();

        /// <summary>Starts the first enabled task when none is active; returns the active task, null when there is none.</summary>
        public Behaviour StartEnabled()
        {
            if (activeBehaviour == null && enabledBehaviours.Count > 0) enabledBehaviours[0].Activate();
            return activeBehaviour;
        }
    }

    /// <summary>One task of an NPC: enabled tasks may run, the active one runs now.</summary>
    public class Behaviour : MonoBehaviour
    {
        NPC _npc;
        public bool Enabled;
        public bool Active;
        public int consecutivePathingFailures;

        public NPC Npc { get => _npc != null ? _npc : _npc = GetComponentInParent<NPC>(); set => _npc = value; }

        /// <summary>Where the task is done; null when it is done where the NPC stands.</summary>
        public virtual Transform WorkPlace => null;

        /// <summary>
        /// One frame of the active task: away from its place it walks there, setting the destination again when the
        /// walk was stopped; at its place a walk ends with success and the task works.
        /// </summary>
        public void ActiveUpdate()
        {
            var place = WorkPlace;
            if (place != null && Vector3.Distance(Npc.transform.position, place.position) > 1f)
            {
                if (Npc.Movement != null && !Npc.Movement._hasDestination) Npc.Movement.SetDestination(place.position);
                _walking = true;
                return;
            }
            if (_walking)
            {
                _walking = false;
                WalkCallback(NPCMovement.WalkResult.Success);
            }
            WorkUpdate();
        }

        bool _walking;

        /// <summary>One frame of work at the place.</summary>
        public virtual void WorkUpdate() { }

        public virtual void Enable()
        {
            Enabled = true;
            var list = Npc?.Behaviour?.enabledBehaviours;
            if (list != null && !list.Contains(this)) list.Add(this);
        }

        public void Enable_Networked() => Enable();

        public virtual void Activate()
        {
            Active = true;
            if (Npc?.Behaviour != null) Npc.Behaviour.activeBehaviour = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Disable()
        {
            if (Active) Deactivate();
            Enabled = false;
            Npc?.Behaviour?.enabledBehaviours.Remove(this);
        }

        public void Disable_Networked(NetworkConnection conn) => Disable();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Deactivate()
        {
            Active = false;
            if (Npc?.Behaviour != null && Npc.Behaviour.activeBehaviour == this) Npc.Behaviour.activeBehaviour = null;
        }

        /// <summary>A walk ended: success clears the pathing failures, a failed or partial walk adds one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void WalkCallback(NPCMovement.WalkResult result)
        {
            if (result == NPCMovement.WalkResult.Success) consecutivePathingFailures = 0;
            else if (result == NPCMovement.WalkResult.Failed || result == NPCMovement.WalkResult.Partial) consecutivePathingFailures++;
        }
    }

    /// <summary>Waits at the idle point.</summary>
    public class IdleBehaviour : Behaviour
    {
        public Transform IdlePoint;
    }

    /// <summary>Carries an item along a route: from the source's output to the destination's input.</summary>
    public partial class MoveItemBehaviour : Behaviour
    {
        public TransitRoute assignedRoute;
        public ItemInstance itemToRetrieveTemplate;
        public int maxMoveAmount = -1;
        public bool skipPickup;
        public int grabbedAmount;

        public void Initialize(TransitRoute route, ItemInstance _itemToRetrieveTemplate, int _maxMoveAmount = -1, bool _skipPickup = false)
        {
            assignedRoute = route;
            itemToRetrieveTemplate = _itemToRetrieveTemplate;
            maxMoveAmount = _maxMoveAmount;
            skipPickup = _skipPickup;
            grabbedAmount = 0;
        }

        /// <summary>The source's access point until the item is grabbed, then the destination's.</summary>
        public override Transform WorkPlace
        {
            get
            {
                var end = grabbedAmount == 0 ? assignedRoute?.Source : assignedRoute?.Destination;
                return end != null && end.AccessPoints.Length > 0 ? end.AccessPoints[0] : null;
            }
        }

        /// <summary>
        /// At the source it takes from the output into the NPC's inventory what the destination and the inventory have
        /// room for; at the destination it puts what it grabbed and the input has room for from the inventory into the
        /// input and ends.
        /// </summary>
        public override void WorkUpdate()
        {
            if (assignedRoute == null) { Disable(); return; }
            if (grabbedAmount == 0)
            {
                int want = System.Math.Min(maxMoveAmount > 0 ? maxMoveAmount : itemToRetrieveTemplate.Quantity, assignedRoute.Destination.GetInputCapacityForItem(itemToRetrieveTemplate, Npc, true));
                grabbedAmount = Move(assignedRoute.Source.OutputSlots, Npc.Inventory.ItemSlots, System.Math.Min(want, Npc.Inventory.GetCapacityForItem(itemToRetrieveTemplate)));
                if (grabbedAmount == 0) Disable();
                return;
            }
            Move(Npc.Inventory.ItemSlots, assignedRoute.Destination.InputSlots, System.Math.Min(grabbedAmount, assignedRoute.Destination.GetInputCapacityForItem(itemToRetrieveTemplate, Npc, true)));
            Disable();
        }

        /// <summary>Moves up to count of the item from the slots holding it into the other slots; returns how many moved.</summary>
        int Move(Il2CppSystem.Collections.Generic.List<ItemSlot> from, Il2CppSystem.Collections.Generic.List<ItemSlot> to, int count)
        {
            int moved = 0;
            foreach (var s in from)
            {
                if (moved >= count || s.ItemInstance == null || !s.ItemInstance.CanStackWith(itemToRetrieveTemplate, false)) continue;
                int n = System.Math.Min(count - moved, s.Quantity);
                ItemSlot.Insert(to, s.ItemInstance.GetCopy(n));
                s.ChangeQuantity(-n);
                moved += n;
            }
            return moved;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Disable() => base.Disable();

        /// <summary>Ends the move: the route and what was grabbed are forgotten; the item stays in the NPC's inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Deactivate()
        {
            base.Deactivate();
            assignedRoute = null;
            itemToRetrieveTemplate = null;
            grabbedAmount = 0;
        }
    }

    public class GrowContainerBehaviour : Behaviour
    {
        public GrowContainer Container;
        PerformActionCoroutine _action;

        public override Transform WorkPlace => Container != null ? Container.transform : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float GetActionDuration() => 5f;

        /// <summary>Steps the action each frame; when its wait is over the action succeeds and the task ends.</summary>
        public override void WorkUpdate()
        {
            _action ??= new PerformActionCoroutine { __4__this = this };
            if (_action.MoveNext()) return;
            _action = null;
            OnActionSuccess();
            Disable();
        }

        /// <summary>What the action does to the container once its time is up.</summary>
        public virtual void OnActionSuccess() { }

        /// <summary>The action coroutine: takes the action's duration as its wait, then waits it frame by frame.</summary>
        public sealed class PerformActionCoroutine : Il2CppSystem.Object
        {
            public int __1__state { get; set; }
            public Il2CppSystem.Object __2__current { get; set; }
            public GrowContainerBehaviour __4__this { get; set; }
            public float _waitTime_5__2 { get; set; }
            public float _waited_5__3 { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (__1__state == 0)
                {
                    __1__state = 1;
                    _waitTime_5__2 = __4__this.GetActionDuration();
                    __2__current = null;
                    return true;
                }
                if (__1__state == 1 && _waited_5__3 < _waitTime_5__2)
                {
                    _waited_5__3 += Time.deltaTime;
                    __2__current = null;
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

        public override void OnActionSuccess() { Container.SoilLevel = 1f; }
    }
    public class ApplyAdditiveToGrowContainerBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 10f;
    }
    public class ApplySpawnToMushroomBedBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 15f;
    }
    public class SowSeedInPotBehaviour : GrowContainerBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 15f;
    }
    public class WaterPotBehaviour : GrowContainerBehaviour
    {
        /// <summary>Whether the container is one to water at this threshold: its water level is below it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AreTaskConditionsMetForContainer(GrowContainer container, float wateringThreshold) => container != null && container.WaterLevel < wateringThreshold;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => 10f;
    }
    public partial class HarvestPotBehaviour : GrowContainerBehaviour
    {
        public Pot _pot;
        public Il2CppScheduleOne.Employees.Botanist _botanist;

        /// <summary>The harvest is done: the plant's product goes to the botanist, its buds are cut.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnActionSuccess()
        {
            int quantity = GetQuantityToHarvest();
            if (quantity <= 0) return;
            Npc.Inventory?.InsertItem(_pot.Plant.GetHarvestedProduct(quantity));
            var buds = _pot.Plant.ActiveHarvestables;
            for (int i = buds.Count - 1; i >= 0; i--) _pot.SetHarvestableActive_Server(buds[i], false);
        }

        /// <summary>One second for each bud to cut.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override float GetActionDuration() => GetQuantityToHarvest() * 1f;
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

    public class PackagingStationBehaviour : Behaviour { public PackagingStation Station; }
    public class BrickPressBehaviour : Behaviour { public BrickPress Press; }
    public class StartCauldronBehaviour : Behaviour { public Cauldron Station; }
    public class StartChemistryStationBehaviour : Behaviour { public ChemistryStation targetStation; }
    public class StartLabOvenBehaviour : Behaviour { public LabOven targetOven; }
    public class FinishLabOvenBehaviour : Behaviour { public LabOven targetOven; }
    public class StartMixingStationBehaviour : Behaviour { public MixingStation targetStation; }
    public class StartDryingRackBehaviour : Behaviour { public DryingRack Rack; }
    public class StopDryingRackBehaviour : Behaviour { public DryingRack Rack; }
    public class UseSpawnStationBehaviour : Behaviour { }
}
