using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.NPCs.Behaviour;
using MelonLoader;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// Finds the station action an employee's current behaviour performs. Each behaviour type is tried with an
/// interop cast, and the result is cached per native object.
/// </summary>
internal static class ActionKinds
{
    /// <summary>
    /// Keyed by the native object's address, not the managed wrapper, so each behaviour object is
    /// classified once until Clear runs on world reset.
    /// </summary>
    private static readonly Dictionary<nint, Act> _cache = new();

    internal static Act Of(Behaviour? b)
    {
        if (b == null)
        {
            return Act.None;
        }

        var key = b.Pointer;
        if (_cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Behaviours that match no listed type are cached as None too, so later calls skip the
        // casts.
        var kind = Classify(b);
        _cache[key] = kind;
        return kind;
    }

    private static Act Classify(Behaviour b)
    {
        // The first cast that succeeds wins, so a type matching two listed types gets the earlier
        // kind.
        if (b.TryCast<StartLabOvenBehaviour>() != null) return Act.LabOvenStart;
        if (b.TryCast<FinishLabOvenBehaviour>() != null) return Act.LabOvenFinish;
        if (b.TryCast<StartCauldronBehaviour>() != null) return Act.Cauldron;
        if (b.TryCast<StartChemistryStationBehaviour>() != null) return Act.Chemistry;
        if (b.TryCast<StartMixingStationBehaviour>() != null) return Act.Mixing;
        if (b.TryCast<StartDryingRackBehaviour>() != null) return Act.DryingStart;
        if (b.TryCast<UseSpawnStationBehaviour>() != null) return Act.SpawnStation;
        if (b.TryCast<PackagingStationBehaviour>() != null) return Act.Packaging;
        if (b.TryCast<BrickPressBehaviour>() != null) return Act.BrickPress;
        if (b.TryCast<MoveItemBehaviour>() != null) return Act.MoveItem;
        return Act.None;
    }

    /// <summary>Clears the per-instance cache when a world resets.</summary>
    internal static void Clear() => _cache.Clear();
}
