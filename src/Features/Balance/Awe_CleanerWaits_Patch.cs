/*
 * Hooks MoveNext on five trash-action coroutine classes of the cleaner with one shared postfix.
 * That postfix passes each yielding step to CleanerWaits.Rescale, on the server only.
 * TargetMethods collects the MoveNext declared on each class, skipping any that is not found with
 * a warning. It hands the list to NativeMethods.OnePerAddress, whose result is what Harmony
 * patches. An exception from the rescale goes to Core.Caught and does not leave the game's
 * coroutine.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Networking;
using HarmonyLib;
using MelonLoader;

namespace ActuallyWorkingEmployees.Features.Balance;

// The cleaner's trash actions at once: one shared postfix on the MoveNext of each action's
// coroutine class, the branching happens inside, on the class the instance comes from.
[HarmonyPatch]
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Awe_CleanerWaits_Patch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var targets = new List<MethodBase>();
        Add(targets, typeof(Il2CppScheduleOne.NPCs.Behaviour.PickUpTrashBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObPiObObUnique));
        Add(targets, typeof(Il2CppScheduleOne.NPCs.Behaviour.BagTrashCanBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObBaObObUnique));
        Add(targets, typeof(Il2CppScheduleOne.NPCs.Behaviour.DisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb0));
        Add(targets, typeof(Il2CppScheduleOne.NPCs.Behaviour.DisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb1));
        Add(targets, typeof(Il2CppScheduleOne.NPCs.Behaviour.EmptyTrashGrabberBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObEmObObUnique));
        return NativeMethods.OnePerAddress("cleaner MoveNext", targets);
    }

    private static void Add(List<MethodBase> into, Type t)
    {
        // Only a parameterless MoveNext declared on the class itself is taken, not an inherited
        // one.
        var m = AccessTools.DeclaredMethod(t, nameof(System.Collections.IEnumerator.MoveNext), Type.EmptyTypes);
        if (m == null)
        {
            MelonLogger.Warning($"[Actually Working Employees] {t.Name}.MoveNext not found, the cleaner time options of that action have no effect.");
            return;
        }

        into.Add(m);
    }

    // Runs after a coroutine step that yielded a value (MoveNext returned true), server only.
    private static void Postfix(Il2CppSystem.Object __instance, bool __result)
    {
        // MoveNext returning false means the coroutine finished, so there is no yielded value to
        // rescale; the Net.IsServer check keeps the rescale to the server.
        if (!__result || !Net.IsServer)
        {
            return;
        }

        try
        {
            CleanerWaits.Rescale(__instance);
        }
        catch (Exception ex)
        {
            Core.Caught("balance: cleaner wait", ex);
        }
    }
}
