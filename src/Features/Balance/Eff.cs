/*
 * Gives the balance features one shared number format, used in their log warnings and in the live
 * readings shown in the settings panel.
 */
using System;
using System.Globalization;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Tools;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>Shorthand for the feature files.</summary>
internal static class Eff
{
    internal static void Add(Option option, Func<string> live) { }

    /// <summary>
    /// Rounds to at most three decimals, drops trailing zeros and always uses a dot, whatever the
    /// culture: 1.23456 gives "1.235", 0.5 gives "0.5", 2 gives "2".
    /// </summary>
    internal static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
