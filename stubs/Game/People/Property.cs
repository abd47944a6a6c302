// Stand-in for the game's properties (Il2CppScheduleOne.Property): each property's employees, idle points, spawn
// point, capacity and placed items; the lists of all and of owned properties, and businesses.
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.Property
{
    public partial class Property : MonoBehaviour
    {
        public static List<Property> Properties = new List<Property>();
        public static List<Property> OwnedProperties = new List<Property>();

        public string PropertyName = "";
        public int EmployeeCapacity = 10;
        public List<Employee> Employees = new List<Employee>();
        public Il2CppReferenceArray<Transform> EmployeeIdlePoints = new Il2CppReferenceArray<Transform>(0);
        public Transform NPCSpawnPoint;
        public List<BuildableItem> BuildableItems = new List<BuildableItem>();
    }

    public class Business : Property
    {
        public static List<Business> Businesses = new List<Business>();
    }
}
