// Stand-in: game methods the balance and route patches target (temporary: each moves beside its class).
using System.Runtime.CompilerServices;
namespace Il2CppScheduleOne.ObjectScripts
{
    public partial class DryingRack { [MethodImpl(MethodImplOptions.NoInlining)] public void OnTimePass(int minutes) { } }
    public partial class OvenCookOperation { [MethodImpl(MethodImplOptions.NoInlining)] public int GetCookDuration() => 0; }
}
namespace Il2CppScheduleOne.UI.Stations
{
    public partial class DryingOperationUI { [MethodImpl(MethodImplOptions.NoInlining)] public void UpdatePosition() { } }
}
namespace Il2CppScheduleOne.UI.Management
{
    public partial class RouteListFieldUI
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Refresh() { }
    }
}
