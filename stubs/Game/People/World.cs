// Stand-in for the game's world services: the item registry and input (Il2CppScheduleOne), the NavMesh sample cache
// (Il2CppScheduleOne.DevUtilities), the combat layers (Il2CppScheduleOne.Combat) and FishNet's network object.
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition the game knows, found by its ID.</summary>
    public partial class Registry : DevUtilities.Singleton<Registry>
    {
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> ItemRegistry = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
    }

    /// <summary>The player's input: which buttons went down this frame, and whether a text field has the keyboard.</summary>
    public class GameInput : DevUtilities.Singleton<GameInput>
    {
        public enum ButtonCode { PrimaryClick, SecondaryClick, Interact, Jump, Crouch, Sprint, Escape }

        public static bool IsTyping;
        public static readonly System.Collections.Generic.HashSet<ButtonCode> ButtonsDown = new System.Collections.Generic.HashSet<ButtonCode>();

        public static bool GetButtonDown(ButtonCode buttonCode) => ButtonsDown.Contains(buttonCode);
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>Caches NavMesh samples by position; clearing drops them all.</summary>
    public static class NavMeshUtility
    {
        public static Il2CppSystem.Collections.Generic.List<Vector3> sampleCacheKeys = new Il2CppSystem.Collections.Generic.List<Vector3>();

        public static void ClearCache() => sampleCacheKeys.Clear();
    }
}

namespace Il2CppScheduleOne.Combat
{
    public class CombatManager : DevUtilities.NetworkSingleton<CombatManager>
    {
        public LayerMask MeleeLayerMask = -1;
    }
}

namespace Il2CppFishNet.Object
{
    /// <summary>The networked identity of an NPC or player; locks and station users name their owner by it.</summary>
    public class NetworkObject : UnityEngine.MonoBehaviour { }
}
