using System;
using System.Collections.Generic;
using HarmonyLib;
using WelteNia;
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne.Management;
using ActuallyWorkingEmployees.Compat;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
namespace ActuallyWorkingEmployees.Features.Reliability
{
    // ----------------------------------------- 6. cache the reachability answer
    //
    // NPCMovement.CanGetTo answers are cached per NPC, coarse position cell, target and
    // proximity for a configurable number of seconds.
    //
    // No entry is stored for a query that throws. After a few failures in a row the cache is
    // bypassed for a pause that starts at 30 s and doubles up to 300 s, during which every
    // call runs the game's original code.
    [SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class Fix6ReachCache : IFeature
    {
        internal const string FeatureName = "fix6-reach-cache";

        private static readonly Dictionary<Key, Entry> _cache = new Dictionary<Key, Entry>();

        private static int _hits;
        private static int _misses;

        public string Name
        {
            get { return FeatureName; }
        }

        public void Init()
        {
        }

        public void Reset()
        {
            // Reset also clears the backoff, so the cache is tried at once afterwards.
            _cache.Clear();
            _failures = 0;
            _retryAt = 0f;
            _backoff = 0f;
        }

        // Nothing to tick.
        public void Tick(float dt)
        {
        }

        public string Status
        {
            get
            {
                return "on=" + (Options.CacheReachability.Value ? 1 : 0)
                     + " hits=" + _hits + " misses=" + _misses + " entries=" + _cache.Count;
            }
        }

        // ------------------------------------------------------------------- key & cache

        internal struct Key : IEquatable<Key>
        {
            internal int Npc;
            internal long Target;
            internal int Cell;
            internal int Prox;

            public bool Equals(Key o)
            {
                return Npc == o.Npc && Target == o.Target && Cell == o.Cell && Prox == o.Prox;
            }

            public override bool Equals(object o)
            {
                return o is Key k && Equals(k);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(Npc, Target, Cell, Prox);
            }
        }

        private struct Entry
        {
            internal bool Result;
            internal float Until;
        }

        private static Key MakeKey(NPCMovement m, long target, float prox)
        {
            Vector3 p = m.transform.position;
            // Cells are 2 m on each axis, for example x = 3.9 gives 1 and x = -0.1 gives -1. An
            // NPC that moves within its cell keeps reusing the answer.
            int cell = HashCode.Combine(
                (int)Math.Floor(p.x / 2f),
                (int)Math.Floor(p.y / 2f),
                (int)Math.Floor(p.z / 2f));
            return new Key
            {
                Npc    = m.GetInstanceID(),
                Target = target,
                Cell   = cell,
                Prox   = (int)Math.Round(prox * 10f),
            };
        }

        // Packs a position rounded to half a metre into one key, 21 bits per axis.
        private static long Quantize(Vector3 v)
        {
            // Half-metre steps, for example 1.26 gives round(2.52) = 3. The mask keeps the low 21
            // bits, so a negative value wraps into that range and coordinates beyond about ±524 km
            // alias.
            long x = (long)Math.Round(v.x * 2f) & 0x1FFFFF;
            long y = (long)Math.Round(v.y * 2f) & 0x1FFFFF;
            long z = (long)Math.Round(v.z * 2f) & 0x1FFFFF;
            return (x << 42) | (y << 21) | z;
        }

        private static int _failures;
        private static float _retryAt;
        private static float _backoff;

        // Failures in a row before the cache is bypassed for a while.
        private const int FailuresBeforeBackoff = 3;

        /// <summary>
        /// Remembers a fresh answer. A stored answer also resets the failure count and the backoff.
        /// </summary>
        internal static void Store(Key key, bool result)
        {
            // At 4096 entries everything is dropped instead of evicting single entries. This
            // bounds memory at the cost of a burst of misses.
            if (_cache.Count >= 4096) _cache.Clear();
            // Until uses Time.time, so the lifetime follows game time and is read again on every
            // store.
            _cache[key] = new Entry { Result = result, Until = Time.time + Options.ReachabilityCacheSeconds.Value };
            _failures = 0;
            // Only a successful store resets the backoff. The pause after the next run of failures
            // restarts at 30 s.
            _backoff = 0f;
        }

        /// <summary>Drops every cached answer and logs why.</summary>
        internal static void Forget(string why)
        {
            if (_cache.Count == 0) return;
            Core.Log?.Msg("[Fix6] " + _cache.Count + " cached path check(s) dropped: " + why + ".");
            _cache.Clear();
        }

        /// <summary>
        /// What a prefix hands to its postfix and finalizer.
        /// </summary>
        internal struct Call
        {
            internal bool Entered;
            internal bool HasKey;
            internal Key Key;
        }

        internal static void Failure(string where, Exception e)
        {
            Core.Failed(where, e);
            // A failure that keeps the count below FailuresBeforeBackoff only increments it. The
            // third failure in a row starts a pause.
            if (++_failures < FailuresBeforeBackoff) return;

            // Successive pauses are 30, 60, 120, 240 and then 300 s, as long as no store resets
            // them in between.
            _backoff = _backoff <= 0f ? 30f : Math.Min(_backoff * 2f, 300f);
            _retryAt = Time.time + _backoff;
            // Cleared so that nothing stored before the failures is served after the pause.
            _cache.Clear();

            Core.Log?.Warning("[Fix6] " + _failures + " failures in a row, the path cache is bypassed for "
                              + _backoff.ToString("F0") + " s and then tried again.");
        }

        private static bool BackedOff()
        {
            // Zero means no pause is pending.
            if (_retryAt <= 0f) return false;
            if (Time.time < _retryAt) return true;

            _retryAt = 0f;
            // The failure count is reset here but the backoff is not, so a new run of failures
            // doubles the previous pause.
            _failures = 0;
            Core.Log?.Msg("[Fix6] the path cache is active again after a pause of " + _backoff.ToString("F0") + " s.");
            return false;
        }

        internal static bool TryGet(NPCMovement m, long target, float prox,
            out bool result, out Key key, out bool hasKey)
        {
            result = false;
            key = default(Key);
            hasKey = false;

            // During a pause hasKey stays false, so the postfix stores nothing and the original's
            // answer is used as is.
            if (BackedOff()) return false;
            if (!Rel.Gate(FeatureName, Options.CacheReachability.Value)) return false;

            var k = MakeKey(m, target, prox);
            // An expired entry counts as a miss and is overwritten by the next store.
            if (_cache.TryGetValue(k, out var e) && e.Until > Time.time)
            {
                _hits++;
                result = e.Result;
                return true;
            }

            _misses++;
            key = k;
            hasKey = true;
            return false;
        }

        internal static long Target(Vector3 v)
        {
            return Quantize(v);
        }

        internal static long Target(ITransitEntity e)
        {
            // The entity is keyed by its native pointer, so a new object at the same address would
            // match a stale entry. A null entity maps to 0.
            return e != null ? e.Pointer.ToInt64() : 0L;
        }
    }

    // ---------------------------------------------------------------- runtime patch
    //
    // A cached answer is served without running the original; a miss runs the original and the
    // postfix stores its result. A nested call is passed through to the game unchanged.

    [HarmonyPatch]
    [SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Awe_Fix6_CanGetToPosition_Patch
    {
        private const string Guard = "fix6.cangetto.position";

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(NPCMovement), nameof(NPCMovement.CanGetTo),
                new[] { typeof(Vector3), typeof(float) });
        }

        private static bool Prefix(NPCMovement __instance, Vector3 position, float proximityReq,
            ref bool __result, out Fix6ReachCache.Call __state)
        {
            __state = default(Fix6ReachCache.Call);
            // A nested call is handed back to the game. The state is not entered, so the
            // postfix and finalizer do nothing and the original runs exactly once.
            if (!Rel.Enter(Guard)) return true;
            __state.Entered = true;
            try
            {
                if (Fix6ReachCache.TryGet(__instance, Fix6ReachCache.Target(position), proximityReq,
                        out bool cachedResult, out var key, out bool hasKey))
                {
                    __result = cachedResult;
                    return false; // answer served from the cache, original not run
                }

                // Copied only on a miss, so on a hit or during a pause the postfix has nothing to
                // store.
                __state.Key = key;
                __state.HasKey = hasKey;
                return true; // run the original; the postfix stores the answer when there is a key
            }
            catch (Exception e)
            {
                Fix6ReachCache.Failure("fix6: CanGetTo(Vector3) prefix", e);
                // The prefix failed before any cached value was served, so running the original
                // gives a correct answer.
                return true; // never break the game, fall through to the original call
            }
        }

        private static void Postfix(bool __result, Fix6ReachCache.Call __state)
        {
            if (!__state.HasKey) return;
            try
            {
                Fix6ReachCache.Store(__state.Key, __result);
            }
            catch (Exception e)
            {
                Fix6ReachCache.Failure("fix6: CanGetTo(Vector3) postfix", e);
            }
        }

        // Runs even when the original throws, so the guard is always released and the exception
        // still propagates.
        private static Exception Finalizer(Fix6ReachCache.Call __state, Exception __exception)
        {
            // Leave only when this passage entered the guard. Otherwise a nested call would
            // release the guard of the outer call still running.
            if (__state.Entered) Rel.Leave(Guard);
            return __exception;
        }
    }

