/*
 * A true/false option backed by a MelonPreferences entry once it is bound. Before Bind, reads
 * return the default and stores are parsed but not kept. Value applies the forced-vanilla rule for
 * balance options, while Stored and ValueText always report the stored value.
 */
using MelonLoader;
using System;
using WelteNia;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>A true/false switch, stored as true or false.</summary>
    [SourceNotice("ActuallyWorkingEmployees. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    public sealed class BoolOption : Option
    {
        /// <summary>
        /// Null until Bind runs.
        /// </summary>
        private MelonPreferences_Entry<bool> _entry;

        /// <summary>
        /// hostOnly defaults to true, so only the host may change a bool option unless a caller
        /// says otherwise.
        /// </summary>
        public BoolOption(string group, string id, string label, string help, bool def,
            bool hostOnly = true, bool balance = false)
            : base(group, id, label, help, hostOnly, balance)
        {
            Default = def;
        }

        public bool Default { get; }

        public override OptionKind Kind => OptionKind.Bool;

        /// <summary>
        /// The value the running game uses: the default while vanilla is
        /// forced for a balance option, otherwise the stored value.
        /// </summary>
        public bool Value => Balance && Options.VanillaForced ? Default : Stored;
        /// <summary>
        /// The value stored in the configuration file, or the default before
        /// the option is bound.
        /// </summary>
        internal bool Stored => _entry != null ? _entry.Value : Default;

        public override string DefaultText => Default ? "true" : "false";
        public override string ValueText => Stored ? "true" : "false";

        /// <summary>
        /// Raw text that does not parse is returned unchanged.
        /// </summary>
        public override string Describe(string raw) => TryParse(raw, out bool b) ? (b ? "On" : "Off") : raw;

        internal override void Bind(MelonPreferences_Category category)
        {
            // The entry is named by Id within the category, not by the lowercase Key.
            _entry = category.CreateEntry(Id, Default, Label, Help);
        }

        protected override bool TryStore(string raw, out string error)
        {
            if (!TryParse(raw, out bool b))
            {
                error = Key + ": expected on or off, got '" + raw + "'.";
                return false;
            }
            // Before Bind, a valid value is parsed and reported as stored, but it is not kept.
            if (_entry != null) _entry.Value = b;
            error = null;
            return true;
        }

        private static bool TryParse(string raw, out bool b)
        {
            // Trimmed and compared without regard to case, so "On" and " YES " are true, while "2"
            // or an empty string fails.
            switch ((raw ?? "").Trim().ToLowerInvariant())
            {
                case "true":  case "on":  case "yes": case "1": b = true;  return true;
                case "false": case "off": case "no":  case "0": b = false; return true;
                default: b = false; return false;
            }
        }
    }
}
