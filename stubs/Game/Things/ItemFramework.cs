// Stand-in for the game's items (Il2CppScheduleOne.ItemFramework): definitions, instances, slots and their locks.
using UnityEngine;
using Il2CppFishNet.Object;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : UnityEngine.Object
    {
        public enum EEquipMode { Right, Left, Both }

        public string ID = "";
        public string Name = "";
        public Sprite Icon;
        public int StackLimit = 10;
        public EEquipMode EquipMode;
        public Il2CppScheduleOne.Core.Items.Framework.Equippable Equippable;
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public Il2CppScheduleOne.Storage.StoredItem StoredItem;
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;

        public string Name => Definition != null ? Definition.Name : "";
        public int StackLimit => Definition != null ? Definition.StackLimit : 0;

        public ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = (ItemInstance)MemberwiseClone();
            if (overrideQuantity != -1) copy.Quantity = overrideQuantity;
            return copy;
        }

        public bool CanStackWith(ItemInstance other, bool checkQuantities = true)
        {
            if (other == null || other.Definition != Definition) return false;
            return !checkQuantities || Quantity + other.Quantity <= StackLimit;
        }
    }

    public class ItemSlotLock : Il2CppSystem.Object
    {
        public NetworkObject LockOwner;
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance;
        public ItemSlotLock ActiveLock;

        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        /// <summary>How many of the item still fit here: a full stack when empty, the rest of a stack of the same item.</summary>
        public int GetCapacityForItem(ItemInstance item)
        {
            if (ItemInstance == null) return item.StackLimit;
            return ItemInstance.CanStackWith(item, false) ? System.Math.Max(0, item.StackLimit - Quantity) : 0;
        }

        /// <summary>Adds change to the held amount; a slot brought to zero holds nothing.</summary>
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }

        public void RemoveLock(bool _internal = false) => ActiveLock = null;

        /// <summary>Puts the item into the slots, each taking what it has room for; what does not fit is left out.</summary>
        internal static void Insert(System.Collections.Generic.IEnumerable<ItemSlot> slots, ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var s in slots)
            {
                int n = System.Math.Min(left, s.GetCapacityForItem(item));
                if (n <= 0) continue;
                if (s.ItemInstance == null) s.ItemInstance = item.GetCopy(0);
                s.ChangeQuantity(n);
                left -= n;
            }
        }
    }
}
