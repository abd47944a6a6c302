/*
 * Supplies German texts keyed by their English wording and translates English texts on request.
 * Register reads an embedded JSON object once and hands its string entries to L10n under the
 * language "de". While the language is "en", Text returns English unchanged. Otherwise longer
 * texts are first tried against regex patterns that pull out numbers and names, so a template can
 * be translated and refilled, and every other text is looked up whole. Format wraps the lookup
 * with arguments so broken placeholders fall back to the English template. PageStrings builds the
 * key-to-translation object for the web page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using WelteNia.Localization;

namespace ActuallyWorkingEmployees.Host
{
    [WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class Loc
    {
        /// <summary>
        /// Manifest resource name of the German table; if no resource has exactly this name,
        /// Register logs a warning and registers nothing.
        /// </summary>
        private const string Resource = "ActuallyWorkingEmployees.Assets.l10n.de.json";

        /// <summary>
        /// Every failure, from a missing resource to malformed JSON, is logged and leaves the
        /// German table unregistered; nothing is thrown to the caller.
        /// </summary>
        internal static void Register()
        {
            try
            {
                using Stream? stream = typeof(Loc).Assembly.GetManifestResourceStream(Resource);
                if (stream == null)
                {
                    Core.Log?.Warning($"[L10n] {Resource} is not embedded, the app shows English only.");
                    return;
                }
                using var reader = new StreamReader(stream);
                // Ordinal comparison: a key matches only with identical characters and case, so
                // each key in the JSON must be the English text exactly.
                var table = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (JProperty p in JObject.Parse(reader.ReadToEnd()).Properties())
                {
                    // Only string values are kept; numbers, objects, arrays and nulls in the JSON
                    // are skipped.
                    if (p.Value.Type == JTokenType.String) table[p.Name] = (string)p.Value!;
                }
                // Reached only after the whole file was parsed, so a parse error registers no
                // partial table.
                L10n.Register("de", table);
                Core.Log?.Msg($"[L10n] {table.Count} German texts registered, language {L10n.Language}.");
            }
            catch (Exception ex)
            {
                Core.Log?.Error($"[L10n] reading the German table failed ({ex.Message}), the app shows English only.");
            }
        }

        /// <summary>
        /// Builds one pattern entry: a culture-invariant regex paired with the English template
        /// that serves as its key. The regexes are built once, when the static Patterns array is
        /// initialized.
        /// </summary>
        private static KeyValuePair<Regex, string> Pattern(string pattern, string key) =>
            new KeyValuePair<Regex, string>(new Regex(pattern, RegexOptions.CultureInvariant), key);

        /// <summary>
        /// Translate a text. Longer texts that match one of the patterns
        /// get their number or name parts back as {0}, {1}... and are
        /// translated by their template; all others are looked up as they are.
        /// </summary>
        internal static string Text(string s)
        {
            // Null comes back as an empty string, and an empty string as itself.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // The input already is the English text, so no lookup is needed.
            if (L10n.Language == "en") return s;
            // Texts of 20 characters or fewer skip the patterns and are looked up whole; longer
            // ones that match no pattern fall through to the same lookup.
            if (s.Length > 20)
            {
                string? v = ViaPattern(s);
                if (v != null) return v;
            }
            return L10n.T(s);
        }

        private static string? ViaPattern(string s)
        {
            // Patterns are tried in array order and the first match wins. Each pattern is anchored
            // with ^ and $, so the whole text must match, not just a part of it.
            foreach (var pair in Patterns)
            {
                Match m = pair.Key.Match(s);
                if (!m.Success) continue;
                object[] args = new object[m.Groups.Count - 1];
                for (int i = 1; i < m.Groups.Count; i++) args[i - 1] = m.Groups[i].Value;
                // The captured strings are passed as they are. For a range, the greedy (\S+)-(\S+)
                // splits at the last hyphen, so "x: 5 is outside -1-10." gives "x", "5", "-1" and
                // "10".
                return Format(pair.Value, args);
            }
            // Null tells Text to look the text up whole.
            return null;
        }

        /// <summary>
        /// T with a guard: a translation whose placeholders don't fit the
        /// arguments falls back to the English text instead of throwing.
        /// </summary>
        internal static string Format(string key, params object[] args)
        {
            // Only FormatException is caught; any other exception from the lookup reaches the
            // caller.
            try
            {
                return L10n.T(key, args);
            }
            catch (FormatException ex)
            {
                Core.Log?.Warning($"[L10n] the text for '{key}' has broken placeholders ({ex.Message}), English is shown.");
                // The fallback fills the English key itself with the same arguments, so the reader
                // gets the English text instead of an error; the warning is logged on every such
                // call.
                return string.Format(key, args);
            }
        }

        /// <summary>
        /// Every translated text of the web app, by key.
        /// </summary>
        internal static JObject PageStrings()
        {
            // Keys are taken from PageKeys in order, and each is looked up without arguments.
            var o = new JObject();
            foreach (string k in PageKeys) o[k] = L10n.T(k);
            return o;
        }

        /// <summary>
        /// English texts that double as translation keys. Entries with {0} and {1} are the same
        /// templates that Patterns maps to, so a text of that form is translated through its
        /// template. Every other entry only translates a text identical to it.
        /// </summary>
        internal static readonly string[] ReasonKeys = new[] {
            "I haven't been assigned any stations",
            "You can use your management clipboards to assign stations to me.",
            "I haven't been assigned any trash cans",
            "You can use your management clipboards to assign trash cans to me.",
            "I haven't been assigned anything",
            "You can use your management clipboards to assign me pots, growing racks, etc.",
            "I haven't been assigned to any stations or routes.",
            "You can use your management clipboards to assign stations or routes to me.",
            "There are empty pots, but I don't have any soil to pour.",
            "Make sure there's soil in my supplies stash.",
            "Use your management clipboard to assign a supplies stash to me, then make sure there's soil in it.",
            "There's nothing for me to do right now.",
            "I need one of my assigned stations to have enough product and packaging to get to work.",
            "There is a pot ready for sowing, but I don't have any seeds for it.",
            "Make sure I have the right seeds in my supplies stash.",
            "Use your management clipboards to assign a supplies stash to me, and make sure it contains the right seeds.",
            "I don't have any shroom spawn to mix into my assigned mushroom beds.",
            "Make sure I have shroom spawn my supplies stash.",
            "Use your management clipboards to assign a supplies stash to me, and make sure it contains shroom spawn.",
            "I haven't been assigned a locker",
            "You can use your management clipboard to assign me a locker.",
            "Sorry boss, my shift ends at 4AM.",
            "I haven't been paid yet",
            "You can place cash in my locker.",

            "There is a plant ready for harvest, but it has no destination or it's destination is full.",
            "Use your management clipboard to assign a destination for each of my pots, and make sure the destination isn't full.",
            "There is a mushroom colony ready for harvest, but it has no destination or it's destination is full.",
            "Use your management clipboard to assign a destination for each of my mushroom beds, and make sure the destination isn't full.",
            "A lab oven is in use.",
            "A lab oven is still cooking.",
            "A lab oven's output is full.",
            "Empty the oven's output.",
            "A lab oven is missing ingredients.",
            "Fill the oven's input.",
            "A chemistry station is in use.",
            "A chemistry station is still cooking.",
            "A chemistry station has no recipe.",
            "Pick a recipe in the station's settings.",
            "A chemistry station is missing ingredients.",
            "Put the recipe's ingredients into the station.",
            "A cauldron is missing ingredients.",
            "Fill the cauldron's input.",
            "A cauldron is still cooking.",
            "A cauldron's output is full.",
            "Empty the cauldron or give it a destination.",
            "A mixing station cannot start a mix.",
            "Check the station's ingredients and product.",
            "A mixing station has less than its start threshold.",
            "Add product or lower the threshold.",
            "No trash cans are assigned to me.",
            "Assign trash cans with the management clipboard.",
            "The assigned trash cans are at most {0}% full.",
            "I can't find a way to walk to {0}.",
            "The route's destination may be on another property or blocked.",
            "The route's source may be on another property or blocked.",
            "My hands are full.",
            "Check that the destination has space.",
            "I'm waiting for a full load ({0}/{1}).",
            "I'm waiting for a full stack (got {0}).",
            "Lower the batch threshold in the Actually Working Employees settings for smaller, more frequent trips.",
            "Working.",
            "No bed or locker assigned.",
            "No reason given.",
            "Other reasons.",
            "Botanist",
            "Chemist",
            "Packager",
            "Cleaner",
            "Employee",
            "Capacity",
            "Station",
            "Route",
            "{0} employees on a property rated for {1}.",
            "Extra employees share idle spots.",
            "Extra employees get no idle spot (ShareIdlePoints is off).",
            "Assign a locker with the management clipboard.",
            "No pots, racks or beds assigned.",
            "Assign stations with the management clipboard.",
            "No stations assigned.",
            "No stations or routes assigned.",
            "Assign stations or add routes with the management clipboard.",
            "No trash cans assigned.",
            "A pot with a plant is not assigned to a botanist.",
            "Assign the pot to a botanist.",
            "A pot is not assigned to any employee.",
            "A packaging station is not assigned to any employee.",
            "A lab oven is not assigned to any employee.",
            "A chemistry station is not assigned to any employee.",
            "A cauldron is not assigned to any employee.",
            "A brick press is not assigned to any employee.",
            "A mixing station is not assigned to any employee.",
            "A drying rack is not assigned to any employee.",
            "A spawn station is not assigned to any employee.",
            "A mushroom bed is not assigned to any employee.",
            "A pot with a plant has no harvest destination.",
            "Set a destination for the pot.",
            "A route has no source or no destination.",
            "Something on the route was sold or removed. Create the route again.",
            "The destination is not accepting items.",
            "It may be switched off or busy. Check it with the management clipboard.",
            "No walkable path to the destination.",
            "No walkable path to the source.",
            "Furniture or a missing connection blocks it. Handlers skip routes they cannot walk.",
            "{0} finding(s), {1} shown, {2} propert(ies), {3} employee(s), {4} route(s), {5} path-tested, {6} ms",
            "Something went wrong.",
            "Unknown setting.",
            "Set by the host.",
            "Host only.",
            "The host controls this setting.",
            "The Setup Doctor is off.",
            "No save is loaded.",
            "The game has no property list yet.",
            "Some settings are set by the host.",
            "Saved mixes and stations that already run keep their old time.",
            "{0}: expected on or off, got '{1}'.",
            "{0}: expected a whole number, got '{1}'.",
            "{0}: expected a number like 1.5, got '{1}'.",
            "{0}: {1} is outside {2}-{3}.",
            "{0}: {1} is outside {2}-{3} (or -1 for vanilla).",
            "{0}: {1} is not a usable number.",
            "{0}: expected one of {1}, got '{2}'.",
            "Whip",
            "Crack it at an employee. A working employee works faster for a while, an idle or stuck one restarts its task.",
            "{0} works {1}% faster for {2} min.",
            "{0} is at the highest boost, {1}% faster for {2} min.",
            "{0} was whipped too often: boost gone, back to the waiting spot.",
            "{0} restarts the stuck task.",
            "{0} has nothing to do right now.",
            "{0} has nothing to do: {1}",
            "The whip did nothing to {0}.",
            "On",
            "Off",
            "Vanilla",
            "Fullest",
            "Emptiest",
            "NearestFirst",
            "General",
            "Reliability",
            "Stations",
            "Property",
            "Diagnostics",
        };

        // Texts with numbers or names filled in; the English template
        // stays the key.
        private static readonly KeyValuePair<Regex, string>[] Patterns = new[] {
            Pattern(@"^The assigned trash cans are at most (\d+)% full\.$", "The assigned trash cans are at most {0}% full."),
            Pattern(@"^I can't find a way to walk to (.+)\.$", "I can't find a way to walk to {0}."),
            Pattern(@"^I'm waiting for a full load \((\d+)/(\d+)\)\.$", "I'm waiting for a full load ({0}/{1})."),
            Pattern(@"^I'm waiting for a full stack \(got (\d+)\)\.$", "I'm waiting for a full stack (got {0})."),
            Pattern(@"^(\d+) employees on a property rated for (\d+)\.$", "{0} employees on a property rated for {1}."),
            Pattern(@"^([\w.]+): expected on or off, got '(.*)'\.$", "{0}: expected on or off, got '{1}'."),
            Pattern(@"^([\w.]+): expected a whole number, got '(.*)'\.$", "{0}: expected a whole number, got '{1}'."),
            Pattern(@"^([\w.]+): expected a number like 1\.5, got '(.*)'\.$", "{0}: expected a number like 1.5, got '{1}'."),
            Pattern(@"^([\w.]+): (\S+) is outside (\S+)-(\S+) \(or -1 for vanilla\)\.$", "{0}: {1} is outside {2}-{3} (or -1 for vanilla)."),
            Pattern(@"^([\w.]+): (\S+) is outside (\S+)-(\S+)\.$", "{0}: {1} is outside {2}-{3}."),
            Pattern(@"^([\w.]+): (\S+) is not a usable number\.$", "{0}: {1} is not a usable number."),
            Pattern(@"^([\w.]+): expected one of (.+), got '(.*)'\.$", "{0}: expected one of {1}, got '{2}'."),
            Pattern(@"^(\d+) finding\(s\), (\d+) shown, (\d+) propert\(ies\), (\d+) employee\(s\), (\d+) route\(s\), (\d+) path-tested, (\d+) ms$", "{0} finding(s), {1} shown, {2} propert(ies), {3} employee(s), {4} route(s), {5} path-tested, {6} ms"),
        };

        /// <summary>
        /// Keys of the texts the web page needs; adding a key here puts its translation into the
        /// object PageStrings returns.
        /// </summary>
        internal static readonly string[] PageKeys = new[] {
            "Employees", "Something went wrong.", "Set by the host.",
            "Host", "Client",
            "Allow values outside the limits",
            "Values outside the limits are untested. They can stall employees, break stations or slow the game.",
            "Values outside the limits are allowed for your own settings.",
            "Values outside the limits are allowed.", "Vanilla balance is on.",
            "Allow", "Cancel", "Fast", "Apply fast preset?",
            "Reset all", "Reset all?", "Reset group", "Refresh", "Run check", "Clear",
            "No settings.", "{0} changed", "Default: {0}", "Range: {0}-{1}.", "Limits: {0}-{1}.",
            "Outside the limits {0}-{1}.", "Set to {0}, the minimum.", "Set to {0}, the maximum.",
            "Waiting for the host.",
            "Problem", "Warning", "OK", "Info", "Employee badges",
            "Setup Doctor", "Idle time",
            "Host only.", "Off. Turn on {0}.",
            "No employees.", "{0} of {1} with a problem",
            "Not run yet.", "{0}, {1} s ago", "No problems found.", "{0} more not shown.",
            "Every {0} s, {1} samples", "Idle {0}% ({1} of {2})",
        };
    }
}
