/*
 * Rescales the waits that the cleaner's trash coroutines yield, after each step of those
 * coroutines and on the server only. Awe_CleanerWaits_Patch collects the MoveNext methods of five
 * coroutine iterator types and adds a postfix. Whenever a step produced a value, the postfix
 * passes the iterator to CleanerWaits.Rescale. Rescale works out which action the iterator belongs
 * to, takes the WaitForSeconds it is yielding and changes that wait's length in place. The new
 * length is the old one times the action's time factor divided by the cleaner work speed. The last
 * length before and after each change is kept per Kind for Seen, and Clear empties that record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using CfgCleaner = ActuallyWorkingEmployees.Config.Options;
using Il2CppBagTrashCanBehaviour = Il2CppScheduleOne.NPCs.Behaviour.BagTrashCanBehaviour;
using Il2CppDisposeTrashBagBehaviour = Il2CppScheduleOne.NPCs.Behaviour.DisposeTrashBagBehaviour;
using Il2CppEmptyTrashGrabberBehaviour = Il2CppScheduleOne.NPCs.Behaviour.EmptyTrashGrabberBehaviour;
using Il2CppPickUpTrashBehaviour = Il2CppScheduleOne.NPCs.Behaviour.PickUpTrashBehaviour;
using Net = ActuallyWorkingEmployees.Networking.Net;
using NF = ActuallyWorkingEmployees.Compat.NativeMethods;
using Obj = Il2CppSystem.Object;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// The cleaner's clean-up coroutines yield WaitForSeconds objects. They are rescaled here, right
/// after the coroutine's step method has produced one, by the configured time for that action
/// and the cleaner work speed.
/// </summary>
[global::WelteNia.SourceNoticeAttribute("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ScheduleOne-ActuallyWorkingEmployees, not decompiled code.")]
internal static class CleanerWaits
{
    /// <summary>
    /// Values index _before and _after, so the order must stay Any through Grabber (0 to 4),
    /// matching the array length of 5.
    /// </summary>
    internal enum Kind
    {
        /// <summary>
        /// Slot 0 mirrors whichever action was rescaled last.
        /// </summary>
        Any,
        Pickup,
        Bag,
        /// <summary>
        /// Both dispose iterator types map to this one slot.
        /// </summary>
        Dispose,
        Grabber,
    }

    /// <summary>Live effect text: the last rescaled clean-up wait next to its base.</summary>
    internal static string Seen(Kind kind)
    {
        int i = (int)kind;
        // Only Rescale writes these values, and only when the wait actually changed. A kind whose
        // ratio has stayed at 1 therefore keeps reading "not seen yet", and so does a wait
        // rescaled to zero seconds.
        if (_after[i] <= 0f)
        {
            return "not seen yet";
        }
        return "last wait " + Eff.F(_before[i]) + " s -> " + Eff.F(_after[i]) + " s";
    }

    /// <summary>
    /// Resets every slot, including Any, so all five read "not seen yet" again.
    /// </summary>
    internal static void Clear()
    {
        Array.Clear(_before, 0, _before.Length);
        Array.Clear(_after, 0, _after.Length);
    }

    private static readonly float[] _before = new float[5];

    private static readonly float[] _after = new float[5];

    // Base lengths the configured times are divided by.
    private const float PickupVanilla = 0.9f;

    private const float BagVanilla = 3f;

    private const float DisposeVanilla = 1.2f;

    /// <summary>
    /// Rescales one cleaner clean-up wait. The coroutine is identified by the type of its
    /// compiler-generated iterator; an unknown type warns (throttled) and its wait is left unchanged.
    /// </summary>
    internal static void Rescale(Obj iterator)
    {
        // The checks below try each known iterator type in turn. The first match fixes the kind
        // and the value the step just yielded.
        Kind kind;
        Obj current;
        Il2CppPickUpTrashBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObPiObObUnique
            pickup = iterator.TryCast<Il2CppPickUpTrashBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObPiObObUnique>();
        if (pickup != null)
        {
            kind = Kind.Pickup;
            current = pickup.__2__current;
        }
        else
        {
            Il2CppBagTrashCanBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObBaObObUnique bag =
                iterator.TryCast<Il2CppBagTrashCanBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObBaObObUnique>();
            if (bag != null)
            {
                kind = Kind.Bag;
                current = bag.__2__current;
            }
            else
            {
                Il2CppDisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb0
                    disposeFirst = iterator.TryCast<Il2CppDisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb0>();
                if (disposeFirst != null)
                {
                    kind = Kind.Dispose;
                    current = disposeFirst.__2__current;
                }
                else
                {
                    Il2CppDisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb1
                        disposeSecond = iterator.TryCast<Il2CppDisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb1>();
                    if (disposeSecond != null)
                    {
                        kind = Kind.Dispose;
                        current = disposeSecond.__2__current;
                    }
                    else
                    {
                        Il2CppEmptyTrashGrabberBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObEmObObUnique
                            grabber = iterator.TryCast<Il2CppEmptyTrashGrabberBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObEmObObUnique>();
                        if (grabber == null)
                        {
                            Throttle.Warn("cleaner waits: type", "A cleaner coroutine patch ran for a class it does not know; its waits are left unchanged.", 300f);
                            return;
                        }
                        kind = Kind.Grabber;
                        current = grabber.__2__current;
                    }
                }
            }
        }
        // A step can yield null or something other than a wait. Such values are left as they are.
        if (current == null)
        {
            return;
        }
        WaitForSeconds w = current.TryCast<WaitForSeconds>();
        if (w == null)
        {
            return;
        }
        float seconds = w.m_Seconds;
        // For example, a pickup wait of 0.9 s with pickup time 0.9 gives a factor of 1, so at work
        // speed 2 the ratio is 0.5 and the wait becomes 0.45 s. With pickup time 1.8 at speed 2,
        // the ratio is exactly 1 and nothing changes.
        float ratio = TimeScale(kind, seconds) / CfgCleaner.CleanerWorkSpeed.Value;
        // A ratio within 0.0001 of 1 returns early, so unchanged waits do not overwrite the last
        // recorded change.
        if (Math.Abs(ratio - 1f) < 0.0001f)
        {
            return;
        }
        float result = seconds * ratio;
        // The yielded object is edited in place before the caller of MoveNext reads it, so the
        // coroutine waits the new length.
        w.m_Seconds = result;
        _before[(int)kind] = seconds;
        _after[(int)kind] = result;
        // Any shows the most recent rescale of a cleaner, whatever the action was.
        _before[0] = seconds;
        _after[0] = result;
    }

    /// <summary>
    /// Returns the action's time factor before the work speed is applied. When Vanilla.Active is
    /// false for the option, the factor is 1 and only the work speed changes the wait.
    /// </summary>
    private static float TimeScale(Kind kind, float seconds)
    {
        switch (kind)
        {
            case Kind.Pickup:
                return Vanilla.Active(CfgCleaner.CleanerTrashPickupTime)
                    ? CfgCleaner.CleanerTrashPickupTime.Value / PickupVanilla
                    : 1f;
            // For example, a bag time of 6 gives a factor of 2, so a 3 s wait becomes 6 s at work
            // speed 1. A 1 s wait keeps factor 1.
            case Kind.Bag:
                // Only the 3-second waits follow the bag time; the other bag waits keep their
                // length apart from the work speed.
                return Math.Abs(seconds - BagVanilla) < 0.001f && Vanilla.Active(CfgCleaner.CleanerBagTime)
                    ? CfgCleaner.CleanerBagTime.Value / BagVanilla
                    : 1f;
            case Kind.Dispose:
                return Vanilla.Active(CfgCleaner.CleanerDisposeTime)
                    ? CfgCleaner.CleanerDisposeTime.Value / DisposeVanilla
                    : 1f;
            // With a value of 0.5, for instance, the grabber wait is halved before the work speed
            // is applied.
            case Kind.Grabber:
                // The grabber option is used as the factor itself.
                return CfgCleaner.CleanerEmptyGrabberTime.Value;
            default:
                return 1f;
        }
    }
}

/// <summary>
/// Hooks MoveNext of the cleaner's clean-up coroutines so each yielded wait can be rescaled.
/// </summary>
[HarmonyLib.HarmonyPatch]
[global::WelteNia.SourceNoticeAttribute("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ScheduleOne-ActuallyWorkingEmployees, not decompiled code.")]
internal static class Awe_CleanerWaits_Patch
{
    /// <summary>
    /// Harmony calls this to learn which methods to patch. The result is the list of MoveNext
    /// methods found, passed through NF.OnePerAddress.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        var t = new List<System.Reflection.MethodBase>();
        Add(t, typeof(Il2CppPickUpTrashBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObPiObObUnique));
        Add(t, typeof(Il2CppBagTrashCanBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObBaObObUnique));
        Add(t, typeof(Il2CppDisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb0));
        Add(t, typeof(Il2CppDisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb1));
        Add(t, typeof(Il2CppEmptyTrashGrabberBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObEmObObUnique));
        return NF.OnePerAddress("cleaner MoveNext", t);
    }

    /// <summary>
    /// Only a MoveNext declared on the type itself with no parameters is taken. A missing one is
    /// logged and skipped, so the other actions are still patched.
    /// </summary>
    private static void Add(List<System.Reflection.MethodBase> into, Type t)
    {
        System.Reflection.MethodBase m = HarmonyLib.AccessTools.DeclaredMethod(t, "MoveNext", Type.EmptyTypes);
        if (m == null)
        {
            MelonLoader.MelonLogger.Warning("[Actually Working Employees] " + t.Name + ".MoveNext not found, the cleaner time options of that action have no effect.");
            return;
        }
        into.Add(m);
    }

    /// <summary>
    /// __result is MoveNext's return value. False means the coroutine has ended and has yielded
    /// nothing new to rescale.
    /// </summary>
    private static void Postfix(Obj __instance, bool __result)
    {
        // Only the server rescales the waits.
        if (!__result || !Net.IsServer)
        {
            return;
        }
        // Exceptions are caught here so that they do not escape into the game's coroutine step.
        try
        {
            CleanerWaits.Rescale(__instance);
        }
        catch (Exception e)
        {
            Core.Caught("balance: cleaner wait", e);
        }
    }
}
