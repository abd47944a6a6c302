/*
 * Declares every mod setting as a static typed option object under a named group, and binds them
 * to MelonPreferences in one Initialize call. Initialize reads the Pending registry, sorts it by
 * the Groups order, skips options with an unknown group or a repeated key, and creates one
 * preferences category per group. It binds each option, then publishes the result through All,
 * Find and InGroup. It then passes the categories to OptionsFile.Attach, looks up the
 * vanilla-balance switch and subscribes to AllowOutOfRange. Before Initialize, All is empty, Find
 * returns null, and VanillaForced and Unlimited report false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>
    /// Every setting in one place. Each setting is a typed object that keeps the
    /// MelonPreferences value and its limits.
    ///
    /// No registration call: a newly created option is picked up in Initialize.
    /// </summary>
    public static class Options
    {
        // ── registry ─────────────────────────────────────────────

        private static class Registry
        {
            /// <summary>
            /// The list sits in a nested static class so it is created on first access, whatever
            /// its position among the static field initializers of Options. Any code that reaches
            /// Pending during the initialization of the option fields below therefore finds a list
            /// and not null.
            /// </summary>
            internal static readonly List<Option> List = new List<Option>();
        }

        /// <summary>
        /// Pending hands out the registry list itself, not a copy. Initialize only reads it, so it
        /// still holds every option afterwards, including those skipped for an unknown group or a
        /// repeated key.
        /// </summary>
        internal static List<Option> Pending => Registry.List;

        // ── General ───────────────────────────────────────────────

        public static readonly BoolOption UseVanillaBalance = new BoolOption(
            "General", nameof(UseVanillaBalance), "Use vanilla balance",
            "Every balance setting acts as in the base game while on. Fixes stay active.",
            false, true, false);

        /// <summary>
        /// Unlimited reads this option, and Initialize subscribes OnUnlimitedChanged to its Changed
        /// event. Flipping it therefore re-notifies every option whose stored text lies outside its
        /// limits.
        /// </summary>
        public static readonly BoolOption AllowOutOfRange = new BoolOption(
            "General", nameof(AllowOutOfRange), "Allow values outside the limits",
            "Number settings accept any value. Values outside the limits are untested.",
            false, false, false);

        /// <summary>
        /// Runs when AllowOutOfRange changes after Initialize. Flipping the switch can only change
        /// the effective value of options whose raw text lies outside their limits. Only those
        /// options are re-notified, and all the others stay untouched.
        /// </summary>
        static void OnUnlimitedChanged(Option option)
        {
            // The check uses RawText, the stored text, so it finds values that were saved or typed
            // beyond the limits even while the limits are in force. ToList fixes the set before it
            // is counted, logged and walked.
            var outside = _all.Where(o => o.IsOutside(o.RawText)).ToList();
            // Unlimited is read here after the change, so the message shows the new state.
            // Example: with two options outside, it reads "values outside the limits allowed; 2
            // option(s) outside: a=20, b=-3." With none outside, the part after the count is left
            // out.
            Core.Log?.Msg("[Options] values outside the limits " + (Unlimited ? "allowed" : "not allowed")
                + "; " + outside.Count + " option(s) outside"
                + (outside.Count > 0 ? ": " + string.Join(", ", outside.Select(o => o.Key + "=" + o.RawText)) : "") + ".");

            // Each listed option raises its own change notification, so code that reads these
            // options picks up the value under the new state without a restart.
            foreach (var item in outside) item.NotifyChanged();
        }

        /// <summary>
        /// The three collision switches below are separate booleans, and nothing here makes one
        /// depend on another.
        /// </summary>
        public static readonly BoolOption DisableEmployeeCollision = new BoolOption(
            "General", nameof(DisableEmployeeCollision), "Employees pass through each other",
            "Employees no longer block each other while walking. Vanilla: off.",
            false, true, false);
        public static readonly BoolOption PlayersPassThroughEmployees = new BoolOption(
            "General", nameof(PlayersPassThroughEmployees), "Players pass through employees",
            "Players walk through employees. Set by the host, applies to every player. Vanilla: off.",
            false, true, false);
        public static readonly BoolOption DisableFurnitureCollision = new BoolOption(
            "General", nameof(DisableFurnitureCollision), "Employees ignore furniture colliders",
            "Employees walk through furniture colliders on their path. Vanilla: off.",
            false, true, false);
        /// <summary>
        /// Only the employees are covered by this switch. Plant and station timers keep their own
        /// schedule, as its description tells the player.
        /// </summary>
        public static readonly BoolOption WorkThroughEndOfDay = new BoolOption(
            "General", nameof(WorkThroughEndOfDay), "Work through 4 AM",
            "Employees keep working while the clock stands at 4 AM. Plants and station timers still wait until you sleep. Vanilla: off.",
            false, true, true);

        /// <summary>
        /// Verbose output is opt-in. The logging in this class goes through Core.Log regardless of
        /// this switch.
        /// </summary>
        public static readonly BoolOption VerboseLogging = new BoolOption(
            "General", nameof(VerboseLogging), "Verbose log",
            "Writes detailed lines to the log: option changes and feature start-up.",
            false, false, false);

        /// <summary>
        /// The whip's settings. The whip is no part of the base game, so none of them is a balance
        /// option; the host applies every lash, so all are host-only.
        /// </summary>
        public static readonly IntOption WhipPrice = new IntOption(
            "General", nameof(WhipPrice), "Whip price",
            "Price of the whip in the hardware store.",
            100, 0, 10000, 10, true, false, false);
        /// <summary>
        /// With 3 hits and a 5 s window, a third hit within 5 s of the first one resets the boost.
        /// The minimum of 2 keeps a single lash from resetting at once.
        /// </summary>
        public static readonly IntOption WhipResetHits = new IntOption(
            "General", nameof(WhipResetHits), "Whip: hits before reset",
            "Lashes on one employee within the reset time that drop the boost and send the employee back to the waiting spot.",
            3, 2, 20, 1, true, false, false);
        /// <summary>
        /// A float, unlike the hit count, so the window can be set in half-second steps from 1 to
        /// 60 seconds.
        /// </summary>
        public static readonly FloatOption WhipResetSeconds = new FloatOption(
            "General", nameof(WhipResetSeconds), "Whip: reset time",
            "Seconds in which the hits before reset must land.",
            5f, 1f, 60f, 0.5f, true, false, false);
        /// <summary>Example: 2 stacks at 15% per stack give 30% more work speed.</summary>
        public static readonly IntOption WhipBoostPercent = new IntOption(
            "General", nameof(WhipBoostPercent), "Whip: boost per lash",
            "Percent more work speed per lash on a working employee.",
            15, 1, 100, 1, true, false, false);
        /// <summary>
        /// Game minutes, not real seconds. The limits span 1 minute to 1440 minutes, which is one
        /// full game day, in steps of 5.
        /// </summary>
        public static readonly IntOption WhipBoostMinutes = new IntOption(
            "General", nameof(WhipBoostMinutes), "Whip: boost duration",
            "Game minutes a boost lasts; each lash starts it again.",
            60, 1, 1440, 5, true, false, false);
        /// <summary>
        /// Caps how many lashes count towards the boost. With the defaults of 3 stacks at 15% each,
        /// the boosts add up to at most 45%.
        /// </summary>
        public static readonly IntOption WhipMaxStacks = new IntOption(
            "General", nameof(WhipMaxStacks), "Whip: max boosts",
            "Lashes whose boosts add up on one employee.",
            3, 1, 10, 1, true, false, false);

        // ── Botanist ──────────────────────────────────────────────

        public static readonly FloatOption BotanistWalkSpeed = new FloatOption(
            "Botanist", "WalkSpeed", "Walk speed", "",
            -1f, 0.5f, 6f, 0.1f, true, true, true);
        /// <summary>
        /// The key string repeats under each worker group, for WalkSpeed, DailyWage and SigningFee
        /// alike. Initialize skips any option whose Key is already in the lookup. All of these
        /// survive only if Key takes the group into account.
        /// </summary>
        public static readonly IntOption BotanistDailyWage = new IntOption(
            "Botanist", "DailyWage", "Daily wage", "",
            -1, 0, 10000, 10, true, true, true);
        public static readonly IntOption BotanistSigningFee = new IntOption(
            "Botanist", "SigningFee", "Signing fee", "One-time cost to hire a botanist.",
            -1, 0, 100000, 50, true, true, true);
        /// <summary>
        /// Each worker group has an integer cap on assigned objects. Its default is the vanilla
        /// count named in the description, and its limits run from 1 to 32.
        /// </summary>
        public static readonly IntOption BotanistMaxPots = new IntOption(
            "Botanist", "MaxPots", "Max pots", "Pots one botanist can be assigned. Vanilla: 8.",
            8, 1, 32, 1, true, true, false);
        /// <summary>
        /// This multiplier applies to every botanist action. The per-action seconds below set the
        /// base times for single steps.
        /// </summary>
        public static readonly FloatOption BotanistWorkSpeed = new FloatOption(
            "Botanist", "WorkSpeed", "Work speed",
            "Multiplier for the speed of every botanist action. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption BotanistSoilTime = new FloatOption(
            "Botanist", "SoilTime", "Add soil time", "Seconds to add soil to a pot. Vanilla: 10.",
            10f, 0.5f, 120f, 0.5f, true, true, false);
        public static readonly FloatOption BotanistWaterTime = new FloatOption(
            "Botanist", "WaterTime", "Water time", "Seconds to water a pot or mushroom bed. Vanilla: 10.",
            10f, 0.5f, 120f, 0.5f, true, true, false);
        public static readonly FloatOption BotanistAdditiveTime = new FloatOption(
            "Botanist", "AdditiveTime", "Additive time", "Seconds to apply an additive to a pot. Vanilla: 10.",
            10f, 0.5f, 120f, 0.5f, true, true, false);
        public static readonly FloatOption BotanistSowTime = new FloatOption(
            "Botanist", "SowTime", "Sow seed time", "Seconds to sow a seed in a pot. Vanilla: 15.",
            15f, 0.5f, 120f, 0.5f, true, true, false);
        public static readonly FloatOption BotanistHarvestTimePerUnit = new FloatOption(
            "Botanist", "HarvestTimePerUnit", "Harvest time per unit", "Seconds to harvest one unit from a pot. Vanilla: 1.",
            1f, 0.1f, 30f, 0.1f, true, true, false);
        public static readonly FloatOption BotanistDryingRackTime = new FloatOption(
            "Botanist", "DryingRackTime", "Drying rack start time", "Seconds to start a drying rack. Vanilla: 1.",
            1f, 0.1f, 30f, 0.1f, true, true, false);
        public static readonly FloatOption BotanistMushroomBedTime = new FloatOption(
            "Botanist", "MushroomBedTime", "Mushroom bed spawn time", "Seconds to apply spawn to a mushroom bed. Vanilla: 15.",
            15f, 0.5f, 120f, 0.5f, true, true, false);
        public static readonly FloatOption BotanistMushroomHarvestTimePerUnit = new FloatOption(
            "Botanist", "MushroomHarvestTimePerUnit", "Mushroom harvest time per unit", "Seconds to harvest one unit from a mushroom bed. Vanilla: 1.",
            1f, 0.1f, 30f, 0.1f, true, true, false);
        public static readonly FloatOption BotanistSpawnStationTime = new FloatOption(
            "Botanist", "SpawnStationTime", "Spawn station time", "Seconds to use a spawn station. Vanilla: 6.",
            6f, 0.5f, 60f, 0.5f, true, true, false);
        /// <summary>
        /// Both moisture settings are fractions stepping by 0.05. The urgent level defaults to 0.2
        /// and the normal level to 0.3, so with the defaults a pot at 0.25 is watered, but not
        /// first.
        /// </summary>
        public static readonly FloatOption BotanistCriticalWaterLevel = new FloatOption(
            "Botanist", "CriticalWaterLevel", "Critical water level",
            "Moisture below which a pot counts as urgent and is watered first. Vanilla: 0.2.",
            0.2f, 0.05f, 0.9f, 0.05f, true, true, false);
        public static readonly FloatOption BotanistWaterLevel = new FloatOption(
            "Botanist", "WaterLevel", "Water level",
            "Moisture below which a pot is watered. Vanilla: 0.3.",
            0.3f, 0.05f, 1f, 0.05f, true, true, false);
        /// <summary>
        /// A boolean over a fixed 3 game hours, according to its description. No option here sets
        /// that span.
        /// </summary>
        public static readonly BoolOption BotanistUseSprinklers = new BoolOption(
            "Botanist", "UseSprinklers", "Leave sprinkler pots alone",
            "The botanist skips pots whose sprinkler sprayed within the last 3 game hours. Vanilla: off.",
            false, true, true);

        // ── Chemist ───────────────────────────────────────────────

        public static readonly FloatOption ChemistWalkSpeed = new FloatOption(
            "Chemist", "WalkSpeed", "Walk speed", "",
            -1f, 0.5f, 6f, 0.1f, true, true, true);
        public static readonly IntOption ChemistDailyWage = new IntOption(
            "Chemist", "DailyWage", "Daily wage", "",
            -1, 0, 10000, 10, true, true, true);
        public static readonly IntOption ChemistSigningFee = new IntOption(
            "Chemist", "SigningFee", "Signing fee", "One-time cost to hire a chemist.",
            -1, 0, 100000, 50, true, true, true);
        public static readonly IntOption ChemistMaxStations = new IntOption(
            "Chemist", "MaxStations", "Max stations", "Stations one chemist can be assigned. Vanilla: 4.",
            4, 1, 32, 1, true, true, false);
        public static readonly FloatOption ChemistWorkSpeed = new FloatOption(
            "Chemist", "WorkSpeed", "Work speed",
            "Multiplier for the speed of every chemist action. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption ChemistLabOvenStartTime = new FloatOption(
            "Chemist", "LabOvenStartTime", "Lab oven load time", "Seconds to load a lab oven. Vanilla: 5.",
            5f, 0.5f, 60f, 0.5f, true, true, false);
        public static readonly FloatOption ChemistLabOvenFinishTime = new FloatOption(
            "Chemist", "LabOvenFinishTime", "Lab oven empty time", "Seconds to empty a lab oven. Vanilla: 10.",
            10f, 0.5f, 60f, 0.5f, true, true, false);
        /// <summary>
        /// The minimum here is 2 seconds, higher than the 0.5 used by most other time settings, and
        /// the step is 1 second.
        /// </summary>
        public static readonly FloatOption ChemistChemistryStationTime = new FloatOption(
            "Chemist", "ChemistryStationTime", "Chemistry station time",
            "Total seconds to set up a chemistry station. Vanilla: 20.",
            20f, 2f, 120f, 1f, true, true, false);
        public static readonly FloatOption ChemistMixingStationTime = new FloatOption(
            "Chemist", "MixingStationTime", "Mixing station time", "Seconds per ingredient at a mixing station. Vanilla: 1.",
            1f, 0.1f, 30f, 0.1f, true, true, false);
        public static readonly FloatOption ChemistCauldronTime = new FloatOption(
            "Chemist", "CauldronTime", "Cauldron start time", "Seconds to start a cauldron. Vanilla: 15.",
            15f, 0.5f, 120f, 0.5f, true, true, false);

        // ── Cleaner ───────────────────────────────────────────────

        public static readonly FloatOption CleanerWalkSpeed = new FloatOption(
            "Cleaner", "WalkSpeed", "Walk speed", "",
            -1f, 0.5f, 6f, 0.1f, true, true, true);
        public static readonly IntOption CleanerDailyWage = new IntOption(
            "Cleaner", "DailyWage", "Daily wage", "",
            -1, 0, 10000, 10, true, true, true);
        public static readonly IntOption CleanerSigningFee = new IntOption(
            "Cleaner", "SigningFee", "Signing fee", "One-time cost to hire a cleaner.",
            -1, 0, 100000, 50, true, true, true);
        public static readonly IntOption CleanerMaxBins = new IntOption(
            "Cleaner", "MaxBins", "Max bins", "Bins one cleaner can be assigned. Vanilla: 6.",
            6, 1, 32, 1, true, true, false);
        public static readonly FloatOption CleanerWorkSpeed = new FloatOption(
            "Cleaner", "WorkSpeed", "Work speed",
            "Multiplier for the speed of every cleaner action. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption CleanerTrashPickupTime = new FloatOption(
            "Cleaner", "TrashPickupTime", "Trash pickup time", "Seconds to pick up one piece of trash. Vanilla: 0.9.",
            0.9f, 0.1f, 10f, 0.1f, true, true, false);
        public static readonly FloatOption CleanerBagTime = new FloatOption(
            "Cleaner", "BagTime", "Bag trash can time", "Seconds to bag the trash of a bin. Vanilla: 3.",
            3f, 0.5f, 30f, 0.5f, true, true, false);
        public static readonly FloatOption CleanerDisposeTime = new FloatOption(
            "Cleaner", "DisposeTime", "Dispose trash bag time", "Seconds to dispose of a trash bag. Vanilla: 1.2.",
            1.2f, 0.1f, 30f, 0.1f, true, true, false);
        /// <summary>
        /// This one is a multiplier, not a time in seconds, even though the setting is named as a
        /// time. A value of 2 doubles the time.
        /// </summary>
        public static readonly FloatOption CleanerEmptyGrabberTime = new FloatOption(
            "Cleaner", "EmptyGrabberTime", "Empty grabber time",
            "Multiplier for the time to empty the trash grabber; 2 takes twice as long. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);

        // ── Packager ──────────────────────────────────────────────

        public static readonly FloatOption PackagerWalkSpeed = new FloatOption(
            "Packager", "WalkSpeed", "Walk speed", "",
            -1f, 0.5f, 6f, 0.1f, true, true, true);
        public static readonly IntOption PackagerDailyWage = new IntOption(
            "Packager", "DailyWage", "Daily wage", "",
            -1, 0, 10000, 10, true, true, true);
        public static readonly IntOption PackagerSigningFee = new IntOption(
            "Packager", "SigningFee", "Signing fee", "One-time cost to hire a packager.",
            -1, 0, 100000, 50, true, true, true);
        public static readonly IntOption PackagerMaxStations = new IntOption(
            "Packager", "MaxStations", "Max stations", "Stations one packager can be assigned. Vanilla: 3.",
            3, 1, 32, 1, true, true, false);
        /// <summary>
        /// Routes have a lower cap of 16, while stations allow up to 32.
        /// </summary>
        public static readonly IntOption PackagerMaxRoutes = new IntOption(
            "Packager", "MaxRoutes", "Max routes", "Routes one packager can be assigned. Vanilla: 5.",
            5, 1, 16, 1, true, true, false);
        public static readonly FloatOption PackagerWorkSpeed = new FloatOption(
            "Packager", "WorkSpeed", "Work speed",
            "Multiplier for the speed of every packager action. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption PackagerPackagingSpeed = new FloatOption(
            "Packager", "PackagingSpeed", "Packaging speed",
            "Multiplier for packaging speed. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption PackagerPackagingStationTime = new FloatOption(
            "Packager", "PackagingStationTime", "Packaging station time",
            "Seconds to package at a packaging station. Vanilla: 5.", 5f, 0.5f, 60f, 0.5f, true, true, false);
        public static readonly FloatOption PackagerBrickPressTime = new FloatOption(
            "Packager", "BrickPressTime", "Brick press time",
            "Seconds to press a brick. Vanilla: 15.", 15f, 0.5f, 120f, 0.5f, true, true, false);
        public static readonly FloatOption PackagerMoveItemTime = new FloatOption(
            "Packager", "MoveItemTime", "Item hand-over time",
            "Seconds to hand over an item. Vanilla: 0.5.", 0.5f, 0.1f, 10f, 0.1f, true, true, false);
        public static readonly BoolOption BatchHandling = new BoolOption(
            "Packager", nameof(BatchHandling), "Wait for a worthwhile load",
            "The packager skips a route until enough items are ready. Vanilla: off, one trip per item.",
            false, true, true);
        /// <summary>
        /// Used together with BatchHandling and BatchTimeoutSeconds. With the defaults of 10 items
        /// and 60 seconds, a route waits for 10 ready items, or until 60 seconds have passed.
        /// </summary>
        public static readonly IntOption BatchThreshold = new IntOption(
            "Packager", nameof(BatchThreshold), "Items before a trip",
            "Items that must be ready before the packager starts a trip. 1 acts as vanilla.",
            10, 1, 100, 1, true, true, false);
        public static readonly FloatOption BatchTimeoutSeconds = new FloatOption(
            "Packager", nameof(BatchTimeoutSeconds), "Batch wait timeout",
            "Seconds the packager waits for a full load before going anyway.",
            60f, 5f, 600f, 5f, true, true, false);
        public static readonly BoolOption BatchFullStackOnly = new BoolOption(
            "Packager", nameof(BatchFullStackOnly), "Full stacks only",
            "Batch handling counts only full stacks.", false, true, true);
        /// <summary>
        /// The stored value is one of the four strings in the array, and the default "Vanilla" is
        /// the first of them. Code that reads this option compares against these exact names.
        /// </summary>
        public static readonly ChoiceOption RoutePriorityMode = new ChoiceOption(
            "Packager", nameof(RoutePriorityMode), "Route priority",
            "Which ready route the packager picks. Fullest: biggest load. Emptiest: destination with most "
            + "room. NearestFirst: closest source. Vanilla: the game's order.",
            "Vanilla", new[] { "Vanilla", "Fullest", "Emptiest", "NearestFirst" }, true, true);
        public static readonly BoolOption RouteDiagnostics = new BoolOption(
            "Packager", nameof(RouteDiagnostics), "Route diagnostics", "Logs why a route was skipped.",
            false, true, false);
        /// <summary>
        /// This sets a minimum spacing between repeated route warnings, from 5 to 300 seconds, so a
        /// route that keeps failing does not write a warning on every check.
        /// </summary>
        public static readonly FloatOption RouteWarnIntervalSeconds = new FloatOption(
            "Packager", nameof(RouteWarnIntervalSeconds), "Route warning interval",
            "Minimum seconds between repeated route warnings.", 30f, 5f, 300f, 5f, true, false, false);
        public static readonly BoolOption LogBatchActivity = new BoolOption(
            "Packager", nameof(LogBatchActivity), "Log batch activity",
            "Writes batch waits and departures to the log.", true, true, false);
        public static readonly BoolOption ShowBatchWaitingReason = new BoolOption(
            "Packager", nameof(ShowBatchWaitingReason), "Show batch waiting reason",
            "Shows why a packager is waiting for a batch.", true, false, false);

        // ── Property ──────────────────────────────────────────────

        public static readonly BoolOption EnableEmployeeCapacityOverride = new BoolOption(
            "Property", nameof(EnableEmployeeCapacityOverride), "Override employees per property",
            "Uses the employee limit below for every property. Co-op guests without this mod "
            + "get errors for employees beyond the property's idle spots. Vanilla: off.",
            false, true, true);
        public static readonly IntOption EmployeeCapacity = new IntOption(
            "Property", nameof(EmployeeCapacity), "Employees per property",
            "Employees a property can hold while the override is on. 0 = each property's own "
            + "value.",
            0, 0, 30, 1, true, true, false); // 0 = each property's own value
        /// <summary>
        /// Only matters when a property holds more employees than it has idle spots, which the
        /// capacity override above can cause.
        /// </summary>
        public static readonly BoolOption ShareIdlePoints = new BoolOption(
            "Property", nameof(ShareIdlePoints), "Share idle spots",
            "Extra employees share idle spots when there are fewer spots than employees.",
            true, true, false);
        public static readonly BoolOption EmployeeCapacityLossGuard = new BoolOption(
            "Property", nameof(EmployeeCapacityLossGuard), "Protect current employees",
            "Refuses a lower capacity while a property has more employees than that.",
            true, true, false);

        // ── Reliability ───────────────────────────────────────────

        public static readonly BoolOption FixPartialWalkLoop = new BoolOption(
            "Reliability", nameof(FixPartialWalkLoop), "Fix endless partial walks",
            "Counts a partial walk far from the target as a failure so the employee warps instead of looping.",
            true, true, false);
        /// <summary>
        /// An integer count of consecutive failures, from 1 to 20. The vanilla value is 5, which is
        /// also the default.
        /// </summary>
        public static readonly IntOption PathFailuresBeforeWarp = new IntOption(
            "Reliability", nameof(PathFailuresBeforeWarp), "Path failures before warp",
            "Failed walks in a row before the employee is moved to the target. Vanilla: 5.",
            5, 1, 20, 1, true, false, false);
        public static readonly BoolOption FixStandstill = new BoolOption(
            "Reliability", nameof(FixStandstill), "Fix standing still while walking",
            "Moves an employee that stands still while it should be walking.",
            true, true, false);
        /// <summary>
        /// The standstill settings work as a set. An employee that moves less than
        /// StandstillRadius, 0.5 m by default, for StandstillSeconds, 12 s by default, is reset.
        /// After StandstillAttempts resets, 2 by default, its task is released.
        /// </summary>
        public static readonly FloatOption StandstillSeconds = new FloatOption(
            "Reliability", nameof(StandstillSeconds), "Standstill time before reset",
            "Seconds an employee may stand still before it is reset.",
            12f, 5f, 60f, 1f, true, false, false);
        public static readonly FloatOption StandstillRadius = new FloatOption(
            "Reliability", nameof(StandstillRadius), "Standstill radius",
            "Distance in meters an employee must move to count as not standing still.",
            0.5f, 0.1f, 3f, 0.1f, true, false, false);
        public static readonly IntOption StandstillAttempts = new IntOption(
            "Reliability", nameof(StandstillAttempts), "Standstill attempts before giving up",
            "Resets tried before the employee's current task is released.",
            2, 1, 10, 1, true, false, false);
        public static readonly BoolOption FixChemistWorkInProgress = new BoolOption(
            "Reliability", nameof(FixChemistWorkInProgress), "Fix chemist stuck without cauldron",
            "Counts cauldrons as work in progress so a chemist does not wait forever.",
            true, true, false);
        public static readonly FloatOption ChemistIdleTimeout = new FloatOption(
            "Reliability", nameof(ChemistIdleTimeout), "Chemist idle reset time",
            "Seconds a chemist may idle before its task is reset. A running station is never interrupted.",
            5f, 2f, 60f, 1f, true, false, false);
        public static readonly BoolOption FixLockLeak = new BoolOption(
            "Reliability", nameof(FixLockLeak), "Release station locks on stop",
            "Frees station locks when an employee stops working or is fired.",
            true, true, false);
        public static readonly BoolOption FixStuckInventoryItem = new BoolOption(
            "Reliability", nameof(FixStuckInventoryItem), "Return stuck carried items",
            "Puts an item an employee still carries back to its source slot when the task ends.",
            true, true, false);
        public static readonly BoolOption FixStuckWork = new BoolOption(
            "Reliability", nameof(FixStuckWork), "Restart stuck work",
            "Restarts an employee that stays on a work task without progress for too long.",
            true, true, false);
        /// <summary>
        /// Its 15-second floor is much higher than the other timeouts here. Per the description,
        /// slow steps need the extra time before they count as stuck.
        /// </summary>
        public static readonly FloatOption StuckWorkSeconds = new FloatOption(
            "Reliability", nameof(StuckWorkSeconds), "Stuck work time before restart",
            "Seconds a work task may go without progress before it is restarted. Longer for slow steps.",
            60f, 15f, 600f, 5f, true, false, false);
        public static readonly BoolOption ClearReasons = new BoolOption(
            "Reliability", nameof(ClearReasons), "Say why an employee is idle",
            "Idle employees say the real reason instead of \"nothing to do\".",
            true, true, false);
        public static readonly BoolOption CacheReachability = new BoolOption(
            "Reliability", nameof(CacheReachability), "Cache station reachability",
            "Remembers whether a station can be reached instead of re-checking every tick. Vanilla: off.",
            true, true, false);
        /// <summary>
        /// Only used while CacheReachability is on. A cached result is kept for this many seconds
        /// before it is checked again.
        /// </summary>
        public static readonly FloatOption ReachabilityCacheSeconds = new FloatOption(
            "Reliability", nameof(ReachabilityCacheSeconds), "Reachability cache time",
            "Seconds a cached reachability result is kept.",
            10f, 1f, 60f, 1f, true, false, false);
        public static readonly BoolOption SleepSafeRelease = new BoolOption(
            "Reliability", nameof(SleepSafeRelease), "Release employees before sleep",
            "Frees employees and their stations before the night is skipped.",
            true, true, false);

        // ── Diagnostics ───────────────────────────────────────────

        public static readonly BoolOption ShowProblemBadges = new BoolOption(
            "Diagnostics", nameof(ShowProblemBadges), "Show problem badges",
            "Lists a problem badge for each employee in the Employees panel of this page. Host only.", false, true, false);

        public static readonly BoolOption EnableSetupDoctor = new BoolOption(
            "Diagnostics", nameof(EnableSetupDoctor), "Enable Setup Doctor",
            "Adds a Run check button to this page. It lists problems in the employee setup.", false, true, false);

        public static readonly BoolOption DoctorCheckReachability = new BoolOption(
            "Diagnostics", nameof(DoctorCheckReachability), "Doctor: path-test routes",
            "The Setup Doctor tests whether each route can be walked.", false, true, false);

        /// <summary>
        /// Steps of 5 between 5 and 200, so the Setup Doctor's list length can only be set in
        /// multiples of 5.
        /// </summary>
        public static readonly IntOption DoctorMaxFindings = new IntOption(
            "Diagnostics", nameof(DoctorMaxFindings), "Doctor: max findings",
            "Most findings the Setup Doctor lists.", 25, 5, 200, 5, true, false, false);

        public static readonly BoolOption EnableAnalytics = new BoolOption(
            "Diagnostics", nameof(EnableAnalytics), "Track idle time and reason",
            "Records how long each employee idles and why, shown on this page.", false, true, false);

        /// <summary>
        /// The sampling interval, read only while EnableAnalytics is on. A 5-second interval gives
        /// 12 idle samples per real minute for each employee.
        /// </summary>
        public static readonly FloatOption AnalyticsIntervalSeconds = new FloatOption(
            "Diagnostics", nameof(AnalyticsIntervalSeconds), "Analytics sampling interval",
            "Seconds between idle samples.", 5f, 1f, 60f, 1f, true, false, false);

        public static readonly BoolOption LogFixActions = new BoolOption(
            "Diagnostics", nameof(LogFixActions), "Log every fix action",
            "Writes a log line for each warp, release and unstick.",
            true, false, false);

        public static readonly BoolOption ShowCoopLockNotice = new BoolOption(
            "Diagnostics", nameof(ShowCoopLockNotice), "Show host-controlled notice",
            "Shows a notice at the top of this app on a co-op client when the host controls settings.",
            true, false, false);

        // ── Stations ──────────────────────────────────────────────

        public static readonly BoolOption EnableStationSpeed = new BoolOption(
            "Stations", nameof(EnableStationSpeed), "Enable station and growth speed",
            "Turns on the station and growth speed settings below. Vanilla: off.",
            false, true, true);
        /// <summary>
        /// The speed settings below are multipliers from 0.25 to 10. Per EnableStationSpeed's
        /// description, they take effect only while that switch is on.
        /// </summary>
        public static readonly FloatOption PlantGrowthSpeed = new FloatOption(
            "Stations", nameof(PlantGrowthSpeed), "Plant growth speed", "Speed multiplier for plant growth. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption MushroomGrowthSpeed = new FloatOption(
            "Stations", nameof(MushroomGrowthSpeed), "Mushroom growth speed", "Speed multiplier for mushroom growth. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption DryingRackSpeed = new FloatOption(
            "Stations", nameof(DryingRackSpeed), "Drying rack speed", "Speed multiplier for drying racks. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption CauldronSpeed = new FloatOption(
            "Stations", nameof(CauldronSpeed), "Cauldron cook speed", "Speed multiplier for cauldron cooking. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption LabOvenSpeed = new FloatOption(
            "Stations", nameof(LabOvenSpeed), "Lab oven speed", "Speed multiplier for lab ovens. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption ChemistryStationSpeed = new FloatOption(
            "Stations", nameof(ChemistryStationSpeed), "Chemistry station speed", "Speed multiplier for chemistry stations. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        public static readonly FloatOption MixingStationSpeed = new FloatOption(
            "Stations", nameof(MixingStationSpeed), "Mixing station speed", "Speed multiplier for mixing stations. Vanilla: 1.",
            1f, 0.25f, 10f, 0.05f, true, true, false);
        /// <summary>
        /// An integer cap between 1 and 20. The vanilla value of 10 is the default.
        /// </summary>
        public static readonly IntOption MixingStationMaxBatch = new IntOption(
            "Stations", nameof(MixingStationMaxBatch), "Max mix batch", "Largest batch a mixing station takes. Vanilla: 10.",
            10, 1, 20, 1, true, true, false);

        public static readonly BoolOption ShowStationSpeedWarning = new BoolOption(
            "Stations", nameof(ShowStationSpeedWarning), "Warn about saved mixes",
            "Shows a hint on the Stations page that saved mixes and running stations keep their old time "
            + "after a speed change.", true, false, false);

        // ── Well-known groups ─────────────────────────────────────
        // The order here is the order in the list.

        /// <summary>The declared group order. Used to register each option in the right category.</summary>
        public static IReadOnlyList<string> Groups { get; } = new[]
        {
            "General", "Reliability",
            "Botanist", "Chemist", "Packager", "Cleaner",
            "Stations", "Property", "Diagnostics"
        };

        // ── Lookup ────────────────────────────────────────────────

        static readonly Dictionary<string, Option> _byKey = new Dictionary<string, Option>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the field on each access, so it returns the empty starting list before Initialize
        /// and the bound list after, when Initialize swaps in a new list.
        /// </summary>
        public static IReadOnlyList<Option> All => _all;
        /// <summary>
        /// Initialize replaces this field with a fresh list in one assignment, rather than filling
        /// it. Any earlier reference to the old list keeps seeing an empty list.
        /// </summary>
        static List<Option> _all = new List<Option>();

        /// <summary>Null when the key is unknown.</summary>
        public static Option Find(string key)
        {
            // Null, empty and whitespace-only keys return null without touching the dictionary.
            if (string.IsNullOrWhiteSpace(key)) return null;
            // The key is trimmed, and the dictionary compares keys ignoring case, so " General.X "
            // and "general.x" both find the same option as "General.X". Any key that was never
            // bound returns null.
            return _byKey.TryGetValue(key.Trim(), out var option) ? option : null;
        }

        /// <summary>The bound options of one group, case-insensitive.</summary>
        public static IEnumerable<Option> InGroup(string group)
        {
            // _all is read once, when InGroup is called. The filter itself runs lazily, during
            // enumeration. A sequence obtained before Initialize keeps walking the old empty list.
            // The group comparison ignores case here, even though Initialize matches groups by
            // exact case.
            return _all.Where(o => string.Equals(o.Group, group, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True while the shared balance setting replaces every mod setting.</summary>
        public static bool VanillaForced => _vanillaBalance != null && _vanillaBalance.Stored;

        // UseVanillaBalance, once Initialize has looked it up.
        static BoolOption _vanillaBalance;

        /// <summary>
        /// Set at the start of Initialize, before any binding. It both blocks a second run and
        /// makes Unlimited consult AllowOutOfRange.
        /// </summary>
        static bool _initialized;

        /// <summary>True when AllowOutOfRange is on.</summary>
        public static bool Unlimited => _initialized && AllowOutOfRange.Stored;

        /// <summary>Resets every editable option that differs from its default. Returns the count.</summary>
        public static int ResetAllToDefault()
        {
            // Counts only options that were actually reset. Example: three changed options, one of
            // them not editable, give a return value of 2.
            int reset = 0;
            foreach (var option in _all)
            {
                // Non-editable options and options already at their default are skipped. A reset
                // therefore never touches a locked setting, and it doesn't raise changes for
                // settings that have nothing to change.
                if (!option.Editable || option.IsDefault) continue;
                // Only bound options are walked, because _all holds nothing until Initialize has
                // run. A call made earlier returns 0.
                option.ResetToDefault();
                reset++;
            }

            // The count is logged even when it is zero, so an empty reset still leaves a line in
            // the log.
            Core.Log?.Msg("[Options] reset " + reset + " option(s) to default.");
            return reset;
        }

        // ── Binding ───────────────────────────────────────────────

        internal static void Initialize()
        {
            // A second call logs a warning and returns at once. Categories are therefore never
            // created twice, and the AllowOutOfRange handler is never subscribed twice.
            if (_initialized)
            {
                Core.Log?.Warning("[Options] Initialize called twice, ignored.");
                return;
            }
            // Set before any other work. If a later step throws past the try blocks, a repeat call
            // still does not run the binding again.
            _initialized = true;

            // One category per group, keyed ignoring case.
            var categories = new Dictionary<string, MelonPreferences_Category>(StringComparer.OrdinalIgnoreCase);

            // Group order follows Groups up top, never registration order or alphabetical.
            var ordered = new List<Option>();
            // Builds the order by walking Groups and, within each group, Pending's own order.
            // Example: every General option comes before any Reliability option, whatever order
            // the fields appear in above.
            for (var i = 0; i < Groups.Count; i++)
            {
                // Groups are matched by exact case here. An option whose group differs only in
                // case, or names a group absent from Groups, lands in no bucket.
                ordered.AddRange(Pending.Where(o => string.Equals(o.Group, Groups[i], StringComparison.Ordinal)));
            }

            // Except leaves the options that matched no group. Each is logged once as an error and
            // never bound, looked up or listed in All.
            foreach (var o in Pending.Except(ordered))
            {
                Core.Log?.Error("[Options] " + o.Key + " has unknown group '" + o.Group + "', not registered.");
            }

            var list = new List<Option>();
            foreach (var o in ordered)
            {
                // The first option with a given key wins. A later one with the same key is logged
                // and skipped before binding, so it never creates a category or reaches the
                // lookup.
                if (_byKey.ContainsKey(o.Key))
                {
                    Core.Log?.Error("[Options] duplicate key " + o.Key + ", second one dropped.");
                    continue;
                }

                try
                {
                    // A group's category is created lazily, the first time one of its options
                    // binds. A group with no options gets no category.
                    if (!categories.TryGetValue(o.Group, out var cat))
                    {
                        // The identifier gets an "AWE_" prefix, and the display name carries the
                        // group name.
                        cat = MelonPreferences.CreateCategory("AWE_" + o.Group, "Actually Working Employees - " + o.Group);
                        categories[o.Group] = cat;
                    }
                    // Bind receives the group's category. A failure is reported through
                    // Core.Failed, and that option's binding stops there.
                    o.Bind(cat);
                }
                catch (Exception ex) { Core.Failed("options: bind " + o.Key, ex); }

                // These lines run after the catch, so an option whose Bind threw is still
                // registered in the lookup and in All. Find and the rest of the code can still
                // reach it.
                _byKey[o.Key] = o;
                list.Add(o);
            }

            // Published only after every option has been processed. All and InGroup then switch
            // from the empty list to the bound one in one step.
            _all = list;

            // Receives only the categories that were actually created. According to the failure
            // message, OptionsFile.Attach moves them into ActuallyWorkingEmployees.cfg. A failure
            // there is reported, and the options stay bound.
            try { OptionsFile.Attach(categories.Values); }
            catch (Exception ex) { Core.Failed("options: move categories to ActuallyWorkingEmployees.cfg", ex); }

            // Looked up by key after binding, not through the UseVanillaBalance field.
            // VanillaForced then depends on whether that option was actually registered. If it is
            // missing or not a BoolOption, _vanillaBalance stays null and VanillaForced reports
            // false.
            _vanillaBalance = Find("general.usevanillabalance") as BoolOption;
            if (_vanillaBalance == null) Core.Log?.Warning("[Options] general.usevanillabalance is missing; balance options use their stored values.");

            // Subscribed after binding and after the categories were attached, so the handler is
            // not called during setup. The handler reads _all, which by now holds the bound
            // options.
            AllowOutOfRange.Changed += OnUnlimitedChanged;
            // Unlimited is true by now only if AllowOutOfRange's stored value is on, so this
            // message appears only when out-of-range values are allowed.
            if (Unlimited) Core.Log?.Msg("[Options] values outside the limits are allowed.");

            // The summary counts the bound options, the created categories and the options not at
            // their default. Example: "[Options] 90 options in 9 groups, 4 changed from default."
            Core.Log?.Msg("[Options] " + _all.Count + " options in " + categories.Count + " groups, "
                + _all.Count(o => !o.IsDefault) + " changed from default.");
        }
    }
}
