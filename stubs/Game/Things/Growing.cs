// Stand-in for the game's growing side (Il2CppScheduleOne.Growing): grow containers, plants and mushroom colonies.
using UnityEngine;
using Il2CppScheduleOne.EntityFramework;

namespace Il2CppScheduleOne.Growing
{
    public class GrowContainer : BuildableItem { }
    public class Plant : MonoBehaviour { }
    public class WeedPlant : Plant { }
    public class CocaPlant : Plant { }
    public class ShroomColony : MonoBehaviour { }
}
