// Stand-in for the game's stations (Il2CppScheduleOne.ObjectScripts): pots, ovens, racks, mixers and their use locks.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.StationFramework;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>A station one user works at; Il2CppInterop makes the game's interface a class.</summary>
    public class IUsable : Il2CppSystem.Object
    {
        public NetworkObject NPCUserObject;
        public NetworkObject PlayerUserObject;

        public bool IsInUse => NPCUserObject != null || PlayerUserObject != null;

        public void SetNPCUser(NetworkObject npcObject) => NPCUserObject = npcObject;
    }

    public class Pot : GrowContainer
    {
        public float GrowSpeedMultiplier = 1f;
    }

    public class MushroomBed : GrowContainer
    {
        public ShroomColony CurrentColony;
    }

    public class LabOven : BuildableItem { }

    /// <summary>What an oven cooks and for how long, in minutes.</summary>
    public class CookableModule : Il2CppSystem.Object
    {
        public int CookTime;
    }

    public partial class OvenCookOperation : Il2CppSystem.Object
    {
        public CookableModule Cookable;
        public int cookDuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCookDuration()
        {
            cookDuration = Cookable != null ? Cookable.CookTime : 0;
            return cookDuration;
        }
    }

    public class ChemistryStation : BuildableItem { }

    public class MixingStation : BuildableItem
    {
        public int MaxMixQuantity = 10;
        public int MixTimePerItem = 1;
    }

    public class Cauldron : BuildableItem
    {
        public enum EState { AwaitingIngredients, InProgress, Completed }

        public int CookTime = 360;
    }

    public class PackagingStation : BuildableItem { }
    public class BrickPress : BuildableItem { }

    /// <summary>One batch drying on a rack; Time is the minutes it has dried.</summary>
    public class DryingOperation : Il2CppSystem.Object
    {
        public float Time;
    }

    public partial class DryingRack : BuildableItem
    {
        public List<DryingOperation> DryingOperations = new List<DryingOperation>();
        public const float DryTime = 720f;
        public float DryMultiplier = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDryMultiplier() => DryMultiplier;

        /// <summary>Each operation dries on by the passed minutes at the rack's rate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTimePass(int minutes)
        {
            float m = GetDryMultiplier();
            for (int i = 0; i < DryingOperations.Count; i++)
                if (DryingOperations[i] != null) DryingOperations[i].Time += minutes * m;
        }
    }
}
