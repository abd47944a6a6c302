// Stand-in for the game's employees (Il2CppScheduleOne.Employees): the four roles, their property, pay, work state
// and idle reasons, and the manager that lists them. Each update runs the active task or starts an enabled one or the
// next one; with none the employee submits its work issue, and at the end of the day it goes home instead.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Tools;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.Employees
{
    public class Employee : NPC
    {
        /// <summary>One reason the employee gives for not working, with its fix and priority.</summary>
        public class NoWorkReason : Il2CppSystem.Object
        {
            public string Reason;
            public string Fix;
            public int Priority;

            public NoWorkReason(string reason, string fix, int priority)
            {
                Reason = reason;
                Fix = fix;
                Priority = priority;
            }
        }

        public Il2CppScheduleOne.Property.Property AssignedProperty;
        public int EmployeeIndex;
        public float DailyWage;
        public float SigningFee;
        public bool Fired;
        public int TicksSinceLastWork;
        public Transform cachedNPCSpawnPoint;
        public IdleBehaviour WaitOutside;
        public MoveItemBehaviour MoveItemBehaviour;
        public FloatStack WorkSpeedController = new FloatStack(1f);
        public List<NoWorkReason> WorkIssues = new List<NoWorkReason>();
        public EmployeeHome home;

        public EmployeeHome GetHome() => home;

        /// <summary>Joins the property's employee list and takes the idle point at its index there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignProperty(Il2CppScheduleOne.Property.Property prop)
        {
            AssignedProperty = prop;
            if (!prop.Employees.Contains(this)) prop.Employees.Add(this);
            EmployeeIndex = prop.Employees.IndexOf(this);
            if (WaitOutside != null) WaitOutside.IdlePoint = prop.EmployeeIdlePoints[EmployeeIndex];
            cachedNPCSpawnPoint = prop.NPCSpawnPoint;
        }

        /// <summary>Leaves the property and stops working.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            Fired = true;
            if (AssignedProperty != null) AssignedProperty.Employees.Remove(this);
            AssignedProperty = null;
        }

        /// <summary>
        /// One work update: at the end of the day the employee walks home; otherwise the active task runs, or an enabled
        /// task or the next one starts, and with none the employee submits that it has nothing to do. Counts the ticks
        /// since the employee last had a task running.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateBehaviour()
        {
            WorkIssues.Clear();
            var time = Il2CppScheduleOne.GameTime.TimeManager.Instance;
            if (Behaviour != null && time != null && time.IsEndOfDay)
            {
                Behaviour.activeBehaviour?.Disable();
                if (home != null && Movement != null && Movement.CurrentDestination != home.transform.position) Movement.SetDestination(home.transform.position);
                SubmitNoWorkReason(EWorkIssue.ShiftEnded, EWorkIssueFix.None);
                return;
            }
            if (Behaviour != null && Behaviour.StartEnabled() == null) NextWork()?.Activate();
            if (Behaviour != null && Behaviour.activeBehaviour != null)
            {
                TicksSinceLastWork = 0;
                Behaviour.activeBehaviour.ActiveUpdate();
                return;
            }
            TicksSinceLastWork++;
            SubmitNoWorkReason(EWorkIssue.NothingToDo, EWorkIssueFix.None);
        }

        /// <summary>The task to start next, enabled; null when there is nothing to do.</summary>
        protected virtual Il2CppScheduleOne.NPCs.Behaviour.Behaviour NextWork() => null;

        /// <summary>Adds a reason for not working.</summary>
        public void SubmitNoWorkReason(string reason, string fix)
        {
            WorkIssues.Add(new NoWorkReason(reason, fix, 0));
        }

        /// <summary>Adds a reason for not working, worded from the issue and its fix.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubmitNoWorkReason(EWorkIssue issue, EWorkIssueFix fix, int priority = 0)
        {
            string reason = issue == EWorkIssue.NothingToDo ? "There's nothing for me to do right now." : issue == EWorkIssue.ShiftEnded ? "My shift is over." : issue.ToString();
            WorkIssues.Add(new NoWorkReason(reason, fix == EWorkIssueFix.None ? "" : fix.ToString(), priority));
        }
    }

    /// <summary>Why an employee does not work.</summary>
    public enum EWorkIssue { NothingToDo, ShiftEnded }

    /// <summary>What the player can do about a work issue.</summary>
    public enum EWorkIssueFix { None }

    /// <summary>The bed or locker an employee goes home to.</summary>
    public class EmployeeHome : MonoBehaviour { }

    public class Botanist : Employee
    {
        public BotanistConfiguration configuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();

        /// <summary>Soil for an assigned pot without it, else the harvest of a pot with buds ready.</summary>
        protected override Il2CppScheduleOne.NPCs.Behaviour.Behaviour NextWork()
        {
            if (configuration == null) return null;
            foreach (var pot in configuration.AssignedPots)
            {
                GrowContainerBehaviour task = null;
                if (pot.SoilLevel <= 0f) task = GetComponent<AddSoilToGrowContainerBehaviour>();
                else if (pot.Plant != null && pot.Plant.ActiveHarvestables.Count > 0 && (task = GetComponent<HarvestPotBehaviour>()) != null)
                {
                    ((HarvestPotBehaviour)task)._pot = pot;
                    ((HarvestPotBehaviour)task)._botanist = this;
                }
                if (task == null) continue;
                task.Container = pot;
                task.Enable();
                return task;
            }
            return null;
        }
    }

    public class Chemist : Employee
    {
        public ChemistConfiguration configuration;
        public StartCauldronBehaviour StartCauldronBehaviour;

        /// <summary>True while one of the chemist's station tasks is running; the cauldron's task is not counted.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAnyWorkInProgress() => Behaviour != null && Behaviour.activeBehaviour != null && Behaviour.activeBehaviour.Active && Behaviour.activeBehaviour != StartCauldronBehaviour;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();
    }

    public partial class Packager : Employee
    {
        public PackagerConfiguration configuration;
        public float PackagingSpeedMultiplier = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();

        /// <summary>Carrying the item of the route the packager asks for, when one is ready.</summary>
        protected override Il2CppScheduleOne.NPCs.Behaviour.Behaviour NextWork()
        {
            if (MoveItemBehaviour == null || Movement == null || Inventory == null) return null;
            var route = GetTransitRouteReady(out var item);
            if (route == null) return null;
            MoveItemBehaviour.Initialize(route, item);
            MoveItemBehaviour.Enable();
            return MoveItemBehaviour;
        }
    }

    public class Cleaner : Employee
    {
        public CleanerConfiguration configuration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateBehaviour() => base.UpdateBehaviour();
    }

    /// <summary>Lists every employee and holds the prefab each role is hired from.</summary>
    public class EmployeeManager : DevUtilities.NetworkSingleton<EmployeeManager>
    {
        public List<Employee> AllEmployees = new List<Employee>();
        public Botanist BotanistPrefab;
        public Chemist ChemistPrefab;
        public Packager PackagerPrefab;
        public Cleaner CleanerPrefab;
    }
}
