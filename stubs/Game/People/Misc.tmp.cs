// Stand-in for the game's remaining people and world namespaces (temporary skeleton).
namespace Il2CppScheduleOne.GameTime { public class TimeManager : DevUtilities.NetworkSingleton<TimeManager> { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SkipToTimeAndSync(int time) { } }
public class SleepController : DevUtilities.NetworkSingleton<SleepController> { public bool IsSleepInProgress; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RpcLogic___StartSleep_2166136261() { IsSleepInProgress = true; } } }
namespace Il2CppScheduleOne.Property { public class Property : UnityEngine.MonoBehaviour { } }
namespace Il2CppScheduleOne.PlayerScripts { public class Player : UnityEngine.MonoBehaviour { } public class PlayerMovement : UnityEngine.MonoBehaviour { } }
namespace Il2CppScheduleOne.Pathfinding { public class X_ { } }
namespace Il2CppScheduleOne.Delivery { public class X_ { } }
namespace Il2CppScheduleOne.Tools { public class X_ { } }
namespace Il2CppScheduleOne.Tools.FloatStack { public class X_ { } }
namespace Il2CppScheduleOne.PlayerTasks { public class X_ { } }
namespace Il2CppScheduleOne.NPCs.Other { public class X_ { } }
namespace Il2CppScheduleOne.NPCs.Responses { public class X_ { } }
namespace Il2CppFishNet.Object { public class NetworkObject : UnityEngine.MonoBehaviour { } }
