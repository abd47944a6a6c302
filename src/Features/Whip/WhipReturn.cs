using ActuallyWorkingEmployees.Features.Reliability;
using Il2CppScheduleOne.Employees;

namespace ActuallyWorkingEmployees.Features.Whip;

/// <summary>
/// Sends a worker who was whipped too often back to his waiting spot: his work tasks are
/// released and he walks to his idle point.
/// </summary>
internal static class WhipReturn
{
    private static int _sent, _failed;

    internal static string Status => $"returns={_sent} returnFailed={_failed}";

    internal static void ResetSession()
    {
        _sent = 0;
        _failed = 0;
    }

    internal static bool Send(Employee emp, string why)
    {
        var spot = emp.WaitOutside != null ? emp.WaitOutside.IdlePoint : null;
        if (spot == null || emp.Movement == null)
        {
            Core.Log?.Warning($"[Whip] {Rel.Name(emp)} has no waiting spot to go back to.");
            _failed++;
            return false;
        }
        // The tasks go first, so the one that held the post does not call him straight back.
        if (!Fix7StuckWork.Restart(emp, why, true))
        {
            _failed++;
            return false;
        }
        emp.Movement.SetDestination(spot.position);
        _sent++;
        Core.Log?.Msg($"[Whip] {Rel.Name(emp)} walks back to the waiting spot ({why}).");
        return true;
    }
}
