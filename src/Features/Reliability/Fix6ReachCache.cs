/*
 * Briefly remembers the answers of NPCMovement.CanGetTo, so repeated reachability checks from
 * nearly the same place skip the game's path query. Two Harmony patches, one per overload, ask
 * TryGet in the prefix. A live hit replaces the call, and a miss hands a key through __state so
 * the postfix can Store the real answer. Three failures without a successful store in between
 * pause the cache with a growing backoff.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Diagnostics;
using HarmonyLib;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Pathfinding;
using UnityEngine;
using WelteNia;

namespace ActuallyWorkingEmployees.Features.Reliability;

// No entry is stored for a query that throws. After a few failures in a row the cache is
// bypassed for a pause that starts at 30 s and doubles up to 300 s, during which every
// call runs the game's original code.
[SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class Fix6ReachCache : IFeature
{
    internal const string FeatureName = "fix6-reach-cache";

    /// <summary>
    /// Npc is the instance ID, Target comes from Target(), Cell hashes the NPC's 2-unit grid cell,
    /// and Prox is the proximity in tenths.
    /// </summary>
    internal struct Key : IEquatable<Key>
    {
        internal int Npc;
        internal long Target;
        internal int Cell;
        internal int Prox;

        public bool Equals(Key o) => Npc == o.Npc && Target == o.Target
            && Cell == o.Cell && Prox == o.Prox;

        public override bool Equals(object o) => o is Key k && Equals(k);

        public override int GetHashCode() => HashCode.Combine(Npc, Target, Cell, Prox);
    }

    private static readonly Dictionary<Key, Entry> _cache = new();
    private static int _hits;
    private static int _misses;
    /// <summary>
    /// _failures counts failures since the last successful Store or resume; _retryAt of 0 means not
    /// paused; _backoff keeps the last pause length so the next one can double.
    /// </summary>
    private const int FailuresBeforeBackoff = 3;
    private static int _failures;
    private static float _retryAt;
    private static float _backoff;

    public string Name => FeatureName;

    public void Init() { }

    public void Reset()
    {
        _cache.Clear();
        _failures = 0;
        _retryAt = 0f;
        _backoff = 0f;
    }

    public void Tick(float dt) { }

    public string Status => "on=" + (Options.CacheReachability.Value ? 1 : 0)
        + " hits=" + _hits + " misses=" + _misses + " entries=" + _cache.Count;

    /// <summary>
    /// Moving within the same 2-unit cell reuses entries. Example: position (3.5, 0, -1.2) floors
    /// to cell (1, 0, -1), and a proximity of 1.5 becomes 15.
    /// </summary>
    private static Key MakeKey(NPCMovement m, long target, float prox)
    {
        var pos = m.transform.position;
        int cell = HashCode.Combine(
            (int)Math.Floor(pos.x / 2f),
            (int)Math.Floor(pos.y / 2f),
            (int)Math.Floor(pos.z / 2f));
        return new Key
        {
            Npc = m.GetInstanceID(),
            Target = target,
            Cell = cell,
            Prox = (int)Math.Round(prox * 10f),
        };
    }

    /// <summary>
    /// Rounds each axis to half units, keeps the low 21 bits, and packs x, y, z from high to low.
    /// Example: (1.2, 0, -0.5) gives x=2, y=0, and z=-1 masked to 2097151, so the result is
    /// 2&lt;&lt;42 | 2097151.
    /// </summary>
    private static long Quantize(Vector3 v)
    {
        long x = (long)Math.Round(v.x * 2f) & 2097151L;
        long y = (long)Math.Round(v.y * 2f) & 2097151L;
        long z = (long)Math.Round(v.z * 2f) & 2097151L;
        return x << 42 | y << 21 | z;
    }

    /// <summary>
    /// Returns true while paused. On the first call after the pause ends, it clears the retry time
    /// and failure count and resumes, but keeps _backoff so a quick relapse pauses longer.
    /// </summary>
    private static bool BackedOff()
    {
        if (_retryAt <= 0f) return false;
        if (Time.time < _retryAt) return true;
        _retryAt = 0f;
        _failures = 0;
        Core.Log?.Msg("[Fix6] the path cache is active again after a pause of " + _backoff.ToString("F0") + " s.");
        return false;
    }

    /// <summary>
    /// At the third failure the cache pauses for 30 s, and later pauses double up to a 300 s cap:
    /// 30, 60, 120, 240, 300. Each further failure before the count resets starts a new, longer
    /// pause. The cache is emptied so old answers are not used after resuming.
    /// </summary>
    internal static void Failure(string where, Exception e)
    {
        Core.Failed(where, e);
        if (++_failures < FailuresBeforeBackoff) return;
        _backoff = _backoff <= 0f ? 30f : Math.Min(_backoff * 2f, 300f);
        _retryAt = Time.time + _backoff;
        _cache.Clear();
        Core.Log?.Warning("[Fix6] " + _failures + " failures in a row, the path cache is bypassed for "
            + _backoff.ToString("F0") + " s and then tried again.");
    }

    /// <summary>
    /// Carried from prefix to postfix and finalizer: Entered says the guard was taken, and HasKey
    /// says a miss needs storing.
    /// </summary>
    internal struct Call
    {
        internal bool Entered;
        internal bool HasKey;
        internal Key Key;
    }

    /// <summary>
    /// Returns true only for an unexpired hit. A miss returns the key with hasKey set; when paused
    /// or gated off, hasKey stays false so nothing is stored. Expired entries remain until
    /// overwritten or cleared.
    /// </summary>
    internal static bool TryGet(NPCMovement m, long target, float prox, out bool result, out Key key, out bool hasKey)
    {
        result = false;
        key = default;
        hasKey = false;
        if (BackedOff()) return false;
        if (!Rel.Gate(FeatureName, Options.CacheReachability.Value)) return false;
        var k = MakeKey(m, target, prox);
        if (_cache.TryGetValue(k, out var hit) && hit.Until > Time.time)
        {
            _hits++;
            result = hit.Result;
            return true;
        }
        _misses++;
        key = k;
        hasKey = true;
        return false;
    }

    /// <summary>
    /// Remembers a fresh answer. A stored answer also resets the failure count and the backoff.
    /// </summary>
    internal static void Store(Key key, bool result)
    {
        // At 4096 entries the whole cache is dropped instead of evicting single entries.
        if (_cache.Count >= 4096) _cache.Clear();
        _cache[key] = new Entry
        {
            Result = result,
            Until = Time.time + Options.ReachabilityCacheSeconds.Value,
        };
        // A successful store ends a failure streak and resets the pause length so the next pause
        // starts at 30 s again.
        _failures = 0;
        _backoff = 0f;
    }

    /// <summary>
    /// Empties the cache and logs the reason; an empty cache is left alone without logging.
    /// </summary>
    internal static void Forget(string why)
    {
        if (_cache.Count == 0) return;
        Core.Log?.Msg("[Fix6] " + _cache.Count + " cached path check(s) dropped: " + why + ".");
        _cache.Clear();
    }

    internal static long Target(Vector3 v) => Quantize(v);

    /// <summary>
    /// Entities are keyed by their native pointer; a null entity gives 0.
    /// </summary>
    internal static long Target(ITransitEntity e) => e?.Pointer.ToInt64() ?? 0L;

    private struct Entry
    {
        internal bool Result;
        internal float Until;
    }
}

/// <summary>
/// Patches CanGetTo(Vector3, float); the position is quantized to form the target.
/// </summary>
[HarmonyPatch]
internal static class Awe_Fix6_CanGetToPosition_Patch
{
    private const string Guard = "fix6.cangetto.position";

    private static MethodBase TargetMethod()
    {
        return AccessTools.DeclaredMethod(typeof(NPCMovement), "CanGetTo",
            new[] { typeof(Vector3), typeof(float) });
    }

    /// <summary>
    /// Returning false skips the game's check and uses the cached answer. If Rel.Enter refuses the
    /// guard, the original runs without caching. An exception here counts as a failure, and the
    /// original still runs.
    /// </summary>
    private static bool Prefix(NPCMovement __instance, Vector3 position, float proximityReq, ref bool __result,
        out Fix6ReachCache.Call __state)
    {
        __state = default;
        if (!Rel.Enter(Guard)) return true;
        __state.Entered = true;
        try
        {
            if (Fix6ReachCache.TryGet(__instance, Fix6ReachCache.Target(position), proximityReq,
                out bool cached, out var key, out bool hasKey))
            {
                __result = cached;
                return false;
            }
            __state.Key = key;
            __state.HasKey = hasKey;
        }
        catch (Exception e) { Fix6ReachCache.Failure("fix6: CanGetTo(Vector3) prefix", e); }
        return true;
    }

    /// <summary>
    /// On a hit the prefix left HasKey false, so skipped calls store nothing.
    /// </summary>
    private static void Postfix(bool __result, Fix6ReachCache.Call __state)
    {
        if (!__state.HasKey) return;
        try { Fix6ReachCache.Store(__state.Key, __result); }
        catch (Exception e) { Fix6ReachCache.Failure("fix6: CanGetTo(Vector3) postfix", e); }
    }

    /// <summary>
    /// Runs even when the original throws, releases the guard only if this call took it, and passes
    /// the exception on unchanged.
    /// </summary>
    private static Exception Finalizer(Fix6ReachCache.Call __state, Exception __exception)
    {
        if (__state.Entered) Rel.Leave(Guard);
        return __exception;
    }
}

/// <summary>
/// Same flow as the Vector3 patch, keyed by the entity's native pointer.
/// </summary>
[HarmonyPatch]
internal static class Awe_Fix6_CanGetToEntity_Patch
{
    private const string Guard = "fix6.cangetto.entity";

    private static MethodBase TargetMethod()
    {
        return AccessTools.DeclaredMethod(typeof(NPCMovement), "CanGetTo",
            new[] { typeof(ITransitEntity), typeof(float) });
    }

    private static bool Prefix(NPCMovement __instance, ITransitEntity entity, float proximityReq, ref bool __result,
        out Fix6ReachCache.Call __state)
    {
        __state = default;
        if (!Rel.Enter(Guard)) return true;
        __state.Entered = true;
        try
        {
            if (Fix6ReachCache.TryGet(__instance, Fix6ReachCache.Target(entity), proximityReq,
                out bool cached, out var key, out bool hasKey))
            {
                __result = cached;
                return false;
            }
            __state.Key = key;
            __state.HasKey = hasKey;
        }
        catch (Exception e) { Fix6ReachCache.Failure("fix6: CanGetTo(ITransitEntity) prefix", e); }
        return true;
    }

    private static void Postfix(bool __result, Fix6ReachCache.Call __state)
    {
        if (!__state.HasKey) return;
        try { Fix6ReachCache.Store(__state.Key, __result); }
        catch (Exception e) { Fix6ReachCache.Failure("fix6: CanGetTo(ITransitEntity) postfix", e); }
    }

    private static Exception Finalizer(Fix6ReachCache.Call __state, Exception __exception)
    {
        if (__state.Entered) Rel.Leave(Guard);
        return __exception;
    }
}
