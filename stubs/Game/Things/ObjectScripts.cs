// Stand-in for the game's stations (Il2CppScheduleOne.ObjectScripts): pots, ovens, racks, mixers and their use locks.
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;

namespace Il2CppScheduleOne.ObjectScripts
{
    public interface IUsable { }
    public class Pot : GrowContainer { }
    public class MushroomBed : GrowContainer { }
    public class LabOven : BuildableItem { }
    public partial class OvenCookOperation : Il2CppSystem.Object { }
    public class ChemistryStation : BuildableItem { }
    public class MixingStation : BuildableItem { }
    public class Cauldron : BuildableItem
    {
        public enum EState { }
    }
    public class PackagingStation : BuildableItem { }
    public class BrickPress : BuildableItem { }
    public partial class DryingRack : BuildableItem { }
}
