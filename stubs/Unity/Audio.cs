// Stand-in for UnityEngine's audio and animation: clips keep their samples, a source keeps its clip and whether it
// plays, an animator keeps its speed and the triggers set on it. Nothing is heard or animated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > _data.Length) return false;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true after Play until Stop is called, because nothing advances playback;
        /// Unity clears it once a non-looping clip reaches its end.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        readonly HashSet<string> _triggers = new HashSet<string>();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>
        /// A trigger stays set until ResetTrigger removes it, while in Unity a transition that uses
        /// the trigger also clears it.
        /// </summary>
        public void SetTrigger(string name) => _triggers.Add(name);
        public void ResetTrigger(string name) => _triggers.Remove(name);
        public bool IsTriggerSet(string name) => _triggers.Contains(name);
    }

    public class YieldInstruction : Il2CppSystem.Object
    {
    }

    /// <summary>A coroutine's wait; m_Seconds is the length the scheduler waits.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        public float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
}
