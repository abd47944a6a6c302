// Stand-in for the game's clock and sleep (Il2CppScheduleOne.GameTime): the time of day as hhmm (4 AM = 400 ends the
// day), the days gone by, skipping to a time with its callbacks, and the sleep in progress.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : DevUtilities.NetworkSingleton<TimeManager>
    {
        public const int EndOfDayTime = 400;

        public int _CurrentTime_k__BackingField = 700;
        public int ElapsedDays;
        public System.Action onMinutePass;
        public System.Action onDayPass;

        public int CurrentTime => _CurrentTime_k__BackingField;

        public bool IsEndOfDay => CurrentTime == EndOfDayTime;

        /// <summary>Minutes since the start of the first day, each day counted from 4 AM.</summary>
        public int GetTotalMinSum() => ElapsedDays * 1440 + FromDayStart(CurrentTime);

        /// <summary>Moves the clock to the time; a time not later than now (counted from 4 AM) is on the next day.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SkipToTimeAndSync(int time)
        {
            bool nextDay = FromDayStart(time) <= FromDayStart(CurrentTime);
            _CurrentTime_k__BackingField = time;
            if (nextDay)
            {
                ElapsedDays++;
                onDayPass?.Invoke();
            }
            onMinutePass?.Invoke();
        }

        static int FromDayStart(int hhmm) => ((hhmm / 100) * 60 + hhmm % 100 - 240 + 1440) % 1440;
    }

    public class SleepController : DevUtilities.NetworkSingleton<SleepController>
    {
        public bool IsSleepInProgress;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___StartSleep_2166136261() { IsSleepInProgress = true; }
    }
}
