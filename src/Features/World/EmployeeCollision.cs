/*
 * Makes employees pass through each other and through placed furniture, on the host only, and
 * undoes each change when its option goes off. Tick runs an employee pass every second and a
 * furniture pass every five seconds of unscaled time. The employee pass makes employee capsules
 * triggers, turns off NavMeshAgent avoidance and shrinks the agent radius, recording by instance
 * id what it changed and the old agent values. The furniture pass switches off enabled
 * NavMeshObstacles under placed items and records them. Turning an option off writes the records
 * back, and a change in the set of obstacles also drops the NavMesh sample cache.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Property;
using ActuallyWorkingEmployees.Networking;
using ActuallyWorkingEmployees.Features.Reliability;

namespace ActuallyWorkingEmployees.Features.World
{
    /// <summary>
    /// Removes employee collision.
    ///
    /// Two kinds, two options, host only:
    ///   DisableEmployeeCollision: employees pass through each other.
    ///                  Reversible: flips the capsules and agents back to normal.
    ///   DisableFurnitureCollision:  the nav-mesh obstacles of placed items
    ///                  are switched off. Reversible: switches them back on.
    ///
    /// On a client nothing is changed and collision stays vanilla.
    /// </summary>
    [WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class EmployeeCollision : IFeature
    {
        internal const string FeatureName = "collision";

        // Agent radius while employee collision is off.
        private const float AgentRadius = 0.15f;

        /// <summary>
        /// Each employee pass also switches avoidance off again where it came back on, so avoidance
        /// can stay on for up to this long.
        /// </summary>
        private const float EmployeePass = 1.0f;
        /// <summary>
        /// A furniture pass only rescans when the item count changed or FurnitureRescan has run
        /// out, so most passes just count items.
        /// </summary>
        private const float FurniturePass = 5.0f;

        // New objects bring new obstacles: a cheap recount tells when to scan.
        private const float FurnitureRescan = 30f;

        /// <summary>
        /// Maps each employee instance id to the colliders this code turned into triggers. An entry
        /// with an empty list still marks the employee as handled, so it is not retried or warned
        /// about again.
        /// </summary>
        private readonly Dictionary<int, List<Collider>> _changedColliders = new Dictionary<int, List<Collider>>();
        /// <summary>
        /// Agent values from before the change, under the same id, written back on restore.
        /// </summary>
        private readonly Dictionary<int, AgentOriginal> _agents = new Dictionary<int, AgentOriginal>();
        /// <summary>
        /// The agent for each id in _agents, kept as a Component and cast back on restore.
        /// </summary>
        private readonly Dictionary<int, Component> _agentOwner = new Dictionary<int, Component>();
        /// <summary>
        /// Only filled when the employee has both an agent and an NPCMovement; these are the
        /// movements whose avoidance flag was switched off.
        /// </summary>
        private readonly Dictionary<int, NPCMovement> _movement = new Dictionary<int, NPCMovement>();
        /// <summary>
        /// Holds only obstacles this code switched from enabled to off, so the restore never
        /// enables one that was already off.
        /// </summary>
        private readonly List<NavMeshObstacle> _disabled = new List<NavMeshObstacle>();
        /// <summary>
        /// Instance ids of items already scanned. Each item is searched once until the option turns
        /// off or Reset runs, so an obstacle added later under a scanned item is not found.
        /// </summary>
        private readonly HashSet<int> _scannedItems = new HashSet<int>();
        /// <summary>
        /// -1 can never equal a real count, so the first furniture pass after a reset or restore
        /// always scans.
        /// </summary>
        private int _lastItemCount = -1;

        /// <summary>
        /// True from the first employee pass with the option on until the restore; it lets Tick run
        /// one more pass after the option goes off.
        /// </summary>
        private bool _employeesChanged;
        private bool _furnitureChanged;
        /// <summary>
        /// Non-null obstacles found on scanned items, enabled or not; used for Status and the log.
        /// </summary>
        private int _obstaclesSeen;

        /// <summary>
        /// The next unscaled times at which each pass or rescan may run; zero lets the first tick
        /// after Reset run both passes at once.
        /// </summary>
        private float _nextEmp;
        private float _nextFurn;
        private float _nextRescan;

        public string Name => FeatureName;

        public void Init() { }

        /// <summary>
        /// Forgets every tracked object and timer without writing anything back to them, so the
        /// next pass starts from an empty record.
        /// </summary>
        public void Reset()
        {
            _changedColliders.Clear();
            _agents.Clear();
            _agentOwner.Clear();
            _movement.Clear();
            _disabled.Clear();
            _scannedItems.Clear();
            _employeesChanged = _furnitureChanged = false;
            _lastItemCount = -1;
            _obstaclesSeen = 0;
            _nextEmp = _nextFurn = _nextRescan = 0f;
        }

        /// <summary>
        /// avoidanceOff counts the tracked movements whose flag is off right now, so it can differ
        /// from agents if avoidance came back since the last pass.
        /// </summary>
        public string Status =>
            "employees=" + (Config.Options.DisableEmployeeCollision.Value ? 1 : 0)
            + " furniture=" + (Config.Options.DisableFurnitureCollision.Value ? 1 : 0)
            + " triggerEmployees=" + _changedColliders.Count
            + " agents=" + _agents.Count
            + " avoidanceOff=" + AvoidanceOffCount()
            + " obstaclesOff=" + _disabled.Count + " obstaclesSeen=" + _obstaclesSeen;

        public void Tick(float dt)
        {
            // Unscaled time, so the pass intervals keep their length when the game's time scale
            // changes.
            float now = Time.unscaledTime;
            bool emp = Config.Options.DisableEmployeeCollision.Value;
            bool furn = Config.Options.DisableFurnitureCollision.Value;
            // When nothing is on and nothing needs undoing, the method returns before the host
            // check, so a client logs its message only while an option is on.
            if (!emp && !_employeesChanged && !furn && !_furnitureChanged) return;
            // Only the host changes collision.
            if (!Net.IsServer)
            {
                Rel.MsgOnce("collision:client",
                    "[collision] not the host, vanilla collision on this client.");
                return;
            }

            // _employeesChanged keeps the pass running once more after the option turns off, so the changes
            // are undone.
            if (now >= _nextEmp && (emp || _employeesChanged))
            {
                // The next time is set before the pass runs, so a pass that throws still waits a
                // full interval before the next try.
                _nextEmp = now + EmployeePass;
                EmployeePassNow(emp);
            }
            if (now >= _nextFurn && (furn || _furnitureChanged))
            {
                _nextFurn = now + FurniturePass;
                FurniturePassNow(furn, now);
            }
        }

        // ------------------------------------------------------------------
        // Employees
        // The movement capsule becomes a trigger, the NavMeshAgent gets a
        // smaller radius and no obstacle avoidance.
        // ------------------------------------------------------------------

        private void EmployeePassNow(bool on)
        {
            // Option off: write back what was recorded and drop the flag, so Tick stops calling
            // this until the option is on again.
            if (!on) { RestoreEmployees(); _employeesChanged = false; return; }
            if (!_employeesChanged) Core.Log?.Msg("[collision] employees pass through each other.");
            _employeesChanged = true;

            foreach (Il2CppScheduleOne.Employees.Employee employee in Rel.Employees())
            {
                int id = employee.GetInstanceID();
                // An id seen before only gets the avoidance check below; its capsule and agent are
                // touched once per employee until the restore.
                if (_changedColliders.ContainsKey(id))
                {
                    // Re-apply: avoidance may have been switched back on.
                    NPCMovement? saved;
                    if (_movement.TryGetValue(id, out saved)
                        && saved != null && saved._obstacleAvoidanceEnabled)
                        saved.SetObstacleAvoidanceEnabled(false);
                    continue;
                }

                // Holds at most the capsule, and only if this code made it a trigger. A capsule
                // that was already a trigger stays out of the list, so the restore leaves it a
                // trigger.
                var list = new List<Collider>(1);
                NPCMovement movement = employee.Movement;
                CapsuleCollider? cap = movement != null ? movement._capsuleCollider : null;
                if (cap == null)
                {
                    Core.WarnOnce("collision:nocapsule:" + id,
                        Rel.Name(employee) + " has no movement capsule; "
                        + "its collision stays vanilla.");
                }
                else if (!cap.isTrigger) { cap.isTrigger = true; list.Add(cap); }
                // Recorded even when empty, so an employee without a capsule is not retried on
                // every pass.
                _changedColliders[id] = list;

                NavMeshAgent? agent = employee.GetComponent<NavMeshAgent>();
                if (agent == null)
                {
                    Core.WarnOnce("collision:noagent:" + id,
                        Rel.Name(employee) + " has no NavMeshAgent; "
                        + "only its capsule was changed.");
                }
                else
                {
                    // The originals are saved before anything is written. With no NPCMovement the
                    // flag is saved as true, but it is never written back, because such an
                    // employee has no _movement entry.
                    _agents[id] = new AgentOriginal
                    {
                        Radius = agent.radius,
                        Priority = agent.avoidancePriority,
                        Avoidance = agent.obstacleAvoidanceType,
                        AvoidanceFlag = movement == null || movement._obstacleAvoidanceEnabled
                    };
                    _agentOwner[id] = agent;
                    // The radius is only ever made smaller: 0.5 becomes 0.15, while 0.1 stays 0.1.
                    if (agent.radius > AgentRadius) agent.radius = AgentRadius;
                    agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
                    agent.avoidancePriority = 0;
                    if (movement == null)
                    {
                        Core.WarnOnce("collision:nomovement:" + id,
                            Rel.Name(employee) + " has no NPCMovement; "
                            + "obstacle avoidance comes back when a player is near.");
                    }
                    else
                    {
                        _movement[id] = movement;
                        movement.SetObstacleAvoidanceEnabled(false);
                    }
                }
            }
        }

        private void RestoreEmployees()
        {
            // Counts only colliders that still exist; destroyed ones compare equal to null in
            // Unity and are skipped.
            int cols = 0;
            foreach (KeyValuePair<int, List<Collider>> kv in _changedColliders)
                foreach (Collider c in kv.Value)
                    if (c != null) { c.isTrigger = false; cols++; }
            // Agents are restored from their saved values whether or not the capsule was changed.
            foreach (KeyValuePair<int, AgentOriginal> kv in _agents)
            {
                Component owner;
                if (_agentOwner.TryGetValue(kv.Key, out owner))
                {
                    // The stored Component is cast back. If the cast gives null, the entry is
                    // skipped and its saved values are dropped by the clear below.
                    NavMeshAgent? agent = owner.TryCast<NavMeshAgent>();
                    if (agent == null) continue;
                    agent.radius = kv.Value.Radius;
                    agent.avoidancePriority = kv.Value.Priority;
                    agent.obstacleAvoidanceType = kv.Value.Avoidance;
                    NPCMovement? saved;
                    if (_movement.TryGetValue(kv.Key, out saved) && saved != null)
                        saved.SetObstacleAvoidanceEnabled(kv.Value.AvoidanceFlag);
                }
            }
            // The employee count includes ids whose collider list was empty.
            Core.Log?.Msg("[collision] employee collision restored on "
                + _changedColliders.Count + " employee(s), " + cols + " collider(s).");
            // Clearing all four maps makes the next switch-on treat every employee as new.
            _changedColliders.Clear();
            _agents.Clear();
            _agentOwner.Clear();
            _movement.Clear();
        }

        private int AvoidanceOffCount()
        {
            int n = 0;
            foreach (KeyValuePair<int, NPCMovement> kv in _movement)
                if (kv.Value != null && !kv.Value._obstacleAvoidanceEnabled) n++;
            return n;
        }

        // ------------------------------------------------------------------
        // Furniture
        // The NavMeshObstacles of placed items are switched off; the cached
        // NavMesh samples are dropped whenever that changes.
        // ------------------------------------------------------------------

        private void FurniturePassNow(bool on, float now)
        {
            if (!on)
            {
                // Only obstacles that still exist are enabled and counted.
                int restored = 0;
                for (int i = 0; i < _disabled.Count; i++)
                    if (_disabled[i] != null) { _disabled[i].enabled = true; restored++; }
                Core.Log?.Msg("[collision] furniture obstacles restored on " + restored + " obstacle(s).");
                // The NavMesh cache is dropped only when at least one obstacle actually came back.
                if (restored > 0) ObstaclesChanged("furniture obstacles are back");
                _disabled.Clear();
                // The scan state is reset too, so switching the option on again rescans every item
                // on its first pass.
                _scannedItems.Clear();
                _lastItemCount = -1;
                _furnitureChanged = false;
                return;
            }
            if (!_furnitureChanged) Core.Log?.Msg("[collision] employees ignore furniture colliders.");
            _furnitureChanged = true;

            int count = CountItems();
            // Rescan only when the total count changed or 30 s passed since the last scan. With 40
            // items and no change the pass returns here; one placed item makes it 41 and a scan
            // runs. A swap that keeps the count at 40 is caught by the timer.
            if (count == _lastItemCount && now < _nextRescan) return;
            _lastItemCount = count;
            _nextRescan = now + FurnitureRescan;
            // Compared after the scan, so the log and the cache drop happen only when new
            // obstacles were switched off.
            int before = _disabled.Count;
            ScanSources();
            if (_disabled.Count != before)
            {
                Core.Log?.Msg("[collision] " + (_disabled.Count - before) + " more obstacle(s) "
                    + "switched off (" + _disabled.Count + " in total, "
                    + _obstaclesSeen + " found).");
                ObstaclesChanged("furniture obstacles were switched off");
            }
        }

        private static void ObstaclesChanged(string why)
        {
            // Taken before the clear, for the log; a null key list counts as zero.
            int n = NavMeshUtility.sampleCacheKeys?.Count ?? 0;
            NavMeshUtility.ClearCache();
            Core.Log?.Msg("[collision] " + n + " cached NavMesh sample(s) dropped: " + why + ".");
            Fix6ReachCache.Forget(why);
        }

        /// <summary>
        /// Number of placed items on all properties and businesses; a
        /// change in it triggers a rescan.
        /// </summary>
        private static int CountItems()
        {
            int n = 0;
            var props = Property.Properties;
            // Null lists and null entries add nothing to the count.
            if (props != null) for (int i = 0; i < props.Count; i++) n += props[i]?.BuildableItems?.Count ?? 0;
            var businesses = Business.Businesses;
            if (businesses != null) for (int i = 0; i < businesses.Count; i++) n += businesses[i]?.BuildableItems?.Count ?? 0;
            return n;
        }

        private void ScanSources()
        {
            var props = Property.Properties;
            if (props != null) for (int i = 0; i < props.Count; i++) ScanItems(props[i]?.BuildableItems);
            var businesses = Business.Businesses;
            if (businesses != null) for (int i = 0; i < businesses.Count; i++) ScanItems(businesses[i]?.BuildableItems);
        }

        private void ScanItems(Il2CppSystem.Collections.Generic.List<BuildableItem>? items)
        {
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                BuildableItem item = items[i];
                // HashSet.Add returns false for an id already scanned, which skips that item.
                if (item == null || !_scannedItems.Add(item.GetInstanceID())) continue;
                // true includes inactive children, so obstacles on hidden parts are switched off
                // too.
                foreach (NavMeshObstacle ob in item.GetComponentsInChildren<NavMeshObstacle>(true))
                {
                    if (ob == null) continue;
                    _obstaclesSeen++;
                    // Obstacles already off are counted as seen but not recorded, so the restore
                    // leaves them off.
                    if (!ob.enabled) continue;
                    ob.enabled = false;
                    _disabled.Add(ob);
                }
            }
        }

        /// <summary>
        /// Agent state saved before the change; AvoidanceFlag is the NPCMovement's avoidance flag
        /// at that time.
        /// </summary>
        private struct AgentOriginal
        {
            internal float Radius;
            internal int Priority;
            internal ObstacleAvoidanceType Avoidance;
            internal bool AvoidanceFlag;
        }
    }
}
