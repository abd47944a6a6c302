using System.Collections.Generic;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

// Log throttle keyed by time, shared by every balance feature that can repeat.
// Unscaled time: Time.timeScale = 0 must not silence a warning forever.
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class Throttle
{
    /// <summary>
    /// Holds, for each key, the unscaled time before which that key stays silent.
    /// </summary>
    private static readonly Dictionary<string, float> _next = new();

    private static bool Due(string key, float every)
    {
        float now = Time.unscaledTime;
        // A key not seen before is always due; the first message for every key is logged.
        if (_next.TryGetValue(key, out float t) && now < t)
            return false;
        // The window starts at this message, so messages spaced closer than every are dropped
        // rather than queued.
        _next[key] = now + every;
        return true;
    }

    internal static void Info(string key, string message, float every = 30f)
    {
        if (!Due(key, every))
            return;
        Core.Log?.Msg("[" + key + "] " + message);
    }

    internal static void Warn(string key, string message, float every = 30f)
    {
        if (!Due(key, every))
            return;
        Core.Log?.Warning("[" + key + "] " + message);
    }
}