    // ---------------------------------------------------------------- ITransitEntity overload

    [HarmonyPatch]
    [SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Awe_Fix6_CanGetToEntity_Patch
    {
        private const string Guard = "fix6.cangetto.entity";

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(NPCMovement), nameof(NPCMovement.CanGetTo),
                new[] { typeof(ITransitEntity), typeof(float) });
        }

        private static bool Prefix(NPCMovement __instance, ITransitEntity entity, float proximityReq,
            ref bool __result, out Fix6ReachCache.Call __state)
        {
            __state = default(Fix6ReachCache.Call);
            if (!Rel.Enter(Guard)) return true;
            __state.Entered = true;
            try
            {
                if (Fix6ReachCache.TryGet(__instance, Fix6ReachCache.Target(entity), proximityReq,
                        out bool cachedResult, out var key, out bool hasKey))
                {
                    __result = cachedResult;
                    return false;
                }

                __state.Key = key;
                __state.HasKey = hasKey;
                return true;
            }
            catch (Exception e)
            {
                Fix6ReachCache.Failure("fix6: CanGetTo(ITransitEntity) prefix", e);
                return true;
            }
        }

        private static void Postfix(bool __result, Fix6ReachCache.Call __state)
        {
            if (!__state.HasKey) return;
            try
            {
                Fix6ReachCache.Store(__state.Key, __result);
            }
            catch (Exception e)
            {
                Fix6ReachCache.Failure("fix6: CanGetTo(ITransitEntity) postfix", e);
            }
        }

        private static Exception Finalizer(Fix6ReachCache.Call __state, Exception __exception)
        {
            if (__state.Entered) Rel.Leave(Guard);
            return __exception;
        }
    }
}
