// Stand-in for S1API's game lifecycle (S1API.Lifecycle): events the host raises around a save load.
using System;

namespace S1API.Lifecycle
{
    public static class GameLifecycle
    {
        /// <summary>Raised by the host just before a save is loaded.</summary>
        public static event Action OnPreLoad;

        /// <summary>The host calls this before it loads a save; every OnPreLoad handler runs.</summary>
        public static void RaisePreLoad() => OnPreLoad?.Invoke();
    }
}
