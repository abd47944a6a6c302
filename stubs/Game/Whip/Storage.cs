// Stand-in for the game's stored items and their tiles (Il2CppScheduleOne.Storage, Il2CppScheduleOne.Building,
// Il2CppScheduleOne.Tiles): a stored item's model with the footprint tiles it covers.
using UnityEngine;

namespace Il2CppScheduleOne.Tiles
{
    public class FootprintTile : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Building
{
    /// <summary>One footprint tile and the grid coordinate it sits at.</summary>
    public class CoordinateFootprintTilePair : Il2CppSystem.Object
    {
        public Vector2 coord;
        public Tiles.FootprintTile footprintTile;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StoredItem : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Building.CoordinateFootprintTilePair> _coordinateFootprintTilePairs =
            new Il2CppSystem.Collections.Generic.List<Building.CoordinateFootprintTilePair>();
    }
}
