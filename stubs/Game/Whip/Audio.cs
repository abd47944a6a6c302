// Stand-in for the game's sound wrapper (Il2CppScheduleOne.Audio): plays the AudioSource beside it with its multipliers.
using UnityEngine;

namespace Il2CppScheduleOne.Audio
{
    public class AudioSourceController : MonoBehaviour
    {
        public float PitchMultiplier = 1f;
        public float VolumeMultiplier = 1f;

        public void Play()
        {
            var source = GetComponent<AudioSource>();
            if (source == null) return;
            source.pitch = PitchMultiplier;
            source.volume = VolumeMultiplier;
            source.Play();
        }
    }
}
