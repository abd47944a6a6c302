/*
 * Works out which station action an employee's current behaviour stands for. Each known behaviour
 * type is tried with TryCast in a fixed order, and the first match wins; a behaviour matching none
 * gives Act.None. The result is cached by native pointer until Clear runs, which
 * BalanceFeature.Reset does. ActSpec pairs an action's time option with the game's own seconds for
 * it, and WorkSpeed.Drive reads both.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.NPCs.Behaviour;

namespace ActuallyWorkingEmployees.Features.Balance
{
    internal static class ActionKinds
    {
        // Which action an employee's active behaviour stands for, classified once and
        // cached by pointer.
        internal static Act Of(Behaviour b)
        {
            // An employee with no active behaviour gives None, and nothing is cached for it.
            if (b == null) return Act.None;
            nint p = b.Pointer;
            Act a;
            if (_cache.TryGetValue(p, out a)) return a;
            a = Classify(b);
            // None results are cached as well, so a behaviour of an unlisted type is not tested
            // again on every sync.
            _cache[p] = a;
            return a;
        }

        /// <summary>
        /// The checks run top to bottom and stop at the first cast that succeeds, so a behaviour
        /// that matched two types would take the earlier one.
        /// </summary>
        private static Act Classify(Behaviour b)
        {
            if (b.TryCast<StartLabOvenBehaviour>() != null)          return Act.LabOvenStart;
            if (b.TryCast<FinishLabOvenBehaviour>() != null)         return Act.LabOvenFinish;
            if (b.TryCast<StartCauldronBehaviour>() != null)         return Act.Cauldron;
            if (b.TryCast<StartChemistryStationBehaviour>() != null) return Act.Chemistry;
            if (b.TryCast<StartMixingStationBehaviour>() != null)    return Act.Mixing;
            if (b.TryCast<StartDryingRackBehaviour>() != null)       return Act.DryingStart;
            if (b.TryCast<UseSpawnStationBehaviour>() != null)       return Act.SpawnStation;
            if (b.TryCast<PackagingStationBehaviour>() != null)      return Act.Packaging;
            if (b.TryCast<BrickPressBehaviour>() != null)            return Act.BrickPress;
            // The floor and shelf transport stage.
            if (b.TryCast<MoveItemBehaviour>() != null)              return Act.MoveItem;
            return Act.None;
        }

        internal static void Clear()
        {
            _cache.Clear();
        }

        /// <summary>
        /// Keyed by the native pointer, not by the managed wrapper, so every wrapper of the same
        /// native object finds the same entry.
        /// </summary>
        private static readonly Dictionary<nint, Act> _cache = new Dictionary<nint, Act>();
    }

    internal sealed class ActSpec
    {
        internal readonly Config.FloatOption Option;
        /// <summary>
        /// The game's own duration of the action, in seconds. WorkSpeed.Drive compares the option's
        /// value against it.
        /// </summary>
        internal readonly float VanillaSeconds;

        internal ActSpec(Config.FloatOption option, float vanillaSeconds)
        {
            Option = option;
            VanillaSeconds = vanillaSeconds;
        }
    }
}
