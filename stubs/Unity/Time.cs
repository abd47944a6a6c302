// Stand-in for UnityEngine's frame clock; the host loop sets deltaTime each frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float time { get; set; }
    }
}
