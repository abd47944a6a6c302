/*
 * Replaces the game's one generic idle message with a statement of what actually blocks the
 * employee. The Harmony prefix on Employee.SubmitNoWorkReason passes reason and fix by reference
 * to Rewrite, which acts only on the vanilla text. Rewrite lets the packaging routes answer first,
 * then checks this feature's gate and asks Explain. Explain tries the registered providers in the
 * order they were added, then the built-in chemist and cleaner checks, and the first one to return
 * true supplies the text. Two static counters record how often the text was replaced or kept, and
 * Status reports them.
 */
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
    internal sealed class Fix5ClearReasons : IFeature
    {
        internal const string FeatureName = "fix5-clear-reasons";
        /// <summary>
        /// Rewrite compares against this with exact string equality, so a reason that differs by
        /// even one character is never rewritten.
        /// </summary>
        internal const string VanillaText = "There's nothing for me to do right now.";

        // A provider fills a reason and a fix and returns true when it can say something true
        // about this particular employee in its current state.
        internal delegate bool ReasonProvider(Employee emp, out string reason, out string fix);

        /// <summary>
        /// Filled only through AddProvider and never cleared by Reset, so a provider stays
        /// registered for the whole session.
        /// </summary>
        private static readonly List<ReasonProvider> _providers = new List<ReasonProvider>();

        public string Name
        {
            get { return FeatureName; }
        }

        public void Init()
        {
        }

        public void Reset()
        {
        }

        // Nothing to tick.
        public void Tick(float dt)
        {
        }

        public string Status
        {
            // For example, with the option on, 3 replacements and 2 kept texts, this reads "on=1
            // rewritten=3 kept=2".
            get { return "on=" + (Options.ClearReasons.Value ? 1 : 0) + " rewritten=" + _rewritten + " kept=" + _kept; }
        }

        /// <summary>
        /// These are counted only after the gate passes: _rewritten when Explain supplied a text,
        /// _kept when it did not. Reset does not clear them.
        /// </summary>
        private static int _rewritten;
        private static int _kept;

        /// <summary>
        /// Replaces the single vanilla reason with an explanation naming the actual blocker. Called by
        /// the prefix, which runs on every host and client; only where the feature's gate passes is
        /// the reason rewritten.
        /// </summary>
        internal static void Rewrite(Employee emp, ref string reason, ref string fix)
        {
            // Any other reason, including one that has already been rewritten, leaves this method
            // at once.
            if (reason != VanillaText) return;
            // The packaging feature gets the first chance to word the reason.
            if (PackagerRoutes.Rewrite(emp, ref reason, ref fix)) return;
            // The packaging check above runs before this gate, so the gate does not decide whether
            // that check may reword the reason. When the option is off or this is not the server,
            // Gate logs once and the vanilla text stays.
            if (!Rel.Gate(FeatureName, Options.ClearReasons.Value)) return;

            // The out values are written back only when Explain returns true, so a provider's
            // partial output never reaches the game.
            if (!Explain(emp, out string explained, out string explainedFix))
            {
                _kept++;
                return; // nothing specific is true, keep the vanilla text
            }

            reason = explained;
            fix = explainedFix;
            _rewritten++;
            // Rel.Action counts every rewrite but logs only the first and every twentieth, and
            // only when fix logging is enabled.
            Rel.Action("fix5.reason", "[Fix5] " + Rel.Name(emp) + " idle: " + explained
                + (explainedFix.Length > 0 ? " Fix: " + explainedFix : ""));
        }

        /// <summary>
        /// Registers a provider for some other employee class. Fix 5 itself knows the chemist and the
        /// cleaner.
        /// </summary>
        internal static void AddProvider(ReasonProvider provider)
        {
            // Delegate equality means the same method on the same target is registered only once.
            // The registration order is the order in which Explain tries the providers.
            if (provider == null || _providers.Contains(provider)) return;
            _providers.Add(provider);
        }

        internal static bool Explain(Employee emp, out string reason, out string fix)
        {
            reason = "";
            fix = "";

            // Providers run before the built-in checks, so a provider that answers for a chemist
            // or cleaner takes precedence over ExplainChemist and ExplainCleaner.
            for (int i = 0; i < _providers.Count; i++)
            {
                try
                {
                    if (_providers[i](emp, out reason, out fix)) return true;
                }
                catch (Exception exception)
                {
                    // A throwing provider is logged and its partial output is wiped, and the loop
                    // moves on, so one faulty provider does not stop the ones after it.
                    Core.Caught("fix5: reason provider " + i, exception);
                    reason = "";
                    fix = "";
                }
            }

            // TryCast yields null when the employee is not of that class. A chemist never reaches
            // the cleaner check, so a chemist with no blocker returns false here.
            Chemist chemist = emp.TryCast<Chemist>();
            if (chemist != null) return ExplainChemist(chemist, out reason, out fix);

            Cleaner cleaner = emp.TryCast<Cleaner>();
            if (cleaner != null) return ExplainCleaner(cleaner, out reason, out fix);

            return false;
        }

        // ---------------------------------------------------- chemist

        /// <summary>True when the station is in use by somebody other than this employee.</summary>
        private static bool UsedByOther(IUsable usable, NPC self)
        {
            // Returns true when an NPC other than self holds the station, compared by native
            // pointer, or when any player holds it. A null or idle station counts as free.
            if (usable == null || !usable.IsInUse) return false;
            NetworkObject user = usable.NPCUserObject;
            NetworkObject me = self.NetworkObject;
            return user != null && me != null && user.Pointer != me.Pointer
                   || usable.PlayerUserObject != null;
        }

        private static bool ExplainChemist(Chemist c, out string reason, out string fix)
        {
            reason = "";
            fix = "";

            ChemistConfiguration cfg = c.configuration;
            if (cfg == null)
            {
                // The key includes the instance ID, so each chemist without a configuration is
                // logged once rather than on every idle report.
                Rel.MsgOnce("fix5:nocfg:" + c.GetInstanceID(),
                    "[fix5-clear-reasons] " + Rel.Name(c) + " has no configuration.");
                return false;
            }

            // Blockers are checked in a fixed order: lab ovens, chemistry stations, cauldrons,
            // then mixing stations. Only the first blocker found is reported.
            var ovens = cfg.LabOvens;
            if (ovens != null)
            {
                for (int i = 0; i < ovens.Count; i++)
                {
                    LabOven oven = ovens[i];
                    if (oven == null) continue;

                    // An oven held by somebody else is the reason by itself.
                    if (UsedByOther(oven.TryCast<IUsable>(), c))
                    {
                        reason = "A lab oven is in use.";
                        return true;
                    }

                    // An oven whose operation is ready to harvest and whose output fits gives no
                    // reason, and the loop goes on to the next oven.
                    if (oven.CurrentOperation != null)
                    {
                        if (!oven.IsReadyForHarvest())
                        {
                            reason = "A lab oven is still cooking.";
                            return true;
                        }
                        if (!oven.CanOutputSpaceFitCurrentOperation())
                        {
                            reason = "A lab oven's output is full.";
                            fix = "Empty the oven's output.";
                            return true;
                        }
                    }
                    else if (!oven.IsReadyToStart())
                    {
                        reason = "A lab oven is missing ingredients.";
                        fix = "Fill the oven's input.";
                        return true;
                    }
                }
            }

            // Each station is tested for, in order: use by someone else, a running cook, no
            // selected recipe, and missing ingredients.
            foreach (ChemistryStation station in cfg.ChemStations)
            {
                if (station == null) continue;
                if (UsedByOther(station.TryCast<IUsable>(), c))
                {
                    reason = "A chemistry station is in use.";
                    return true;
                }
                if (station.CurrentCookOperation != null)
                {
                    reason = "A chemistry station is still cooking.";
                    return true;
                }

                ChemistryStationConfiguration stationCfg =
                    station.Configuration?.TryCast<ChemistryStationConfiguration>();
                var recipe = stationCfg?.Recipe?.SelectedRecipe;
                if (recipe == null)
                {
                    reason = "A chemistry station has no recipe.";
                    fix = "Pick a recipe in the station's settings.";
                    return true;
                }
                if (!station.HasIngredientsForRecipe(recipe))
                {
                    reason = "A chemistry station is missing ingredients.";
                    fix = "Put the recipe's ingredients into the station.";
                    return true;
                }
            }

            foreach (Cauldron cauldron in cfg.Cauldrons)
            {
                if (cauldron == null) continue;
                // States other than these three give no reason, and the next cauldron is checked.
                switch (cauldron.GetState())
                {
                    case Cauldron.EState.AwaitingIngredients:
                        reason = "A cauldron is missing ingredients.";
                        fix = "Fill the cauldron's input.";
                        return true;
                    case Cauldron.EState.Cooking:
                        reason = "A cauldron is still cooking.";
                        return true;
                    case Cauldron.EState.AwaitingCleanup:
                        reason = "A cauldron's output is full.";
                        fix = "Empty the cauldron or give it a destination.";
                        return true;
                }
            }

            foreach (MixingStation mixer in cfg.MixStations)
            {
                if (mixer == null) continue;
                MixingStationConfiguration mixerCfg =
                    mixer.Configuration?.TryCast<MixingStationConfiguration>();

                if (!mixer.CanStartMix())
                {
                    reason = "A mixing station cannot start a mix.";
                    fix = "Check the station's ingredients and product.";
                    return true;
                }
                // When the mixer's configuration is missing or not a MixingStationConfiguration,
                // only this threshold test is skipped.
                if (mixerCfg != null
                    && mixer.GetMixQuantity() < mixerCfg.StartThrehold.Value)
                {
                    reason = "A mixing station has less than its start threshold.";
                    fix = "Add product or lower the threshold.";
                    return true;
                }
            }

            // No assigned station showed a blocker, so Rewrite keeps the vanilla text and counts
            // it as kept.
            return false;
        }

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
            // A null list means the configuration could not be read and is logged once per
            // cleaner, while an empty list is a real state that gets its own reason.
            if (bins == null)
            {
                Rel.MsgOnce("fix5:nobins:" + c.GetInstanceID(),
                    "[fix5-clear-reasons] " + Rel.Name(c) + " has no bin list.");
                return false;
            }

            if (bins.Count == 0)
            {
                reason = "No trash cans are assigned to me.";
                fix = "Assign trash cans with the management clipboard.";
                return true;
            }

            // Reports how full the fullest assigned can is.
            float fullest = 0f;
            // For example, cans at levels 0.25 and 0.634 give a fullest value of 0.634, and 63.4
            // rounds to "63% full". Entries without a container are skipped.
            for (int i = 0; i < bins.Count; i++)
            {
                TrashContainerItem item = bins[i];
                if (item?.Container == null) continue;
                fullest = Math.Max(fullest, item.Container.NormalizedTrashLevel);
            }

            // This line runs even when every entry was skipped, and then the text says "0% full".
            // A cleaner with a non-null bin list therefore always returns true.
            reason = "The assigned trash cans are at most "
                     + (int)Math.Round(fullest * 100f) + "% full.";
            return true;
        }
    }

    // ---------------------------------------------------------------- runtime patch
    //
    // Prepare lets the compatibility layer decline the patch.

    [HarmonyPatch(typeof(Employee), nameof(Employee.SubmitNoWorkReason))]
    [SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://source.example/mods/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Awe_Fix5_SubmitNoWorkReason_Patch
    {
        private static bool Prepare(System.Reflection.MethodBase original)
        {
            // A null original is accepted, so only concrete target methods can be declined by
            // NativeMethods.AllowPatch.
            return original == null || NativeMethods.AllowPatch(original);
        }

        private static void Prefix(Employee __instance, ref string reason, ref string fix)
        {
            // A nested call returns here before the try block, so its Leave never runs and the
            // outer call keeps the guard until its finally block.
            if (!Rel.Enter(Fix5ClearReasons.FeatureName)) return;
            try
            {
                Fix5ClearReasons.Rewrite(__instance, ref reason, ref fix);
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed. The prefix returns void, so the original
                // always runs with whatever values reason and fix hold at that point.
                Core.Failed("fix5: SubmitNoWorkReason prefix", exception);
            }
            finally
            {
                Rel.Leave(Fix5ClearReasons.FeatureName);
            }
        }
    }
}
