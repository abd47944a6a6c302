// Stand-in for the members of the game's people types (NPCs, employees and their configurations, player, property,
// registry) that read items, routes and stations.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.NPCs
{
    public partial class NPCMovement
    {
        /// <summary>True when one of the entity's access points can be reached.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanGetTo(ITransitEntity entity, float proximityReq = 1f)
        {
            if (entity == null || entity.AccessPoints == null) return false;
            for (int i = 0; i < entity.AccessPoints.Length; i++)
                if (entity.AccessPoints[i] != null && CanGetTo(entity.AccessPoints[i].position, proximityReq)) return true;
            return false;
        }
    }

    public partial class NPCInventory
    {
        /// <summary>How many of the item still fit: room in empty slots and in slots holding the same item.</summary>
        public int GetCapacityForItem(ItemInstance item)
        {
            int n = 0;
            for (int i = 0; i < ItemSlots.Count; i++)
            {
                if (ItemSlots[i] != null) n += ItemSlots[i].GetCapacityForItem(item);
            }
            return n;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public partial class MoveItemBehaviour
    {
        public bool CanGetToSource(TransitRoute route) => Npc != null && Npc.Movement != null && Npc.Movement.CanGetTo(route.Source, 1f);

        public bool CanGetToDestination(TransitRoute route) => Npc != null && Npc.Movement != null && Npc.Movement.CanGetTo(route.Destination, 1f);
    }

    public partial class HarvestPotBehaviour
    {
        /// <summary>As many as the plant has buds ready.</summary>
        public int GetQuantityToHarvest() => _pot != null && _pot.Plant != null && _pot.Plant.ActiveHarvestables != null ? _pot.Plant.ActiveHarvestables.Count : 0;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public partial class PlayerInventory
    {
        public bool isAnythingEquipped => equippedSlot != null && equippedSlot.ItemInstance != null;
    }
}

namespace Il2CppScheduleOne
{
    public partial class Registry
    {
        public static ItemDefinition GetItem(string ID)
        {
            if (Instance == null) return null;
            foreach (var def in Instance.ItemRegistry)
                if (def != null && def.ID == ID) return def;
            return null;
        }
    }
}

namespace Il2CppScheduleOne.Employees
{
    public partial class Packager
    {
        /// <summary>The first route with an item ready to move that the packager can walk and has room to carry.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AdvancedTransitRoute GetTransitRouteReady(out ItemInstance item)
        {
            item = null;
            var routes = configuration?.Routes?.Routes;
            if (routes == null) return null;
            for (int i = 0; i < routes.Count; i++)
            {
                var route = routes[i];
                var ready = route?.GetItemReadyToMove();
                if (ready == null) continue;
                if (!Movement.CanGetTo(route.Source, 1f) || !Movement.CanGetTo(route.Destination, 1f)) continue;
                if (Inventory.GetCapacityForItem(ready) <= 0) continue;
                item = ready;
                return route;
            }
            return null;
        }
    }
}

namespace Il2CppScheduleOne.Management
{
    public partial class BotanistConfiguration
    {
        public List<MushroomSpawnStation> AssignedSpawnStations = new List<MushroomSpawnStation>();
    }

    public partial class PackagerConfiguration
    {
        public RouteListField Routes = new RouteListField();
    }

    public partial class CleanerConfiguration
    {
        public List<TrashContainerItem> binItems = new List<TrashContainerItem>();
    }
}

namespace Il2CppScheduleOne.Property
{
    public partial class Property
    {
        public List<IConfigurable> Configurables = new List<IConfigurable>();
    }
}
