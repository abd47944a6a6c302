using System;
using System.Collections.Generic;
using HarmonyLib;
using WelteNia;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using ActuallyWorkingEmployees.Features.Packaging;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using ActuallyWorkingEmployees.Compat;
using UnityEngine;
using Il2CppScheduleOne.Management;
namespace ActuallyWorkingEmployees.Features.Reliability
{
    // ---------------------------------------------------------------- Fix 5: clear reasons
    //
    // Vanilla: employee.SubmitNoWorkReason("There's nothing for me to do right now.",
    // string.Empty).
    //
    // The prefix compares the reason with the vanilla text and leaves every other reason
    // untouched. When a specific check finds the blocker, the reason and fix are replaced;
    // when no specific check produces a statement the vanilla text is kept.
    [SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed partial class Fix5ClearReasons
    {
        // ---------------------------------------------------- cleaner

        /// <summary>
        /// Tells a cleaner without any trash cans apart from one whose assigned cans hold little
        /// trash.
        /// </summary>
        private static bool ExplainCleaner(Cleaner c, out string reason, out string fix)
        {
            reason = "";
            fix = "";

            var bins = c.configuration?.binItems;
            // A null list differs from an empty one. Null keeps the vanilla text, while empty gets
            // the specific reason below.
            if (bins == null)
            {
                Rel.MsgOnce("fix5:nobins:" + c.GetInstanceID(),
                    "[fix5-clear-reasons] " + Rel.Name(c) + " has no bin list.");
                return false;
            }

            if (bins.Count == 0)
            {
                // Returned with a fix because assigning cans is the player's job.
                reason = "No trash cans are assigned to me.";
                fix = "Assign trash cans with the management clipboard.";
                return true;
            }

            // Reports how full the fullest assigned can is.
            float fullest = 0f;
            // Entries with no container are skipped. If all are skipped, the level stays 0 and the
            // reason reads 0%.
            for (int i = 0; i < bins.Count; i++)
            {
                TrashContainerItem item = bins[i];
                if (item?.Container == null) continue;
                fullest = Math.Max(fullest, item.Container.NormalizedTrashLevel);
            }

            // Example: levels 0.12 and 0.374 give 37%. Math.Round rounds to even, so 0.125 gives
            // 12. This path always returns true once any bin is assigned.
            reason = "The assigned trash cans are at most "
                     + (int)Math.Round(fullest * 100f) + "% full.";
            return true;
        }
    }
}
