/*
 * Rescales the WaitForSeconds that a cleaner coroutine step has just yielded. The action is found
 * by trying a cast of the iterator to each known action class in turn. The new length is the
 * yielded seconds times the kind's time scale, divided by the cleaner work speed option. The
 * before and after seconds are kept per kind and under Any for the preview text from Seen, and
 * Clear resets them. An unknown class, a step yielding nothing or no WaitForSeconds, or a factor
 * of 1 leaves the wait as it is.
 */
using System;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

// The cleaner's waits, scaled per action class: picking a trash item up, filling a
// bag, disposing a full bag, emptying the grabber.
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class CleanerWaits
{
    // The game's own wait lengths: PickUpTrashBehaviour 0.9 s, BagTrashCanBehaviour 3 s,
    // DisposeTrashBagBehaviour 1.2 s.
    private const float PickupVanilla = 0.9f;
    private const float BagVanilla = 3f;
    private const float DisposeVanilla = 1.2f;

    /// <summary>
    /// The enum's int values index _before and _after, so its five members match the arrays' length
    /// of five; Any at 0 holds the latest scaled wait of any kind.
    /// </summary>
    internal enum Kind
    {
        Any, // the last wait of any kind
        Pickup,
        Bag,
        Dispose,
        Grabber
    }

    // The kind's last wait: before -> after seconds, "not seen yet" while none was scaled.
    internal static string Seen(Kind kind) =>
        _after[(int)kind] <= 0f
            ? "not seen yet"
            : FormattableString.Invariant($"last wait {Eff.F(_before[(int)kind])} s -> {Eff.F(_after[(int)kind])} s");

    /// <summary>
    /// Zeroes both arrays, so every kind reads "not seen yet" again.
    /// </summary>
    internal static void Clear()
    {
        Array.Clear(_before, 0, _before.Length);
        Array.Clear(_after, 0, _after.Length);
    }

    // Scales the WaitForSeconds the coroutine step just yielded; the action is told apart
    // by the iterator's class.
    internal static void Rescale(Il2CppSystem.Object iterator)
    {
        var kind = Kind.Any;
        Il2CppSystem.Object current = null;
        // The casts are tried in turn; the first that succeeds sets the kind and reads that
        // iterator's __2__current.
        PickUpTrashBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObPiObObUnique pickup = iterator.TryCast<PickUpTrashBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObPiObObUnique>();
        if (pickup != null)
        {
            kind = Kind.Pickup;
            current = pickup.__2__current;
        }
        else
        {
            BagTrashCanBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObBaObObUnique bag = iterator.TryCast<BagTrashCanBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObBaObObUnique>();
            if (bag != null)
            {
                kind = Kind.Bag;
                current = bag.__2__current;
            }
            else
            {
                DisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb0 disposeFirst = iterator.TryCast<DisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb0>();
                if (disposeFirst != null)
                {
                    kind = Kind.Dispose;
                    current = disposeFirst.__2__current;
                }
                else
                {
                    // A second dispose class also counts as Dispose, so both share one slot in the
                    // arrays.
                    DisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb1 disposeSecond = iterator.TryCast<DisposeTrashBagBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObDiVoObMoInVoBoOb1>();
                    if (disposeSecond != null)
                    {
                        kind = Kind.Dispose;
                        current = disposeSecond.__2__current;
                    }
                    else
                    {
                        EmptyTrashGrabberBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObEmObObUnique grabber = iterator.TryCast<EmptyTrashGrabberBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObEmObObUnique>();
                        if (grabber == null)
                        {
                            // Throttled under its key with 300, so a repeating unknown class does
                            // not flood the log.
                            Throttle.Warn("cleaner waits: type", "A cleaner coroutine patch ran for a class it does not know; its waits are left unchanged.", 300);
                            return;
                        }
                        kind = Kind.Grabber;
                        current = grabber.__2__current;
                    }
                }
            }
        }

        if (current == null)
        {
            return;
        }

        // A yielded value that is not a WaitForSeconds passes through untouched.
        var wfs = current.TryCast<WaitForSeconds>();
        if (wfs == null)
        {
            return;
        }

        // TimeScale scales a bag wait only when it is within 0.001 s of the game's 3 s; any other
        // bag wait changes only by the work speed.
        var before = wfs.m_Seconds;
        // Example: a pickup option of 0.45 s and work speed 1.5 give 0.45 / 0.9 = 0.5, then 0.5 /
        // 1.5 ≈ 0.333, so a 0.9 s wait becomes 0.3 s.
        var factor = TimeScale(kind, before) / Config.Options.CleanerWorkSpeed.Value;
        if (Math.Abs(factor - 1f) < 0.0001f)
        {
            return;
        }

        // The yielded WaitForSeconds is edited in place, not replaced.
        var after = before * factor;
        wfs.m_Seconds = after;
        // A scaled wait is recorded under its own kind and under Any; a wait left unchanged keeps
        // the previous record.
        _before[(int)kind] = before;
        _after[(int)kind] = after;
        _before[(int)Kind.Any] = before;
        _after[(int)Kind.Any] = after;
    }

    // The wait's time scale for its kind (1 for a wait no option covers): the option's
    // seconds over the game's seconds, lower is faster.
    private static float TimeScale(Kind kind, float seconds) =>
        kind switch
        {
            Kind.Pickup => !Vanilla.Active(Config.Options.CleanerTrashPickupTime) ? 1f : Config.Options.CleanerTrashPickupTime.Value / PickupVanilla,
            Kind.Bag => Math.Abs(seconds - BagVanilla) < 0.001f && Vanilla.Active(Config.Options.CleanerBagTime) ? Config.Options.CleanerBagTime.Value / BagVanilla : 1f,
            Kind.Dispose => !Vanilla.Active(Config.Options.CleanerDisposeTime) ? 1f : Config.Options.CleanerDisposeTime.Value / DisposeVanilla,
            Kind.Grabber => Config.Options.CleanerEmptyGrabberTime.Value,
            _ => 1f
        };

    /// <summary>
    /// Seen treats only a positive after value as seen, so a result of zero still reads "not seen
    /// yet".
    /// </summary>
    private static readonly float[] _before = new float[5];
    private static readonly float[] _after = new float[5];
}
