// Stand-in for the game's growing side (Il2CppScheduleOne.Growing): grow containers, plants and mushroom colonies.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Growing
{
    public class GrowContainer : BuildableItem
    {
        public float WaterLevel;
        public float SoilLevel;
    }

    public class Plant : MonoBehaviour
    {
        public ItemDefinition Product;
        public Il2CppSystem.Collections.Generic.List<int> ActiveHarvestables = new Il2CppSystem.Collections.Generic.List<int>();

        /// <summary>The product the plant yields, quantity as given.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual ItemInstance GetHarvestedProduct(int quantity = 1)
            => new ItemInstance { Definition = Product, Quantity = quantity };
    }

    public class WeedPlant : Plant { }
    public class CocaPlant : Plant { }

    public class ShroomColony : MonoBehaviour
    {
        public int _growTime = 1440;
    }
}
