// Stand-in for the game's screens (Il2CppScheduleOne.UI.*): the route list, station screens and shops.
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.UI.Management
{
    public partial class RouteListFieldUI : MonoBehaviour { }
    public class RouteEntryUI : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI.Stations
{
    public partial class DryingOperationUI : MonoBehaviour { }
    public class ChemistryStationInterface : Singleton<ChemistryStationInterface> { }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopInterface : MonoBehaviour { }
}
