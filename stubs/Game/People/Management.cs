// Stand-in for the game's management side (Il2CppScheduleOne.Management): configurations, fields, routes.
using UnityEngine;
using Il2CppSystem.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.Management
{
    /// <summary>Anything items move in and out of; Il2CppInterop makes the game's interface a class, a face of the station.</summary>
    public class ITransitEntity : Il2CppSystem.Object
    {
        readonly UnityEngine.Object _station;
        readonly List<ItemSlot> _slots;
        readonly int _outputs;

        /// <summary>A station's transit face over its own slots, the last <paramref name="outputs"/> of them its outputs.</summary>
        public ITransitEntity(UnityEngine.Object station, List<ItemSlot> slots, int outputs) : base(station)
        {
            _station = station;
            _slots = slots;
            _outputs = outputs;
        }

        public string Name => _station.name;
        public bool IsDestroyed { get; set; }
        public bool IsAcceptingItems { get; set; } = true;
        public List<ItemSlot> InputSlots => Slots(false);
        public List<ItemSlot> OutputSlots => Slots(true);
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> AccessPoints { get; set; } = new Transform[0];

        List<ItemSlot> Slots(bool outputs)
        {
            var slots = new List<ItemSlot>();
            for (int i = 0; i < _slots.Count; i++)
                if (i >= _slots.Count - _outputs == outputs) slots.Add(_slots[i]);
            return slots;
        }

        static int Room(List<ItemSlot> slots, ItemInstance item)
        {
            int room = 0;
            foreach (var s in slots)
                if (s.ActiveLock == null) room += s.GetCapacityForItem(item);
            return room;
        }

        public int GetOutputCapacityForItem(ItemInstance item, NPC asker) => Room(OutputSlots, item);

        public int GetInputCapacityForItem(ItemInstance item, NPC asker, bool checkPlayerFilters) => Room(InputSlots, item);

        public void InsertItemIntoOutput(ItemInstance item, NPC inserter) => ItemSlot.Insert(OutputSlots, item);

        public void RemoveSlotLocks(NetworkObject owner)
        {
            foreach (var s in InputSlots)
                if (s.ActiveLock != null && s.ActiveLock.LockOwner == owner) s.RemoveLock(false);
        }
    }

    public class TransitRoute : Il2CppSystem.Object
    {
        public ITransitEntity Source;
        public ITransitEntity Destination;

        public TransitRoute(ITransitEntity source, ITransitEntity destination)
        {
            Source = source;
            Destination = destination;
        }

        public bool AreEntitiesNonNull() => Source != null && Destination != null;
    }

    public class AdvancedTransitRoute : TransitRoute
    {
        public AdvancedTransitRoute(ITransitEntity source, ITransitEntity destination) : base(source, destination) { }

        /// <summary>The first item waiting in the source's output that the destination has room for.</summary>
        public ItemInstance GetItemReadyToMove()
        {
            if (!AreEntitiesNonNull()) return null;
            foreach (var s in Source.OutputSlots)
                if (s.ItemInstance != null && s.Quantity > 0 && Destination.GetInputCapacityForItem(s.ItemInstance, null, true) > 0)
                    return s.ItemInstance.GetCopy(s.Quantity);
            return null;
        }
    }

    public class ObjectField : Il2CppSystem.Object
    {
        public Il2CppScheduleOne.EntityFramework.BuildableItem SelectedObject;
    }

    public class ObjectListField : Il2CppSystem.Object
    {
        public int MaxItems;
    }

    public class RouteListField : Il2CppSystem.Object
    {
        public int MaxRoutes;
        public List<AdvancedTransitRoute> Routes = new List<AdvancedTransitRoute>();
    }

    public class StationRecipeField : Il2CppSystem.Object
    {
        public StationRecipe SelectedRecipe;
    }

    public enum EConfigurableType
    {
        Packager,
        Botanist,
        Chemist,
        Cleaner,
        Pot,
        PackagingStation,
        LabOven,
        ChemistryStation,
        Cauldron,
        BrickPress,
        MixingStation,
        DryingRack,
        MushroomSpawnStation,
        MushroomBed,
    }

    public class EntityConfiguration : Il2CppSystem.Object { }

    public class PotConfiguration : EntityConfiguration
    {
        public ObjectField Destination = new ObjectField();
    }

    public class ChemistryStationConfiguration : EntityConfiguration
    {
        public StationRecipeField Recipe = new StationRecipeField();
    }

    public class NumberField : Il2CppSystem.Object
    {
        public float Value;
    }

    public class MixingStationConfiguration : EntityConfiguration
    {
        public NumberField StartThrehold = new NumberField();
    }
}

namespace Il2CppScheduleOne.Management
{
    /// <summary>Anything with a management configuration; Il2CppInterop makes the game's interface a class.</summary>
    public class IConfigurable : Il2CppSystem.Object
    {
        /// <summary>A station's configurable face.</summary>
        public IConfigurable(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase station, EConfigurableType type) : base(station)
            => ConfigurableType = type;

        public EConfigurableType ConfigurableType { get; }
    }
}
