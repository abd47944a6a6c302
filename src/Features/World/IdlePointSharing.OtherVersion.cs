using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.World;

/// <summary>
/// A property has a fixed number of employee idle points. When AssignProperty
/// would need more than that, it runs with a longer idle-point array in which
/// the extra employees wrap around and share points. The original array is
/// put back afterwards.
/// </summary>
[HarmonyPatch(typeof(Employee), nameof(Employee.AssignProperty))]
internal static class Awe_IdlePoints_AssignProperty_Patch
{
    /// <summary>
    /// A null original is the check before a target is known; it lets the patch through.
    /// </summary>
    private static bool Prepare(System.Reflection.MethodBase original) =>
        original == null || Compat.NativeMethods.AllowPatch(original);

    // __state holds the original idle points; the finalizer puts them back on
    // every path out, including an exception.
    private static void Prefix(Property prop, out Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>? __state)
    {
        __state = null;
        try
        {
            // Any failure leaves __state null, so the finalizer leaves the property alone and the
            // game's assignment runs with the original points.
            __state = IdlePointSharing.Extend(prop);
        }
        catch (System.Exception e)
        {
            Core.Failed("idle: AssignProperty prefix", e);
        }
    }

    private static System.Exception Finalizer(Property prop, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>? __state, System.Exception __exception)
    {
        if (__state != null && prop != null)
        {
            try
            {
                prop.EmployeeIdlePoints = __state;
            }
            catch (System.Exception e)
            {
                Core.Failed("idle: restore the idle points", e);
            }
        }
        // Returning the exception rethrows it, so the game still sees its own failure after the
        // points are put back.
        return __exception;
    }
}

internal sealed class IdlePointSharing : IFeature
{
    internal const string FeatureName = "idle-points";

    private static int _shared;
    private static int _unchanged;

    public string Name => FeatureName;

    public void Init()
    {
    }

    public void Tick(float dt)
    {
    }

    public void Reset()
    {
        _shared = _unchanged = 0;
    }

    public string Status =>
        $"on={(Config.Options.ShareIdlePoints.Value ? 1 : 0)} role={Networking.Net.RoleText()} shared={_shared} unchanged={_unchanged}";

    /// <summary>
    /// Returns the original array only when it was replaced; null means the property was left
    /// unchanged.
    /// </summary>
    internal static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>? Extend(Property? prop)
    {
        if (prop == null)
        {
            Core.WarnOnce("idle:noprop", "idle: AssignProperty ran without a property; the game's assignment runs unchanged.");
            return null;
        }
        // A guest always extends its own copy; the host only while sharing is on.
        bool clientOnly = Networking.Net.IsClientOnly;
        if (!clientOnly)
        {
            if (!Config.Options.ShareIdlePoints.Value)
            {
                Core.WarnOnce("idle:off", "idle: sharing is off; the game's assignment runs unchanged.");
                return null;
            }
            if (!Networking.Net.IsServer)
            {
                Core.WarnOnce("idle:offline", "idle: neither host nor guest; the game's assignment runs unchanged.");
                return null;
            }
        }
        var points = prop.EmployeeIdlePoints;
        var employees = prop.Employees;
        if (points == null || employees == null)
        {
            Core.WarnOnce("idle:null:" + prop.GetInstanceID(), prop.name + " has no idle point or employee list; the game's assignment runs unchanged.");
            return null;
        }

        // One more than the current employees, for the one being assigned.
        int count = employees.Count + 1;
        if (points.Length >= count)
        {
            _unchanged++;
            return null;
        }
        // Checked after the length test, since an empty array is shorter than any count; i % 0
        // would throw below.
        if (points.Length == 0)
        {
            Core.WarnOnce("idle:zero:" + prop.GetInstanceID(), prop.name + " has no idle points at all; nothing to share.");
            return null;
        }

        // Employee i uses points[i]; employees past the end wrap around and share.
        var extended = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(count);
        // With 3 points and 5 employees the array is p0, p1, p2, p0, p1.
        for (int i = 0; i < count; i++)
        {
            extended[i] = points[i % points.Length];
        }
        prop.EmployeeIdlePoints = extended;
        _shared++;
        Core.WarnOnce("idle:share:" + prop.GetInstanceID(), prop.name + ": " + count + " employees share " + points.Length + " idle point(s)" + (clientOnly ? " (guest side)." : "."));

        // Guests without the mod only have the game's points.
        if (!clientOnly && Networking.Net.RemoteClients() > 0)
        {
            Core.WarnOnce("idle:vanilla-guest:" + prop.GetInstanceID(), prop.name + ": " + count + " employees but " + points.Length + " idle point(s) while guests are connected; a guest without AWE gets an IndexOutOfRange for the extra employee.");
        }
        // The original array, which the finalizer writes back.
        return points;
    }
}
