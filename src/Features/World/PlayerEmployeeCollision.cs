/*
 * Makes the local player pass through employees by turning off physics collisions between each
 * player collider and each employee collider. Tick calls PassNow at most once a second, and only
 * while the option is on or pairs are still applied. PassNow collects the player's colliders once
 * per player object, then handles only employees not yet in _ignored. That dictionary keeps each
 * employee's colliders so Restore can turn the same pairs back on. Restore clears everything,
 * including the player ID, so the next pass starts over.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.World
{
    /// <summary>
    /// Local player passes through employees: every collider of each employee is set to
    /// ignore the local player's colliders, and the pairs are restored when the option is
    /// turned off or the local player changes.
    /// </summary>
    internal sealed class PlayerEmployeeCollision : IFeature
    {
        internal const string FeatureName = "player-collision";

        // Once a second.
        private const float Pass = 1f;

        /// <summary>
        /// Keyed by employee instance ID; the stored lists are the exact colliders passed to
        /// Physics.IgnoreCollision, so Restore can undo those same pairs.
        /// </summary>
        private readonly Dictionary<int, List<Collider>> _ignored = new();
        private readonly List<Collider> _playerCols = new List<Collider>(2);
        /// <summary>
        /// Zero means no player has been collected yet, and it is set back to zero after a Restore.
        /// </summary>
        private int _playerId;
        /// <summary>
        /// True while pairs may be applied; it keeps Tick running after the option is turned off,
        /// so one more pass can restore the pairs.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// Next unscaled time a pass may run. Example: a pass at 10.2 sets it to 11.2, so calls at
        /// 10.5 return early.
        /// </summary>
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
        /// The host's value counts on a guest.
        /// </summary>
        private static bool On
        {
            get
            {
                if (!Net.IsClientOnly)
                {
                    return Options.PlayersPassThroughEmployees.Value;
                }

                // Any text other than "1" or a case-insensitive "true", including null, reads as
                // off.
                var t = Options.PlayersPassThroughEmployees.HostValueText;
                return t == "1" || string.Equals(t, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public string Status => "on=" + (On ? 1 : 0) + " employees=" + _ignored.Count
                                + " playerColliders=" + _playerCols.Count;

        public void Tick(float dt)
        {
            var want = On;
            if (!want && !_applied)
            {
                return;
            }

            var now = Time.unscaledTime;
            if (now < _next)
            {
                return;
            }

            // Unscaled time keeps the once-a-second pace when the game's time scale is paused or
            // changed.
            _next = now + Pass;
            PassNow(want);
        }

        private void PassNow(bool on)
        {
            if (!on)
            {
                // Restore returns early when nothing was collected, so this pass is cheap when the
                // option was never applied.
                Restore("the option is off");
                _applied = false;
                return;
            }

            var player = Player.Local;
            if (player == null)
            {
                // Nothing to ignore against until the local player exists.
                Reliability.Rel.MsgOnce("player-collision:noplayer",
                    "[player-collision] no local player yet; waiting.");
                return;
            }

            if (player.GetInstanceID() != _playerId)
            {
                // A new player object: the existing pairs belong to the old colliders, so
                // they are restored and the new colliders collected.
                if (_playerId != 0)
                {
                    // This has to run before CollectPlayer, because SetPairs works on the old
                    // _playerCols and CollectPlayer clears that list. Restore also empties
                    // _ignored, so every employee is handled again with the new colliders in this
                    // same pass.
                    Restore("the local player changed");
                }

                // On false the player ID stays unset, so the next pass collects again without
                // calling Restore first.
                if (!CollectPlayer(player))
                {
                    return;
                }

                _playerId = player.GetInstanceID();
            }

            if (!_applied)
            {
                Core.Log?.Msg("[player-collision] players pass through employees ("
                              + _playerCols.Count + " player collider(s)).");
            }

            _applied = true;

            // Every employee that is not handled yet.
            var found = 0;
            foreach (var emp in Reliability.Rel.Employees())
            {
                if (emp == null)
                {
                    continue;
                }

                var key = emp.GetInstanceID();
                if (_ignored.ContainsKey(key))
                {
                    continue;
                }

                var cols = new List<Collider>();
                var mov = emp.Movement;

                // The movement capsule first, then every other collider under the employee.
                if (mov != null && mov._capsuleCollider != null)
                {
                    cols.Add(mov._capsuleCollider);
                }

                // Passing true also includes colliders on inactive objects, so they are already
                // ignored when those objects are later enabled.
                var all = emp.GetComponentsInChildren<Collider>(true);
                for (var i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && !cols.Contains(all[i]))
                    {
                        cols.Add(all[i]);
                    }
                }

                // Employees with no collider are not added to _ignored, so each later pass checks
                // them again; the warning appears only once.
                if (cols.Count == 0)
                {
                    Core.WarnOnce("player-collision:nocols:" + key,
                        Reliability.Rel.Name(emp) + " has no collider; nothing to ignore.");
                    continue;
                }

                // The list is stored after SetPairs, so each stored list holds exactly the
                // colliders that were changed.
                SetPairs(cols, true);
                _ignored[key] = cols;
                found++;
            }

            if (found > 0)
            {
                Core.Log?.Msg("[player-collision] " + found + " more employee(s) ignored by the"
                              + " local player (" + _ignored.Count + " in total).");
            }
        }

        /// <summary>
        /// The colliders that stand for the local player: the
        /// <see cref="Il2CppScheduleOne.PlayerScripts.PlayerMovement.Controller"/> and
        /// <see cref="Player.CapCol"/>.
        /// </summary>
        private bool CollectPlayer(Player player)
        {
            // Clearing first means a retry after a missing controller does not add CapCol a second
            // time.
            _playerCols.Clear();

            var mov = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>
                .Instance;
            if (mov != null && mov.Controller != null)
            {
                _playerCols.Add(mov.Controller);
            }
            else
            {
                Core.WarnOnce("player-collision:nocontroller",
                    "[player-collision] the local player has no CharacterController yet.");
            }

            if (player.CapCol != null)
            {
                _playerCols.Add(player.CapCol);
            }

            // When only CapCol is found, the method returns false below, and no pairs are applied
            // until the controller exists.
            if (_playerCols.Count == 0)
            {
                Core.WarnOnce("player-collision:nocols",
                    "[player-collision] the local player has no collider; nothing to ignore.");
                return false;
            }

            // Without the controller the collection is not done, and the next pass collects again.
            return mov != null && mov.Controller != null;
        }

        /// <summary>
        /// Sets every pair of a player collider and an employee collider. Example: two player
        /// colliders and three employee colliders give six IgnoreCollision calls.
        /// </summary>
        private void SetPairs(List<Collider> employeeCols, bool ignore)
        {
            for (var i = 0; i < _playerCols.Count; i++)
            {
                var pc = _playerCols[i];
                // Destroyed Unity objects compare equal to null, so colliders of despawned objects
                // are skipped.
                if (pc == null)
                {
                    continue;
                }

                for (var j = 0; j < employeeCols.Count; j++)
                {
                    if (employeeCols[j] != null)
                    {
                        Physics.IgnoreCollision(pc, employeeCols[j], ignore);
                    }
                }
            }
        }

        private void Restore(string why)
        {
            if (_ignored.Count == 0 && _playerCols.Count == 0)
            {
                return;
            }

            // The pairs are turned back on against the current _playerCols, which still hold the
            // colliders they were ignored against.
            foreach (var kv in _ignored)
            {
                SetPairs(kv.Value, false);
            }

            Core.Log?.Msg("[player-collision] collision with " + _ignored.Count + " employee(s) restored: "
                          + why + ".");
            _ignored.Clear();
            _playerCols.Clear();
            _playerId = 0;
        }
    }
}
