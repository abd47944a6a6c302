using HarmonyLib;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs.Behaviour;
using ActuallyWorkingEmployees.Compat;
using System;
using System.Collections.Generic;
namespace ActuallyWorkingEmployees.Features.Reliability;

internal sealed class Fix4StuckItem : IFeature
{
    internal const string FeatureName = "fix4-stuck-item";

    private static int _returned, _sourceFull, _inspected;

    // Set while MoveItemBehaviour.Disable runs. A Deactivate reached from it
    // captures nothing, so only the Disable patch returns the carried item.
    internal static bool InDisable;

    public string Name => FeatureName;

    public void Init() { }
    public void Reset() { /* no per-employee state kept here */ }
    public void Tick(float dt) { /* event-driven only */ }

    public string Status => "on=" + (Config.Options.FixStuckInventoryItem.Value ? 1 : 0) +
        " inspected=" + _inspected + " returned=" + _returned + " sourceFull=" + _sourceFull;

    // What the behaviour carried when it ended: the route and the item it
    // asked for. Captured before the task code runs, because EndTask can
    // reset exactly these fields inside the same Deactivate call.
    internal static Carry Capture(MoveItemBehaviour b)
    {
        if (!Rel.Gate(FeatureName, Config.Options.FixStuckInventoryItem.Value)) return null;
        // Nothing is captured without a route, an item template and a positive grabbed amount.
        // Return then does nothing.
        if (b.assignedRoute == null || b.itemToRetrieveTemplate == null || b.grabbedAmount <= 0) return null;
        // Inside MoveItemBehaviour.Disable, the nested Deactivate captures nothing. Only the
        // Disable patch returns the item, so it is not put back twice.
        if (InDisable) return null;
        return new Carry { Route = b.assignedRoute, Template = b.itemToRetrieveTemplate, Grabbed = b.grabbedAmount };
    }

    internal static void Return(MoveItemBehaviour b, Carry c, string when, bool dev)
    {
        if (c == null) return;
        var npc = b.Npc;
        if (npc == null || npc.Inventory == null)
        {
            Rel.MsgOnce("fix4:noinv", "[fix4-stuck-item] a mover has no NPC inventory, nothing returned.");
            return;
        }
        _inspected++;
        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> slots = npc.Inventory.ItemSlots;
        Il2CppScheduleOne.ItemFramework.ItemInstance item = null;
        int have = 0;
        // Sums every stack that can join the template. For example, stacks of 5 and 3 give have =
        // 8, and the first match serves as the item to copy.
        for (int i = 0; i < slots.Count; i++)
        {
            Il2CppScheduleOne.ItemFramework.ItemSlot slot = slots[i];
            if (slot != null && slot.ItemInstance != null && slot.Quantity > 0 && slot.ItemInstance.CanStackWith(c.Template, false))
            {
                if (item == null) item = slot.ItemInstance;
                have += slot.Quantity;
            }
        }
        if (item == null) return;
        // Never returns more than was grabbed, and never more than the inventory holds. For
        // example, grabbed 10 with have 8 returns 8, and grabbed 4 with have 8 returns 4.
        int ret = Math.Min(c.Grabbed, have);
        ITransitEntity source = c.Route.Source;
        if (Rel.IsGone(source) || source.IsDestroyed)
        {
            Core.Log?.Warning("[Fix4] " + Rel.Name(npc) + " carries " + ret + "x " + item.Name + " but the route's source no longer exists; the item stays.");
            return;
        }
        // The copy carries the returned amount. It is used both to ask for capacity and to insert,
        // so both see the same quantity.
        Il2CppScheduleOne.ItemFramework.ItemInstance copy = item.GetCopy(ret);
        // All or nothing: if the source has room for only part of the amount, nothing is moved.
        if (source.GetOutputCapacityForItem(copy, npc) < ret)
        {
            _sourceFull++;
            Core.Log?.Warning("[Fix4] " + Rel.Name(npc) + " carries " + ret + "x " + item.Name + " and " + source.Name + " has no room for it; the item stays.");
            return;
        }
        // Take the items out of the inventory only once the source's capacity
        // was checked, that way a full source never loses the item.
        int left = ret;
        for (int i = 0; i < slots.Count && left > 0; i++)
        {
            Il2CppScheduleOne.ItemFramework.ItemSlot slot = slots[i];
            if (slot != null && slot.ItemInstance != null && slot.Quantity > 0 && slot.ItemInstance.CanStackWith(c.Template, false))
            {
                // Takes from the stacks in slot order until the returned amount is used up. For
                // example, ret 6 from stacks of 5 and 3 leaves 0 and 2.
                int n = Math.Min(left, slot.Quantity);
                slot.ChangeQuantity(-n, false);
                left -= n;
            }
        }
        // The copy is inserted only after the inventory was reduced by the full returned amount.
        source.InsertItemIntoOutput(copy, npc);
        _returned++;
        string msg = "[Fix4] " + Rel.Name(npc) + " put " + ret + "x " + item.Name + " back into " + source.Name + " (" + when + ").";
        if (dev) Core.Log?.Msg(msg); else Rel.Action("fix4.return", msg);
    }

