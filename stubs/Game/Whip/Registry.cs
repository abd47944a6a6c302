// Stand-in for the game's item registry lookup and equipped check (Il2CppScheduleOne, Il2CppScheduleOne.PlayerScripts).
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne
{
    public partial class Registry
    {
        /// <summary>The definition with this ID in the registry, or null.</summary>
        public static ItemDefinition GetItem(string ID)
        {
            var registry = Instance;
            if (registry == null || ID == null) return null;
            for (int i = 0; i < registry.ItemRegistry.Count; i++)
                if (registry.ItemRegistry[i] != null && registry.ItemRegistry[i].ID == ID) return registry.ItemRegistry[i];
            return null;
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class PlayerInventory
    {
        public bool isAnythingEquipped => equippedSlot != null && equippedSlot.ItemInstance != null;
    }
}
