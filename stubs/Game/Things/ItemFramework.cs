// Stand-in for the game's items (Il2CppScheduleOne.ItemFramework): definitions, instances, slots and their locks.
namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : UnityEngine.Object
    {
        public enum EEquipMode { }
    }
    public class StorableItemDefinition : ItemDefinition { }
    public class ItemInstance : Il2CppSystem.Object { }
    public class ItemSlot : Il2CppSystem.Object { }
    public class ItemSlotLock : Il2CppSystem.Object { }
}
