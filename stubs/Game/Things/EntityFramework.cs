// Stand-in for the game's placed objects (Il2CppScheduleOne.EntityFramework).
using UnityEngine;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour { }
}
