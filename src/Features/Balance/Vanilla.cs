/*
 * Keeps the first value seen for each pair of object instance and VSlot, so values a balance
 * feature writes later never become the baseline. Of stores the live value on first sight and
 * returns the stored value afterwards. Want returns the desired value while the option is active,
 * otherwise that stored value, which lets a caller put back the original when the option is turned
 * off. Prefab values sit in a separate dictionary that Clear leaves alone.
 */
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

// The vanilla value of a field, remembered once per object for the session.
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Vanilla
{
    /// <summary>
    /// Unity instance ID plus slot; two slots of one object give two distinct keys.
    /// </summary>
    private readonly struct Key : System.IEquatable<Key>
    {
        private readonly int _id;
        private readonly VSlot _slot;

        internal Key(int id, VSlot slot)
        {
            _id = id;
            _slot = slot;
        }

        public bool Equals(Key o) => _id == o._id && _slot == o._slot;

        public override bool Equals(object o) => o is Key k && Equals(k);

        /// <summary>
        /// Example: ID 5 in slot 2 hashes to 5 * 31 + 2 = 157.
        /// </summary>
        public override int GetHashCode() => _id * 31 + (int)_slot;
    }

    private static readonly Dictionary<Key, float> _values = new();

    private static readonly Dictionary<Key, float> _prefabValues = new();

    /// <summary>
    /// Only the first live value is stored; on later calls the live argument is ignored.
    /// </summary>
    internal static float Of(Object owner, VSlot slot, float live)
    {
        var key = new Key(owner.GetInstanceID(), slot);
        if (!_values.TryGetValue(key, out float v))
        {
            v = live;
            _values[key] = v;
        }
        return v;
    }

    internal static int Of(Object owner, VSlot slot, int live)
    {
        // Passes through the float overload, so int and float calls on the same key share one
        // stored value.
        return (int)Of(owner, slot, (float)live);
    }

    internal static void Set(Object owner, VSlot slot, float value)
    {
        _values[new Key(owner.GetInstanceID(), slot)] = value;
    }

    internal static float OfPrefab(Object prefab, VSlot slot, float live)
    {
        var key = new Key(prefab.GetInstanceID(), slot);
        if (!_prefabValues.TryGetValue(key, out float v))
        {
            v = live;
            _prefabValues[key] = v;
        }
        return v;
    }

    /// <summary>
    /// Of runs even when inactive, so the vanilla value is captured before any desired value is
    /// written.
    /// </summary>
    internal static float Want(Object owner, VSlot slot, float live, bool active, float desired)
    {
        float vanilla = Of(owner, slot, live);
        return active ? desired : vanilla;
    }

    internal static int Want(Object owner, VSlot slot, int live, bool active, int desired)
    {
        int vanilla = Of(owner, slot, live);
        return active ? desired : vanilla;
    }

    /// <summary>
    /// Differences within 0.0001 count as default; example: default 1, value 1.00005 gives
    /// inactive.
    /// </summary>
    internal static bool Active(FloatOption o) => System.Math.Abs(o.Value - o.Default) > .0001f;

    internal static bool Active(IntOption o) => o.Value != o.Default;

    /// <summary>
    /// Only per-instance values are dropped; prefab values stay for the session.
    /// </summary>
    internal static void Clear() => _values.Clear();
}
