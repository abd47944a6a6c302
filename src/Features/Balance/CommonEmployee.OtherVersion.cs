/*
 * Writes walk speed, daily wage, signing fee and list limits onto game objects. Vanilla supplies
 * either the configured value or the game's own value to restore. Each write happens only when the
 * current value differs by more than a small tolerance, so repeated syncs do not keep setting the
 * same value. Wage and fee are applied both to hired employees and to the prefab new hires are
 * made from. LiveMoney and LiveWalk read the values back as text for status display.
 */
using System;
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;

namespace ActuallyWorkingEmployees.Features.Balance
{
    internal static class CommonEmployee
    {
        // The default walk speed, written through SetDefaultSpeed and only when the value
        // differs.
        internal static void Walk(Employee e, FloatOption opt)
        {
            // A missing component is reported through Throttle at most once every 30 seconds per
            // key, and the employee is skipped.
            if (e.Movement == null)
            {
                Throttle.Warn("balance: movement", "Employee " + e.name + " has no Movement.", 30f);
                return;
            }
            NPCSpeedController sc = e.Movement.SpeedController;
            if (sc == null)
            {
                Throttle.Warn("balance: speed controller", "Employee " + e.name + " has no SpeedController.", 30f);
                return;
            }
            float cur = sc.DefaultSpeed;
            // Active only when the option is above zero, so a zero or negative walk speed does not
            // count as set.
            float want = Vanilla.Want(e, VSlot.Walk, cur, opt.Value > 0f, opt.Value);
            if (Math.Abs(cur - want) > 0.001f) sc.SetDefaultSpeed(want);
        }

        // A recruit's wage and signing fee. A negative setting hands it back to the game.
        internal static void Money(Employee e, Employee prefab, IntOption wage, IntOption fee)
        {
            float cw = e.DailyWage;
            // The game's value comes from the prefab's slot when a prefab is given, otherwise from
            // the employee's own slot. Prefab passes the prefab as both arguments, so it reads its
            // own slot.
            float tw = prefab != null ? Vanilla.OfPrefab(prefab, VSlot.Wage, prefab.DailyWage)
                                      : Vanilla.Of(e, VSlot.Wage, cw);
            // Example: wage option -1 restores the game's wage; 0 or above is written as is, so 0
            // sets a zero wage.
            float want = wage.Value >= 0 ? wage.Value : tw;
            if (Math.Abs(cw - want) > 0.01f) e.DailyWage = want;

            // With no fee option, only the wage is handled.
            if (fee == null) return;

            float cf = e.SigningFee;
            float tf = prefab != null ? Vanilla.OfPrefab(prefab, VSlot.Fee, prefab.SigningFee)
                                      : Vanilla.Of(e, VSlot.Fee, cf);
            float wf = fee.Value >= 0 ? fee.Value : tf;
            if (Math.Abs(cf - wf) > 0.01f) e.SigningFee = wf;
        }

        /// <summary>
        /// A missing prefab is reported through Throttle and skipped; otherwise the prefab is
        /// treated as its own source of game values.
        /// </summary>
        internal static void Prefab(Employee prefab, string what, IntOption wage, IntOption fee)
        {
            if (prefab == null)
            {
                Throttle.Warn("balance: prefab " + what, "EmployeeManager has no " + what + " prefab; wage and fee of new hires stay vanilla.", 30f);
                return;
            }
            Money(prefab, prefab, wage, fee);
        }

        internal static void SetMax(ObjectListField field, UnityEngine.Object owner, VSlot slot, IntOption opt)
        {
            int cur = field.MaxItems;
            // Unlike Walk, the active test here is Vanilla.Active rather than a sign check.
            int want = Vanilla.Want(owner, slot, cur, Vanilla.Active(opt), opt.Value);
            if (cur != want) field.MaxItems = want;
        }

        // What the wage or fee actually comes to, on the employee and on the prefab.
        internal static string LiveMoney(Employee e, Employee prefab, bool fee)
        {
            // Either side shows "none" when its object is null; fee chooses SigningFee over
            // DailyWage.
            string employee = e != null ? Eff.F(fee ? e.SigningFee : e.DailyWage) : "none";
            // The prefab, because the result shows on the next hire.
            string factory = prefab != null ? Eff.F(fee ? prefab.SigningFee : prefab.DailyWage) : "none";
            return "employee " + employee + " prefab " + factory;
        }

        internal static string LiveWalk(Employee e)
        {
            if (e == null) return "no employee";
            // A missing Movement and a missing SpeedController give the same text.
            if (e.Movement == null || e.Movement.SpeedController == null) return "no controller";
            return Eff.F(e.Movement.SpeedController.DefaultSpeed);
        }
    }
}
