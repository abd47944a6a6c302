/*
 * Stops employees from colliding with each other and, as a second option, switches off the
 * furniture obstacles they steer around, on the host only. Tick throttles two passes on unscaled
 * time: the employee pass runs once a second and the furniture pass once every five seconds. Each
 * pass records only what it changed, keyed by instance ID. When its option goes off, the next pass
 * walks those records and writes the saved values back. The furniture pass drops the NavMesh
 * sample cache whenever it switches obstacles off or back on.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using UnityEngine.AI;

namespace ActuallyWorkingEmployees.Features.World;

/// <summary>
/// Lets employees pass through each other and, as a separate option, ignore
/// furniture. Host only.
///
/// Each employee's movement capsule becomes a trigger. Its NavMeshAgent gets a
/// radius of at most 0.15, no obstacle avoidance and priority 0. The NPC's own
/// obstacle avoidance is switched off again on every pass, because the game
/// switches it back on.
///
/// The furniture option switches off the NavMeshObstacles on every buildable
/// item of the properties and businesses and clears the NavMesh sample cache.
///
/// Turning an option off puts back exactly what this class changed.
/// </summary>
internal sealed class EmployeeCollision : IFeature
{
    internal const string FeatureName = "collision";

    /// <summary>
    /// A cap, not a fixed size: larger agent radii are lowered to it and smaller ones are left
    /// alone.
    /// </summary>
    private const float AgentRadius = 0.15f;
    private const float EmployeePass = 1f;
    private const float FurniturePass = 5f;
    /// <summary>
    /// Seconds of unscaled time; a furniture pass only rescans when the item count changed or this
    /// long has passed since the last scan.
    /// </summary>
    private const float FurnitureRescan = 30f;

    /// <summary>
    /// Keyed by employee instance ID; the list holds only the colliders this class turned into
    /// triggers and may be empty, but the key alone marks the employee as handled, so later passes
    /// only switch its avoidance off again.
    /// </summary>
    private readonly Dictionary<int, List<Collider>> _changedColliders = new();
    private readonly Dictionary<int, AgentOriginal> _agents = new();
    /// <summary>
    /// Holds the agent as a Component, so RestoreEmployees casts it back with TryCast and skips
    /// agents that were destroyed.
    /// </summary>
    private readonly Dictionary<int, UnityEngine.Component> _agentOwner = new();
    private readonly Dictionary<int, NPCMovement> _movement = new();
    private readonly List<NavMeshObstacle> _disabled = new();
    /// <summary>
    /// Instance IDs of buildable items already scanned, so a rescan only opens items added since.
    /// </summary>
    private readonly HashSet<int> _scannedItems = new();
    /// <summary>
    /// -1 never matches a real count, so the first furniture pass after a start or restore always
    /// scans.
    /// </summary>
    private int _lastItemCount = -1;

    private bool _employeesChanged;
    private bool _furnitureChanged;
    /// <summary>
    /// Counts every non-null obstacle found, enabled or not; only Reset sets it back to zero.
    /// </summary>
    private int _obstaclesSeen;
    private float _nextEmp;
    /// <summary>
    /// Zero lets the first tick after Reset run both passes at once.
    /// </summary>
    private float _nextFurn;
    private float _nextRescan;

    private struct AgentOriginal
    {
        internal float Radius;
        internal int Priority;
        internal ObstacleAvoidanceType Avoidance;
        /// <summary>
        /// NPCMovement's own avoidance flag, written back on restore only if a movement entry
        /// exists for the employee.
        /// </summary>
        internal bool AvoidanceFlag;
    }

    public string Name => FeatureName;

    public void Init() { }

    /// <summary>
    /// Drops the records without writing anything back, so anything still changed stays changed.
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

    public string Status =>
        $"employees={(Config.Options.DisableEmployeeCollision.Value ? 1 : 0)} furniture={(Config.Options.DisableFurnitureCollision.Value ? 1 : 0)} triggerEmployees={_changedColliders.Count} agents={_agents.Count} avoidanceOff={AvoidanceOffCount()} obstaclesOff={_disabled.Count} obstaclesSeen={_obstaclesSeen}";

    public void Tick(float dt)
    {
        // Unscaled time keeps the pass intervals steady when the game's time scale changes.
        float now = Time.unscaledTime;
        bool wantEmp = Config.Options.DisableEmployeeCollision.Value;
        bool wantFurn = Config.Options.DisableFurnitureCollision.Value;
        // Nothing to do while neither pass is on and neither was.
        if (!wantEmp && !_employeesChanged && !wantFurn && !_furnitureChanged)
        {
            return;
        }

        if (!Networking.Net.IsServer)
        {
            // Host-only: a client keeps the game's collision.
            Features.Reliability.Rel.MsgOnce("collision:client", "[collision] not the host, vanilla collision on this client.");
            return;
        }

        // Also runs while the option is off but changes remain, so that pass restores them.
        if (now >= _nextEmp && (wantEmp || _employeesChanged))
        {
            _nextEmp = now + EmployeePass;
            EmployeePassNow(wantEmp);
        }

        if (now >= _nextFurn && (wantFurn || _furnitureChanged))
        {
            _nextFurn = now + FurniturePass;
            FurniturePassNow(wantFurn, now);
        }
    }

    private void EmployeePassNow(bool on)
    {
        if (!on)
        {
            RestoreEmployees();
            _employeesChanged = false;
            return;
        }
        if (!_employeesChanged)
        {
            Core.Log?.Msg("[collision] employees pass through each other.");
        }
        _employeesChanged = true;

        foreach (var e in Features.Reliability.Rel.Employees())
        {
            int id = e.GetInstanceID();
            if (_changedColliders.ContainsKey(id))
            {
                // The game switches obstacle avoidance back on; switch it off again.
                if (_movement.TryGetValue(id, out var m) && m != null && m._obstacleAvoidanceEnabled)
                {
                    m.SetObstacleAvoidanceEnabled(false);
                }
                continue;
            }

            // At most one entry: the movement capsule.
            var changed = new List<Collider>(1);
            NPCMovement movement = e.Movement;
            CapsuleCollider cap = movement != null ? movement._capsuleCollider : null;
            if (cap == null)
            {
                Core.WarnOnce("collision:nocapsule:" + id, Features.Reliability.Rel.Name(e) + " has no movement capsule; its collision stays vanilla.");
            }
            else if (!cap.isTrigger)
            {
                // Only colliders changed here are recorded, so restoring leaves
                // the others as they were.
                cap.isTrigger = true;
                changed.Add(cap);
            }
            // Recorded even when no capsule was changed, so a missing or already-trigger capsule
            // is not checked again on every pass.
            _changedColliders[id] = changed;

            var agent = e.GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                Core.WarnOnce("collision:noagent:" + id, Features.Reliability.Rel.Name(e) + " has no NavMeshAgent; only its capsule was changed.");
                continue;
            }

            // The originals are read before anything below changes them; without this order,
            // restore would write back the modified values.
            _agents[id] = new AgentOriginal
            {
                Radius = agent.radius,
                Priority = agent.avoidancePriority,
                Avoidance = agent.obstacleAvoidanceType,
                AvoidanceFlag = movement == null || movement._obstacleAvoidanceEnabled,
            };
            _agentOwner[id] = agent;
            // A radius of 0.5 becomes 0.15, a radius of 0.1 stays 0.1, and restore writes back 0.5
            // or 0.1 in either case.
            if (agent.radius > AgentRadius)
            {
                agent.radius = AgentRadius;
            }
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            agent.avoidancePriority = 0;

            // Agent changes are kept even without NPCMovement; only the NPC-level avoidance switch
            // is skipped.
            if (movement == null)
            {
                Core.WarnOnce("collision:nomovement:" + id, Features.Reliability.Rel.Name(e) + " has no NPCMovement; obstacle avoidance comes back when a player is near.");
                continue;
            }

            _movement[id] = movement;
            movement.SetObstacleAvoidanceEnabled(false);
        }
    }

    /// <summary>
    /// Puts back only the recorded colliders, agent values and avoidance flags, then clears every
    /// record so the next enabling pass starts fresh.
    /// </summary>
    private void RestoreEmployees()
    {
        int colliders = 0;
        foreach (var kv in _changedColliders)
        {
            foreach (var c in kv.Value)
            {
                // Destroyed colliders compare equal to null in Unity and are skipped without being
                // counted.
                if (c != null)
                {
                    c.isTrigger = false;
                    colliders++;
                }
            }
        }

        foreach (var kv in _agents)
        {
            if (_agentOwner.TryGetValue(kv.Key, out var owner) && owner.TryCast<NavMeshAgent>() is NavMeshAgent agent && agent != null)
            {
                agent.radius = kv.Value.Radius;
                agent.avoidancePriority = kv.Value.Priority;
                agent.obstacleAvoidanceType = kv.Value.Avoidance;
                if (_movement.TryGetValue(kv.Key, out var movement) && movement != null)
                {
                    movement.SetObstacleAvoidanceEnabled(kv.Value.AvoidanceFlag);
                }
            }
        }

        // Logged before the records are cleared, so the counts still hold.
        Core.Log?.Msg($"[collision] employee collision restored on {_changedColliders.Count} employee(s), {colliders} collider(s).");
        _changedColliders.Clear();
        _agents.Clear();
        _agentOwner.Clear();
        _movement.Clear();
    }

    /// <summary>
    /// Counts tracked employees whose NPC avoidance is currently off, which falls if the game
    /// switches it back on between passes.
    /// </summary>
    private int AvoidanceOffCount()
    {
        int n = 0;
        foreach (var kv in _movement)
        {
            if (kv.Value != null && !kv.Value._obstacleAvoidanceEnabled)
            {
                n++;
            }
        }
        return n;
    }

    private void FurniturePassNow(bool on, float now)
    {
        if (!on)
        {
            // Only obstacles this class switched off are switched back on; destroyed ones are
            // skipped.
            int restored = 0;
            for (int i = 0; i < _disabled.Count; i++)
            {
                if (_disabled[i] != null)
                {
                    _disabled[i].enabled = true;
                    restored++;
                }
            }
            Core.Log?.Msg($"[collision] furniture obstacles restored on {restored} obstacle(s).");
            if (restored > 0)
            {
                // The cache is only dropped when at least one obstacle actually came back.
                ObstaclesChanged("furniture obstacles are back");
            }
            _disabled.Clear();
            // Clearing the scanned items and count means turning the option on again rescans every
            // item from scratch.
            _scannedItems.Clear();
            _lastItemCount = -1;
            _furnitureChanged = false;
            return;
        }
        if (!_furnitureChanged)
        {
            Core.Log?.Msg("[collision] employees ignore furniture colliders.");
        }
        _furnitureChanged = true;

        int items = CountItems();
        // With 12 items last time and 12 now before the rescan time, the pass stops here; a 13th
        // item, or reaching the rescan time, lets the scan run.
        if (items == _lastItemCount && now < _nextRescan)
        {
            return;
        }
        _lastItemCount = items;
        _nextRescan = now + FurnitureRescan;

        int before = _disabled.Count;
        // Only new items are opened, so the disabled list grows instead of being rebuilt.
        ScanSources();
        if (_disabled.Count != before)
        {
            Core.Log?.Msg($"[collision] {_disabled.Count - before} more obstacle(s) switched off ({_disabled.Count} in total, {_obstaclesSeen} found).");
            ObstaclesChanged("furniture obstacles were switched off");
        }
    }

    // Cached NavMesh samples were taken with the old obstacles, so they are dropped.
    private static void ObstaclesChanged(string why)
    {
        // Counted before clearing so the log shows how many samples were dropped; a null key
        // collection counts as zero.
        int cached = NavMeshUtility.sampleCacheKeys?.Count ?? 0;
        NavMeshUtility.ClearCache();
        Core.Log?.Msg($"[collision] {cached} cached NavMesh sample(s) dropped: {why}.");
        // The reach cache is told too, since its entries were computed with the old obstacles.
        Features.Reliability.Fix6ReachCache.Forget(why);
    }

    /// <summary>
    /// Sums buildable items over properties and businesses; null entries add nothing, and the sum
    /// is only compared against the previous one.
    /// </summary>
    private static int CountItems()
    {
        int n = 0;
        Il2CppSystem.Collections.Generic.List<Property> properties = Property.Properties;
        if (properties != null)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                n += properties[i]?.BuildableItems?.Count ?? 0;
            }
        }
        Il2CppSystem.Collections.Generic.List<Business> businesses = Business.Businesses;
        if (businesses != null)
        {
            for (int i = 0; i < businesses.Count; i++)
            {
                n += businesses[i]?.BuildableItems?.Count ?? 0;
            }
        }
        return n;
    }

    private void ScanSources()
    {
        Il2CppSystem.Collections.Generic.List<Property> properties = Property.Properties;
        if (properties != null)
        {
            for (int i = 0; i < properties.Count; i++)
            {
                ScanItems(properties[i]?.BuildableItems);
            }
        }
        Il2CppSystem.Collections.Generic.List<Business> businesses = Business.Businesses;
        if (businesses != null)
        {
            for (int i = 0; i < businesses.Count; i++)
            {
                ScanItems(businesses[i]?.BuildableItems);
            }
        }
    }

    private void ScanItems(Il2CppSystem.Collections.Generic.List<BuildableItem> items)
    {
        if (items == null)
        {
            return;
        }
        for (int i = 0; i < items.Count; i++)
        {
            BuildableItem item = items[i];
            // HashSet.Add returns false for an ID already present, so each item is scanned once
            // until the furniture option is turned off.
            if (item == null || !_scannedItems.Add(item.GetInstanceID()))
            {
                continue;
            }
            // The true argument includes inactive children, so obstacles on hidden parts are found
            // as well.
            var obstacles = item.GetComponentsInChildren<NavMeshObstacle>(true);
            for (int j = 0; j < obstacles.Length; j++)
            {
                NavMeshObstacle o = obstacles[j];
                if (o == null)
                {
                    continue;
                }
                _obstaclesSeen++;
                // Only obstacles switched off here are recorded and switched
                // back on later.
                if (o.enabled)
                {
                    o.enabled = false;
                    _disabled.Add(o);
                }
            }
        }
    }
}
