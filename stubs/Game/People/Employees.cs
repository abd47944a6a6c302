// Stand-in for the game's employees (Il2CppScheduleOne.Employees).
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.NPCs;

namespace Il2CppScheduleOne.Employees
{
    public class Employee : NPC
    {
        public Il2CppScheduleOne.Property.Property AssignedProperty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignProperty(Il2CppScheduleOne.Property.Property prop) { AssignedProperty = prop; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire() { AssignedProperty = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateBehaviour() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitNoWorkReason(string reason, string fix, int priority = 0) { }
    }
    public class Botanist : Employee
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();
    }
    public class Chemist : Employee
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAnyWorkInProgress() => false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();
    }
    public class Packager : Employee
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();
    }
    public class Cleaner : Employee
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();
    }
    public class EmployeeManager : DevUtilities.NetworkSingleton<EmployeeManager> { }
}
