// Stand-in for UnityEngine's frame clock. The host loop sets deltaTime and moves time on each frame; each move on
// counts one frame and moves unscaledTime and realtimeSinceStartup by the same span without the time scale.
namespace UnityEngine
{
    public static class Time
    {
        static float _time;

        public static float deltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup => unscaledTime;

        public static float time
        {
            get => _time;
            set
            {
                if (value > _time)
                {
                    unscaledTime += timeScale > 0f ? (value - _time) / timeScale : value - _time;
                    frameCount++;
                }
                _time = value;
            }
        }
    }
}
