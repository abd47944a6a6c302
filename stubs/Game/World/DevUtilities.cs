// Stand-in for the game's singletons (Il2CppScheduleOne.DevUtilities) and its save side (Il2CppScheduleOne.Persistence):
// one Instance per type, set by whoever creates it.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; set; }
    }

    public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; set; }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class SaveManager
    {
    }
}
