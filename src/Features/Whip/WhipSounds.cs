using System;
using System.IO;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Whip;

/// <summary>
/// The whip's sounds. The swing can wear a recorded clip shipped with the mod; without one, and
/// for the crack and the thump, the clips are synthesised here from noise and a low tone.
/// </summary>
internal static class WhipSounds
{
    private const int Rate = 44100;

    // A recorded whip, embedded in the mod as a 16-bit PCM wave file; none ships by default.
    private const string RecordedResource = "ActuallyWorkingEmployees.Assets.whip.wav";

    private static AudioClip _recorded, _air, _crack, _thump;
    private static bool _recordedLooked;

    /// <summary>Where the crack comes from, for the log.</summary>
    internal static string CrackSource => _crack != null ? "synthetic crack" : "no crack";

    /// <summary>The recorded clip, or null when the mod carries none.</summary>
    internal static AudioClip Recorded()
    {
        if (_recordedLooked) return _recorded;
        _recordedLooked = true;
        try
        {
            using var stream = typeof(WhipSounds).Assembly.GetManifestResourceStream(RecordedResource);
            if (stream == null) return null;
            using var reader = new BinaryReader(stream);
            // RIFF header, then chunks: "fmt " gives channels and rate, "data" the samples.
            reader.ReadBytes(12);
            int channels = 1, rate = Rate;
            while (stream.Position + 8 <= stream.Length)
            {
                var id = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    reader.ReadInt16();
                    channels = reader.ReadInt16();
                    rate = reader.ReadInt32();
                    reader.ReadBytes(size - 8);
                }
                else if (id == "data")
                {
                    var data = new float[size / 2];
                    for (int i = 0; i < data.Length; i++) data[i] = reader.ReadInt16() / 32768f;
                    _recorded = AudioClip.Create("AWEWhipRecorded", data.Length / channels, channels, rate, false);
                    _recorded.SetData(data, 0);
                    break;
                }
                else reader.ReadBytes(size);
            }
        }
        catch (Exception ex) { Core.Caught("whip: read the recorded sound", ex); }
        return _recorded;
    }

    /// <summary>The swing: a soft rush of noise that swells and fades.</summary>
    internal static AudioClip Air() => _air ??= Make("AWEWhipAirClip", 0.25f, (t, n) => n * Mathf.Sin(Mathf.PI * t / 0.25f) * 0.6f, 0.5f);

    /// <summary>The crack: a sharp burst of noise with a very fast decay.</summary>
    internal static AudioClip Crack() => _crack ??= Make("AWEWhipCrackClip", 0.12f, (t, n) => n * Mathf.Exp(-t * 60f), 1f);

    /// <summary>The thump on the body: a low tone under a little noise, quickly damped.</summary>
    internal static AudioClip Thump() => _thump ??= Make("AWEWhipThumpClip", 0.15f,
        (t, n) => (Mathf.Sin(2f * Mathf.PI * 80f * t) * 0.8f + n * 0.2f) * Mathf.Exp(-t * 30f), 1f);

    // Samples f(time, noise) over the length. The noise is smoothed by the given amount
    // (0 keeps all the highs, toward 1 it gets duller), and a fixed seed keeps each clip the same.
    private static AudioClip Make(string name, float seconds, Func<float, float, float> f, float smooth)
    {
        var rng = new System.Random(name.Length * 7919);
        var data = new float[(int)(seconds * Rate)];
        float noise = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            noise = Mathf.Lerp((float)rng.NextDouble() * 2f - 1f, noise, smooth);
            data[i] = Mathf.Clamp(f(i / (float)Rate, noise), -1f, 1f);
        }
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
