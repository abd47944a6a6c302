/*
 * Replaces the game's generic idle message for employees with a concrete cause and a suggested
 * fix. A Harmony patch on Employee.SubmitNoWorkReason handles both signatures it looks for. With
 * string arguments, the prefix rewrites the text before the game stores it. With enum arguments,
 * the postfix finds the stored work issue and edits it in place. Both routes go through
 * RewriteGeneric, which asks the packager routes first, then the registered providers in order,
 * then the built-in chemist and cleaner checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ActuallyWorkingEmployees.Compat;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Diagnostics;
using ActuallyWorkingEmployees.Features.Diagnostics;
using ActuallyWorkingEmployees.Features.Packaging;
using WelteNia.Compat;
using HarmonyLib;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Reliability;

internal sealed partial class Fix5ClearReasons : IFeature
{
    internal const string FeatureName = "fix5-clear-reasons";
    /// <summary>
    /// Exact text the game uses for the generic case; Rewrite leaves every other message alone.
    /// </summary>
    internal const string VanillaText = "There's nothing for me to do right now.";
    /// <summary>
    /// Enum name that AfterSubmit compares against, taken from ToString of the first argument, to
    /// pick out the generic case.
    /// </summary>
    internal const string GenericIssue = "NothingToDo";
    /// <summary>
    /// Returns true when it found a cause; on true its reason and fix replace the game's text, and
    /// fix may be empty.
    /// </summary>
    internal delegate bool ReasonProvider(Employee emp, out string reason, out string fix);

    /// <summary>
    /// Counts messages replaced, and messages left as the game worded them because no explanation
    /// was found; both only feed Status.
    /// </summary>
    private static int _rewritten;
    private static int _kept;

    /// <summary>
    /// Checked in registration order by Explain before the built-in checks; AddProvider keeps out
    /// null and duplicates.
    /// </summary>
    private static readonly List<ReasonProvider> _providers = new();

    public string Name => FeatureName;

    public void Init() { }

    public void Reset() { }

    public void Tick(float dt) { }

    public string Status => "on=" + (Options.ClearReasons.Value ? 1 : 0)
        + " rewritten=" + _rewritten + " kept=" + _kept;

    /// <summary>
    /// Entry for the string shape: only the exact generic text is rewritten, so specific messages
    /// the game already gives pass through untouched.
    /// </summary>
    internal static void Rewrite(Employee emp, ref string reason, ref string fix)
    {
        if (reason != VanillaText) return;
        RewriteGeneric(emp, ref reason, ref fix);
    }

    internal static bool RewriteGeneric(Employee emp, ref string reason, ref string fix)
    {
        // Packager routes get the first chance and bypass the feature gate; when they answer,
        // nothing here is counted or logged.
        if (PackagerRoutes.Rewrite(emp, ref reason, ref fix)) return true;
        if (!Rel.Gate(FeatureName, Options.ClearReasons.Value)) return false;
        // Without an explanation, reason and fix stay as they came in.
        if (!Explain(emp, out string why, out string what)) { _kept++; return false; }
        reason = why;
        fix = what;
        _rewritten++;
        // The fix part is appended only when a fix was produced, e.g. a chemistry station with no
        // recipe logs its reason followed by " Fix: Pick a recipe in the station's settings."
        Rel.Action("fix5.reason", "[Fix5] " + Rel.Name(emp) + " idle: " + why
            + (what.Length > 0 ? " Fix: " + what : ""));
        return true;
    }

    /// <summary>
    /// Entry for the enum shape, called after the game has added the issue; the arguments carry no
    /// text to edit, so it takes the newest entry with the submitted priority by scanning from the
    /// end.
    /// </summary>
    internal static void AfterSubmit(Employee emp, string issueName, int priority)
    {
        var list = emp.WorkIssues;
        Employee.NoWorkReason entry = null;
        if (list != null)
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var item = list[i];
                if (item != null && item.Priority == priority) { entry = item; break; }
            }
        if (entry == null)
        {
            Core.WarnOnce("fix5:noentry", "[fix5-clear-reasons] SubmitNoWorkReason(" + issueName
                + ") left no work issue of priority " + priority + " on " + Rel.Name(emp)
                + ", so its reason cannot be classified or rewritten.");
            return;
        }
        // Records the issue name for the stored text for every issue, before the generic-only
        // filter below.
        WorkIssueInfo.Remember(entry.Reason, issueName);
        if (issueName != GenericIssue) return;
        string reason = entry.Reason ?? "";
        string fix = entry.Fix ?? "";
        // Works on copies with null replaced by empty, and writes back only when a rewrite
        // happened, so an unexplained issue keeps the game's wording.
        if (!RewriteGeneric(emp, ref reason, ref fix)) return;
        entry.Reason = reason;
        entry.Fix = fix;
    }

    internal static void AddProvider(ReasonProvider provider)
    {
        if (provider == null || _providers.Contains(provider)) return;
        _providers.Add(provider);
    }

    /// <summary>
    /// The first provider returning true wins. A provider that throws is logged, its partial output
    /// is cleared, and the loop moves on to the next one. If no provider answers, chemists and
    /// cleaners get the built-in checks, and any other employee type returns false.
    /// </summary>
    internal static bool Explain(Employee emp, out string reason, out string fix)
    {
        reason = "";
        fix = "";
        for (int i = 0; i < _providers.Count; i++)
        {
            try
            {
                if (_providers[i](emp, out reason, out fix)) return true;
            }
            catch (Exception e)
            {
                Core.Caught("fix5: reason provider " + i, e);
                reason = "";
                fix = "";
            }
        }
        var chemist = emp.TryCast<Chemist>();
        if (chemist != null) return ExplainChemist(chemist, out reason, out fix);
        var cleaner = emp.TryCast<Cleaner>();
        if (cleaner != null) return ExplainCleaner(cleaner, out reason, out fix);
        return false;
    }

    /// <summary>
    /// True when someone other than self holds the station: a different NPC, compared by native
    /// network-object pointer, or any player. A null station, an unused one, or one held only by
    /// self gives false.
    /// </summary>
    private static bool UsedByOther(IUsable usable, NPC self)
    {
        if (usable == null || !usable.IsInUse) return false;
        var user = usable.NPCUserObject;
        var mine = self.NetworkObject;
        if (user != null && mine != null && user.Pointer != mine.Pointer) return true;
        return usable.PlayerUserObject != null;
    }

    /// <summary>
    /// Checks the chemist's stations in a fixed order: ovens, chemistry stations, cauldrons, then
    /// mixing stations. It reports the first blocking station it finds, so one stuck oven hides
    /// problems at later stations. A missing configuration is logged once per chemist and yields no
    /// explanation.
    /// </summary>
    private static bool ExplainChemist(Chemist c, out string reason, out string fix)
    {
        reason = "";
        fix = "";
        var cfg = c.configuration;
        if (cfg == null)
        {
            Rel.MsgOnce("fix5:nocfg:" + c.GetInstanceID(),
                "[fix5-clear-reasons] " + Rel.Name(c) + " has no configuration.");
            return false;
        }
        var ovens = cfg.LabOvens;
        if (ovens != null)
            for (int i = 0; i < ovens.Count; i++)
            {
                var o = ovens[i];
                if (o == null) continue;
                if (UsedByOther(o.TryCast<IUsable>(), c))
                {
                    reason = "A lab oven is in use.";
                    return true;
                }
                // A running operation that is ready to harvest and whose output fits is workable,
                // so the loop moves on without checking this oven's input.
                if (o.CurrentOperation != null)
                {
                    if (!o.IsReadyForHarvest())
                    {
                        reason = "A lab oven is still cooking.";
                        return true;
                    }
                    if (!o.CanOutputSpaceFitCurrentOperation())
                    {
                        reason = "A lab oven's output is full.";
                        fix = "Empty the oven's output.";
                        return true;
                    }
                    continue;
                }
                // Only an oven with no current operation reaches this check.
                if (!o.IsReadyToStart())
                {
                    reason = "A lab oven is missing ingredients.";
                    fix = "Fill the oven's input.";
                    return true;
                }
            }
        foreach (var s in cfg.ChemStations)
        {
            if (s == null) continue;
            if (UsedByOther(s.TryCast<IUsable>(), c))
            {
                reason = "A chemistry station is in use.";
                return true;
            }
            if (s.CurrentCookOperation != null)
            {
                reason = "A chemistry station is still cooking.";
                return true;
            }
            // A configuration that does not cast to a chemistry station configuration counts as
            // having no recipe.
            var scc = s.Configuration?.TryCast<ChemistryStationConfiguration>();
            var recipe = scc?.Recipe?.SelectedRecipe;
            if (recipe == null)
            {
                reason = "A chemistry station has no recipe.";
                fix = "Pick a recipe in the station's settings.";
                return true;
            }
            if (!s.HasIngredientsForRecipe(recipe))
            {
                reason = "A chemistry station is missing ingredients.";
                fix = "Put the recipe's ingredients into the station.";
                return true;
            }
        }
        foreach (var cauldron in cfg.Cauldrons)
        {
            if (cauldron == null) continue;
            // Cauldron states not listed here fall through to the next cauldron.
            switch (cauldron.GetState())
            {
                case Cauldron.EState.AwaitingIngredients:
                    reason = "A cauldron is missing ingredients.";
                    fix = "Fill the cauldron's input.";
                    return true;
                case Cauldron.EState.InProgress:
                    reason = "A cauldron is still cooking.";
                    return true;
                case Cauldron.EState.Completed:
                    reason = "A cauldron's output is full.";
                    fix = "Empty the cauldron or give it a destination.";
                    return true;
            }
        }
        foreach (var m in cfg.MixStations)
        {
            if (m == null) continue;
            var mc = m.Configuration?.TryCast<MixingStationConfiguration>();
            // Checked before the threshold; when the configuration does not cast, this is the only
            // check.
            if (!m.CanStartMix())
            {
                reason = "A mixing station cannot start a mix.";
                fix = "Check the station's ingredients and product.";
                return true;
            }
            // For example, a threshold of 10 with 6 items present reports this case.
            if (mc != null && m.GetMixQuantity() < mc.StartThrehold.Value)
            {
                reason = "A mixing station has less than its start threshold.";
                fix = "Add product or lower the threshold.";
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Patches whichever SubmitNoWorkReason signature the game has; arguments go through __args because
/// their types differ between the two shapes.
/// </summary>
[HarmonyPatch]
internal static class Awe_Fix5_SubmitNoWorkReason_Patch
{
    internal static MethodInfo FindTarget()
    {
        return GameCompat.FindMethodByShape(typeof(Employee), "SubmitNoWorkReason",
            new[]
            {
                new[] { "String", "String", "Int32" },
                new[] { "EWorkIssue", "EWorkIssueFix", "Int32" },
            });
    }

    private static MethodBase TargetMethod() => FindTarget();

    /// <summary>
    /// Skips the patch with a warning when neither shape exists; otherwise NativeMethods.AllowPatch
    /// decides.
    /// </summary>
    private static bool Prepare()
    {
        var target = FindTarget();
        if (target == null)
        {
            Core.Log?.Warning("[fix5-clear-reasons] Employee.SubmitNoWorkReason has neither the"
                + " (string, string, int) nor the (EWorkIssue, EWorkIssueFix, int) shape; idle"
                + " reasons stay as the game words them.");
            return false;
        }
        return NativeMethods.AllowPatch(target);
    }

    /// <summary>
    /// Handles only the string shape, treating the first argument as the reason text and the second
    /// as the fix. Writing them back to __args changes what the game method receives. Rel.Enter and
    /// Rel.Leave bracket the work, and a refused Enter skips it.
    /// </summary>
    private static void Prefix(Employee __instance, object[] __args)
    {
        if (__args == null || __args.Length < 2) return;
        if (!(__args[0] is string reason)) return;
        string fix = __args[1] as string;
        if (!Rel.Enter(Fix5ClearReasons.FeatureName)) return;
        try
        {
            Fix5ClearReasons.Rewrite(__instance, ref reason, ref fix);
            __args[0] = reason;
            __args[1] = fix;
        }
        catch (Exception e) { Core.Failed("fix5: SubmitNoWorkReason prefix", e); }
        finally { Rel.Leave(Fix5ClearReasons.FeatureName); }
    }

    /// <summary>
    /// Handles only the enum shape, after the game has stored the issue; the enum is passed by its
    /// name and the third argument as the priority.
    /// </summary>
    private static void Postfix(Employee __instance, object[] __args)
    {
        if (__args == null || __args.Length < 3 || __args[0] == null
            || __args[0] is string) return;
        if (!Rel.Enter(Fix5ClearReasons.FeatureName)) return;
        try { Fix5ClearReasons.AfterSubmit(__instance, __args[0].ToString(), Convert.ToInt32(__args[2])); }
        catch (Exception e) { Core.Failed("fix5: SubmitNoWorkReason postfix", e); }
        finally { Rel.Leave(Fix5ClearReasons.FeatureName); }
    }
}
