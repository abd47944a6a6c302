using System.Collections.Generic;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.World;

/// <summary>
/// Lets the local player walk through employees. Every pair of a local player
/// collider (the CharacterController and the player's capsule) and an employee
/// collider is ignored through <c>Physics.IgnoreCollision</c>. The pairs are
/// put back when the option is turned off or the local player changes.
///
/// This is independent of <see cref="EmployeeCollision"/>: nothing here
/// touches <c>isTrigger</c> or any collider's <c>enabled</c>. On a guest the
/// host's setting decides.
/// </summary>
internal sealed class PlayerEmployeeCollision : IFeature
{
    internal const string FeatureName = "player-collision";

    // New recruits are picked up on the next pass.
    private const float Pass = 1f;

    /// <summary>
    /// Keyed by employee instance ID; holds the exact colliders ignored, so restoring puts back the
    /// same pairs.
    /// </summary>
    private readonly Dictionary<int, List<Collider>> _ignored = new();
    private readonly List<Collider> _playerCols = new(2);

    private int _playerId;
    /// <summary>
    /// True while pairs are ignored; a tick with the option off then restores once and clears it.
    /// </summary>
    private bool _applied;
    private float _next;

    public string Name => FeatureName;

    public void Init() { }

    public void Reset()
    {
        _ignored.Clear();
        _playerCols.Clear();
        _playerId = 0;
        _applied = false;
        _next = 0f;
    }

    /// <summary>
    /// A guest reads the host's setting, given as text "1" or "true" in any case; every other value
    /// counts as off.
    /// </summary>
    private static bool On
    {
        get
        {
            if (!Net.IsClientOnly)
            {
                return Config.Options.PlayersPassThroughEmployees.Value;
            }
            string host = Config.Options.PlayersPassThroughEmployees.HostValueText;
            return host == "1" || string.Equals(host, "true", System.StringComparison.OrdinalIgnoreCase);
        }
    }

    public string Status => $"on={(On ? 1 : 0)} employees={_ignored.Count} playerColliders={_playerCols.Count}";

    public void Tick(float dt)
    {
        bool want = On;
        // Nothing to do while the switch is off and never was on.
        if (!want && !_applied)
        {
            return;
        }
        float now = Time.unscaledTime;
        if (now < _next)
        {
            return;
        }
        // Set before the pass, so a failing pass is retried only after a full interval.
        _next = now + Pass;

        PassNow(want);
    }

    private void PassNow(bool on)
    {
        if (!on)
        {
            Restore("the option is off");
            _applied = false;
            return;
        }

        Player? p = Player.Local;
        if (p == null)
        {
            Rel.MsgOnce("player-collision:noplayer", "[player-collision] no local player yet; waiting.");
            return;
        }

        // A new local player has new colliders; the old pairs are put back first.
        if (p.GetInstanceID() != _playerId)
        {
            // 0 means no player collected yet, so there is nothing to put back.
            if (_playerId != 0)
            {
                Restore("the local player changed");
            }
            // The ID is stored only when colliders were found, so a player without colliders is
            // retried on every pass.
            if (!CollectPlayer(p))
            {
                return;
            }
            _playerId = p.GetInstanceID();
        }

        if (!_applied)
        {
            Core.Log?.Msg($"[player-collision] players pass through employees ({_playerCols.Count} player collider(s)).");
        }
        _applied = true;

        int newly = 0;
        foreach (var e in Rel.Employees())
        {
            if (e == null)
            {
                continue;
            }
            int id = e.GetInstanceID();
            // Employees already handled are skipped; their colliders added later are not ignored.
            if (_ignored.ContainsKey(id))
            {
                continue;
            }

            // The movement capsule plus every collider under the employee.
            var employeeCols = new List<Collider>();
            var movement = e.Movement;
            if (movement != null && movement._capsuleCollider != null)
            {
                employeeCols.Add(movement._capsuleCollider);
            }
            var all = e.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // Contains stops the capsule, already added first, from being paired twice.
                if (all[i] != null && !employeeCols.Contains(all[i]))
                {
                    employeeCols.Add(all[i]);
                }
            }
            if (employeeCols.Count == 0)
            {
                Core.WarnOnce("player-collision:nocols:" + id, Rel.Name(e) + " has no collider; nothing to ignore.");
                continue;
            }

            SetPairs(employeeCols, ignore: true);
            _ignored[id] = employeeCols;
            newly++;
        }

        if (newly > 0)
        {
            Core.Log?.Msg($"[player-collision] {newly} more employee(s) ignored by the local player ({_ignored.Count} in total).");
        }
    }

    private bool CollectPlayer(Player player)
    {
        _playerCols.Clear();
        // The CharacterController the player moves with.
        PlayerMovement? pm = PlayerSingleton<PlayerMovement>.Instance;
        if (pm != null && pm.Controller != null)
        {
            _playerCols.Add(pm.Controller);
        }
        else
        {
            Core.WarnOnce("player-collision:nocontroller", "[player-collision] the local player has no CharacterController yet.");
        }
        if (player.CapCol != null)
        {
            _playerCols.Add(player.CapCol);
        }
        if (_playerCols.Count == 0)
        {
            Core.WarnOnce("player-collision:nocols", "[player-collision] the local player has no collider; nothing to ignore.");
            return false;
        }
        // Without the controller the collection is not done, and the next pass collects again.
        return pm != null && pm.Controller != null;
    }

    // Physics.IgnoreCollision works on one pair at a time.
    private void SetPairs(List<Collider> employeeCols, bool ignore)
    {
        for (int a = 0; a < _playerCols.Count; a++)
        {
            Collider? pc = _playerCols[a];
            if (pc == null)
            {
                continue;
            }
            for (int e = 0; e < employeeCols.Count; e++)
            {
                if (employeeCols[e] != null)
                {
                    Physics.IgnoreCollision(pc, employeeCols[e], ignore);
                }
            }
        }
    }

    /// <summary>
    /// Puts back every recorded pair and clears the player colliders, so the next pass collects the
    /// player again.
    /// </summary>
    private void Restore(string why)
    {
        // Nothing was ignored, so there is nothing to log or put back.
        if (_ignored.Count == 0 && _playerCols.Count == 0)
        {
            return;
        }
        foreach (var kv in _ignored)
        {
            SetPairs(kv.Value, ignore: false);
        }
        Core.Log?.Msg($"[player-collision] collision with {_ignored.Count} employee(s) restored: {why}.");
        _ignored.Clear();
        _playerCols.Clear();
        _playerId = 0;
    }
}
