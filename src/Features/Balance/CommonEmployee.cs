using System;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>The staff values shared by the role features.</summary>
internal static class CommonEmployee
{
    /// <summary>
    /// Pushes the option's walking speed to the employee's speed controller, or the remembered vanilla speed while
    /// the option is off.
    /// </summary>
    internal static void Walk(Employee e, FloatOption opt)
    {
        if (e.Movement == null)
        {
            Throttle.Warn("balance: movement", "Employee " + e.name + " has no Movement.", 30f);
            return;
        }

        var sc = e.Movement.SpeedController; // The same controller the movement code reads.
        if (sc is null)
        {
            Throttle.Warn("balance: speed controller", "Employee " + e.name + " has no SpeedController.", 30f);
            return;
        }

        // The current speed is passed so Vanilla can fall back to it. The option counts as on only
        // above zero.
        var cur = sc.DefaultSpeed;
        var want = Vanilla.Want(e, VSlot.Walk, cur, opt.Value > 0f, opt.Value);
        // Writes only on a difference over 0.001, so repeated passes with an unchanged speed make
        // no call.
        if (Math.Abs(cur - want) > 0.001f)
        {
            sc.SetDefaultSpeed(want);
        }
    }

    /// <summary>
    /// Writes the wage and, when given, the signing fee. A negative option value restores the vanilla value, read
    /// from the prefab when there is one.
    /// </summary>
    internal static void Money(Employee e, Employee? prefab, IntOption wage, IntOption? fee)
    {
        var curW = e.DailyWage;
        // With a prefab, the vanilla wage is taken from the prefab's slot rather than from the
        // employee.
        var vanillaW = prefab != null ? Vanilla.OfPrefab(prefab, VSlot.Wage, prefab.DailyWage) : Vanilla.Of(e, VSlot.Wage, curW);
        // Only a negative option means off. Zero is a valid wage, so 0 pays nothing while -1
        // restores the vanilla wage.
        var w = wage.Value >= 0 ? wage.Value : vanillaW;
        if (Math.Abs(curW - w) > 0.01f)
        {
            e.DailyWage = w;
        }

        // Callers without a fee option leave the signing fee untouched.
        if (fee == null)
        {
            return;
        }

        var curF = e.SigningFee;
        var vanillaF = prefab != null ? Vanilla.OfPrefab(prefab, VSlot.Fee, prefab.SigningFee) : Vanilla.Of(e, VSlot.Fee, curF);
        var f = fee.Value >= 0 ? fee.Value : vanillaF;
        if (Math.Abs(curF - f) > 0.01f)
        {
            e.SigningFee = f;
        }
    }

    /// <summary>Wage and fee on the prefab every new hire copies.</summary>
    internal static void Prefab(Employee? prefab, string what, IntOption wage, IntOption fee)
    {
        if (prefab == null)
        {
            Throttle.Warn("balance: prefab " + what, "EmployeeManager has no " + what + " prefab; wage and fee of new hires stay vanilla.", 30f);
            return;
        }

        // The prefab is both the target and its own vanilla source.
        Money(prefab, prefab, wage, fee);
    }

    /// <summary>Writes one list option's maximum item count to the field.</summary>
    internal static void SetMax(ObjectListField field, UnityEngine.Object owner, VSlot slot, IntOption opt)
    {
        var cur = field.MaxItems;
        // For list sizes, Vanilla.Active decides whether the option is on, not a sign test.
        var want = Vanilla.Want(owner, slot, cur, Vanilla.Active(opt), opt.Value);
        if (cur != want)
        {
            field.MaxItems = want;
        }
    }

    /// <summary>The live value of one staff value, read by the settings panel.</summary>
    internal static string LiveMoney(Employee? e, Employee? prefab, bool fee)
    {
        var ofEmployee = e != null ? Eff.F(fee ? e.SigningFee : e.DailyWage) : "none";
        var ofPrefab = prefab != null ? Eff.F(fee ? prefab.SigningFee : prefab.DailyWage) : "none";
        return "employee " + ofEmployee + " prefab " + ofPrefab;
    }

    /// <summary>The walking speed the employee's controller currently runs at.</summary>
    internal static string LiveWalk(Employee? e)
    {
        if (e == null)
        {
            return "no employee";
        }

        return e.Movement != null && e.Movement.SpeedController is not null ? Eff.F(e.Movement.SpeedController.DefaultSpeed) : "no controller";
    }
}
