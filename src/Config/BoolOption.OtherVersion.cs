using System;
using MelonLoader;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>
    /// True/false option. The engine understands on/off, true/false, yes/no and 1/0 and stores the
    /// result as true or false.
    /// </summary>
    public sealed class BoolOption : Option
    {
        public bool Default { get; }

        private MelonPreferences_Entry<bool> _entry;

        /// <summary>
        /// Unlike the number and choice options, on/off options are not balance options unless the
        /// caller asks.
        /// </summary>
        public BoolOption(string group, string id, string label, string help, bool def,
            bool hostOnly = true, bool balance = false)
            : base(group, id, label, help, hostOnly, balance)
        {
            Default = def;
        }

        public override OptionKind Kind => OptionKind.Bool;

        /// <summary>The value the engine actually works from: the file value, unless this is a balance
        /// option and the file is set to vanilla, where it falls back to its default. Either way the
        /// file is left alone.</summary>
        public bool Value => Balance && Options.VanillaForced ? Default : Stored;

        /// <summary>What the file says, even while vanilla balancing holds this option at its default.</summary>
        internal bool Stored => _entry != null ? _entry.Value : Default;

        public override string DefaultText => Default ? "true" : "false";
        public override string ValueText => Stored ? "true" : "false";

        /// <summary>
        /// Text that does not parse is shown unchanged, so a bad value stays visible as typed
        /// instead of turning into "Off".
        /// </summary>
        public override string Describe(string raw) => TryParse(raw, out bool b) ? (b ? "On" : "Off") : raw;

        internal override void Bind(MelonPreferences_Category category) =>
            _entry = category.CreateEntry(Id, Default, Label, Help);

        protected override bool TryStore(string raw, out string error)
        {
            if (!TryParse(raw, out bool b))
            {
                error = Key + ": expected on or off, got '" + raw + "'.";
                return false;
            }

            // Without a bound entry the parse still runs and reports errors, but nothing is kept
            // and Stored keeps returning Default.
            if (_entry != null)
                _entry.Value = b;

            error = null;
            return true;
        }

        private static bool TryParse(string raw, out bool b)
        {
            // Null reads as empty text, which matches no case and so fails. Trimming and
            // lower-casing first means " ON " and "Yes" both parse.
            switch ((raw ?? "").Trim().ToLowerInvariant())
            {
                case "true":
                case "on":
                case "yes":
                case "1":
                    b = true;
                    return true;
                case "false":
                case "off":
                case "no":
                case "0":
                    b = false;
                    return true;
                // Anything else is refused rather than read as false, so a typo is reported
                // instead of silently switching the option off.
                default:
                    b = false;
                    return false;
            }
        }
    }
}
