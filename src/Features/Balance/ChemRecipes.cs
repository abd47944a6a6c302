using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Stations;

namespace ActuallyWorkingEmployees.Features.Balance;

// The chemistry station's cook times: the recipes of the chemistry station interface are
// written directly (CookTime_Mins on the recipe asset), and the game's values are put back
// when the feature reverts. The recipe list entries bind their texts when a recipe is
// assigned (StationRecipeEntry.AssignRecipe), so the entries are assigned again after a write.
[WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
internal static class ChemRecipes
{
    // The vanilla cook times, saved per recipe asset the first time one is touched, so a new
    // speed is computed from the vanilla time, not from the last written one.
    private static readonly System.Collections.Generic.Dictionary<int, int> _vanilla = new();

    // Ours, per recipe asset: a changed mod speed writes from the vanilla time, and only a
    // value that still is the last written one is ours to undo (or to scale) again, another
    // mod's change moves the time off the written value and is left alone.
    private static readonly System.Collections.Generic.Dictionary<int, int> _written = new();
    /// <summary>
    /// This is the speed of the last Apply that wrote something, shown by Describe.
    /// </summary>
    private static float _lastSpeed = 1f;

    // Applies the chemistry speed to every recipe of the station; run server-side.
    internal static void Apply(float speed)
    {
        var recipes = Recipes(out var ui);
        if (recipes == null)
        {
            return;
        }

        // A speed of 1 writes each recipe back to its vanilla time and gives up ownership of it.
        var changing = Math.Abs(speed - 1f) > 0.0001f;
        var written = 0;
        for (var i = 0; i < recipes.Count; i++)
        {
            var r = recipes[i];
            if (r == null)
            {
                continue;
            }

            // Both dictionaries are keyed by the asset's instance ID.
            var key = r.GetInstanceID();
            var current = r.CookTime_Mins;
            if (!_vanilla.TryGetValue(key, out var vanilla))
            {
                // First sight of this recipe asset: its time is the game's base time.
                vanilla = current;
                _vanilla[key] = current;
            }
            else if (_written.TryGetValue(key, out var mine) ? current != mine : current != vanilla)
            {
                // The asset carries a time we did not write (another mod, or a game update):
                // that is the new base time, scaled from here on.
                Core.Log?.Msg(FormattableString.Invariant($"[bal-stations] recipe {r.RecipeTitle}: cook time is now {current} min, set by the game or another mod; that is its base time from here on."));
                vanilla = current;
                _vanilla[key] = current;
                _written.Remove(key);
            }

            // Worked example: vanilla 60 at speed 2 gives 30; at speed 200 it rounds 0.3 to 0,
            // raised to 1.
            var target = changing ? Math.Max(1, (int)Math.Round(vanilla / speed)) : vanilla;
            if (current != target)
            {
                r.CookTime_Mins = target;
                if (changing)
                {
                    _written[key] = target;
                }
                else
                {
                    _written.Remove(key);
                }

                written++;
            }
        }

        // With nothing written there is no refresh and no log, and _lastSpeed keeps its older
        // value.
        if (written == 0)
        {
            return;
        }

        _lastSpeed = speed;
        RefreshEntries(ui);
        Core.Log?.Msg(FormattableString.Invariant($"[bal-stations] chemistry station speed {Eff.F(speed)}: {written} recipe cook time(s) written ({Describe()})."));
    }

    // The game's value again for every recipe we changed (not a restore of anything we never
    // wrote): at the end of a save or when the feature reverts, the recipe assets outlive the
    // session.
    internal static void Restore()
    {
        // The _vanilla times are kept, so a later Apply still scales from the same base.
        if (_written.Count == 0)
        {
            return;
        }

        var recipes = Recipes(out var ui);
        if (recipes == null)
        {
            Core.Log?.Warning(FormattableString.Invariant($"[bal-stations] {_written.Count} chemistry recipe(s) keep the changed cook time: the recipe list is gone."));
            // The bookkeeping is kept with the written times, so the next Apply still knows them as
            // its own and scales from the game's time.
            return;
        }

        var restored = 0;
        for (var i = 0; i < recipes.Count; i++)
        {
            var r = recipes[i];
            if (r == null)
            {
                continue;
            }

            var key = r.GetInstanceID();
            if (!_written.ContainsKey(key) || !_vanilla.TryGetValue(key, out var vanilla))
            {
                continue;
            }

            r.CookTime_Mins = vanilla;
            restored++;
        }

        _written.Clear();
        _lastSpeed = 1f;
        RefreshEntries(ui);
        Core.Log?.Msg(FormattableString.Invariant($"[bal-stations] save ended: {restored} chemistry recipe cook time(s) back to the game's value."));
    }

    // Puts the (possibly new) asset values into the recipe list: every entry goes through
    // the game's own assignment again.
    private static void RefreshEntries(ChemistryStationInterface ui)
    {
        var entries = ui.recipeEntries;
        if (entries == null)
        {
            Throttle.Warn("bal-stations: chem entries", "ChemistryStationInterface.recipeEntries is null; the recipe list shows the old cook time.", 30);
            return;
        }

        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (e == null || e.Recipe == null)
            {
                continue;
            }

            try
            {
                // Assigning the same recipe again rebinds the entry's texts to the current asset
                // values; a failing entry is logged and the rest still refresh.
                e.AssignRecipe(e.Recipe);
            }
            catch (Exception ex)
            {
                Core.Caught(FormattableString.Invariant($"bal-stations: recipe entry {i}"), ex);
            }
        }
    }

    // The recipe list of the chemistry station interface, which Apply and Restore work on, and the
    // interface itself for the entry refresh; null (with a throttled warning) while either is missing.
    private static Il2CppSystem.Collections.Generic.List<StationRecipe> Recipes(out ChemistryStationInterface ui)
    {
        ui = Singleton<ChemistryStationInterface>.Instance;
        var recipes = ui != null ? ui.Recipes : null;
        if (recipes == null)
        {
            Throttle.Warn("bal-stations: chem recipes", "no ChemistryStationInterface recipe list yet; chemistry cook times are left unchanged.", 30);
        }

        return recipes;
    }

    // A status line for the preview: the first recipe and how many there are.
    internal static string Describe()
    {
        // Reads the interface singleton directly, so this also works before any Apply.
        var recipes = Singleton<ChemistryStationInterface>.Instance?.Recipes;
        if (recipes == null || recipes.Count == 0)
        {
            return "no recipes loaded";
        }

        var first = recipes[0];
        if (first == null)
        {
            return "no recipes loaded";
        }

        var current = first.CookTime_Mins;
        // A recipe that was never seen shows its current time as the game's time.
        var vanilla = _vanilla.TryGetValue(first.GetInstanceID(), out var v) ? v : current;
        return FormattableString.Invariant($"{first.RecipeTitle} {current} min (game {vanilla} min), {recipes.Count} recipes, speed {Eff.F(_lastSpeed)}");
    }

    // The game's cook time of one recipe for the per-employee preview (the asset value for a
    // recipe not seen yet, 0 for a null recipe).
    internal static int VanillaOf(StationRecipe r)
    {
        if (r == null)
        {
            return 0;
        }

        return _vanilla.TryGetValue(r.GetInstanceID(), out var v) ? v : r.CookTime_Mins;
    }
}
