/*
 * A Harmony prefix on HarvestPotBehaviour.OnActionSuccess hands each harvest to HarvestGuard.Run
 * and skips the game's method when Run returns true. Run checks its preconditions, then counts and
 * logs when the plant's product differs from the buds cut. It trims the product to the pot's
 * output capacity, puts it in the output, deactivates the cut buds and sets the botanist's
 * MoveItemBehaviour to carry it to the destination. A throw in Run falls back to the game's
 * method, and the counters feed Status.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Management;
using HarmonyLib;

namespace ActuallyWorkingEmployees.Features.Reliability;

// Replaces HarvestPotBehaviour.OnActionSuccess. The product quantity comes from
// Plant.GetHarvestedProduct, which another mod may change; that yield is kept, but only the
// buds actually cut are deactivated. The product is capped at what the pot's output can take
// (the rest is lost, and logged), and the botanist carries it to the pot's configured
// destination. When a precondition is missing, the game's own method runs.
[HarmonyPatch(typeof(HarvestPotBehaviour), nameof(HarvestPotBehaviour.OnActionSuccess))]
internal static class Awe_HarvestGuard_OnActionSuccess_Patch {
    /// <summary>
    /// A null original passes; for the target method, Compat.NativeMethods.AllowPatch decides
    /// whether the patch is applied.
    /// </summary>
    static bool Prepare(MethodBase original) => original == null || Compat.NativeMethods.AllowPatch(original);

    static bool Prefix(HarvestPotBehaviour __instance, bool __runOriginal) {
        // An earlier prefix already skipped the original, so the guard stays out as well and keeps
        // that skip.
        if (!__runOriginal) return false;
        try {
            // true from Run means the harvest was handled, so returning false skips the game's
            // method.
            return !HarvestGuard.Run(__instance);
        } catch (Exception e) {
            Core.Failed("harvest guard: OnActionSuccess", e);
            return true; // the game's behaviour is no worse than the guard
        }
    }
}

/// <summary>
/// Implements IFeature only to report Status. Init, Reset and Tick do nothing, so nothing here
/// resets the counters.
/// </summary>
internal sealed class HarvestGuard : IFeature {
    internal const string FeatureName = "harvest-guard";

    private static int _harvests;
    private static int _yieldChanged;
    private static int _outputCapped;
    private static int _noDestination;
    /// <summary>
    /// Set by LogOwners so the owner list is logged once; nothing here clears it.
    /// </summary>
    private static bool _ownersLogged;

    public string Name => FeatureName;
    public void Init() { }
    public void Reset() { }
    public void Tick(float dt) { }

    public string Status =>
        $"harvests={_harvests} yieldRaised={_yieldChanged} outputCapped={_outputCapped} noDestination={_noDestination}";

    // false sends the harvest to the game's own method: no pot, no botanist the game can
    // see, no ITransitEntity, or no product.
    internal static bool Run(HarvestPotBehaviour b) {
        var pot = b._pot;
        if (pot == null || pot.Plant == null) { Rel.MsgOnce("harvest:nopot", $"[{FeatureName}] a harvest has no pot or plant, vanilla handles it."); return false; }
        var plant = pot.Plant;
        var botanist = b._botanist;
        if (botanist == null || botanist.MoveItemBehaviour == null) { Rel.MsgOnce("harvest:nobotanist", $"[{FeatureName}] a harvest has no botanist, vanilla handles it."); return false; }
        var source = pot.TryCast<ITransitEntity>();
        if (source == null) { Rel.MsgOnce("harvest:nosource", $"[{FeatureName}] a pot is no transit entity, vanilla handles it."); return false; }

        var quantity = b.GetQuantityToHarvest();
        var product = plant.GetHarvestedProduct(quantity);
        if (product == null) { Rel.MsgOnce("harvest:noproduct", $"[{FeatureName}] {plant.name} gave no product, vanilla handles it."); return false; }

        _harvests++;
        // The active bud indices are copied before any bud is deactivated, so the loop below works
        // on the list as it was at harvest time.
        var active = new List<int>();
        var activeHarvestables = plant.ActiveHarvestables;
        if (activeHarvestables != null)
            for (var i = 0; i < activeHarvestables.Count; i++) active.Add(activeHarvestables[i]);
        // Clamped to 0 and to the active count. Example: asking for 5 with 3 active buds cuts 3,
        // and a negative quantity cuts none.
        var cut = Math.Max(0, Math.Min(quantity, active.Count));
        // Any difference counts, lower yields included. Example: 3 buds cut and a product of 6
        // increments _yieldChanged.
        if (product.Quantity != cut) {
            _yieldChanged++;
            LogOwners(); // once
            Rel.Action("harvest.yield", $"[{FeatureName}] {Rel.Name(botanist)} cut {cut} bud(s) of {plant.name} and the plant gave {product.Quantity}x {product.Name}; another mod changes the harvest yield, AWE keeps it and cuts only the buds.");
        }

        var capacity = source.GetOutputCapacityForItem(product, null);
        if (product.Quantity > capacity) {
            _outputCapped++;
            Core.Log?.Warning($"[{FeatureName}] {pot.name} has room for {capacity} of {product.Quantity}x {product.Name}; the rest of this harvest is lost.");
            // Example: 12 units with room for 10 leave a copy of 10, and the other 2 are dropped.
            // A negative capacity gives a copy of 0.
            product = product.GetCopy(Math.Max(0, capacity));
        }

        // When no room was left nothing is inserted, but the buds are still deactivated below.
        if (product.Quantity > 0) source.InsertItemIntoOutput(product, null);
        // Deactivates the first cut indices of the snapshot. With active buds 4, 7, 9 and cut 2,
        // buds 4 and 7 go.
        for (var i = 0; i < cut; i++) pot.SetHarvestableActive_Server(active[i], false);
        // Nothing went into the output, so there is nothing to carry.
        if (product.Quantity <= 0) return true;

        // Any missing link in the chain, or a selected object that is no ITransitEntity, leaves
        // destination null.
        var destination = pot.Configuration?.TryCast<PotConfiguration>()?.Destination?.SelectedObject?.TryCast<ITransitEntity>();
        if (destination == null) {
            _noDestination++;
            Core.Log?.Warning($"[{FeatureName}] {pot.name} has no destination; {product.Quantity}x {product.Name} stays in the pot's output.");
            // Still returns true: the product is already in the output and the buds are cut, so
            // the game's method stays skipped.
            return true;
        }
        botanist.MoveItemBehaviour.Initialize(new TransitRoute(source, destination), product, -1, true);
        botanist.MoveItemBehaviour.Enable_Networked();
        return true;
    }

    // Which Harmony owners patch GetHarvestedProduct, logged once when the yield first differs
    // from the buds cut. Collected over the base Plant and its two subclasses.
    private static void LogOwners() {
        if (_ownersLogged) return;
        _ownersLogged = true;
        // The SortedSet drops duplicate owner IDs and keeps the log line in a stable order.
        var owners = new SortedSet<string>();
        foreach (var t in new[] { typeof(Il2CppScheduleOne.Growing.Plant),
                typeof(Il2CppScheduleOne.Growing.WeedPlant),
                typeof(Il2CppScheduleOne.Growing.CocaPlant) }) {
            // DeclaredMethod finds only a method that the type declares itself, so a subclass that
            // does not override it is skipped.
            var m = AccessTools.DeclaredMethod(t, nameof(Il2CppScheduleOne.Growing.Plant.GetHarvestedProduct));
            if (m == null) continue;
            // Null when the method has no patches.
            var info = Harmony.GetPatchInfo(m);
            if (info == null) continue;
            foreach (var id in info.Owners) owners.Add(id);
        }
        Core.Log?.Msg($"[{FeatureName}] Harmony owners on Plant.GetHarvestedProduct: " +
                      (owners.Count == 0 ? "none" : string.Join(", ", owners)) + ".");
    }
}
