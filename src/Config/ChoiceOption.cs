using System;
using MelonLoader;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>
    /// One of a few named values, stored by name. <see cref="Index"/> is the position of the current
    /// value in <see cref="Choices"/>.
    /// </summary>
    public sealed class ChoiceOption : Option
    {
        public string Default { get; }
        public string[] Choices { get; }

        private MelonPreferences_Entry<string> _entry;

        public ChoiceOption(string group, string id, string label, string help, string def,
            string[] choices, bool hostOnly = true, bool balance = true)
            : base(group, id, label, help, hostOnly, balance)
        {
            Choices = choices;
            Default = def;
        }

        public override OptionKind Kind => OptionKind.Choice;

        /// <summary>The name the engine actually works from: the name in the file, unless this is a balance option
        /// and the file is set to vanilla, where it falls back to the default. Either way the file is
        /// left alone.</summary>
        public string Value => Balance && Options.VanillaForced ? Default : Stored;

        /// <summary>
        /// -1 when Value is not in Choices, which can only happen if Default itself is not one of
        /// them.
        /// </summary>
        public int Index => Array.IndexOf(Choices, Value);

        /// <summary>What the file says, even while vanilla balancing holds this option at its default.</summary>
        internal string Stored
        {
            get
            {
                if (_entry == null)
                    return Default;

                // The file may hold any string, including a different case of a choice. Match maps
                // it back to the canonical spelling before it is used.
                string v = Match(_entry.Value);
                if (v != null)
                    return v;

                // Default is used unchecked, so it should be one of Choices. The warning key is
                // fixed per option, so it is given once.
                Core.WarnOnce("options: choice " + Key, Key + " = '" + _entry.Value + "' is not one of "
                    + string.Join(", ", Choices) + ", using " + Default + ".");
                return Default;
            }
        }

        public override string DefaultText => Default;
        public override string ValueText => Stored;

        // Shows the choice's own spelling, whatever case was typed.
        public override string Describe(string raw) => Match(raw) ?? raw;

        internal override void Bind(MelonPreferences_Category category) =>
            _entry = category.CreateEntry(Id, Default, Label, Help);

        protected override bool TryStore(string raw, out string error)
        {
            string v = Match(raw);
            if (v == null)
            {
                error = Key + ": expected one of " + string.Join(", ", Choices) + ", got '" + raw + "'.";
                return false;
            }

            // The canonical spelling is written rather than the raw input, so the file never keeps
            // a stray case or surrounding spaces.
            if (_entry != null)
                _entry.Value = v;

            error = null;
            return true;
        }

        private string Match(string raw)
        {
            // The first choice that matches ignoring case wins, so choices differing only by case
            // cannot both be reached. A null Choices array throws here.
            foreach (string c in Choices)
            {
                // Null input trims to null and matches no choice, so null is refused.
                if (string.Equals(c, raw?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return c;
            }
            return null;
        }
    }
}
