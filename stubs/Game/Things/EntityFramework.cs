// Stand-in for the game's placed objects (Il2CppScheduleOne.EntityFramework).
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : MonoBehaviour
    {
        /// <summary>A station's kind, its own slots and how many of the last ones are outputs; null for no station.</summary>
        protected virtual (EConfigurableType Kind, List<ItemSlot> Slots, int Outputs)? Station => null;

        /// <summary>A station's empty slots, made with it.</summary>
        protected static List<ItemSlot> Slots(int count)
        {
            var slots = new List<ItemSlot>();
            for (int i = 0; i < count; i++) slots.Add(new ItemSlot());
            return slots;
        }

        /// <summary>A station's class implements the game's transit entity, usable and configurable.</summary>
        protected override Il2CppObjectBase MakeFace(Type type)
        {
            if (Station is not { } station) return null;
            if (type == typeof(ITransitEntity)) return new ITransitEntity(this, station.Slots, station.Outputs);
            if (type == typeof(IUsable)) return new IUsable(this);
            if (type == typeof(IConfigurable)) return new IConfigurable(this, station.Kind);
            return null;
        }
    }
}