    internal sealed class Carry
    {
        internal Il2CppScheduleOne.Management.TransitRoute Route;
        internal Il2CppScheduleOne.ItemFramework.ItemInstance Template;
        internal int Grabbed;
    }
}

// ---------------------------------------------------------------------------
// The two finish paths of the game: completed and canceled.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(MoveItemBehaviour), nameof(MoveItemBehaviour.Deactivate))]
internal static class Awe_Fix4_MoveItemDeactivate_Patch
{
    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);
    private static void Prefix(MoveItemBehaviour __instance, out Fix4StuckItem.Carry __state)
    {
        // If Capture throws, the state stays null and the postfix returns nothing.
        __state = null;
        try { __state = Fix4StuckItem.Capture(__instance); }
        catch (Exception e) { Core.Failed("fix4: Deactivate prefix", e); }
    }
    private static void Postfix(MoveItemBehaviour __instance, Fix4StuckItem.Carry __state)
    {
        try { Fix4StuckItem.Return(__instance, __state, "task ended", false); }
        catch (Exception e) { Core.Failed("fix4: Deactivate postfix", e); }
    }
}

// ---------------------------------------------------------------------------
// The paths Deactivate does not cover.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(MoveItemBehaviour), nameof(MoveItemBehaviour.Disable))]
internal static class Awe_Fix4_MoveItemDisable_Patch
{
    // Disable can go through Deactivate; the flag keeps that Deactivate from
    // capturing the item a second time. The finalizer clears the flag even
    // when the game's Disable throws, so it is never left set.

    private static bool Prepare(System.Reflection.MethodBase original) => original == null || NativeMethods.AllowPatch(original);
    private static void Prefix(MoveItemBehaviour __instance, out Fix4StuckItem.Carry __state)
    {
        __state = null;
        try { __state = Fix4StuckItem.Capture(__instance); }
        catch (Exception e) { Core.Failed("fix4: Disable prefix", e); }
        // Set after Capture, so this capture still happens. It stays set for the game's Disable
        // and this patch's Postfix, and the Finalizer clears it.
        Fix4StuckItem.InDisable = true;
    }
    private static void Postfix(MoveItemBehaviour __instance, Fix4StuckItem.Carry __state)
    {
        try { Fix4StuckItem.Return(__instance, __state, "task disabled", false); }
        catch (Exception e) { Core.Failed("fix4: Disable postfix", e); }
    }
    /// <summary>
    /// Returning the exception unchanged lets the game's own error propagate as it would without
    /// the patch.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        Fix4StuckItem.InDisable = false;
        return __exception;
    }
}
