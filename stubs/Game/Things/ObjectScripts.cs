// Stand-in for the game's stations (Il2CppScheduleOne.ObjectScripts): pots, ovens, racks, mixers and their use locks.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.StationFramework;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>A station one user works at; Il2CppInterop makes the game's interface a class, a face of the station.</summary>
    public class IUsable : Il2CppSystem.Object
    {
        public IUsable(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase station) : base(station) { }

        public NetworkObject NPCUserObject;
        public NetworkObject PlayerUserObject;

        public bool IsInUse => NPCUserObject != null || PlayerUserObject != null;

        public void SetNPCUser(NetworkObject npcObject) => NPCUserObject = npcObject;
    }

    public class Pot : GrowContainer
    {
        readonly List<ItemSlot> _outputSlots = Slots(1);
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.Pot, _outputSlots, 1);
        public float GrowSpeedMultiplier = 1f;
        public Plant Plant;
        public EntityConfiguration Configuration;

        /// <summary>Turns one bud of the plant on or off.</summary>
        public void SetHarvestableActive_Server(int index, bool active)
        {
            if (Plant == null) return;
            if (active && !Plant.ActiveHarvestables.Contains(index)) Plant.ActiveHarvestables.Add(index);
            if (!active) Plant.ActiveHarvestables.Remove(index);
        }
    }

    public class MushroomBed : GrowContainer
    {
        readonly List<ItemSlot> _outputSlots = Slots(1);
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.MushroomBed, _outputSlots, 1);
        public ShroomColony CurrentColony;
    }

    public class LabOven : BuildableItem
    {
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.LabOven, ItemSlots, 1);
        public List<ItemSlot> ItemSlots = Slots(2);
        public OvenCookOperation CurrentOperation;
        public int MinutesCooked;

        public bool IsReadyToStart() => CurrentOperation == null && ItemSlots.Count > 0 && ItemSlots[0].Quantity > 0;
        public bool IsReadyForHarvest() => CurrentOperation != null && MinutesCooked >= CurrentOperation.GetCookDuration();
        public bool CanOutputSpaceFitCurrentOperation() => ItemSlots.Count < 2 || ItemSlots[ItemSlots.Count - 1].Quantity == 0;
    }

    /// <summary>What an oven cooks and for how long, in minutes.</summary>
    public class CookableModule : Il2CppSystem.Object
    {
        public int CookTime;
    }

    public partial class OvenCookOperation : Il2CppSystem.Object
    {
        public CookableModule Cookable;
        public int cookDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCookDuration()
        {
            cookDuration = Cookable != null ? Cookable.CookTime : 0;
            return cookDuration;
        }
    }

    public class ChemistryStation : BuildableItem
    {
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.ChemistryStation, ItemSlots, 1);
        public List<ItemSlot> ItemSlots = Slots(3);
        public OvenCookOperation CurrentCookOperation;
        public EntityConfiguration Configuration;

        /// <summary>True when the input slots hold something for the recipe.</summary>
        public bool HasIngredientsForRecipe(StationRecipe recipe)
        {
            if (recipe == null) return false;
            foreach (var slot in ItemSlots) if (slot.Quantity > 0) return true;
            return false;
        }
    }

    public class MixingStation : BuildableItem
    {
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.MixingStation, ItemSlots, 1);
        public int MaxMixQuantity = 10;
        public int MixTimePerItem = 1;
        public List<ItemSlot> ItemSlots = Slots(3);
        public EntityConfiguration Configuration;
        public bool IsMixing;

        public int GetMixQuantity() => ItemSlots.Count > 0 ? System.Math.Min(ItemSlots[0].Quantity, MaxMixQuantity) : 0;
        public bool CanStartMix() => !IsMixing && GetMixQuantity() > 0;
    }

    public class Cauldron : BuildableItem
    {
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.Cauldron, ItemSlots, 1);
        public enum EState { AwaitingIngredients, InProgress, Completed }

        public int CookTime = 360;
        public List<ItemSlot> ItemSlots = Slots(3);
        public EState State;

        public EState GetState() => State;
    }

    public class PackagingStation : BuildableItem
    {
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.PackagingStation, ItemSlots, 1);
        public List<ItemSlot> ItemSlots = Slots(3);
    }

    public class BrickPress : BuildableItem
    {
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.BrickPress, ItemSlots, 1);
        public List<ItemSlot> ItemSlots = Slots(2);
    }

    /// <summary>One batch drying on a rack; Time is the minutes it has dried.</summary>
    public class DryingOperation : Il2CppSystem.Object
    {
        public float Time;
    }

    public partial class DryingRack : BuildableItem
    {
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.DryingRack, ItemSlots, 1);
        public List<DryingOperation> DryingOperations = new List<DryingOperation>();
        public List<ItemSlot> ItemSlots = Slots(2);
        public const float DryTime = 720f;
        public float DryMultiplier = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDryMultiplier() => DryMultiplier;

        /// <summary>Each operation dries on by the passed minutes at the rack's rate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes)
        {
            float m = GetDryMultiplier();
            for (int i = 0; i < DryingOperations.Count; i++)
                if (DryingOperations[i] != null) DryingOperations[i].Time += minutes * m;
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    public class MushroomSpawnStation : BuildableItem
    {
        readonly List<ItemSlot> _slots = Slots(2);
        protected override (EConfigurableType, List<ItemSlot>, int)? Station => (EConfigurableType.MushroomSpawnStation, _slots, 1);
    }

    /// <summary>A placed trash can and the container that fills.</summary>
    public class TrashContainerItem : BuildableItem
    {
        public TrashContainer Container = new TrashContainer();
    }

    public class TrashContainer : Il2CppSystem.Object
    {
        public int TrashLevel, TrashCapacity = 10;
        public float NormalizedTrashLevel => TrashCapacity <= 0 ? 0f : (float)TrashLevel / TrashCapacity;
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>A sprinkler that waters the pots it covers.</summary>
    public class Sprinkler : BuildableItem
    {
        public List<GrowContainer> Pots = new List<GrowContainer>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyWater()
        {
            foreach (var pot in Pots) if (pot != null) pot.WaterLevel = 1f;
        }
    }
}
