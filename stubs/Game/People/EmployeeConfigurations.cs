// Stand-in for the game's employee configurations (Il2CppScheduleOne.Management): the stations, routes and bins each
// role is assigned, with the list fields that cap how many (at the game's limits).
using Il2CppScheduleOne.ObjectScripts;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.Management
{
    public partial class BotanistConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Assigns = new ObjectListField { MaxItems = 8 };
        public List<Pot> AssignedPots = new List<Pot>();
        public List<DryingRack> AssignedRacks = new List<DryingRack>();
        public List<MushroomBed> AssignedBeds = new List<MushroomBed>();
    }

    public class ChemistConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Stations = new ObjectListField { MaxItems = 4 };
        public List<ChemistryStation> ChemStations = new List<ChemistryStation>();
        public List<LabOven> LabOvens = new List<LabOven>();
        public List<Cauldron> Cauldrons = new List<Cauldron>();
        public List<MixingStation> MixStations = new List<MixingStation>();
    }

    public partial class PackagerConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Stations = new ObjectListField { MaxItems = 3 };
        public List<PackagingStation> AssignedStations = new List<PackagingStation>();
        public List<BrickPress> AssignedBrickPresses = new List<BrickPress>();
    }

    public partial class CleanerConfiguration : Il2CppSystem.Object
    {
        public ObjectListField Bins = new ObjectListField { MaxItems = 6 };
    }
}
